namespace Prinotor.Core.Policy;

/// <summary>A path that would leave its root, or pass through a link, was refused.</summary>
public sealed class PathGuardException(string message) : IOException(message);

/// <summary>
/// Turns a catalog's relative path back into a real one, and refuses any that leaves its root
/// ("..", a rooted path) or runs through a junction or symbolic link.
/// </summary>
public static class PathGuard
{
    /// <summary>The full path of an existing or expected file inside root.</summary>
    public static string Resolve(string root, string relativePath)
    {
        string rootFull = RootPolicy.Normalize(root);
        string rel = (relativePath ?? "").Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(rel)) throw new PathGuardException($"\"{relativePath}\" is not inside its library.");
        string full = RootPolicy.Normalize(Path.Combine(rootFull, rel));
        if (!RootPolicy.IsWithin(rootFull, full)) throw new PathGuardException($"\"{relativePath}\" leaves its library.");
        // No folder between the root and the file may be a redirection.
        for (var dir = Path.GetDirectoryName(full); dir is not null && dir.Length > rootFull.Length; dir = Path.GetDirectoryName(dir))
            if (Directory.Exists(dir) && new DirectoryInfo(dir).Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new PathGuardException($"\"{relativePath}\" passes through a link.");
        return full;
    }

    /// <summary>Like <see cref="Resolve"/>, for a file about to be written: the target itself must not be a link.</summary>
    public static string ResolveDestination(string root, string relativePath)
    {
        string full = Resolve(root, relativePath);
        if (File.Exists(full) && new FileInfo(full).Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new PathGuardException($"\"{relativePath}\" is a link.");
        return full;
    }

    /// <summary>Opens a file inside root for reading, shared with other readers and writers.</summary>
    public static FileStream OpenRead(string root, string relativePath, int bufferSize = 4096)
    {
        string full = ResolveDestination(root, relativePath);
        return new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize);
    }

    /// <summary>A name made safe to use as one file or folder name.</summary>
    public static string SafeSegment(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['\\', '/', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        string clean = new string((name ?? "").Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().Trim('.');
        return clean.Length == 0 ? "_" : clean.Length > 120 ? clean[..120].TrimEnd() : clean;
    }
}
