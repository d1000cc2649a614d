using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Core.Scanning;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Libraries;

/// <summary>The Libraries page's, the watcher's and the finder's jobs, through the calls they make on the program's services.</summary>
[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class LibrariesTests : IAsyncLifetime
{
    /// <summary>
    /// Each test starts its own program with its own folder; the fields below are that program's
    /// services.
    /// </summary>
    private readonly TestProgram _app = new();
    private readonly TempFolder _dir;
    private readonly CatalogDb _catalog;
    private readonly AppDataPaths _paths;
    private readonly RootRegistry _roots;
    private readonly JobService _jobs;

    public LibrariesTests()
    {
        _dir = _app.Dir;
        _catalog = _app.Get<CatalogDb>();
        _paths = _app.Get<AppDataPaths>();
        _roots = _app.Get<RootRegistry>();
        _jobs = _app.Get<JobService>();
    }

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>The page's add: the policy's check, AddRoot, the registry reloaded, then the scan job to its end.</summary>
    private async Task<LibraryRoot> AddAndScanAsync(LibraryKind kind, string path)
    {
        // Null means the policy has no objection; a message fails the test before anything is
        // added.
        Assert.Null(RootPolicy.Validate(path, _roots.Guarded(), _paths.DataFolder));
        var root = _catalog.AddRoot(kind, path, Path.GetFileName(path));
        // The registry keeps its own list of roots and must be reloaded after each catalog change,
        // or jobs and the watcher go on with the old list.
        _roots.Reload();
        await ScanAsync(root);
        return root;
    }

    private async Task ScanAsync(LibraryRoot root)
    {
        var finished = new TaskCompletionSource();
        // The handler is attached before the job starts, so a job that ends at once is still seen.
        // Handlers are never removed, so later jobs call it again; TrySetResult ignores those
        // calls.
        _jobs.Finished += (_, _, _, _) => finished.TrySetResult();
        // Start returns false when the job didn't start, and the test requires it to start.
        Assert.True(LibraryScanJob.Start(_jobs, _catalog, _roots, [root]));
        // The 30-second bound makes a scan that never ends fail the test.
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // Status carries the job's message when it failed.
        Assert.False(_jobs.LastFailed, _jobs.Status);
    }

    /// <summary>
    /// Missing files are left out unless asked for.
    /// </summary>
    private IReadOnlyList<MediaFile> Files(long rootId, bool missing = false) =>
        _catalog.QueryMedia(new CatalogDb.MediaQuery { RootId = rootId, IncludeMissing = missing });

    [Fact]
    public async Task AFolderAddedAsALibraryIsScannedIntoTheCatalogAndCanBeManaged()
    {
        // The picker lists the disks a person would pick, never /proc or /sys.
        using (var ctx = new BunitContext())
        {
            ctx.Services.AddSingleton(_roots);
            var picker = ctx.Render<FolderPicker>(p => p.Add(x => x.Visible, true));
            // Muted entries are left out; only the entries a person could pick are checked.
            var drives = picker.FindAll(".picker-list li > span:not(.muted)").Select(s => s.TextContent).ToList();
            Assert.NotEmpty(drives);
            Assert.DoesNotContain(drives, d => d.StartsWith("/proc") || d.StartsWith("/sys"));
        }

        _dir.File("Photos/beach.jpg", "jpeg");
        _dir.File("Photos/2024/party.png", "png");
        _dir.File("Photos/clip.mp4", "mp4");
        // An mp3 doesn't belong in a photo library: only three files are expected there.
        _dir.File("Photos/song.mp3", "not for a photo library");
        _dir.File("Music/one.mp3", "mp3");
        _dir.File("Music/two.flac", "flac");
        var photos = await AddAndScanAsync(LibraryKind.PersonalMedia, Path.Combine(_dir.Path, "Photos"));
        var music = await AddAndScanAsync(LibraryKind.Music, Path.Combine(_dir.Path, "Music"));

        Assert.Equal(["beach.jpg", "clip.mp4", "party.png"], Files(photos.Id).Select(f => f.FileName).Order());
        Assert.Equal(["one.mp3", "two.flac"], Files(music.Id).Select(f => f.FileName).Order());
        Assert.Equal(3, _catalog.GetRootStats()[photos.Id].Count);
        // A quick check (an upload's, a restore's) keeps what sits in subfolders and finds what is new.
        _dir.File("Photos/new.jpg", "jpeg");
        new LibraryScanner(_catalog).Scan(photos, null, default, null, ScanMode.Quick);
        // (4, 0): party.png in the 2024 subfolder is still counted and not missing, and new.jpg is
        // added.
        Assert.Equal((4, 0), (_catalog.GetRootStats()[photos.Id].Count, _catalog.GetRootStats()[photos.Id].Missing));
        // A folder inside a library, or the data folder, can't be added again.
        Assert.NotNull(RootPolicy.Validate(Path.Combine(_dir.Path, "Photos", "2024"), _roots.Guarded(), _paths.DataFolder));
        Assert.NotNull(RootPolicy.Validate(_paths.DataFolder, _roots.Guarded(), _paths.DataFolder));

        // A file deleted outside Prinotor shows as missing until it is forgotten.
        File.Delete(Path.Combine(_dir.Path, "Photos", "clip.mp4"));
        await ScanAsync(photos);
        // A rescan marks the file missing and keeps it in the count until it is removed.
        Assert.Equal(1, _catalog.GetRootStats()[photos.Id].Missing);
        _catalog.RemoveMedia(Files(photos.Id, missing: true).Where(m => m.IsMissing).Select(m => m.Id));
        Assert.Equal((3, 0), (_catalog.GetRootStats()[photos.Id].Count, _catalog.GetRootStats()[photos.Id].Missing));

        // Rename, then repoint at the folder's new place: its files are found there.
        _catalog.RenameRoot(photos.Id, "Family");
        _roots.Reload();
        Assert.Equal("Family", _roots.Get(photos.Id)!.Label);
        var moved = Path.Combine(_dir.Path, "Moved");
        Directory.Move(photos.Path, moved);
        // exceptRootId lets the root's new path pass without being checked against the root
        // itself.
        Assert.Null(RootPolicy.Validate(moved, _roots.Guarded(), _paths.DataFolder, exceptRootId: photos.Id, true));
        _catalog.UpdateRootPath(photos.Id, moved);
        _roots.Reload();
        await ScanAsync(_roots.Get(photos.Id)!);
        // RelativePath is relative to the root, so after the move every file resolves under the
        // new folder.
        Assert.Equal(3, Files(photos.Id).Count(f => File.Exists(Path.Combine(moved, f.RelativePath))));

        // Remove: the library and its files leave Prinotor, the files stay on disk.
        _catalog.RemoveRoot(photos.Id);
        _roots.Reload();
        Assert.Null(_roots.Get(photos.Id));
        // The files are gone from the catalog even with missing ones included.
        Assert.Empty(Files(photos.Id, missing: true));
        Assert.True(File.Exists(Path.Combine(moved, "beach.jpg")));
    }

    [Fact]
    public async Task TheWatcherFindsANewFileAndIgnoresWhatDoesNotMatter()
    {
        Assert.True(LibraryWatcher.Matters("/x/holiday.JPG"));
        // A new folder counts too, though it has no extension.
        Assert.True(LibraryWatcher.Matters("/x/New folder"));
        Assert.False(LibraryWatcher.Matters("/x/._holiday.jpg"));
        Assert.False(LibraryWatcher.Matters("/x/.DS_Store"));
        // Unfinished downloads and the system's side files are ignored, and so are Prinotor's own
        // temporary shrink files.
        Assert.False(LibraryWatcher.Matters("/x/film.mp4.part"));
        Assert.False(LibraryWatcher.Matters("/x/setup.crdownload"));
        Assert.False(LibraryWatcher.Matters("/x/a.prinotor-shrink.jpg"));

        _dir.File("Lib/old.jpg", "jpeg");
        var root = await AddAndScanAsync(LibraryKind.PersonalMedia, Path.Combine(_dir.Path, "Lib"));
        // Settle is static, shared by every test; it is put back in finally so other tests keep
        // their value.
        var settle = LibraryWatcher.Settle;
        LibraryWatcher.Settle = TimeSpan.FromMilliseconds(200);
        var watcher = _app.Get<LibraryWatcher>();
        try
        {
            await watcher.StartAsync(CancellationToken.None);
            await Task.Delay(TimeSpan.FromSeconds(3));   // it starts watching two seconds in
            _dir.File("Lib/today/new.jpg", "jpeg");
            // Polls up to 100 times, 200 ms apart: about 20 seconds.
            for (var i = 0; i < 100 && Files(root.Id).All(f => f.FileName != "new.jpg"); i++)
                await Task.Delay(200);
            Assert.Contains(Files(root.Id), f => f.FileName == "new.jpg");

            // Pointed at another folder (the old one still there), it watches the new one.
            _dir.File("Lib2/old.jpg", "jpeg");
            // The watcher is not restarted; the reload alone has to move it to the new folder.
            _catalog.UpdateRootPath(root.Id, Path.Combine(_dir.Path, "Lib2"));
            _roots.Reload();
            _dir.File("Lib2/later.jpg", "jpeg");
            for (var i = 0; i < 100 && Files(root.Id).All(f => f.FileName != "later.jpg"); i++)
                await Task.Delay(200);
            Assert.Contains(Files(root.Id), f => f.FileName == "later.jpg");
        }
        finally
        {
            await watcher.StopAsync(CancellationToken.None);
            LibraryWatcher.Settle = settle;
        }
    }

    [Fact]
    public async Task TheFinderSuggestsAFolderOfPhotos()
    {
        // The finder counts a photo from 30 KB up (smaller ones are thumbnails).
        for (var i = 0; i < 24; i++) _dir.File($"Stuff/Holiday/IMG_{i:000}.jpg", new string('x', 32 * 1024));
        // A folder holding only a text file is never suggested.
        _dir.File("Stuff/notes/todo.txt", "milk");
        var finder = _app.Get<MediaFinderService>();
        var finished = new TaskCompletionSource();
        // The handler is attached before the finder starts, so a fast finish is still seen.
        _jobs.Finished += (_, _, _, _) => finished.TrySetResult();

        Assert.True(finder.Start([Path.Combine(_dir.Path, "Stuff")]));
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(30));

        var found = Assert.Single(finder.Found!);
        Assert.Equal(Path.Combine(_dir.Path, "Stuff", "Holiday"), found.Path);
        Assert.Equal(FoundKind.Photos, found.Kind);
        // Sample(0, 0) is a file inside the first folder found; with one folder found, index 1
        // gives null.
        Assert.StartsWith(found.Path, finder.Sample(0, 0));
        Assert.Null(finder.Sample(1, 0));

        // Added the way the card adds it, it is no longer offered.
        Assert.Null(RootPolicy.Validate(found.Path, _roots.Guarded(), _paths.DataFolder));
        var root = _catalog.AddRoot(LibraryKind.PersonalMedia, found.Path, "Holiday");
        // Forget takes paths, here the added root's own path.
        finder.Forget([root.Path]);
        Assert.Empty(finder.Found!);
    }
}
