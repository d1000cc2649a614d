namespace Prinotor.Core.Backup;

/// <summary>

/// Pretend disks, for proving the recycler's disk handling end to end without owning two of every size:

/// give folder roots and sizes, and whatever is under each root is treated as one

/// disk of that size. Free space is measured from what is in the folder, so filling a pretend disk means writing

/// to it until it is full, exactly like a real one. Format: <c>c:\temp\a=20MB;c:\temp\b=10MB</c>

/// </summary>
public static class TestDisks
{
    public static bool Any => _disks.Count > 0;

    public static IReadOnlyList<Disk> Parse(string? spec)
    {
        List<Disk> disks = [];
        foreach (string s in (spec ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The last '=' is used, so a root containing '=' still parses. An entry with no text
            // before the '=' is skipped.
            int i = s.LastIndexOf('=');
            if (i <= 0) continue;
            // An entry whose size doesn't parse, or is 0 or less, is dropped silently.
            if (Size(s[(i + 1)..]) is not { } size) continue;
            string root = Path.GetFullPath(s[..i].Trim());
            // The trailing separator stops c:\temp\a from matching c:\temp\ab in Of.
            if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
            // A drive root is named after itself, for example "C:\" becomes "Disk C:". Any other
            // root takes its folder name, for example c:\temp\a becomes "a".
            string name = Path.GetPathRoot(root)!.Equals(root, StringComparison.OrdinalIgnoreCase)
                ? "Disk " + root.TrimEnd(Path.DirectorySeparatorChar)
                : Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar));
            disks.Add(new(root, name, size));
        }
        return disks;
    }

    public static void Configure(IReadOnlyList<Disk> disks) => _disks = disks;

    /// <summary>The pretend disk this path lives on, the one with the longest matching root.</summary>
    public static Disk? Of(string? path)
    {
        if (_disks.Count == 0 || string.IsNullOrWhiteSpace(path)) return null;
        string full;
        try
        {
            full = Path.GetFullPath(path);
            // The separator is added so that a path equal to a root also matches that root.
            if (!full.EndsWith(Path.DirectorySeparatorChar)) full += Path.DirectorySeparatorChar;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        // With nested roots such as c:\temp\ and c:\temp\a\, a path under c:\temp\a\ belongs to
        // the longer root. No match gives null.
        return _disks.Where(d => full.StartsWith(d.Root, StringComparison.OrdinalIgnoreCase)).MaxBy(d => d.Root.Length);
    }

    /// <summary>Free and total of the pretend disk this lands on, measured from what is in it.</summary>
    public static (long Free, long Total)? Space(string? path)
    {
        Disk? disk = Of(path);
        if (disk is null) return null;

        long used = 0;
        try
        {
            if (Directory.Exists(disk.Root))
                foreach (FileInfo f in new DirectoryInfo(disk.Root).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
                    used += f.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // An overfilled disk reports 0 free rather than a negative amount.
        return (Math.Max(0, disk.Size - used), disk.Size);
    }

    /// <summary>The id to put in a catalogue for a pretend disk, instead of a drive letter or network share.</summary>
    public static string? PhysicalId(string? path) => Of(path) is { } d ? $"test-disk:{d.Root.ToUpperInvariant()}" : null;

    private static long? Size(string text)
    {
        text = text.Trim().ToUpperInvariant();
        // Units are binary: 20MB is 20 × 2^20 = 20,971,520 bytes. A bare number is taken as bytes.
        long unit = text.EndsWith("GB") ? 1L << 30 : text.EndsWith("MB") ? 1L << 20 : text.EndsWith("KB") ? 1L << 10 : 1;
        string digits = unit == 1 ? text : text[..^2];
        // Fractions are allowed, so 1.5GB is 1,610,612,736 bytes. The invariant culture means the
        // decimal mark is always '.'.
        return double.TryParse(digits.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0 ? (long)(n * unit) : null;
    }

    /// <summary>
    /// The list is empty until Configure is called, and while it is empty Of, Space and PhysicalId
    /// all return null.
    /// </summary>
    private static IReadOnlyList<Disk> _disks = [];

    public sealed record Disk(string Root, string Name, long Size);
}
