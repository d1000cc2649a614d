using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Prinotor.Core.Catalog;
using Prinotor.Core.IO;
using Prinotor.Core.Model;
using Prinotor.Core.Organize;
using Prinotor.Core.Profiles;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using static Prinotor.Web.Components.Shared.Slideshow;

namespace Prinotor.Tests.Photos;

public sealed class PhotosTests
{
    private static readonly ViewerContext Kid = new(7, ProfileRole.Kids, new ViewerFilter([], [], []));

    [Fact]
    public void AFavoriteBelongsToTheProfileThatMadeIt()
    {
        using var dir = new TempFolder();
        using var db = dir.Catalog(LibraryKind.PersonalMedia, out var root);
        var photo = db.AddMedia(root.Id, "a.jpg", MediaKind.Photo, 10, DateTime.UtcNow);
        var favs = new FavoriteService(db);
        var seen = new List<(long, bool)>();
        favs.Changed += (id, on) => seen.Add((id, on));

        Assert.True(favs.Toggle(photo.Id));
        Assert.Equal([photo.Id], favs.All());
        using (ViewerScope.Use(Kid))
            Assert.False(favs.IsFavorite(photo.Id));
        Assert.False(favs.Toggle(photo.Id));
        Assert.Equal([(photo.Id, true), (photo.Id, false)], seen);
    }

    [Fact]
    public void AHiddenFileLeavesTheGridUntilUnhiddenAndOnlyTheOwnerHides()
    {
        using var dir = new TempFolder();
        using var db = dir.Catalog(LibraryKind.PersonalMedia, out var root);
        var keep = db.AddMedia(root.Id, "keep.jpg", MediaKind.Photo, 10, DateTime.UtcNow);
        var hide = db.AddMedia(root.Id, "hide.jpg", MediaKind.Photo, 10, DateTime.UtcNow);
        var hidden = new HiddenService(db);
        var grid = () => db.QueryMedia(new CatalogDb.MediaQuery { Library = LibraryKind.PersonalMedia }).Select(f => f.Id);

        Assert.True(HiddenService.CanHide(hide));
        Assert.Equal(1, hidden.Hide([hide]));
        Assert.Equal([keep.Id], grid());
        Assert.Equal((hide.Id, 1), (Assert.Single(hidden.All()).Id, hidden.Count()));

        using (ViewerScope.Use(Kid))
        {
            Assert.False(HiddenService.CanHide(keep));
            Assert.Throws<KidsProfileException>(() => hidden.Hide([keep]));
        }
        Assert.Equal(1, hidden.Unhide([hide.Id]));
        Assert.Equal([keep.Id, hide.Id], grid().Order());
    }

    [Fact]
    public void SearchFieldTermsFilterByTheFilesFields()
    {
        var q = AnnotationSearch.Parse("beach rating>=4 place:\"New York\"");
        Assert.Equal("beach", q.Text);
        Assert.Equal(2, q.Fields.Count);
        MediaAnnotation With(string rating, string place) => new("at the beach", [new("Rating", rating), new("Place", place)]);

        Assert.True(AnnotationService.PassesFields(q, With("5", "New York City")));
        Assert.False(AnnotationService.PassesFields(q, With("3", "New York")));
        Assert.False(AnnotationService.PassesFields(q, With("4", "Boston")));
        Assert.False(AnnotationService.PassesFields(q, null));
        Assert.True(AnnotationSearch.MatchesText(With("4", "Boston"), q.Text));
    }

