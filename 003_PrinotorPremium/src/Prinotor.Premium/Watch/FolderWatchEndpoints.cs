/*
 * Serves the owner a JPEG preview of one file the folder-watch service lists as waiting, found by
 * folder id and list position.
 */
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Prinotor.Core.Profiles;

namespace Prinotor.Premium.Watch;

/// <summary>A preview of an image sitting in a watched folder, for the owner only. Only a file the
/// service has reported as waiting is answered for.</summary>
public static class FolderWatchEndpoints
{
    public static void MapFolderWatchEndpoints(this WebApplication app)
    {
        // index refers to WaitingIn's current snapshot, which is rebuilt on each background check.
        app.MapGet("/watched/{id}/{index:int}", async (string id, int index, HttpContext ctx,
            FolderWatchService watch, ImageService images) =>
        {
            if (ViewerScope.Role != ProfileRole.Owner) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var files = watch.WaitingIn(id);
            // Out-of-range indexes, non-photos and files deleted since the last check all answer
            // 404.
            if (index < 0 || index >= files.Count || files[index].Kind != Prinotor.Core.Model.MediaKind.Photo
                || !File.Exists(files[index].Path))
                return Results.NotFound();

            string path = files[index].Path;
            // Sharing read, write and delete lets the watched file stay writable and removable
            // while it is decoded.
            var bytes = await images.DecodeUncachedAsync(
                () => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete),
                240, false);
            if (bytes is null) return Results.NotFound();
            // no-store keeps this private preview out of caches.
            ctx.Response.Headers.CacheControl = "private, no-store";
            return Results.Bytes(bytes, "image/jpeg");
        });
    }
}
