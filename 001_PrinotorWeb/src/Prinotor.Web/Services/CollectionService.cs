using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>
/// Albums, playlists and other collections of library files. Kids profiles can look but not change them.
/// </summary>
public sealed class CollectionService(CatalogDb catalog)
{
    private readonly CatalogDb db = catalog;

    /// <summary>Raised whenever one is added, changed, removed or reordered, so pages refresh.</summary>
    public event Action? Changed;

    /// <summary>
    /// Each filter below calls All() again, so every call reads the catalogue afresh and nothing is
    /// cached here.
    /// </summary>
    public IReadOnlyList<MediaCollection> All() => db.GetCollections();
    public IReadOnlyList<MediaCollection> Movies() => All().Where(c => c.Kind is CollectionKind.Season or CollectionKind.Playlist).ToList();
    public IReadOnlyList<MediaCollection> Albums() => All().Where(c => c.Kind == CollectionKind.Album).ToList();
    public IReadOnlyList<MediaCollection> DocFolders() => All().Where(c => c.Kind == CollectionKind.DocFolder).ToList();

    public IReadOnlyList<CollectionItem> Items(long id) => db.GetCollectionItems(id);

    public Dictionary<long, List<string>> NamesByMedia() => db.GetCollectionNamesByMedia();

    /// <summary>
    /// Numbered parts, which here means a run of television (S01E04), make it Movies;
    /// anything else is a MovieCollection.
    /// </summary>
    public static CollectionKind Guess(IEnumerable<MediaFile> files)
    {
        // One file whose label starts with 'S' or 'E' is enough to make the whole set a Season. An
        // empty set, or one with no such label, gives Playlist.
        return files.Any(f => CollectionRules.Label(f.FileName).StartsWith('S') || CollectionRules.Label(f.FileName).StartsWith('E'))
            ? CollectionKind.Season : CollectionKind.Playlist;
    }

    public long Create(string name, CollectionKind kind)
    {
        // The kids check comes before the write, and every mutating method below makes the same
        // check.
        ViewerScope.DenyKids("change albums and playlists");
        return Notify(db.CreateCollection(name, kind));
    }

    public void Update(long id, string name, CollectionKind kind)
    {
        ViewerScope.DenyKids("change albums and playlists");
        db.UpdateCollection(id, name, kind);
        Changed?.Invoke();
    }

    public void Delete(long id)
    {
        ViewerScope.DenyKids("change albums and playlists");
        db.DeleteCollection(id);
        Changed?.Invoke();
    }

    public int Add(long id, IEnumerable<MediaFile> files)
    {
        ViewerScope.DenyKids("change albums and playlists");
        return Notify(db.AddToCollection(id, files));
    }

    public void Remove(long id, IEnumerable<long> mediaIds)
    {
        ViewerScope.DenyKids("change albums and playlists");
        db.RemoveFromCollection(id, mediaIds);
        Changed?.Invoke();
    }

    public void Reorder(long id, IReadOnlyList<long> mediaIds)
    {
        ViewerScope.DenyKids("change albums and playlists");
        db.ReorderCollection(id, mediaIds);
        Changed?.Invoke();
    }

    /// <summary>Not for kids profiles. Naming an album's parts is the same kind of editing a playlist is.</summary>
    public void SetLabel(long id, long mediaId, string label)
    {
        ViewerScope.DenyKids("change albums and playlists");
        db.SetCollectionLabel(id, mediaId, label);
        Changed?.Invoke();
    }

    /// <summary>
    /// Lets Create and Add raise Changed and still return the catalogue's result in one expression.
    /// Handlers run before the caller gets the value.
    /// </summary>
    private T Notify<T>(T value)
    {
        Changed?.Invoke();
        return value;
    }
}
