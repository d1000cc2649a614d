/*
 * Checks the catalog against a real SQLite file and real folders: a fresh database has the tables
 * its queries read, a scan indexes only the files each library kind takes and feeds the duplicate
 * finder and the move export, and the annotation search parses field terms and compares them. Each
 * test builds its own TempFolder, so no state is shared between them.
 */
using Microsoft.Data.Sqlite;
using Prinotor.Core.Catalog;
using Prinotor.Core.Duplicates;
using Prinotor.Core.Model;
using Prinotor.Core.Moving;
using Prinotor.Core.Scanning;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Core;

public sealed class CatalogTests
{
    [Fact]
    public void FreshCatalogHasEveryTableTheQueriesUse()
    {
        using var dir = new TempFolder();
        var path = Path.Combine(dir.Path, "catalog.db");
        // Opening and disposing the catalog creates the schema; the raw connection after it sees
        // only what was written to the file.
        using (new CatalogDb(path)) { }
        using var conn = new SqliteConnection($"Data Source={path}");
        conn.Open();
        string[] tables = ["play_history", "media_scenes", "media_quality", "media_geo", "profiles", "media_progress",
            "phone_imported", "favorites", "watch_later", "media", "roots", "tags", "backup_sets", "deleted_items"];
        foreach (var t in tables)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT COUNT(*) FROM sqlite_master WHERE name='{t}'";
            // Each name must appear exactly once in sqlite_master, so a missing table fails with
            // its own name as the message.
            Assert.True((long)cmd.ExecuteScalar()! == 1, t);
        }
        using var key = conn.CreateCommand();
        // A pk value above zero means profile_id is part of favorites' primary key, so each
        // profile keeps its own favorites.
        key.CommandText = "SELECT COUNT(*) FROM pragma_table_info('favorites') WHERE name='profile_id' AND pk > 0";
        Assert.Equal(1L, (long)key.ExecuteScalar()!);
    }

    [Fact]
    public void ScanFindsDuplicatesAndMovesOut()
    {
        using var dir = new TempFolder();
        dir.File("lib/photos/a.jpg", "same bytes");
        // Both photos hold the same ten bytes, which gives them the same size and the same
        // content, the pair the duplicate finder must group.
        dir.File("lib/photos/copy/b.jpg", "same bytes");
        dir.File("lib/clip.mp4", "a video");
        dir.File("lib/notes.txt", "not in a photo library");
        dir.File("music/song.mp3", "la la");
        using var db = new CatalogDb(Path.Combine(dir.Path, "catalog.db"));
        var photos = db.AddRoot(LibraryKind.PersonalMedia, Path.Combine(dir.Path, "lib"), "Photos");
        var music = db.AddRoot(LibraryKind.Music, Path.Combine(dir.Path, "music"), "Music");
        var scanner = new LibraryScanner(db);

        var result = scanner.Scan(photos);
        scanner.Scan(music);

        Assert.True(result.RootOnline && result.Completed);
        // Three files, not four: notes.txt sits in the photo library but is not indexed there.
        Assert.Equal(3, result.FilesIndexed);
        var files = db.QueryMedia(new CatalogDb.MediaQuery { RootId = photos.Id });
        Assert.Equal(["a.jpg", "b.jpg", "clip.mp4"], files.Select(f => f.FileName).Order());
        Assert.Equal(MediaKind.Video, files.Single(f => f.FileName == "clip.mp4").Kind);
        Assert.Equal(MediaKind.Audio, db.QueryMedia(new CatalogDb.MediaQuery { RootId = music.Id }).Single().Kind);

        var roots = db.GetRoots().ToDictionary(r => r.Id);
        var report = new DuplicateFinder(db).Find(roots, _ => true);
        Assert.Equal(["a.jpg", "b.jpg"], Assert.Single(report.Groups).Files.Select(f => f.FileName).Order());

        var file = PrinotorMove.Export(db, Path.Combine(dir.Path, "out"), "1.0", dir.Path);
        var manifest = PrinotorMove.Read(file, CatalogDb.SchemaVersion);
        // Four files in the manifest: the three photo-library files plus the song from the music
        // root.
        Assert.Equal(4, manifest.Counts.Files);
        Assert.Equal(["Music", "Photos"], manifest.Libraries.Select(l => l.Name).Order());

        // A disk unplugged partway through a check is no full pass for a later Verify to trust.
        dir.File("disk/old.mp3", "la");
        var disk = db.AddRoot(LibraryKind.Music, Path.Combine(dir.Path, "disk"), "Disk");
        // The progress callback moves the folder away mid-scan, so the scan sees its root vanish
        // before the pass ends.
        var unplug = new LibraryScanJob.Reporter(_ => { if (Directory.Exists(disk.Path)) Directory.Move(disk.Path, disk.Path + "-away"); });
        Assert.False(scanner.Scan(disk, unplug).Completed);
        Directory.Move(disk.Path + "-away", disk.Path);
        // The interrupted pass must not count as a full one, so a Verify run afterwards cannot
        // take the quick path.
        Assert.False(scanner.Scan(disk, mode: ScanMode.Verify).Quick);
    }

    [Fact]
    public void AnnotationSearchParsesFieldTermsAndMatches()
    {
        var q = AnnotationSearch.Parse("beach Subject:\"red car\" Dimension>=30 Date<2020");
        Assert.Equal("beach", q.Text);
        Assert.Equal([FieldOp.Contains, FieldOp.GreaterOrEqual, FieldOp.Less], q.Fields.Select(f => f.Op));
        var note = new MediaAnnotation("", [new MediaField("subject", "A red car"), new MediaField("Dimension", "45")]);
        Assert.True(q.Fields[0].Matches(note));
        Assert.True(q.Fields[1].Matches(note));
        Assert.False(new FieldTerm("Dimension", FieldOp.Greater, "50").Matches(note));
        // The colon-then-operator form parses to the same greater-than test, and 45 passes it.
        Assert.True(AnnotationSearch.Parse("Dimension:>30").Fields.Single().Matches(note));
        // The note has no Date field, so the Date<2020 term does not match.
        Assert.False(q.Fields[2].Matches(note));
        Assert.True(new FieldTerm("Subject", FieldOp.Contains, "").Matches(note));
        Assert.True(AnnotationSearch.Parse("").IsEmpty);
    }
}
