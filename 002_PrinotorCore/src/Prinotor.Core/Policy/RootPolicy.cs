using Prinotor.Core.Model;

namespace Prinotor.Core.Policy;

/// <summary>
/// The rules for library folders: a library is a real folder, outside Prinotor's own data, that
/// neither holds nor sits inside another guarded folder.
/// </summary>
public static class RootPolicy
{
    internal static StringComparison PathComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>The full path without a trailing separator. Throws ArgumentException,
    /// NotSupportedException or PathTooLongException for a path that can't be one.</summary>
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("The path is empty.", nameof(path));
        string full = Path.GetFullPath(path.Trim());
        string root = Path.GetPathRoot(full) ?? "";
        return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
    }

    /// <summary>True when path is root itself or anywhere inside it.</summary>
    public static bool IsWithin(string root, string path)
    {
        string r = Normalize(root), p = Normalize(path);
        if (p.Equals(r, PathComparison)) return true;
        string prefix = r.EndsWith(Path.DirectorySeparatorChar) ? r : r + Path.DirectorySeparatorChar;
        return p.StartsWith(prefix, PathComparison);
    }

    /// <summary>True when either folder holds the other.</summary>
    public static bool Overlaps(string a, string b) => IsWithin(a, b) || IsWithin(b, a);

    /// <summary>Why this folder can't be a library, or null when it can.</summary>
    /// <param name="guarded">The libraries and reserved folders it must stay clear of.</param>
    /// <param name="exceptRootId">The library being repointed, which may overlap its own old place.</param>
    /// <param name="requireExists">The folder must already be there.</param>
    /// <param name="movingExisting">An existing library moves here (its own old place is skipped by exceptRootId).</param>
    public static string? Validate(string path, IEnumerable<LibraryRoot> guarded, string dataFolder,
        long? exceptRootId = null, bool requireExists = true, bool movingExisting = false)
    {
        string full;
        try { full = Normalize(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        { return "That isn't a folder path."; }
        if (!Path.IsPathFullyQualified(path.Trim())) return "Give the folder's full path.";
        if (requireExists && !Directory.Exists(full)) return "That folder doesn't exist.";
        if (Directory.Exists(full) && new DirectoryInfo(full).Attributes.HasFlag(FileAttributes.ReparsePoint))
            return "That folder is a link to somewhere else; choose the folder it points to.";
        if (!string.IsNullOrEmpty(dataFolder) && Overlaps(full, dataFolder))
            return "That folder holds Prinotor's own data, so it can't be a library.";
        foreach (var root in guarded)
        {
            if (exceptRootId is { } id && root.Id == id) continue;
            if (string.IsNullOrWhiteSpace(root.Path)) continue;
            if (Overlaps(full, root.Path))
                return root.Kind == LibraryKind.Reserved
                    ? $"That folder overlaps {root.Label ?? root.Path}, which Prinotor keeps out of its libraries."
                    : $"That folder overlaps the library {root.Label ?? root.Path}.";
        }
        return null;
    }

    /// <summary>What a library of this kind is for, in a few words.</summary>
    public static string Describe(LibraryKind kind) => kind switch
    {
        LibraryKind.PersonalMedia => "Photos & videos",
        LibraryKind.Movies => "Movies and TV",
        LibraryKind.Music => "Music",
        LibraryKind.Documents => "Documents",
        LibraryKind.Downloads => "Downloads",
        LibraryKind.Custom => "Your own library",
        _ => "Kept out of the libraries",
    };
}