    [Fact]
    public async Task UploadedFilesGoIntoTheLibraryOnceAndNothingIsOverwritten()
    {
        using var dir = new TempFolder();
        using var db = dir.Catalog(LibraryKind.PersonalMedia, out var root);
        ImportItem Item(string name, string text) => new(name, text.Length, null,
            _ => Task.FromResult<Stream>(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text))));
        var dest = ContentImporter.Destination(root, "Trips/2024");
        Assert.Throws<Prinotor.Core.Policy.PathGuardException>(() => ContentImporter.Destination(root, "../out"));

        var first = await ContentImporter.ImportAsync([Item("a.jpg", "1234"), Item("notes.txt", "x")], dest,
            LibraryKind.PersonalMedia, null, default);
        var again = await ContentImporter.ImportAsync([Item("a.jpg", "1234"), Item("a.jpg", "other")], dest,
            LibraryKind.PersonalMedia, null, default);

        Assert.Equal((1, 0, 1), (first.Added, first.AlreadyThere, first.Problems.Count));
        Assert.Equal((1, 1), (again.Added, again.AlreadyThere));
        Assert.Equal(["a (2).jpg", "a.jpg"], Directory.GetFiles(dest).Select(Path.GetFileName).Order());

        // Stopped while it copies, the same file comes in on the next try.
        using var stop = new CancellationTokenSource();
        var stopped = new ImportItem("b.jpg", 4, null, _ => { stop.Cancel(); return Task.FromResult<Stream>(new MemoryStream([1, 2, 3, 4])); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ContentImporter.ImportAsync([stopped], dest, LibraryKind.PersonalMedia, null, stop.Token));
        Assert.Equal(1, (await ContentImporter.ImportAsync([Item("b.jpg", "5678")], dest, LibraryKind.PersonalMedia, null, default)).Added);
    }

    [Fact]
    public void TheViewerStepsThroughThePhotosInTheGridsOrderAndHandsVideosToThePlayer()
    {
        MediaFile File(long id, MediaKind kind) => new(id, 1, $"{id}", $"{id}", "", kind, 1, DateTime.UtcNow, "", false);
        List<MediaFile> grid = [File(1, MediaKind.Photo), File(2, MediaKind.Video), File(3, MediaKind.Photo), File(4, MediaKind.Audio)];
        var viewer = new ViewerState();

        viewer.Open(grid, grid[2]);
        Assert.Equal([1L, 3L], viewer.Items.Select(f => f.Id));
        Assert.Equal(3, viewer.Current!.Id);
        viewer.Move(1);
        Assert.Equal(1, viewer.Current!.Id);                              // round to the first

        MediaFile? played = null;
        viewer.Open(grid, grid[0], f => played = f);
        Assert.Equal([1L, 2L, 3L], viewer.Items.Select(f => f.Id));
        viewer.Move(1);
        Assert.Equal((2L, false), (played!.Id, viewer.IsOpen));          // a video closes the viewer and plays
    }

    [Fact]
    public void AlbumsAreMadeFilledRenamedAndDeletedWithoutTouchingTheFiles()
    {
        using var dir = new TempFolder();
        using var db = dir.Catalog(LibraryKind.PersonalMedia, out var root);
        var a = db.AddMedia(root.Id, "a.jpg", MediaKind.Photo, 10, DateTime.UtcNow);
        var b = db.AddMedia(root.Id, "b.mp4", MediaKind.Video, 10, DateTime.UtcNow);
        var albums = new CollectionService(db);
        var changes = 0;
        albums.Changed += () => changes++;

        var id = albums.Create("Summer", CollectionKind.Album);
        Assert.Equal(2, albums.Add(id, [a, b, a]));
        albums.Remove(id, [a.Id]);
        albums.Update(id, "Summer 2024", CollectionKind.Album);
        Assert.Equal(("Summer 2024", b.Id), (Assert.Single(albums.Albums()).Name, Assert.Single(albums.Items(id)).Media.Id));
        Assert.Throws<ArgumentException>(() => albums.Create("Summer 2024", CollectionKind.Album));
        albums.Delete(id);
        Assert.Empty(albums.Albums());
        Assert.Equal(2, db.QueryMedia(new CatalogDb.MediaQuery { RootId = root.Id }).Count);
        Assert.Equal(5, changes);
    }

    [Fact]
    public void TheSlideshowTimesPhotosAndLetsAVideoPlayToItsEnd()
    {
        using var dir = new TempFolder();
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddSingleton(new Ffmpeg(new FileLog(dir.Path)));
        MediaFile File(long id, string name, MediaKind kind) => new(id, 1, name, name, Path.GetExtension(name), kind, 1, DateTime.UtcNow, "", false);
        var closed = false;
        var show = ctx.Render<Slideshow>(p => p
            .Add(x => x.Slides, [new(File(1, "a.jpg", MediaKind.Photo)), new(File(2, "b.mp4", MediaKind.Video)), new(null, "The end")])
            .Add(x => x.Seconds, 1)
            .Add(x => x.OnClose, () => closed = true));

        Assert.StartsWith("/media/1/preview", show.Find("img.slide-media").GetAttribute("src"));
        show.WaitForAssertion(() => Assert.Equal("/media/2/file", show.Find("video").GetAttribute("src")), TimeSpan.FromSeconds(5));
        Thread.Sleep(1500);
        Assert.Single(show.FindAll("video"));                             // a video isn't timed
        show.Find("video").TriggerEvent("onended", EventArgs.Empty);
        Assert.Contains("The end", show.Find(".slide-title").TextContent);
        show.Find(".slideshow").KeyDown(new Microsoft.AspNetCore.Components.Web.KeyboardEventArgs { Key = "Escape" });
        Assert.True(closed);
    }
}
