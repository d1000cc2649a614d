using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Prinotor.Premium.Subtitles;

public static class SubtitleEndpoints
{
    public static void MapSubtitleEndpoints(this WebApplication app)
    {
        // The track id decides where the text comes from; one that names nothing is 404.
        // Malformed ids are 404 rather than 400: there is nothing to ask *for* again.
        app.MapGet("/media/{id:long}/subtitles/{track}.vtt", async (long id, string track, double? shift,
                HttpContext ctx, SubtitleService subs) =>
        {
            // Ids are built as a letter and a number ("f0", "s12"), so anything shorter or longer
            // is refused before touching disk or starting ffmpeg.
            if (track.Length is < 2 or > 6) return Results.NotFound();

            // Clamped to an hour either way.
            var vtt = await subs.WebVttAsync(id, track, Math.Clamp(shift ?? 0, -3600, 3600), ctx.RequestAborted);
            if (vtt is null) return Results.NotFound();

            // Each response depends on the shift in the query and on files that may change, so
            // none of it is kept.
            ctx.Response.Headers.CacheControl = "no-store";
            return Results.Text(vtt, "text/vtt; charset=utf-8");
        });
    }
}
