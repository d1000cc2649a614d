using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;

namespace Prinotor.Web.Services;

/// <summary>
/// The endpoints the browser fetches media from, plus the ranking-editor crops.
///
/// An item in a PRIVATE library is indistinguishable from a missing one, as is an item
/// whose source is not online: both answer 404.
/// </summary>
public static class MediaEndpoints
{
    public static void MapMediaEndpoints(this WebApplication app)
    {
        // =====================================================================
        // Ranking-editor crops.
        // =====================================================================

        // The stored crop of one reference, as a JPEG.
        app.MapGet("/media/refs/{refId:long}/crop", (long refId, CatalogDb catalog) =>
        {
            var jpeg = catalog.GetReferenceCrop(refId);
            return jpeg is null ? Results.NotFound() : Results.Bytes(jpeg, "image/jpeg");
        });

        // What one edit looks like before it is saved, rendered by the editor session.
        // 404 once the session or its preview has gone.
        app.MapGet("/media/edit/{session:guid}/preview", async (Guid session, HttpContext ctx, PhotoEditor editor) =>
        {
            var rendered = await editor.PreviewAsync(session);
            // A null result is answered as gone.
            if (rendered is not (var jpeg, var contentType))
            {
                return Results.NotFound();
            }

            // The same URL shows a different picture after each edit, so nothing may be cached.
            ctx.Response.Headers.CacheControl = "no-store";
            return Results.Bytes(jpeg, contentType);
        });

        var media = app.MapGroup("/media/{id:long}");

        media.MapGet("/file", (long id, CatalogDb catalog, RootRegistry roots) =>
        {
            // Lookup answers null for a file marked missing, for a root that is gone or Reserved,
            // and for an offline one. All of these become 404.
            var hit = Lookup(id, catalog, roots);
            if (hit is null)
            {
                return Results.NotFound();
            }
            // A file that cannot be opened is also a 404, not an error.
            var stream = TryOpen(hit);
            if (stream is null)
            {
                return Results.NotFound();
            }
            // The ETag is derived from the image service's key for the file.
            return Results.File(
                stream,
                WebMedia.ContentType(hit.File.Extension),
                lastModified: hit.File.ModifiedUtc,
                entityTag: new Microsoft.Net.Http.Headers.EntityTagHeaderValue($"\"{ImageService.Key(hit.File, "f").GetHashCode():x}\""),
                enableRangeProcessing: true);
        });

        media.MapGet("/thumb", async (long id, HttpContext ctx, CatalogDb catalog, RootRegistry roots,
            ImageService images) =>
        {
            var hit = Lookup(id, catalog, roots);
            if (hit is null)
            {
                return Results.NotFound();
            }
            var thumb = await images.ThumbnailAsync(hit.File, hit.Root, ctx.RequestAborted);
            if (thumb is null)
            {
                return Results.NotFound();
            }
            // 604800 seconds is seven days; private keeps shared caches from storing it.
            ctx.Response.Headers.CacheControl = "private, max-age=604800";
            return Results.Bytes(thumb, "image/jpeg");
        });

        media.MapGet("/preview", async (long id, CatalogDb catalog, RootRegistry roots,
            ImageService images) =>
        {
            var hit = Lookup(id, catalog, roots);
            // Photos only; other kinds get a 404 here.
            if (hit is null || hit.File.Kind != MediaKind.Photo)
            {
                return Results.NotFound();
            }
            // Browser-renderable originals are served as-is: the client scales them to the
            // window. Anything else goes through the preview pipeline as a JPEG.
            if (WebMedia.BrowserShowsImage(hit.File.Extension))
            {
                var original = TryOpen(hit);
                return original is null
                    ? Results.NotFound()
                    : Results.File(original, WebMedia.ContentType(hit.File.Extension), enableRangeProcessing: false);
            }
            var preview = await images.PreviewAsync(hit.File, hit.Root);
            return preview is null ? Results.NotFound() : Results.Bytes(preview, "image/jpeg");
        });

        // ----- On-the-fly transcoding -------------------------------------------------

        media.MapGet("/transcode", async (long id, double? start, HttpContext ctx, CatalogDb catalog,
            RootRegistry roots, Ffmpeg ffmpeg, FileLog log) =>
        {
            // A separate status lets a client tell a missing transcoder from a missing item.
            if (!ffmpeg.IsAvailable)
            {
                return Results.StatusCode(StatusCodes.Status501NotImplemented);
            }
            var hit = Lookup(id, catalog, roots);
            if (hit is null || !WebMedia.IsPlayable(hit.File))
            {
                return Results.NotFound();
            }
            string source;
            try
            {
                // A path PathGuard refuses is answered like a missing item.
                source = PathGuard.Resolve(hit.Root.Path, hit.File.RelativePath);
            }
            catch (PathGuardException)
            {
                return Results.NotFound();
            }

            var audioOnly = hit.File.Kind == MediaKind.Audio;
            // A negative or absent start becomes 0.
            var process = ffmpeg.StartTranscode(source, audioOnly, Math.Max(0, start ?? 0), "mp4");
            try
            {
                ctx.Response.ContentType = audioOnly ? "audio/mpeg" : "video/mp4";
                ctx.Response.Headers.CacheControl = "no-store";
                try
                {
                    // Straight through as it is produced, so playback can start before
                    // the transcode finishes.
                    await process.StandardOutput.BaseStream.CopyToAsync(ctx.Response.Body, ctx.RequestAborted);
                }
                catch (OperationCanceledException)
                {
                    // The browser stopped asking. Expected whenever someone scrubs.
                }
                catch (IOException)
                {
                    // The browser closed the connection mid-write. Same as above.
                }
                catch (Exception ex)
                {
                    log.Error(ex, $"Transcoding media #{id}");
                }
                finally
                {
                    // Runs on every outcome, so the ffmpeg process does not outlive the request
                    // when the browser leaves early.
                    Ffmpeg.TryKill(process);
                }
                // The body is already written; Empty adds nothing to it.
                return Results.Empty;
            }
            finally
            {
                process?.Dispose();
            }
        });
    }

    internal static FileStream? TryOpen(Hit hit)
    {
        // Only IO and access errors become null; anything else propagates to the caller.
        try
        {
            // A fixed 64 KB buffer for every read.
            return PathGuard.OpenRead(hit.Root.Path, hit.File.RelativePath, 64 * 1024);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static Hit? Lookup(long id, CatalogDb catalog, RootRegistry roots)
    {
        var file = catalog.GetMedia(id);
        if (file is null || file.IsMissing)
        {
            return null;
        }
        var root = roots.Get(file.RootId);
        // A Reserved root never serves media, even when online.
        if (root is null || root.Kind == LibraryKind.Reserved || !roots.IsOnline(root.Id))
        {
            return null;
        }
        return new Hit(file, root);
    }

    internal sealed record Hit(MediaFile File, LibraryRoot Root);
}
