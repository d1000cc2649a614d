using System.Globalization;
using System.Text.RegularExpressions;
using Prinotor.Core.Model;

namespace Prinotor.Premium.Phones;

/// <summary>A photo/video on the phone, as the phone presents it. <paramref name="Id"/> is the Shell
/// parsing name, used to read the bytes.</summary>
public sealed record PhoneItem(string Id, string Folder, string Name, long Size, DateTime TakenLocal)
{
    public string Extension => Path.GetExtension(Name);
    public MediaKind? Kind => MediaTypes.Classify(Extension);

    /// <summary>What makes an item "the same photo" across imports — the name plus the size. The
    /// device id changes from plug-in to plug-in, the name and size do not.</summary>
    public string Key => Name.ToUpperInvariant() + "|" + Size.ToString(CultureInfo.InvariantCulture);
}

/// <summary>The pure half of phone import — what to take and where it goes — kept apart from the
/// device access.</summary>
public static partial class PhoneImport
{
    /// <summary>Only photos and videos, and never a zero-byte entry (a placeholder the phone lists
    /// but cannot give us).</summary>
    public static bool Wanted(PhoneItem item) =>
        item.Kind is MediaKind.Photo or MediaKind.Video && item.Size > 0;

    /// <summary>When a file <em>says</em> when it was taken, in its own name. WhatsApp writes
    /// <c>IMG-20240412-WA0003.jpg</c> and Android <c>PXL_20240412_163000.heic</c>. Null when the name
    /// has nothing to say; the caller then falls back to the Shell's own dates.</summary>
    public static DateTime? NameDate(string name)
    {
        var m = NameDatePattern().Match(name);
        if (!m.Success) return null;

        // A name with no time part is dated at noon. IMG-20240412-WA0003.jpg gives 2024-04-12
        // 12:00:00.
        var time = m.Groups["t"].Success ? m.Groups["t"].Value : "120000";
        // Impossible dates, such as month 13, fail the parse and give null.
        if (!DateTime.TryParseExact(m.Groups["d"].Value + time, "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var taken)) return null;

        // A floor of 1990 and a little slack for a clock that runs fast.
        return taken.Year >= 1990 && taken <= DateTime.Now.AddDays(2) ? taken : null;
    }

    /// <summary>
    /// The date must be followed by a _/- time or by -WA digits. PXL_20240412_163000 gives
    /// d=20240412 and t=163000, while a bare 20240412.jpg does not match.
    /// </summary>
    [GeneratedRegex(@"^(?:PXL|IMG|VID|MVIMG|PANO|Screenshot|Screenrecorder|Screen_Recording)?[_-]?(?<d>(?:19|20)\d{6})(?:[_-](?<t>\d{6})|-WA\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex NameDatePattern();

    /// <summary>What to copy and the local folder it lands in — <c>{base}\{year}</c>, and the caller
    /// creates the folder. Already-imported items are left out, and an item already in this plan is
    /// taken once.</summary>
    public static IReadOnlyList<(PhoneItem Item, string Folder)> Plan(
        IEnumerable<PhoneItem> items, IReadOnlySet<string> alreadyImported, string? baseFolder = null)
    {
        // Surrounding spaces and slashes are trimmed, so "Photos\" and "Photos" give the same
        // folder. A null or empty base yields the year folder alone.
        var root = (baseFolder ?? "").Trim().Trim('\\', '/');
        return items.Where(Wanted)
            .Where(i => !alreadyImported.Contains(i.Key))
            .DistinctBy(i => i.Key).OrderBy(i => i.TakenLocal).ThenBy(i => i.Name,
                StringComparer.OrdinalIgnoreCase)
            .Select(i =>
            {
                // MinValue from an item with no usable Shell date lands in "Undated".
                var undated = i.TakenLocal.Year is < 1990 or > 2200;
                var year = undated ? "Undated" : i.TakenLocal.Year.ToString(CultureInfo.InvariantCulture);
                return (i, root.Length == 0 ? year : Path.Combine(root, year));
            })
            .ToList();
    }
}
