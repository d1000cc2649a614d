/*
 * Drives multi-disk backup through the program's services. Setup writes files into a home library,
 * declares pretend disks with TestDisks, scans the library and creates a backup set with one disk.
 * Each test then runs, checks, validates or removes backups and reads the results from the catalog
 * and the disk folders. Library changes must be rescanned with LibraryScanner before Drift, Run or
 * MemorySafety see them, and the tests read the set again from the catalog after runs and disk
 * changes. DisposeAsync clears the pretend disks so the next test starts with none.
 */
using Prinotor.Core.Backup;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Scanning;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Backup;

/// <summary>Backing a library up onto pretend disks (TestDisks), as the Backup page and its wizard do, through the program's services.
/// TestDisks is process-wide, so these run one after another, like the other program tests.</summary>
[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class BackupTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own program and scratch
    /// folder.
    /// </summary>
    private readonly TestProgram _app = new();

    /// <summary>The program's catalog with one scanned photo library on pretend disk "home", and a backup set with
    /// its one disk on pretend disk "usb" of the given size.</summary>
    private (CatalogDb Db, MultiDiskBackup Sets, LibraryRoot Root, BackupSet Set, string Disk) Setup(string usbSize, params (string Rel, string Text)[] files)
    {
        // Files go under home/lib, which lies on the pretend home disk.
        foreach (var (rel, text) in files) _app.Dir.File(Path.Combine("home", "lib", rel), text);
        var disk = Directory.CreateDirectory(Path.Combine(_app.Dir.Path, "usb", "Backup")).FullName;
        // Two pretend disks: home of 1GB holding the library, and usb of the given size holding
        // the backup folder, given as path=size pairs separated by semicolons.
        TestDisks.Configure(TestDisks.Parse($"{Path.Combine(_app.Dir.Path, "home")}=1GB;{Path.Combine(_app.Dir.Path, "usb")}={usbSize}"));
        var db = _app.Get<CatalogDb>();
        var root = _app.AddRoot(LibraryKind.PersonalMedia, Path.Combine("home", "lib"), "Photos", scan: true);
        var sets = _app.Get<MultiDiskBackup>();
        var set = db.GetBackupSet(db.AddBackupSet("Backup 1"))!;
        sets.AddDisk(set, disk, MultiDiskBackup.SuggestLabel(disk));
        // Read again so the returned set lists the disk just added.
        return (db, sets, root, db.GetBackupSet(set.Id)!, disk);
    }

    [Fact]
    public void SecondRunCopiesOnlyWhatChanged()
    {
        var (db, sets, root, set, disk) = Setup("1GB", ("a.jpg", "first"), ("trip/b.jpg", "second"), ("c.jpg", "third"));
        List<BackupSource> sources = [MultiDiskBackup.FromRoot(root, true)];
        // Before any run, all three files count as changed.
        Assert.Equal(3, sets.Drift(set, [root]).Changed);

        var first = sets.Run(set.Id, sources, null, default, []);
        Assert.Equal((3, RunState.Succeeded), (first.Copied, first.State));
        set = db.GetBackupSet(set.Id)!;
        Assert.False(sets.Drift(set, [root]).OutOfDate);
        Assert.True(sets.Status(set).Single().Online);

        var b = Path.Combine(root.Path, "trip", "b.jpg");
        File.WriteAllText(b, "second, edited");
        // The time moves a minute ahead so the rescan sees the file as changed.
        File.SetLastWriteTimeUtc(b, DateTime.UtcNow.AddMinutes(1));
        File.Delete(Path.Combine(root.Path, "c.jpg"));
        new LibraryScanner(db).Scan(root);
        // After the rescan, drift counts the edit and the deletion.
        Assert.Equal((1, 1), (sets.Drift(set, [root]).Changed, sets.Drift(set, [root]).Deleted));

        var second = sets.Run(set.Id, sources, null, default, []);
        // The second run copies nothing new, updates b.jpg, archives the deleted c.jpg and leaves
        // a.jpg as it was.
        Assert.Equal((0, 1, 1, 1), (second.Copied, second.Updated, second.Archived, second.Unchanged));
        Assert.Equal("second, edited", File.ReadAllText(Path.Combine(disk, "Photos", "trip", "b.jpg")));
        // Two files in the versions folder match the one update and the one archive.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(disk, BackupEngine.VersionsFolder), "*", SearchOption.AllDirectories).Length);
        Assert.False(sets.Drift(set, [root]).OutOfDate);
        // A fully successful run leaves no incomplete note for the set.
        Assert.Null(db.GetSetting(MultiDiskBackup.IncompleteKey(set.Id)));
    }

    [Fact]
    public void ValidateDiskRefusesALibraryAndTheDataFolderAndWarnsWhenTooSmall()
    {
        // A 1KB usb disk and a 2000-byte photo, so the library can't fit on this disk.
        var (db, sets, root, set, disk) = Setup("1KB", ("a.jpg", new string('a', 2000)));
        var data = Path.GetDirectoryName(db.DatabasePath)!;
        var inLibrary = Directory.CreateDirectory(Path.Combine(root.Path, "backup")).FullName;
        var other = Directory.CreateDirectory(Path.Combine(_app.Dir.Path, "usb", "Other")).FullName;
        // Gives the name of the first blocking check that failed, or null when none did.
        string? Refused(string path) => sets.ValidateDisk(path, set, [root], data, false).FirstOrDefault(c => c.Blocking && !c.Ok)?.Name;

        // Each path trips a different blocking check: inside the library, the data folder, the
        // disk already in the set, a missing folder, and last a folder under neither pretend disk.
        Assert.Equal("Not a library", Refused(inLibrary));
        Assert.Equal("Not Prinotor's data", Refused(data));
        Assert.Equal("Not used yet", Refused(disk));
        Assert.Equal("Folder", Refused(Path.Combine(_app.Dir.Path, "usb", "missing")));
        Assert.StartsWith("Folder not found", sets.ValidateDisk(Path.Combine(_app.Dir.Path, "usb", "missing"), set, [root], data, false)[0].Message); // the wizard offers "Create folder" on it
        Assert.Null(Refused(other));
        // Too small for everything: a warning (another disk can take the rest), not a refusal.
        Assert.Contains(sets.ValidateDisk(other, set, [root], data, false), c => c is { Name: "Room", Ok: false, Blocking: false });
        Assert.Equal("Separate disk", Refused(Directory.CreateDirectory(Path.Combine(_app.Dir.Path, "elsewhere")).FullName));
    }

    [Fact]
    public void AFullDiskStopsWithNoRoom()
    {
        // Two 600-byte files on a 1KB disk: the first fits, but together they come to 1200 bytes,
        // so the second does not.
        var (db, sets, root, set, _) = Setup("1KB", ("a.jpg", new string('a', 600)), ("b.jpg", new string('b', 600)));

        var report = sets.Run(set.Id, [MultiDiskBackup.FromRoot(root, true)], null, default, []);

        Assert.Equal((1, 1, RunState.CompletedWithErrors), (report.Copied, report.NoRoom, report.State));
        // The set's incomplete note records what didn't fit.
        Assert.Contains("didn't fit", db.GetSetting(MultiDiskBackup.IncompleteKey(set.Id)));

        // A second disk takes the rest: the set spreads over both.
        var second = Directory.CreateDirectory(Path.Combine(_app.Dir.Path, "usb2")).FullName;
        // Configure is given all three disks again, with usb2 at 1GB.
        TestDisks.Configure(TestDisks.Parse($"{Path.Combine(_app.Dir.Path, "home")}=1GB;{Path.Combine(_app.Dir.Path, "usb")}=1KB;{second}=1GB"));
        sets.AddDisk(set, second, "Second");
        var again = sets.Run(set.Id, [MultiDiskBackup.FromRoot(root, true)], null, default, []);
        // The run copies only the file that had no room, and the incomplete note is cleared.
        Assert.Equal((1, 0, RunState.Succeeded), (again.Copied, again.NoRoom, again.State));
        Assert.Single(Directory.GetFiles(Path.Combine(second, "Photos")));
        Assert.Null(db.GetSetting(MultiDiskBackup.IncompleteKey(set.Id)));
    }

    [Fact]
    public void ACorruptedCopyFailsTheChecks()
    {
        var (db, sets, root, set, disk) = Setup("1GB", ("a.jpg", "photo one"), ("b.jpg", "photo two"));
        List<BackupSource> sources = [MultiDiskBackup.FromRoot(root, true)];
        sets.Run(set.Id, sources, null, default, []);
        var data = Path.GetDirectoryName(db.DatabasePath)!;
        Assert.True(sets.RestoreCheck(set.Id, sources, data, 10, default, null, []).Passed);

        // The damaged copy keeps the length of "photo two", so only a content check can tell it
        // apart.
        File.WriteAllText(Path.Combine(disk, "Photos", "b.jpg"), "photo 2wo");

        Assert.False(sets.RestoreCheck(set.Id, sources, data, 10, default, null, []).Passed);
        var check = sets.CheckEveryFile(set.Id, sources, null, default, []);
        Assert.False(check.Passed);
        Assert.StartsWith("Damaged", Assert.Single(check.Samples).Detail);
        // A run replaces the damaged copy, after which checking every file passes.
        Assert.Equal(1, sets.Run(set.Id, sources, null, default, []).Copied);
        Assert.True(sets.CheckEveryFile(set.Id, sources, null, default, []).Passed);
    }

    [Fact]
    public void AnUnpluggedDiskIsCleanedWhenItComesBackAndADeletedSetTakesItsFiles()
    {
        var (db, sets, root, set, disk) = Setup("1GB", ("a.jpg", "one"), ("trip/b.jpg", "two"));
        List<BackupSource> sources = [MultiDiskBackup.FromRoot(root, true)];
        sets.Run(set.Id, sources, null, default, []);
        db.RenameBackupDisk(set.Disks.Single().Id, "Blue Seagate");
        set = db.GetBackupSet(set.Id)!;

        // Removed while unplugged: its files wait for it, and the page asks once it's back.
        Directory.Move(disk, disk + "-away");
        // Deleting from a disk that isn't there is deferred, and the disk is named by its label.
        Assert.Equal(["Blue Seagate"], sets.RemoveDisk(set, set.Disks.Single(), deleteFromDisk: true).Deferred);
        var pending = Assert.Single(sets.PendingDeletes());
        // Locate finds nothing while the folder is away and gives the disk path once it is back.
        Assert.Null(sets.Locate(pending));
        Directory.Move(disk + "-away", disk);
        Assert.Equal(disk, sets.Locate(pending));
        // Both backed-up files are deleted, leaving the disk folder empty.
        Assert.Equal(2, sets.DeletePending(pending.Key).Files);
        Assert.Empty(sets.PendingDeletes());
        Assert.Empty(Directory.GetFileSystemEntries(disk));

        // Deleting a set deletes its files on a connected disk, and what its last run left undone.
        sets.AddDisk(set, disk, "Blue Seagate");
        sets.Run(set.Id, sources, null, default, []);
        // The incomplete note is set by hand so the test can see removing the set clears it.
        db.SetSetting(MultiDiskBackup.IncompleteKey(set.Id), "1 file(s) didn't fit");
        Assert.Equal(2, sets.RemoveSet(db.GetBackupSet(set.Id)!, deleteFromDisks: true).DeletedFiles);
        Assert.Empty(Directory.GetFileSystemEntries(disk));
        Assert.Null(db.GetBackupSet(set.Id));
        Assert.Null(db.GetSetting(MultiDiskBackup.IncompleteKey(set.Id)));
    }

    [Fact]
    public void AReconnectedDriveIsFoundByItsSerialUnderAnotherLetter()
    {
        string[] drives = [@"C:\", @"E:\", @"F:\"];
        // Only F: reports the serial being looked for.
        string? Serial(string drive) => drive == @"F:\" ? "CAFE-0001" : "0000-0000";
        // The drive with the matching serial is chosen when the path exists there; when it
        // doesn't, or the path has no drive letter, NewHome gives null.
        Assert.Equal(@"F:\Photos", DriveReconnect.NewHome(@"E:\Photos", "CAFE-0001", drives, Serial, p => p == @"F:\Photos"));
        Assert.Null(DriveReconnect.NewHome(@"E:\Photos", "CAFE-0001", drives, Serial, _ => false));
        Assert.Null(DriveReconnect.NewHome("/media/usb/Photos", "CAFE-0001", ["/"], Serial, _ => true));
    }

    [Fact]
    public void ALibraryWhoseFolderIsGoneIsShownFromItsBackupAndSwitchedBack()
    {
        var (db, sets, root, set, disk) = Setup("1GB", ("a.jpg", "one"), ("trip/b.jpg", "two"));
        sets.Run(set.Id, [MultiDiskBackup.FromRoot(root, true)], null, default, []);
        var roots = _app.Get<RootRegistry>();
        var standIn = _app.Get<BackupStandIn>();
        // Both the library folder and the backup disk go away, and Reload lets the registry see
        // the library is gone.
        Directory.Move(root.Path, root.Path + "-away");
        Directory.Move(disk, disk + "-unplugged");
        roots.Reload();

        // The copy is known while unplugged but marked not connected.
        Assert.False(Assert.Single(standIn.CopiesOf(root)).Connected);
        Directory.Move(disk + "-unplugged", disk);
        var copy = Assert.Single(standIn.CopiesOf(root));
        Assert.Equal((true, true, 2), (copy.Connected, copy.Complete, copy.Files));

        // Using the copy points the library's path at the backup and marks it online; HomeIsBack
        // stays false until the original folder returns.
        standIn.Use(root, copy);
        Assert.Equal((copy.Path, true, true, false), (roots.Get(root.Id)!.Path, roots.IsOnline(root.Id), standIn.IsOnBackup(root.Id), standIn.HomeIsBack(root.Id)));

        Directory.Move(root.Path + "-away", root.Path);
        Assert.True(standIn.HomeIsBack(root.Id));
        // SwitchBack restores the original path and ends the use of the backup.
        standIn.SwitchBack(roots.Get(root.Id)!);
        Assert.Equal((root.Path, false), (roots.Get(root.Id)!.Path, standIn.IsOnBackup(root.Id)));
    }

    [Fact]
    public void MemorySafetyTellsOnlyCopyOutdatedSameDiskAndSafe()
    {
        var (db, sets, root, set, _) = Setup("1GB", ("a.jpg", "one"), ("b.jpg", "two"));
        var safety = _app.Get<MemorySafety>();
        // Lists each file's level in RelPath order, a, b then c, with files not at risk reported
        // as Safe.
        string Levels()
        {
            var report = safety.Check([root]);
            return string.Join(" ", db.GetSafetyRows().OrderBy(r => r.RelPath).Select(r => report.AtRisk.GetValueOrDefault(r.Id, SafetyLevel.Safe)));
        }
        Assert.Equal("OnlyCopy OnlyCopy", Levels());
        Assert.Equal(2, safety.Check([root]).PhotosOf(SafetyLevel.OnlyCopy).Files); // the card's "n of your photos and videos"

        // After a backup run both files are Safe.
        sets.Run(set.Id, [MultiDiskBackup.FromRoot(root, true)], null, default, []);
        Assert.Equal("Safe Safe", Levels());

        var b = Path.Combine(root.Path, "b.jpg");
        File.WriteAllText(b, "two, edited");
        File.SetLastWriteTimeUtc(b, DateTime.UtcNow.AddMinutes(1));
        _app.Dir.File(Path.Combine("home", "lib", "c.jpg"), "three");
        new LibraryScanner(db).Scan(root);
        // The edit to b.jpg makes its backup outdated, and the new c.jpg has no copy at all.
        Assert.Equal("Safe BackupOutdated OnlyCopy", Levels());

        // A second backup on the library's own (pretend) disk is a copy, but not a safe one.
        var near = db.GetBackupSet(db.AddBackupSet("Backup 2"))!;
        sets.AddDisk(near, Directory.CreateDirectory(Path.Combine(_app.Dir.Path, "home", "Backup")).FullName, "Same disk");
        sets.Run(near.Id, [MultiDiskBackup.FromRoot(root, true)], null, default, []);
        // With its only copy on the home disk, c.jpg moves to SameDisk.
        Assert.Equal("Safe BackupOutdated SameDisk", Levels());
    }

    [Fact]
    public void TheVaultContainerIsBackedUpFromItsOwnFolder()
    {
        var (db, sets, _, set, disk) = Setup("1GB", ("a.jpg", "photo"));
        var container = _app.Dir.File(Path.Combine("home", "vault", "private.hc"), "encrypted");
        var data = Path.GetDirectoryName(db.DatabasePath)!;

        // Snapshot makes a backup source from the vault container in its own folder.
        var source = VaultBackup.Snapshot(container, data);
        Assert.Equal(1, sets.Run(set.Id, [source], null, default, []).Copied);
        // The container lands in the folder the set records for the vault's source key.
        Assert.Equal("encrypted", File.ReadAllText(Path.Combine(disk, db.GetBackupSet(set.Id)!.Roots[VaultBackup.SourceKey], "private.hc")));

        _app.Dir.File(Path.Combine("home", "vault", "notes.txt"), "not alone any more");
        // Once another file shares the container's folder, Snapshot throws IOException.
        Assert.Throws<IOException>(() => VaultBackup.Snapshot(container, data));
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // TestDisks is process-wide, so it is emptied before the program is disposed.
        TestDisks.Configure([]);
        await _app.DisposeAsync();
    }
}
