using Prinotor.Core.Model;

namespace Prinotor.Core.Profiles;

/// <summary>
/// What one profile is allowed to see: the roots, minus anything inside a blocked folder,
/// minus anything explicitly blocked.
/// </summary>
public sealed class ViewerFilter
{
    /// <summary>
    /// Sets of the root and media ids. A profile sees nothing outside an allowed root.
    /// </summary>
    private readonly IReadOnlySet<long> _roots;
    private readonly IReadOnlyList<(long RootId, string Prefix)> _folders;
    private readonly IReadOnlySet<long> _blockedMedia;

    public ViewerFilter(IEnumerable<long> allowedRoots,
                        IEnumerable<(long RootId, string Folder)> blockedFolders,
                        IEnumerable<long> blockedMedia)
    {
        _roots = allowedRoots.ToHashSet();
        // Blocked folders are stored without outer slashes and with backslashes, so that they
        // compare with RelativePath after the same replace. A blank folder would hide a whole
        // root, so it is dropped.
        _folders = blockedFolders
            .Select(f => (f.RootId, Prefix: f.Folder.Trim().Trim('\\', '/').Replace('/', '\\')))
            .Where(f => f.Prefix.Length > 0)
            .ToList();
        _blockedMedia = blockedMedia.ToHashSet();
    }

    public bool AllowsRoot(long rootId) => _roots.Contains(rootId);

    public bool Allows(MediaFile f)
    {
        if (!_roots.Contains(f.RootId) || _blockedMedia.Contains(f.Id)) return false;
        // The match is on the prefix plus a separator, without regard to case. Blocking "Trip"
        // hides "Trip\a.jpg" but not "Trips\a.jpg".
        foreach (var (rootId, prefix) in _folders)
            if (rootId == f.RootId
                && f.RelativePath.Replace('/', '\\').StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }

    public static ViewerFilter Nothing { get; } = new([], [], []);
}

/// <summary>
/// One profile's identity as far as content goes: what it is, and what it is allowed to see.
/// </summary>
public sealed record ViewerContext(
    long ProfileId,
    ProfileRole Role,
    ViewerFilter Filter,
    bool ViewOnly = false)
{
    /// <summary>
    /// No root is allowed, so this context sees nothing.
    /// </summary>
    public static ViewerContext Nothing { get; } =
        new(-1, ProfileRole.Nobody, ViewerFilter.Nothing);
}
