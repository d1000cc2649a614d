using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Tools;

/// <summary>A tag's files, downloaded as the Tags page does it: the program's Downloader makes the link, its endpoint the zip.</summary>
[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class TagDownloadTests
{
    /// <summary>The browser's side of prinotor.download: the link it was handed.</summary>
    private sealed class Browser : IJSRuntime
    {
        /// <summary>
        /// Keeps the arguments of every call and answers with the default value.
        /// </summary>
        public readonly List<object?[]?> Calls = [];
        public ValueTask<T> InvokeAsync<T>(string identifier, object?[]? args) { Calls.Add(args); return ValueTask.FromResult(default(T)!); }
        public ValueTask<T> InvokeAsync<T>(string identifier, CancellationToken ct, object?[]? args) => InvokeAsync<T>(identifier, args);
    }

    [Fact]
    public async Task ATagsFilesComeAsOneZip()
    {
        await using var app = new TestProgram();
        await app.Client.GetAsync("/");   // the session cookie /media asks for
        app.Dir.File("photos/a.jpg", "first");
        // Two files with the same name in different folders, so the zip has to rename one of them.
        app.Dir.File("photos/b/a.jpg", "second");
        var services = app.Services;
        var catalog = services.GetRequiredService<CatalogDb>();
        var root = app.AddRoot(LibraryKind.PersonalMedia, "photos", "Photos");
        var files = new[] { "a.jpg", "b/a.jpg" }.Select(p => catalog.AddMedia(root.Id, p, MediaKind.Photo, 5, DateTime.UtcNow)).ToList();
        var tags = services.GetRequiredService<TagService>();
        tags.Create("Beach");
        tags.AddToMany(files.Select(f => f.Id), "Beach");

        var browser = new Browser();
        // The ids of every file whose own tags include Beach.
        var tagged = catalog.GetMediaByIds(tags.All().Where(t => t.Value.Mine.Contains("Beach")).Select(t => t.Key).ToList());
        var said = await new Downloader(browser, services.GetRequiredService<DownloadTickets>(), services.GetRequiredService<RootRegistry>())
            .ManyAsync(tagged, "Beach");
        Assert.StartsWith("Downloading 2 files", said);

        // The only call's first argument is the link, which is fetched through the program's
        // client.
        using var answer = await app.Client.GetAsync((string)Assert.Single(browser.Calls)![0]!);
        using var zip = new ZipArchive(new MemoryStream(await answer.Content.ReadAsByteArrayAsync()));
        // Entries are stored without their folders, so the second a.jpg becomes "a (2).jpg".
        Assert.Equal(["a (2).jpg", "a.jpg"], zip.Entries.Select(e => e.FullName).Order());
    }
}
