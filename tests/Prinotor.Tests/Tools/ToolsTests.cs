/*
 * Runs the program's everyday tools on real files and checks their results in the catalog and on
 * disk. The tools are download naming and address rules, downloads served by a loopback
 * HttpListener, moving by years with undo, duplicates with a PDF listing, cleanup, storage and
 * tags. Most tests start a TestProgram and build a library with Library, which writes the files,
 * sets their times and has AddRoot scan them, then read the library back through Files. Checkers
 * and Jpeg draw real JPEGs with SkiaSharp so the scan and the tools have images to read. Until
 * polls for work that finishes in the background.
 */
using System.Diagnostics;
using System.Net;
using Prinotor.Core.Catalog;
using Prinotor.Core.Downloads;
using Prinotor.Core.Duplicates;
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using SkiaSharp;

namespace Prinotor.Tests.Tools;

/// <summary>These put the yt-dlp stand-in on PATH, run ffmpeg and start the program, so they run on their own.</summary>
[Collection("Setup")]
public sealed class ToolsTests
{
    /// <summary>A photo library in the program's scratch folder, its files dated to their years, scanned.</summary>
    private static LibraryRoot Library(TestProgram app, string name, params (string Rel, byte[] Bytes, int Year)[] files)
    {
        // Each file is written under the library folder with its directories made first. Its
        // last-write time is then put inside the given year, for example 2019 for ("Trip/a.jpg",
        // …, 2019).
        foreach (var (rel, bytes, year) in files)
        {
            var path = Path.Combine(app.Dir.Path, name, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, bytes);
            File.SetLastWriteTime(path, new DateTime(year, 6, 1));
        }
        // The scan runs only after every file is on disk, so the catalog lists them all when this
        // returns.
        return app.AddRoot(LibraryKind.PersonalMedia, name, name, scan: true);
    }

    /// <summary>
    /// Every catalogued file of the root, read fresh from the catalog on each call, so it reflects
    /// moves and deletions.
    /// </summary>
    private static List<MediaFile> Files(TestProgram app, LibraryRoot root) => app.Get<CatalogDb>().QueryMedia(new CatalogDb.MediaQuery { RootId = root.Id }).ToList();

