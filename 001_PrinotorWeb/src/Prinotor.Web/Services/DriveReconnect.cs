namespace Prinotor.Web.Services;

/// <summary>
/// Where a library on a drive letter went when Windows gave its drive another letter: the same folder on
/// the drive with the same volume serial. Paths without a letter (Linux, network shares) are left alone.
/// </summary>
public static class DriveReconnect
{
    /// <summary>Whether the path sits on a drive letter ("E:\Photos").</summary>
    public static bool HasLetter(string? path) =>
        path is { Length: >= 3 } && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/';

    /// <summary>The library's folder on the mounted drive whose volume serial is <paramref name="serial"/>,
    /// when that drive now has another letter and the folder is there; null otherwise.</summary>
    public static string? NewHome(string oldPath, string serial, IReadOnlyList<string> drives,
        Func<string, string?> volumeOf, Func<string, bool> exists)
    {
        if (!HasLetter(oldPath)) return null;
        foreach (var drive in drives.Where(HasLetter))
        {
            if (char.ToUpperInvariant(drive[0]) == char.ToUpperInvariant(oldPath[0])) continue;
            string? found;
            try { found = volumeOf(drive[..3]); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            if (!string.Equals(found, serial, StringComparison.OrdinalIgnoreCase)) continue;
            var candidate = drive[..3] + oldPath[3..];
            if (exists(candidate)) return candidate;
        }
        return null;
    }
}
