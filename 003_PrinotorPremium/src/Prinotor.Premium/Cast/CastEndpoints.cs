using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Prinotor.Premium.Cast;

/// <summary>
/// Serving the casting links: ranged file bytes for a device's own player,
/// and a stream through ffmpeg for everything it can't decode.
/// </summary>
/// <remarks>
/// The cast listener is its own tiny server (TVs don't speak TLS well enough to
/// trust Prinotor's certificate, and the main one is HTTPS-only), and ranged reads
/// plus a child process read more cleanly written out than shaped into an action result.
/// </remarks>
public static class CastEndpoints
{
    public static void MapCastEndpoints(this IEndpointRouteBuilder app)
    {
        // HEAD is accepted alongside GET because devices probe a link before they play it.
        app.MapMethods("/cast/{token}/{name}", new[] { HttpMethods.Get, HttpMethods.Head }, (string token, string name, HttpContext ctx) => ServeAsync(ctx, token, name, ctx.RequestServices));
    }

    /// <summary>Entry from the cast listener, which parses the path itself rather than carrying Minimal API plumbing.</summary>
    public static async Task HandleAsync(HttpContext ctx, IServiceProvider services)
    {
        // A path of "/cast/{token}/{name}" splits into exactly three parts, and any other shape
        // gets a 404.
        var parts = (ctx.Request.Path.Value ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
        // && binds tighter than ||, so the last test means "neither GET nor HEAD".
        if (parts.Length != 3 || parts[0] != "cast" || !HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method))
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // The name is unescaped here so it can be compared with the link's FileName below, just as
        // the routed entry compares it.
        await ServeAsync(ctx, parts[1], Uri.UnescapeDataString(parts[2]), services);
    }

    public static async Task ServeAsync(HttpContext ctx, string token, string name, IServiceProvider services)
    {
        var links = services.GetRequiredService<CastLinks>();
        var catalog = services.GetRequiredService<CatalogDb>();
        var roots = services.GetRequiredService<RootRegistry>();

        var link = links.Get(token);
        // The token alone isn't enough: the name must match the link's FileName ordinally as well.
        if (link is null || !string.Equals(link.FileName, name, StringComparison.Ordinal))
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;  // expired, or revoked
            return;
        }

        // Ownership earned the link; serving the bytes is the owner acting as themselves.
        MediaFile? file;
        LibraryRoot? root;
        // The owner scope covers only these two lookups and has ended before any byte is written.
        using (ViewerScope.AsOwner())
        {
            file = catalog.GetMedia(link.MediaId);
            root = file is null ? null : roots.Get(file.RootId);
        }

        // Reserved or offline roots answer the same 404 as a bad token, so a device can't tell the
        // cases apart.
        if (file is null || file.IsMissing || root is null || root.Kind == LibraryKind.Reserved || !roots.IsOnline(root.Id))
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        var headers = ctx.Response.Headers;
        headers.CacheControl = "no-store";
        headers.AccessControlAllowOrigin = "*";  // the Chromecast's receiver pages are not ours to configure
        headers["transferMode.dlna.org"] = file.Kind == MediaKind.Photo ? "Interactive" : "Streaming";
        // The second argument is true only for a transcoded audio or video stream; a converted
        // photo is a finished JPEG.
        headers["contentFeatures.dlna.org"] = DlnaXml.ContentFeatures(link.ContentType, link.Convert && file.Kind != MediaKind.Photo);

        // This path ignores Range headers and sends the whole preview.
        if (file.Kind == MediaKind.Photo && link.Convert)
        {
            // An image the device can't decode goes out as the same JPEG preview the app shows.
            var bytes = await services.GetRequiredService<ImageService>().PreviewAsync(file, root);
            if (bytes is null)
            {
                ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            await Results.Bytes(bytes, "image/jpeg").ExecuteAsync(ctx);
            return;
        }

        if (link.Convert)
        {
            await StreamConvertedAsync(ctx, link, file, root, services);
            return;
        }

        FileStream source;
        try
        {
            source = PathGuard.OpenRead(root.Path, file.RelativePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;  // gone since the last scan
            return;
        }

        // Range processing lets the device seek by requesting byte ranges, which the transcoded
        // path can't offer.
        await Results.File(source, link.ContentType, lastModified: file.ModifiedUtc, enableRangeProcessing: true).ExecuteAsync(ctx);
    }

    private static async Task StreamConvertedAsync(HttpContext ctx, CastLink link, MediaFile file, LibraryRoot root, IServiceProvider services)
    {
        var ffmpeg = services.GetRequiredService<Ffmpeg>();
        if (!ffmpeg.IsAvailable)
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        string path;
        try
        {
            path = PathGuard.Resolve(root.Path, file.RelativePath);
        }
        catch (PathGuardException)
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // No Content-Length is set, because the length isn't known until ffmpeg finishes.
        ctx.Response.ContentType = link.ContentType;
        if (HttpMethods.IsHead(ctx.Request.Method))
        {
            return;  // the header a device's "supported?" check wants
        }

        var audio = file.Kind == MediaKind.Audio;
        var (container, _, _) = CastFormats.ConvertedVideo(link.Target);
        // A transcoded stream can't be seeked with ranges, so its start position is fixed into the
        // link when it is created.
        using var process = ffmpeg.StartTranscode(path, audio, link.StartSeconds, container);

        try
        {
            // Cancelling on RequestAborted ends the copy as soon as the device disconnects.
            await process.StandardOutput.BaseStream.CopyToAsync(ctx.Response.Body, ctx.RequestAborted);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException)
        {
            // The TV paused, seeked, or left. ffmpeg dies with the request rather than
            // pinning the machine encoding for nobody.
        }
        finally
        {
            // This runs after a normal finish too, so no encoder outlives its request.
            Ffmpeg.TryKill(process);
        }
    }
}
