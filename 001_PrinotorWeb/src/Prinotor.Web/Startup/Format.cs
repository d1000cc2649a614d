using System.Globalization;

namespace Prinotor.Web.Services;

/// <summary>How sizes, dates and play times read on screen: short, the same everywhere.</summary>
public static class Format
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB"];

    /// <summary>"512 bytes", "1.5 KB", "340 MB", "2.9 GB": one decimal under 10, none above.</summary>
    public static string Size(long bytes)
    {
        if (bytes < 1024) return bytes == 1 ? "1 byte" : $"{Math.Max(0, bytes)} bytes";
        double value = bytes;
        var unit = -1;
        while (value >= 1024 && unit < Units.Length - 1) { value /= 1024; unit++; }
        return value.ToString(value < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + " " + Units[unit];
    }

    /// <summary>The day, as "12 Mar 2024", in the PC's time zone (a stored UTC time is converted).</summary>
    public static string Date(DateTime when)
    {
        var local = when.Kind == DateTimeKind.Local ? when : DateTime.SpecifyKind(when, DateTimeKind.Utc).ToLocalTime();
        return local.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>A play time in seconds as "4:05", or "1:02:03" from an hour up (as the scene timeline reads them).</summary>
    public static string Duration(double seconds) => Prinotor.Core.Catalog.SceneTimeline.Format(double.IsFinite(seconds) ? seconds : 0);
}
