using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Prinotor.Premium.People;

/// <summary>
/// Square face thumbnails, cut fresh from the media each time and cached like every other
/// media URL (PEOPLE.md §9.5) — the People grid and the naming prompt both point at it.
/// </summary>
public static class FaceEndpoints
{
    public static void MapFaceEndpoints(this Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/media/faces/{faceId:long}/crop", async (long faceId, HttpContext ctx, FaceService faces) =>
        {
            var jpeg = await faces.FaceCropAsync(faceId);
            // A null crop answers 404 and skips the cache header, so a missing face is never
            // cached for a day.
            if (jpeg == null)
                return Results.NotFound();
            // One day, 86400 seconds, private to this browser.
            ctx.Response.Headers.CacheControl = "private, max-age=86400";
            return Results.Bytes(jpeg, "image/jpeg");
        });
    }
}
