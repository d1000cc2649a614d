using Prinotor.Core.Catalog;
using Prinotor.Core.Policy;

namespace Prinotor.Web.Services;

/// <summary>
/// The download links <see cref="Downloader"/> hands the browser: one file as itself, or a ticket's files as one zip
/// (or the bytes it carries). A file that is missing, offline or in a reserved folder answers 404, as on the
/// media endpoints.
/// </summary>
public static class DownloadEndpoints
{
    public static void MapDownloadEndpoints(this WebApplication app)
    {
        app.MapGet("/media/{id:long}/download", (long id, CatalogDb catalog, RootRegistry roots) =>
            MediaEndpoints.Lookup(id, catalog, roots) is { } hit && MediaEndpoints.TryOpen(hit) is { } stream
                ? Results.File(stream, WebMedia.ContentType(hit.File.Extension), hit.File.FileName, hit.File.ModifiedUtc, enableRangeProcessing: true)
                : Results.NotFound());

        app.MapGet("/media/download/{token}", async (string token, HttpContext ctx, DownloadTickets tickets,
            CatalogDb catalog, RootRegistry roots) =>
        {
            if (tickets.Get(token) is not { } ticket)
            {
                ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            if (ticket.Bytes is { } bytes)
            {
                await Results.File(bytes, ticket.ContentType, ticket.Name).ExecuteAsync(ctx);
                return;
            }
            var files = ticket.MediaIds!.Select(id => MediaEndpoints.Lookup(id, catalog, roots)).OfType<MediaEndpoints.Hit>()
                .Select(h => (h.File.FileName, (Func<Stream>)(() => PathGuard.OpenRead(h.Root.Path, h.File.RelativePath, 64 * 1024))));
            // ZipArchive writes each entry's trailer synchronously when the entry closes.
            ctx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpBodyControlFeature>()!.AllowSynchronousIO = true;
            ctx.Response.ContentType = "application/zip";
            var disposition = new Microsoft.Net.Http.Headers.ContentDispositionHeaderValue("attachment");
            disposition.SetHttpFileName(ticket.Name);
            ctx.Response.Headers.ContentDisposition = disposition.ToString();
            await DownloadTickets.WriteZipAsync(ctx.Response.Body, files, ctx.RequestAborted);
        });
    }
}