    /// <summary>
    /// The canvas is disposed before encoding so the drawing is complete; the image is encoded as
    /// JPEG at quality 95.
    /// </summary>
    private static byte[] Jpeg(int size, Action<SKCanvas> draw)
    {
        using var bitmap = new SKBitmap(size, size);
        using (var canvas = new SKCanvas(bitmap)) draw(canvas);
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 95);
        return data.ToArray();
    }

    /// <summary>
    /// Draws a white 256-pixel square with 16-pixel squares in the given colour on alternate cells.
    /// Each row of squares starts one square further along than the row before: at y = 16, y / 16 %
    /// 2 is 1, so x starts at 16 and steps by 32. The sharp edges set these photos apart from the
    /// gradient used as the blurry one.
    /// </summary>
    private static byte[] Checkers(SKColor color) => Jpeg(256, c =>
    {
        c.Clear(SKColors.White);
        using var paint = new SKPaint { Color = color };
        for (var y = 0; y < 256; y += 16)
            for (var x = (y / 16 % 2) * 16; x < 256; x += 32) c.DrawRect(x, y, 16, 16, paint);
    });

    /// <summary>
    /// Checks every 100 ms, at most 600 times or about a minute, then asserts once more so a
    /// timeout fails with the given text.
    /// </summary>
    private static async Task Until(Func<bool> done, string what)
    {
        for (var i = 0; i < 600 && !done(); i++) await Task.Delay(100);
        Assert.True(done(), what);
    }

    /// <summary>
    /// CallerFilePath gives this source file's path at build time. Going three folders up from its
    /// Tools folder leaves the tests folder, and "stubs" is taken beside that.
    /// </summary>
    private static string Stubs([System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
        System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(here)!, "../../../stubs"));

    [Fact]
    public void DownloadRulesNameFilesKeepOffThisNetworkAndReadLinks()
    {
        using var dir = new TempFolder();
        // The last path segment is URL-decoded, and the extension comes from the content type with
        // its parameters ignored.
        Assert.Equal("My Photo.jpg", DownloadRules.FileName(new Uri("https://a.example/x/My%20Photo"), null, "image/jpeg; q=1"));
        // A quoted name from the second argument wins over both the query-string URL and the
        // content type.
        Assert.Equal("report.pdf", DownloadRules.FileName(new Uri("https://a.example/get?id=1"), "\"report.pdf\"", "text/plain"));
        dir.File("photo.jpg", "x");
        // A name already taken in the folder gets " (2)" before its extension.
        Assert.Equal(Path.Combine(dir.Path, "photo (2).jpg"), DownloadRules.UniquePath(dir.Path, "photo.jpg"));
        // "." and ".." segments are dropped, and both kinds of slash split folders.
        Assert.Equal(Path.Combine("a", "b", "c"), DownloadRules.Folder("../a/./b\\c"));

        // Loopback, the private IPv4 ranges, link-local, IPv6 loopback and link-local, and a
        // private IPv4 address written in IPv6 form must all be refused; the next address is in
        // none of these ranges.
        foreach (var blocked in new[] { "127.0.0.1", "10.1.2.3", "192.168.1.5", "172.20.0.1", "169.254.1.1", "::1", "fe80::1", "::ffff:192.168.0.9" })
            Assert.True(DownloadRules.IsBlockedAddress(IPAddress.Parse(blocked)), blocked);
        Assert.False(DownloadRules.IsBlockedAddress(IPAddress.Parse("93.184.216.34")));

        // Only http and https links are kept, in order and without repeats, with angle brackets
        // stripped. The other words, the ftp link among them, come back as ignored, and the
        // repeated link appears in neither list.
        var (links, ignored) = DownloadRules.ParseLinks("see https://a.example/v and <http://b.example/p> https://a.example/v ftp://c.example/f");
        Assert.Equal(["https://a.example/v", "http://b.example/p"], links.Select(l => l.ToString()));
        Assert.Equal(["see", "and", "ftp://c.example/f"], ignored);
    }

    [Fact]
    public async Task DownloadsLandInTheDownloadsLibraryAndLinksToThisPcAreRefused()
    {
        await using var app = new TestProgram();
        var (catalog, roots, paths) = (app.Get<CatalogDb>(), app.Get<RootRegistry>(), app.Get<AppDataPaths>());
        // What the loopback server serves: a photo, an HLS stream made with ffmpeg, and a web page.
        var site = Directory.CreateDirectory(Path.Combine(app.Dir.Path, "site")).FullName;
        // A Teal checkers JPEG for the loopback server to serve.
        File.WriteAllBytes(Path.Combine(site, "beach.jpg"), Checkers(SKColors.Teal));
        Directory.CreateDirectory(Path.Combine(site, "holiday"));
        // Two seconds at 10 fps in 1-second HLS segments. A list size of 0 keeps every segment in
        // index.m3u8. Its exit code isn't checked.
        using (var make = Process.Start("ffmpeg", ["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=10",
            "-t", "2", "-pix_fmt", "yuv420p", "-c:v", "libx264", "-f", "hls", "-hls_time", "1", "-hls_list_size", "0",
            Path.Combine(site, "holiday", "index.m3u8")])) make.WaitForExit();
        using var listener = new HttpListener();
        // A random port for the listener, bound to 127.0.0.1.
        var port = Random.Shared.Next(20000, 60000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves files from the site folder with a content type chosen by extension. Any path
        // without a file, such as "watch/sunset", gets the small HTML page instead.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var file = Path.Combine(site, ctx.Request.Url!.AbsolutePath.TrimStart('/'));
                byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : "<html><body>A video page</body></html>"u8.ToArray();
                ctx.Response.ContentType = Path.GetExtension(file) switch
                {
                    ".jpg" => "image/jpeg", ".m3u8" => "application/vnd.apple.mpegurl", ".ts" => "video/mp2t", _ => "text/html",
                };
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        var url = $"http://127.0.0.1:{port}/";

        var path = Environment.GetEnvironmentVariable("PATH");
        // The stubs folder's yt-dlp directory goes first on PATH so its yt-dlp is the one found;
        // the finally block puts PATH back.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs(), "yt-dlp") + Path.PathSeparator + path);
        try
        {
            var streams = app.Get<StreamDownloader>();
            // The StreamDownloader has to report that it can save pages before any page download
            // is tried.
            Assert.True(streams.CanSavePages);

            // The program's own handler refuses this PC, before anything connects.
            var refused = app.Get<DownloadService>().Add([new Uri(url + "beach.jpg")], null, "")[0];
            await Until(() => !refused.IsActive, "the refusal");
            Assert.Equal(DownloadState.Failed, refused.State);
            Assert.EndsWith("Links to this PC itself can't be downloaded.", refused.Error);

            // A second DownloadService, built by hand with AllowLocalAddresses, so the loopback
            // server can be reached. It is disposed at the end of the try block.
            using var downloads = new DownloadService(roots, catalog, app.Get<JobService>(), app.Get<FileLog>(), new HttpClientHandler(), streams,
                Path.Combine(paths.DataFolder, "downloads-temp")) { AllowLocalAddresses = true };
            var missing = downloads.Add([new Uri(url + "beach.jpg")], null, "")[0];
            await Until(() => !missing.IsActive, "no Downloads library yet");
            // Until a Downloads library exists, a download fails with this message.
            Assert.Contains("Choose a folder for your Downloads library first", missing.Error);

            var folder = Directory.CreateDirectory(Path.Combine(app.Dir.Path, "Downloads")).FullName;
            // A null result means the library was created.
            Assert.Null(downloads.CreateDownloadsLibrary(folder, paths.DataFolder, roots.Guarded()));
            // "Trip" becomes a subfolder of the Downloads library, as the check on beach.jpg below
            // shows.
            var items = downloads.Add([new Uri(url + "beach.jpg"), new Uri(url + "holiday/index.m3u8")], null, "Trip").ToList();
            var later = new DownloadLater(catalog, downloads);
            later.Add([new Uri(url + "watch/sunset")], null);
            // DownloadNow hands the one held link to the download service and returns that count,
            // which leaves the list empty. The new item is the last in downloads.Items.
            Assert.Equal(1, later.DownloadNow());
            Assert.Empty(later.Items);
            items.Add(downloads.Items.Last());

            await Until(() => items.All(i => !i.IsActive), "the downloads");
            Assert.All(items, i => Assert.Equal(DownloadState.Done, i.State));
            // The HLS stream is saved as holiday.mp4, named from its folder, and the page as
            // sunset.mp4.
            Assert.Equal(["beach.jpg", "holiday.mp4", "sunset.mp4"], items.Select(i => i.FileName));
            Assert.Equal(["Stream", "Video page"], items.Skip(1).Select(i => i.Method));
            Assert.True(File.Exists(Path.Combine(folder, "Trip", "beach.jpg")));

            // Once they're all in, the Downloads library is scanned.
            var root = downloads.DownloadsLibrary()!;
            Assert.Equal(LibraryKind.Downloads, root.Kind);
            // The scan runs after the downloads finish, so the test waits until all three files
            // are catalogued.
            await Until(() => Files(app, root).Count == 3, "the scan after the downloads");
            // Sorted by name the files are beach.jpg, holiday.mp4 and sunset.mp4, so the kinds are
            // Photo, Video, Video.
            Assert.Equal([MediaKind.Photo, MediaKind.Video, MediaKind.Video], Files(app, root).OrderBy(f => f.FileName).Select(f => f.Kind));
        }
        finally
        {
            // PATH is restored for the other tests in the process, and stopping the listener ends
            // its serving loop.
            Environment.SetEnvironmentVariable("PATH", path);
            listener.Stop();
        }
    }

    [Fact]
    public async Task OrganizeByYearsMovesTheFilesAndUndoPutsThemBack()
    {
        await using var app = new TestProgram();
        var root = Library(app, "Photos", ("Trip/a.jpg", Checkers(SKColors.Red), 2019), ("b.jpg", Checkers(SKColors.Blue), 2021));
        var moves = app.Get<MoveService>();

        // No dates are passed in the dictionary, so the targets follow the years the files were
        // written with. keepFoldersTogether keeps Trip whole under 2019.
        var plan = moves.PlanByYears(root.Id, "", Files(app, root), new Dictionary<long, DateTime>(), keepFoldersTogether: true);
        Assert.Equal(["2019\\Trip", "2021"], plan.Select(p => p.Target));
        var outcome = moves.ApplyYears(root.Id, "", plan);
        Assert.Equal((2, 0), (outcome.Moved.Count, outcome.Problems.Count));
        Assert.True(File.Exists(Path.Combine(root.Path, "2019", "Trip", "a.jpg")));
        // The emptied Trip folder is removed once its file has moved.
        Assert.False(Directory.Exists(Path.Combine(root.Path, "Trip")));
        Assert.Equal(["2019/Trip/a.jpg", "2021/b.jpg"], Files(app, root).Select(f => f.RelativePath.Replace('\\', '/')).Order());

        // Undo reports how many files it put back; a second Undo finds nothing left.
        Assert.Equal("Put 2 file(s) back.", moves.Undo());
        Assert.True(File.Exists(Path.Combine(root.Path, "Trip", "a.jpg")));
        // A case-insensitive order puts "b.jpg" before "Trip/a.jpg"; an ordinal order would put
        // "T" first.
        Assert.Equal(["b.jpg", "Trip/a.jpg"], Files(app, root).Select(f => f.RelativePath.Replace('\\', '/')).Order(StringComparer.OrdinalIgnoreCase));
        Assert.Equal("Nothing to undo.", moves.Undo());

        // By hand: into a new folder, which is renamed, and an empty one is deleted.
        var made = moves.CreateFolder(root.Id, "", "Keep");
        // CreateFolder returns the new folder, which is the target for Move.
        Assert.Single(moves.Move(root.Id, Files(app, root).Where(f => f.FileName == "b.jpg"), made).Moved);
        // RenameFolder returns the folder's new name, and the file inside is found under it
        // afterwards.
        Assert.Equal("Best", moves.RenameFolder(root.Id, made, "Best"));
        Assert.True(File.Exists(Path.Combine(root.Path, "Best", "b.jpg")));
        Assert.Contains(Files(app, root), f => f.RelativePath.Replace('\\', '/') == "Best/b.jpg");
        // A folder that has just been made and is still empty is deleted from disk.
        moves.DeleteFolder(root.Id, moves.CreateFolder(root.Id, "", "Empty"));
        Assert.False(Directory.Exists(Path.Combine(root.Path, "Empty")));
    }

    [Fact]
    public async Task DuplicatesAreFoundListedInAPdfAndOneDeleted()
    {
        await using var app = new TestProgram();
        var same = Checkers(SKColors.Green);
        // a.jpg and the copy have the same bytes; other.jpg is drawn in a different colour, so
        // exactly one group is expected.
        var root = Library(app, "Photos", ("a.jpg", same, 2020), ("copies/a copy.jpg", same, 2021), ("other.jpg", Checkers(SKColors.Navy), 2020));
        var (catalog, roots) = (app.Get<CatalogDb>(), app.Get<RootRegistry>());

        // Only roots the registry reports online are searched.
        var report = new DuplicateFinder(catalog).Find(roots.Roots, r => roots.IsOnline(r.Id));
        var group = Assert.Single(report.Groups);
        Assert.Equal(["a copy.jpg", "a.jpg"], group.Files.Select(f => f.FileName).Order());
        var results = app.Get<DuplicateResults>();
        // The groups are stored so Forget can remove deleted files from them later.
        results.Set(report.Groups, "1 group");

        var pdf = DuplicatePdf.Build("Duplicates", "1 copy", [("Group 1", group.Files.Select(f =>
            new DuplicatePdf.Item(f, Path.Combine(root.Path, f.RelativePath), null)).ToList(), group.Files[0].Id)]);
        // PdfPig reads the text back to check that the title and a file name were written.
        using (var doc = UglyToad.PdfPig.PdfDocument.Open(pdf))
        {
            var text = string.Concat(doc.GetPages().Select(p => p.Text));
            Assert.Contains("Duplicates", text);
            Assert.Contains("copy.jpg", text);
        }

        var copy = group.Files.Single(f => f.FileName == "a copy.jpg");
        // Deleting one copy removes it from disk, with no problems reported.
        var outcome = app.Get<DeleteService>().Delete([copy]);
        Assert.Equal((1, 0), (outcome.Deleted, outcome.Problems.Count));
        Assert.False(File.Exists(Path.Combine(root.Path, "copies", "a copy.jpg")));
        results.Forget([copy.Id]);
        // After Forget, the group holds a single file and is no longer listed.
        Assert.Empty(results.Groups!);
        // A fresh search finds no duplicates once the copy is gone.
        Assert.Empty(new DuplicateFinder(catalog).Find(roots.Roots, r => roots.IsOnline(r.Id)).Groups);
    }

    [Fact]
    public async Task CleanupFindsEmptyFilesLeftoversAndBlurryPhotos()
    {
        await using var app = new TestProgram();
        // A black-to-white horizontal gradient has no sharp edges, unlike the checkers.
        var blurry = Jpeg(256, c =>
        {
            using var paint = new SKPaint { Shader = SKShader.CreateLinearGradient(new(0, 0), new(256, 0), [SKColors.Black, SKColors.White], SKShaderTileMode.Clamp) };
            c.DrawRect(0, 0, 256, 256, paint);
        });
        // empty.jpg has zero bytes and .DS_Store two.
        var root = Library(app, "Photos", ("empty.jpg", [], 2020), ("soft.jpg", blurry, 2020), ("sharp.jpg", Checkers(SKColors.Black), 2020), (".DS_Store", [1, 2], 2020));
        var cleanup = app.Get<CleanupService>();

        var found = cleanup.Find();
        // Findings come as Empty, Leftover, Blurry; sharp.jpg is not among them.
        Assert.Equal([(CleanupKind.Empty, "empty.jpg"), (CleanupKind.Leftover, ".DS_Store"), (CleanupKind.Blurry, "soft.jpg")],
            found.Select(i => (i.Kind, i.Name)));
        // Two sharpness values are stored in the catalog after one search.
        Assert.Equal(2, app.Get<CatalogDb>().GetSharpness().Count);         // measured once, kept for next time

        // The default picks delete two items and leave the blurry photo, which the next Find still
        // reports.
        var outcome = cleanup.Delete(found.Where(i => CleanupService.PickedByDefault(i.Kind)).ToList());
        Assert.Equal((2, 0), (outcome.Deleted, outcome.Problems.Count));
        Assert.False(File.Exists(Path.Combine(root.Path, ".DS_Store")));
        Assert.Equal([CleanupKind.Blurry], cleanup.Find().Select(i => i.Kind));
    }

    [Fact]
    public async Task StorageListsTheBiggestFilesFirst()
    {
        await using var app = new TestProgram();
        Library(app, "Photos", ("small.jpg", new byte[10], 2020), ("big.mp4", new byte[5000], 2020), ("middle.png", new byte[700], 2020));
        // The sizes are 10, 5000 and 700 bytes, so the order runs from largest to smallest.
        Assert.Equal(["big.mp4", "middle.png", "small.jpg"], Storage.Biggest(app.Get<CatalogDb>(), app.Get<RootRegistry>()).Select(f => f.FileName));
    }

    [Fact]
    public async Task TagsAreMadeRenamedHiddenAndDeleted()
    {
        await using var app = new TestProgram();
        var root = Library(app, "Photos", ("a.jpg", Checkers(SKColors.Red), 2020));
        var tags = app.Get<TagService>();
        // Create returns the tag's id, which Rename and Delete use.
        var id = tags.Create("Beach");
        tags.Rename(id, "Seaside");
        // Setting NewTag to the renamed tag's name and committing it lets Save put "Seaside" on
        // the file.
        var draft = TagDraft.For(tags, Files(app, root)[0].Id);
        draft.NewTag = "Seaside";
        Assert.True(draft.Commit());
        draft.Save(tags, Files(app, root)[0].Id);
        Assert.Equal(["Seaside"], tags.Of(Files(app, root)[0].Id).Mine);
        // A hidden AI tag is stored in the catalog and left out of the suggestions.
        tags.SetAiHidden("dog", true);
        Assert.Contains("dog", app.Get<CatalogDb>().GetHiddenAiTags());
        Assert.DoesNotContain("dog", tags.Suggestions());
        // Deleting the tag also takes it off the file.
        tags.Delete(id);
        Assert.Empty(tags.Mine());
        Assert.Empty(tags.Of(Files(app, root)[0].Id).Mine);
    }
}
