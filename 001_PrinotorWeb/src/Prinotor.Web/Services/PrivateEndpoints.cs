using Prinotor.Core.Model;
using Microsoft.Net.Http.Headers;

namespace Prinotor.Web.Services;

/// <summary>
/// The copy's media endpoints: files, thumbnails and previews from an unlocked vault.
/// </summary>
public static class PrivateEndpoints {
    /// <summary>How wide a thumbnail is made.</summary>
    public const int ThumbWidth = 320;

    public static void MapPrivateEndpoints(this WebApplication app) {
        var group = app.MapGroup("/media/private/{token}/{id:int}");

        // The id in the route isn't used. The lock applies to the whole session named by the
        // token.
        group.MapPost("/lock", (string token, int id, PrivateVaultService vault) => {
            vault.Lock(token);
            return Results.NoContent();
        });

        group.MapGet("/file", (string token, int id, HttpContext ctx, PrivateVaultService vault) => {
            // Set before any result, so 404s are no-store too, and vault content isn't kept by
            // browser or proxy caches.
            NoStore(ctx);
            var session = vault.Get(token);
            // An unknown token and an unknown id both answer 404.
            if (session is null || vault.Open(session, id) is not { } stream) {
                return Results.NotFound();
            }
            // Range processing lets a video seek without loading the whole file.
            return Results.File(stream, WebMedia.ContentType(Path.GetExtension(stream.Name)), enableRangeProcessing: true);
        });

        group.MapGet("/thumb", async (string token, int id, HttpContext ctx, PrivateVaultService vault, ImageService images, Ffmpeg ffmpeg) => {
            NoStore(ctx);
            var session = vault.Get(token);
            if (session is null) {
                return Results.NotFound();
            }
            // The grid asks for the same thumbnails again; each session keeps the ones it has made.
            if (session.CachedThumb(id) is { } cached) {
                return Results.Bytes(cached, "image/jpeg");
            }
            // A video's thumbnail is a frame taken from it.
            byte[]? data = PrivateVaultService.KindOf(session, id) switch {
                MediaKind.Photo => await images.DecodeUncachedAsync(() => vault.Open(session, id) ?? throw new FileNotFoundException(), ThumbWidth),
                MediaKind.Video => PrivateVaultService.FullPathOf(session, id) is { } path
                    ? await ffmpeg.VideoFrameAsync(path, ThumbWidth, ctx.RequestAborted) : null,
                _ => null,
            };
            // Checked again after the awaits. If the session was locked while decoding, the
            // thumbnail is neither cached nor returned.
            if (data is null || session.IsLocked) {
                return Results.NotFound();
            }
            session.CacheThumb(id, data);
            return Results.Bytes(data, "image/jpeg");
        });

        // Not cached: large previews are fetched on demand, a few at a time.
        group.MapGet("/preview", async (string token, int id, HttpContext ctx, PrivateVaultService vault, ImageService images) => {
            NoStore(ctx);
            var session = vault.Get(token);
            // Only photos get previews. Videos, unknown ids and failed decodes all answer 404.
            if (session is null || PrivateVaultService.KindOf(session, id) != MediaKind.Photo
                || await images.DecodeUncachedAsync(() => vault.Open(session, id) ?? throw new FileNotFoundException(), ImageService.PreviewSide, true) is not { } data) {
                return Results.NotFound();
            }
            return Results.Bytes(data, "image/jpeg");
        });
    }

    private static void NoStore(HttpContext ctx) {
        ctx.Response.Headers.CacheControl = "no-store";
        ctx.Response.Headers.Pragma = "no-cache"; // for older caches
    }
}
