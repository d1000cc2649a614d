/*
 * Maps an owner-only GET endpoint that returns a JPEG thumbnail of a held photo. It answers 403
 * for other roles, and 404 for folders, missing files, non-previewable types or failed decodes.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

public static class RecentlyDeletedEndpoints
{
    public static void MapRecentlyDeletedEndpoints(this WebApplication app)
    {
        app.MapGet("/recently-deleted/{id:long}/thumb", async (long id, HttpContext ctx,
            CatalogDb catalog, ImageService images) =>
        {
            if (Prinotor.Core.Profiles.ViewerScope.Role != Prinotor.Core.Profiles.ProfileRole.Owner)
                return Results.StatusCode(403);
            var item = catalog.GetDeletedItem(id);
            if (item is null || item.IsFolder || !File.Exists(item.HeldPath))
                return Results.NotFound();
            if (!MediaTypes.CanPreviewPhoto(Path.GetExtension(item.HeldPath)))
                return Results.NotFound();
            // Opening with ReadWrite and Delete sharing lets a restore or erase move or delete the
            // file while it is being read.
            byte[]? bytes = await images.DecodeUncachedAsync(() =>
                    new FileStream(item.HeldPath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete), ImageService.ThumbSide).ConfigureAwait(false);
            if (bytes is null) return Results.NotFound();
            // The cache is private and lasts one hour.
            ctx.Response.Headers.CacheControl = "private, max-age=3600";
            return Results.Bytes(bytes, "image/jpeg");
        });
    }
}
