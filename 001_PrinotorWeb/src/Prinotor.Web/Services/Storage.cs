using Prinotor.Core.Catalog;
using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

/// <summary>Where the room went.</summary>
public static class Storage
{
    /// <summary>The biggest files the catalog knows, largest first.</summary>
    public static List<MediaFile> Biggest(CatalogDb catalog, RootRegistry roots, int count = 40)
    {
        // A file whose root is gone is nothing to act on, and one in a watched folder is an input.
        var all = catalog.QueryMedia(new CatalogDb.MediaQuery { IncludeMissing = false })
            .Where(f => roots.Get(f.RootId) is { } r && r.Kind != LibraryKind.Reserved);
        // The sort is stable, so files of equal size keep the catalog's query order.
        return all.OrderByDescending(f => f.Size).Take(count).ToList();
    }
}
