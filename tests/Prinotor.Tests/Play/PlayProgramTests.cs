using System.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Play;

/// <summary>The program's media endpoints as Program.cs maps them, over a library in a temp data folder.</summary>
[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class PlayProgramTests
{
    [Fact]
    public async Task AVideoTheBrowserCantPlayIsStreamedAsMp4ThroughFfmpeg()
    {
        using var dir = new TempFolder();
        var movies = Directory.CreateDirectory(Path.Combine(dir.Path, "movies")).FullName;
        using (var make = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=10", "-t", "2",
            "-c:v", "mpeg4", Path.Combine(movies, "old.avi")])) make.WaitForExit();
        Environment.SetEnvironmentVariable("Prinotor__DataFolder", Path.Combine(dir.Path, "data"));
        try
        {
            await using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseEnvironment("Testing"));
            using var client = factory.CreateClient();
            await client.GetAsync("/");                                   // the session cookie /media asks for
            var catalog = factory.Services.GetRequiredService<CatalogDb>();
            var root = catalog.AddRoot(LibraryKind.Movies, movies, "Movies");
            factory.Services.GetRequiredService<RootRegistry>().Reload();
            var film = catalog.AddMedia(root.Id, "old.avi", MediaKind.Video, new FileInfo(Path.Combine(movies, "old.avi")).Length, DateTime.UtcNow);

            using var answer = await client.GetAsync($"/media/{film.Id}/transcode?start=1");
            Assert.Equal("video/mp4", answer.Content.Headers.ContentType?.MediaType);
            var bytes = await answer.Content.ReadAsByteArrayAsync();
            Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(bytes, 4, 4));
        }
        finally { Environment.SetEnvironmentVariable("Prinotor__DataFolder", null); }
    }
}
