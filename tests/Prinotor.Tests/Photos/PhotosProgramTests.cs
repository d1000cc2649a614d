/*
 * Exercises the photo grid's media endpoints, the downloads, the recently deleted bin and the On
 * this day cards against a full test program. Each test writes files into the program's temporary
 * folder, adds them as a library with or without a scan, then calls the HTTP client or the
 * program's own services. The last test writes EXIF dates into JPEGs by hand and runs the
 * background helper so those dates get read.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using Prinotor.Core.Catalog;
using Prinotor.Core.Editing;
using Prinotor.Core.Model;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Photos;

/// <summary>The grid's thumbnails, the viewer's previews and the downloads, from the program's own endpoints.</summary>
[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class PhotosProgramTests
{
    [Fact]
    public async Task TheGridsThumbnailsAndAZipOfTheChosenFilesComeFromTheProgram()
    {
        await using var app = new TestProgram();
        await app.Client.GetAsync("/");   // the page hands out the cookie /media asks for
        var images = app.Get<ImageService>();
        // Creates lib/Trip and keeps lib itself, which becomes the library's root.
        var lib = Directory.CreateDirectory(Path.Combine(app.Dir.Path, "lib", "Trip")).Parent!.FullName;
        var jpeg = await images.EncodeAsync(RgbaImage.Solid(64, 48, new Rgb(20, 120, 220)), false, 90);
        File.WriteAllBytes(Path.Combine(lib, "a.jpg"), jpeg);
        // The copy in Trip lacks the last two bytes, so the zip check below can tell the two
        // same-named files apart by their length.
        File.WriteAllBytes(Path.Combine(lib, "Trip", "a.jpg"), jpeg[..^2]);
        // Needs ffmpeg on the path; it renders a one-second 160 x 120 test pattern as clip.mp4.
        using (var ffmpeg = Process.Start("ffmpeg", ["-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=5",
                   "-t", "1", "-pix_fmt", "yuv420p", Path.Combine(lib, "clip.mp4")])!)
            await ffmpeg.WaitForExitAsync();
        var catalog = app.Get<CatalogDb>();
        app.AddRoot(LibraryKind.PersonalMedia, "lib", "Photos", scan: true);
        // Keyed by relative path, so Trip's a.jpg is looked up with Path.Combine to match the
        // system's separator.
        var files = catalog.QueryMedia(new CatalogDb.MediaQuery { Library = LibraryKind.PersonalMedia }).ToDictionary(f => f.RelativePath);

        foreach (var (path, what) in new[] { ("a.jpg", "thumb"), ("clip.mp4", "thumb"), ("a.jpg", "preview") })
        {
            using var answer = await app.Client.GetAsync($"/media/{files[path].Id}/{what}");
            Assert.True(answer.IsSuccessStatusCode, $"{path} {what}: {answer.StatusCode}");
            Assert.StartsWith("image/", answer.Content.Headers.ContentType!.MediaType);
        }
        var frame = await app.Client.GetByteArrayAsync($"/media/{files["clip.mp4"].Id}/thumb");
        Assert.NotNull(await images.DecodeRgbaAsync(() => new MemoryStream(frame), 320));   // a video's frame, through ffmpeg

        // The info panel's details: what ffprobe finds inside the video.
        var meta = await app.Get<FileMetaService>().ReadAsync(files["clip.mp4"]);
        Assert.Contains(new MetaLine("Format", "Video codec", "H.264"), meta);
        Assert.Contains(meta, m => m.Label == "Size" && m.Value.StartsWith("160 x 120"));

        var tickets = app.Get<DownloadTickets>();
        // 999 is an id with no file; the ticket still forms, and the zip leaves that id out.
        var token = tickets.ForFiles([files["a.jpg"].Id, files[Path.Combine("Trip", "a.jpg")].Id, 999], "Trip.zip");
        using var zip = new ZipArchive(new MemoryStream(await app.Client.GetByteArrayAsync($"/media/download/{token}")));
        Assert.Equal(["a.jpg", "a (2).jpg"], zip.Entries.Select(e => e.FullName));   // same names never overwrite; an unknown id is left out
        // The second entry is the shortened copy from Trip, so the entries follow the order of the
        // ids given.
        Assert.Equal(jpeg.Length - 2, zip.Entries[1].Length);
        // An unknown token gets a 404.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await app.Client.GetAsync("/media/download/nope")).StatusCode);
    }

    [Fact]
    public async Task ADeletedFileWaitsInRecentlyDeletedAndComesBackWhereItWasWithItsTagsAndHeart()
    {
        await using var app = new TestProgram();
        var path = app.Dir.File("lib/Trip/beach.jpg", "sand");
        var other = app.Dir.File("lib/other.jpg", "x");
        var db = app.Get<CatalogDb>();
        var root = app.AddRoot(LibraryKind.PersonalMedia, "lib", "Photos");
        // Without a scan, the files are entered by hand, with sizes that match their text: four
        // bytes and one.
        var beach = db.AddMedia(root.Id, Path.Combine("Trip", "beach.jpg"), MediaKind.Photo, 4, DateTime.UtcNow);
        var gone = db.AddMedia(root.Id, "other.jpg", MediaKind.Photo, 1, DateTime.UtcNow);
        db.SetFavorite(beach.Id, true);
        db.AddTagToMedia([beach.Id], "sea");
        var bin = app.Get<RecentlyDeleted>();
        var deleter = app.Get<DeleteService>();
        var grid = () => db.QueryMedia(new CatalogDb.MediaQuery { Library = LibraryKind.PersonalMedia }).Select(f => f.FileName);

        // Both files leave the disk and the grid and wait in the bin.
        Assert.Equal(2, deleter.Delete([beach, gone]).Deleted);
        Assert.False(File.Exists(path) || File.Exists(other));
        Assert.Empty(grid());
        Assert.Equal(2, bin.Totals().Items);

        // Restore puts the file back at its old path and returns that path.
        Assert.Equal(path, bin.Restore(bin.Items().Single(i => i.Name == "beach.jpg").Id));
        Assert.Equal("sand", File.ReadAllText(path));
        // The restored file is found again by its root and relative path rather than by the old
        // id.
        var back = db.GetMedia(db.FindMediaId(root.Id, Path.Combine("Trip", "beach.jpg"))!.Value)!;
        Assert.Equal(["beach.jpg"], grid());
        Assert.True(db.IsFavorite(back.Id));
        Assert.Contains("sea", db.GetMediaTags(back.Id));

        // Emptying the bin removes what is left, other.jpg, and reports 1.
        Assert.Equal(1, bin.Empty());
        Assert.Empty(bin.Items());
        // The bin's store under the data folder is left with no files.
        Assert.Empty(Directory.GetFiles(Path.Combine(app.Get<AppDataPaths>().DataFolder, ".prinotor-deleted"), "*", SearchOption.AllDirectories));
    }

    /// <summary>The photo with an APP1 EXIF segment holding only DateTimeOriginal, written by hand.</summary>
    private static byte[] WithExifDate(byte[] jpeg, DateTime taken)
    {
        byte[] tiff = [0x49, 0x49, 42, 0, 8, 0, 0, 0, 1, 0, 0x69, 0x87, 4, 0, 1, 0, 0, 0, 26, 0, 0, 0, 0, 0, 0, 0,   // IFD0: where the Exif IFD is
            1, 0, 0x03, 0x90, 2, 0, 20, 0, 0, 0, 44, 0, 0, 0, 0, 0, 0, 0,   // Exif IFD: DateTimeOriginal, 20 characters at 44
            .. System.Text.Encoding.ASCII.GetBytes(taken.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture) + "\0")];
        // The segment goes right after the file's first two bytes, the JPEG start marker, so it
        // comes before the encoder's own segments. Its length field counts itself (two bytes) plus
        // the six-byte Exif header and the TIFF block, hence the +8. With the field's high byte
        // fixed at zero, the table must stay under 248 bytes.
        return [.. jpeg[..2], 0xFF, 0xE1, 0, (byte)(tiff.Length + 8), .. "Exif\0\0"u8, .. tiff, .. jpeg[2..]];
    }

    [Fact]
    public async Task OnThisDayShowsEarlierYearsOnceTheHelperHasReadTheNewPhotosDates()
    {
        // TestToday fixes the program's idea of today, so years-ago counts don't depend on the
        // clock.
        await using var app = new TestProgram(("TestToday", "2025-05-17"));
        var images = app.Get<ImageService>();
        var lib = Directory.CreateDirectory(Path.Combine(app.Dir.Path, "lib")).FullName;
        var jpeg = await images.EncodeAsync(RgbaImage.Solid(64, 48, new Rgb(20, 120, 220)), false, 90);
        // Three photos share today's month and day in earlier years, two of them in the same year;
        // the fourth is from another day and must not show.
        DateTime[] taken = [new(2020, 5, 17, 9, 0, 0), new(2022, 5, 17, 10, 0, 0), new(2022, 5, 17, 8, 0, 0), new(2022, 3, 1)];
        for (var i = 0; i < taken.Length; i++) File.WriteAllBytes(Path.Combine(lib, $"{i}.jpg"), WithExifDate(jpeg, taken[i]));
        File.WriteAllBytes(Path.Combine(lib, "no-exif.jpg"), jpeg);
        File.SetLastWriteTime(Path.Combine(lib, "no-exif.jpg"), new DateTime(2021, 5, 17));   // a file date is no capture date
        app.AddRoot(LibraryKind.PersonalMedia, "lib", "Photos", scan: true);
        var catalog = app.Get<CatalogDb>();
        var files = catalog.QueryMedia(new CatalogDb.MediaQuery { Library = LibraryKind.PersonalMedia });
        var memories = app.Get<MemoriesService>();
        // Before the helper runs, no capture dates have been read, so there are no cards yet.
        Assert.Empty(memories.Find(files));

        await app.Get<BackgroundHelper>().RunAsync(default);
        var cards = memories.Find(files);
        // Cards run from fewest years ago: three years with two photos, then five years with one.
        Assert.Equal([(3, 2), (5, 1)], cards.Select(c => (c.Memory.YearsAgo, c.Photos.Count)));
        // Within a card, photos go by time of day, so 2.jpg, taken at 8, comes before 1.jpg, taken
        // at 10.
        Assert.Equal(["2.jpg", "1.jpg"], cards[0].Photos.Select(f => f.FileName));
        Assert.Equal(files.Count, catalog.GetSharpness().Count);   // every photo measured, the dateless one too
    }
}
