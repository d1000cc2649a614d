using System.IO;
using Prinotor.Core.Catalog;

namespace Prinotor.Core.Backup;

/// <summary>
/// The name you give a backup drive so Prinotor can say "your Samsung T9" instead
/// of "E:" — which is all it has to go on until the drive is plugged in and
/// mounted, and nobody remembers which drive letter was theirs.
///
/// It lives in settings, keyed by the drive ID rather than the drive letter,
/// because the letter names a different disk the next time a different one
/// happens to use it.
/// </summary>
public sealed class DriveNames(CatalogDb catalog)
{
    const string Prefix = "drive-name:";

    public const int MaxLength = 40;

    public string? Get(string driveId)
    {
        var v = catalog.GetSetting(Prefix + driveId);
        // An empty stored value reads as unnamed, the same as no setting at all.
        return v is { Length: > 0 } ? v : null;
    }

    public void Set(string driveId, string name) => catalog.SetSetting(Prefix + driveId, Clean(name));

    /// <summary>One short line: "trim it, one line, sensible length".</summary>
    public static string? Clean(string? name)
    {
        // A null separator splits on any whitespace and RemoveEmptyEntries drops the runs, so "
        // My\n\tT9 " becomes "My T9".
        var v = string.Join(' ', (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (v.Length == 0) return null;
        // TrimEnd after the cut, so a cut landing just past a space leaves no trailing blank.
        return v.Length > MaxLength ? v[..MaxLength].TrimEnd() : v;
    }

    /// <summary>"Samsung T9 (E:)" — or just the letter where nobody's named it,
    /// so existing messages read exactly as they did before names came along.</summary>
    public static string Show(string? name, string? letter)
    {
        name = Clean(name);
        letter = string.IsNullOrWhiteSpace(letter) ? null : letter.Trim().TrimEnd('\\', '/');
        if (name is null) return letter ?? "a drive";
        // A name that merely repeats the letter is shown once, not as "E: (E:)".
        if (letter is null || string.Equals(name, letter, StringComparison.OrdinalIgnoreCase)) return name;
        return name + " (" + letter + ")";
    }

    /// <summary>
    /// The drive letter (or \\server for a network share) a path sits on.
    /// Best effort: null where the path won't say.
    /// </summary>
    public static string? LetterOf(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var root = System.IO.Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root)) return null;
            if (root.StartsWith(@"\\", StringComparison.Ordinal))
            {
                // Only the server part is kept: a root of \\nas\photos gives \\nas.
                var parts = root.Trim('\\').Split('\\');
                return parts.Length > 0 && parts[0].Length > 0 ? @"\\" + parts[0] : null;
            }
            // "e:\" becomes "E:", so the same drive always shows the same way.
            var letter = root.TrimEnd('\\', '/').ToUpperInvariant();
            return letter.Length > 0 ? letter : null;
        }
        catch (ArgumentException) { return null; }
    }
}
