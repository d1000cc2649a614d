using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>What the Smart Albums drawer needs from the album-idea catalog.</summary>
public interface IAlbumIdeas
{
    event Action Changed;
    IReadOnlyList<AlbumIdeaName> All();
    IReadOnlyList<AlbumIdeaName> ForViewer();
    int Refresh();
}

/// <summary>Stand-in used when there is no album-idea catalog: nothing changes,
/// every list is empty and a refresh finds nothing.</summary>
public sealed class NoAlbumIdeas : IAlbumIdeas
{
    /// <summary>
    /// Empty accessors discard subscribers, so Changed never fires and no handler stays referenced
    /// by this instance.
    /// </summary>
    public event Action? Changed { add { } remove { } }
    public IReadOnlyList<AlbumIdeaName> All() => [];
    public IReadOnlyList<AlbumIdeaName> ForViewer() => [];
    public int Refresh() => 0;
}
