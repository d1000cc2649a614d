using Prinotor.Core.Catalog;

namespace Prinotor.Web.Services;

/// <summary>
/// The current profile's favorites (the heart), kept in the catalog, raising a signal when one changes so every
/// view that shows a heart can repaint.
/// </summary>
public sealed class FavoriteService(CatalogDb catalog)
{
    /// <summary>A file was starred (true) or un-starred (false).</summary>
    public event Action<long, bool>? Changed;

    /// <summary>The ids of the current profile's favorites.</summary>
    public HashSet<long> All() => catalog.GetFavorites();

    public bool IsFavorite(long mediaId) => catalog.IsFavorite(mediaId);

    /// <summary>Star, or un-star if it's starred already. Returns whether it's a favorite afterwards.</summary>
    public bool Toggle(long mediaId)
    {
        var on = !IsFavorite(mediaId);
        catalog.SetFavorite(mediaId, on);
        Changed?.Invoke(mediaId, on);
        return on;
    }
}
