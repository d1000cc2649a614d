using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Prinotor.Core.Catalog;
using Prinotor.Core.IO;
using Prinotor.Core.Model;
using Prinotor.Core.Organize;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Photos;

public sealed class PhotosTests
{
    private static CatalogDb Open(TempFolder dir, out LibraryRoot root)
    {
        Directory.CreateDirectory(Path.Combine(dir.Path, "lib"));
        var db = new CatalogDb(Path.Combine(dir.Path, "catalog.db"));
        root = db.AddRoot(LibraryKind.PersonalMedia, Path.Combine(dir.Path, "lib"), "Photos");
        return db;
    }

    private static readonly ViewerContext Kid = new(7, ProfileRole.Kids, new ViewerFilter([], [], []));

    [Fact]
    public void AFavoriteBelongsToTheProfileThatMadeIt()
    {
        using var dir = new TempFolder();
        using var db = Open(dir, out var root);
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
        using var db = Open(dir, out var root);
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
    public async Task ADownloadTicketZipsTheChosenFilesWithoutOverwritingSameNames()
    {
        using var dir = new TempFolder();
        var a = dir.File("one/a.jpg", "first");
        var b = dir.File("two/a.jpg", "second");
        var tickets = new DownloadTickets();

        var token = tickets.ForFiles([3, 5, 3], DownloadTickets.SafeName("Trip: May") + ".zip");
        var ticket = tickets.Get(token)!;
        Assert.Equal([3L, 5L], ticket.MediaIds);
        Assert.Equal("Trip_ May.zip", ticket.Name);
        Assert.Null(tickets.Get("nope"));

        using var zip = new MemoryStream();
        await DownloadTickets.WriteZipAsync(zip, [("a.jpg", () => File.OpenRead(a)), ("a.jpg", () => File.OpenRead(b)),
            ("gone.jpg", () => File.OpenRead(Path.Combine(dir.Path, "gone.jpg")))]);
        zip.Position = 0;
        using var read = new ZipArchive(zip);
        Assert.Equal(["a.jpg", "a (2).jpg"], read.Entries.Select(e => e.FullName));
        using var second = new StreamReader(read.Entries[1].Open());
        Assert.Equal("second", second.ReadToEnd());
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
        using var db = Open(dir, out var root);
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
    }

    [Fact]
    public void OnThisDayFindsEarlierYearsFromTheTakenDatesBestShotsReads()
    {
        using var dir = new TempFolder();
        using var db = Open(dir, out var root);
        var files = new[] { "2020.jpg", "2022.jpg", "2022b.jpg", "other.jpg" }
            .Select(n => db.AddMedia(root.Id, n, MediaKind.Photo, 10, DateTime.UtcNow)).ToList();
        DateTime[] taken = [new(2020, 5, 17, 9, 0, 0), new(2022, 5, 17, 10, 0, 0), new(2022, 5, 17, 8, 0, 0), new(2022, 3, 1)];
        using (var sql = new SqliteConnection($"Data Source={Path.Combine(dir.Path, "catalog.db")}"))
        {
            sql.Open();
            for (var i = 0; i < files.Count; i++)
            {
                using var cmd = sql.CreateCommand();
                cmd.CommandText = "INSERT INTO media_quality(media_id, size, mtime_ticks, taken_ticks) VALUES($m, $s, $t, $k)";
                cmd.Parameters.AddWithValue("$m", files[i].Id);
                cmd.Parameters.AddWithValue("$s", files[i].Size);
                cmd.Parameters.AddWithValue("$t", files[i].ModifiedUtc.Ticks);
                cmd.Parameters.AddWithValue("$k", taken[i].Ticks);
                cmd.ExecuteNonQuery();
            }
        }
        var shots = new BestShots(db, new NoSmartSearch());
        var dates = shots.TakenDates();

        var memories = OnThisDay.Find(files.Select(f => (f.Id, dates[f.Id])), new DateTime(2025, 5, 17));
        Assert.Equal([(3, 2), (5, 1)], memories.Select(m => (m.YearsAgo, m.Ids.Count)));
        Assert.Equal([files[2].Id, files[1].Id], memories[0].Ids);
        Assert.Equal(2, shots.Best(files, 2).Count);
    }
}
