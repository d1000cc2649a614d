/*
 * Drives the first-run Welcome page, the Photos page and the refresh button as bUnit components
 * over a running test program, checking the catalog after each step. All three renders share one
 * bUnit context and one catalog, so each step sees the library the earlier steps added: first the
 * picked folder and its two files, then a third file that the refresh finds.
 */
using Bunit;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Components.Pages;
using Prinotor.Web.Components.Shared;

namespace Prinotor.Tests.Libraries;

/// <summary>The first run's page, the Photos page and a library's refresh button, drawn over the program's own services.</summary>
[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class LibrariesProgramTests
{
    [Fact]
    public async Task OnTheFirstRunAFolderIsPickedAndReadThenRefreshFindsWhatIsNew()
    {
        await using var app = new TestProgram();
        using var ctx = new BunitContext();
        // Services not registered in the bUnit context fall back to the program's own, so the
        // pages use the same catalog and jobs that the test reads.
        ctx.Services.AddFallbackServiceProvider(app.Services);
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var catalog = app.Get<CatalogDb>();
        // This is the folder that holds beach.jpg, and cake.jpg goes into its 2024 subfolder, so
        // the scan must descend into subfolders to reach a count of 2.
        var pictures = Path.GetDirectoryName(app.Dir.File("Pictures/beach.jpg", "jpeg"))!;
        app.Dir.File("Pictures/2024/cake.jpg", "jpeg");

        var welcome = ctx.Render<Welcome>();
        void Press(string text) => welcome.FindAll("button").First(b => b.TextContent.Trim().StartsWith(text)).Click();
        Press("I know where they are");
        Press("Choose a folder");
        welcome.Find(".picker-path input").Change(pictures);
        Press("Select this folder");
        Press("Add this folder");
        welcome.WaitForAssertion(() => Assert.Contains("Your files are in Prinotor", welcome.Markup), TimeSpan.FromSeconds(20));
        var root = Assert.Single(catalog.GetRoots());
        Assert.Equal((LibraryKind.PersonalMedia, pictures), (root.Kind, root.Path));
        Assert.Equal(2, catalog.GetRootStats()[root.Id].Count);

        // The Photos page shows them, and by folder (whatever this system's separator).
        var photos = ctx.Render<Prinotor.Web.Components.Pages.Photos>();
        photos.WaitForAssertion(() => Assert.Equal(2, photos.FindAll(".tile").Count));
        photos.FindAll("button").First(b => b.TextContent.Trim() == "Folders").Click();
        photos.WaitForElement(".folder-tile", TimeSpan.FromSeconds(5)).Click();
        // Only the first eight characters are compared, since the tile's text can carry more after
        // the file name.
        photos.WaitForAssertion(() => Assert.Equal("cake.jpg", photos.Find(".tile").TextContent.Trim()[..8]));
        Assert.Contains("folder=2024", photos.FindAll("a").Single(a => a.TextContent.Contains("Organize here")).GetAttribute("href"));

        app.Dir.File("Pictures/2024/new.jpg", "jpeg");
        var refresh = ctx.Render<RefreshButton>(p => p.Add(x => x.Library, LibraryKind.PersonalMedia));
        refresh.Find("button").Click();
        // The refresh runs as a background job, so the count is polled until it reaches 3.
        refresh.WaitForAssertion(() => Assert.Equal(3, catalog.GetRootStats()[root.Id].Count), TimeSpan.FromSeconds(20));
    }
}
