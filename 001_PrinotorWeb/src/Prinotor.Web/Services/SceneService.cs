using Prinotor.Core.Catalog;
using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// Marked scenes for the player; the write path is a grown-up gate.
public sealed class SceneService(CatalogDb catalog)
{
    /// <summary>
    /// Carries the media id whose scenes changed. It is raised only after a save or delete
    /// completes.
    /// </summary>
    public event Action<long>? Changed;

    public IReadOnlyList<VideoScene> Get(long mediaId)
    {
        return catalog.GetScenes(mediaId);
    }

    /// Marked-scene counts, by video id.
    public Dictionary<long, int> Counts()
    {
        return catalog.GetSceneCounts();
    }

    public long Save(long mediaId, VideoScene scene)
    {
        // Checked before the write, so a kid viewer changes nothing and raises no event.
        ViewerScope.DenyKids("change marked scenes");
        var id = catalog.SaveScene(mediaId, scene);
        Changed?.Invoke(mediaId);
        return id;
    }

    public void Delete(long mediaId, long sceneId)
    {
        ViewerScope.DenyKids("change marked scenes");
        catalog.DeleteScene(mediaId, sceneId);
        Changed?.Invoke(mediaId);
    }
}
