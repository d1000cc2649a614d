namespace Prinotor.Web.Services;

using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

/// <summary>
/// The browser's upload sink: each "Add photos" / "Add folder" pick posts to its ticket's folder
/// in the <see cref="UploadInbox"/>. Plain endpoints—not part of the Razor page, and antiforgery
/// is off since the LAN model has no login for a token to come from.
/// </summary>
public static class UploadEndpoints
{
    public static void MapUploadEndpoints(this IEndpointRouteBuilder app)
    {
        // The ticket comes from the path; i, name and modified come from the query string. Each i
        // gets its own subfolder, so a batch holds one file per folder, which is how
        // UploadInbox.Items reads it back.
        app.MapPost("/upload/{ticket}", async (string ticket, int i, string? name,
                long? modified, HttpContext ctx, UploadInbox inbox) =>
        {
            var folder = inbox.FolderOf(ticket);
            // An unknown or malformed ticket is refused before anything touches the disk.
            if (folder is null) return Results.NotFound();
            if (!ctx.Request.HasFormContentType || ctx.Request.Form.Files.Count == 0)
                return Results.BadRequest();
            // Only the first file of the form is kept; one post carries one file.
            var file = ctx.Request.Form.Files[0];

            var dir = Path.Combine(folder, i.ToString());
            Directory.CreateDirectory(dir);
            // Keeps only the last path segment of the browser's name, so the file lands directly
            // in dir.
            var filename = Path.GetFileName(file.FileName);
            // FileMode.Create overwrites, so a re-posted index replaces its earlier copy.
            await using (var output = new FileStream(Path.Combine(dir, filename), FileMode.Create))
                await file.CopyToAsync(output);

            // The picker's mtime goes on the copy, since the browser has no creation time to offer.
            if (modified is { } ms)
                File.SetLastWriteTimeUtc(Path.Combine(dir, filename),
                                         DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime);
            return Results.Ok();
        }).DisableAntiforgery();
    }
}
