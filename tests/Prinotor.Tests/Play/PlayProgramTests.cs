using System.Diagnostics;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;

namespace Prinotor.Tests.Play;

/// <summary>The program's media endpoints as Program.cs maps them, over a library in a temp data folder.</summary>
[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class PlayProgramTests
{
    [Fact]
    public async Task AVideoTheBrowserCantPlayIsStreamedAsMp4ThroughFfmpeg()
    {
        await using var app = new TestProgram();
        await app.Client.GetAsync("/");   // the session cookie /media asks for
        var root = app.AddRoot(LibraryKind.Movies, "movies", "Movies");
        using (var make = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=10", "-t", "2",
            "-c:v", "mpeg4", Path.Combine(root.Path, "old.avi")])) make.WaitForExit();
        var film = app.Get<CatalogDb>().AddMedia(root.Id, "old.avi", MediaKind.Video, new FileInfo(Path.Combine(root.Path, "old.avi")).Length, DateTime.UtcNow);

        using var answer = await app.Client.GetAsync($"/media/{film.Id}/transcode?start=1");
        Assert.Equal("video/mp4", answer.Content.Headers.ContentType?.MediaType);
        var bytes = await answer.Content.ReadAsByteArrayAsync();
        Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(bytes, 4, 4));
    }
}
