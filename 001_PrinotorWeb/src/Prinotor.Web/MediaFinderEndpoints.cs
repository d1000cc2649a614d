using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

public static class MediaFinderEndpoints
{
    /// <summary>Photo thumbnails for the media finder — the finder's samples live outside the library and the data
    ///    folder, so the library's own <c>/thumb</c> won't serve them. Admins only.</summary>
    public static void MapMediaFinderEndpoints(this Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/find-media/sample/{folder:int}/{sample:int}",
            async (int folder, int sample, HttpContext ctx, MediaFinderService finder, ImageService images) =>
            {
                // Only the Owner role gets a thumbnail. Any other role is refused before any path
                // is looked up.
                if (ViewerScope.Role != ProfileRole.Owner) return Results.StatusCode(StatusCodes.Status403Forbidden);

                var path = finder.Sample(folder, sample);
                // Sample gives null when there is no finished look or an index is out of range.
                // The file can also have vanished since the look.
                if (path is null || !File.Exists(path)) return Results.NotFound();

                // 240px is plenty for the finder grid's cells.
                var bytes = await images.DecodeUncachedAsync(() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), 240);
                // Null means the file couldn't be decoded as an image, and that is answered as not
                // found.
                if (bytes is null) return Results.NotFound();

                ctx.Response.Headers.CacheControl = "private, no-store"; // samples come from outside the library; nothing to keep cached
                return Results.Bytes(bytes, "image/jpeg");
            });
    }
}
