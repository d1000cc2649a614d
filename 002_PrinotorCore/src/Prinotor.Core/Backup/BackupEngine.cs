using System.Globalization;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;

namespace Prinotor.Core.Backup;

/// <summary>
/// The copying behind a backup set: brings the set's connected disks up to date with its sources.
///
/// New files are copied and changed ones copied again; the copy a changed file replaces, and the copy of a
/// file deleted since, move under versions\ on their own disk, so nothing in a backup is overwritten. Files
/// stay on the disk their folder is already on; a new folder goes to the disk with the most room, which is
/// how a backup spreads over several disks. Every copy is written into the catalog's inventory and every
/// action into the run's log. A cancel or a full disk stops cleanly: what is left is counted as waiting or
/// as not fitting, and no half-written file stays behind.
/// </summary>
public sealed class BackupEngine(CatalogDb catalog)
{
    /// <summary>The folder on each disk that keeps replaced and deleted copies, one folder per run.</summary>
    public const string VersionsFolder = "versions";

    /// <summary>A copy is written under this suffix and renamed once complete.</summary>
    private const string PartSuffix = ".prinotor-part";

    /// <summary>Copies count as the same when their timestamps agree within FAT's resolution.</summary>
    private const long TimeSlack = 2 * TimeSpan.TicksPerSecond;

    /// <summary>Folders never backed up: our own holding folder for deleted files, and the system's.</summary>
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    { CatalogDb.HoldingFolderName, "$RECYCLE.BIN", "System Volume Information" };

    private sealed record Item(string Folder, string RelPath, string? Source, long Size, DateTime ModifiedUtc, BackupFileEntry? Old);

    /// <summary>Backs the online sources up onto the connected <paramref name="disks"/> (each with the folder it
    /// was found at); <paramref name="folders"/> names the folder each source's key is kept under.</summary>
    public SetBackupReport Run(BackupSet set, IReadOnlyList<(BackupDisk Disk, string At)> disks, IReadOnlyList<BackupSource> sources,
        IReadOnlyDictionary<string, string> folders, IReadOnlyCollection<string> reserved, IProgress<BackupProgress>? progress, CancellationToken ct)
    {
        // The stamp names this run's versions folder; it has no colons, so it is a valid folder
        // name on any disk.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture);
        var runId = catalog.CreateBackupRun(string.Join(" · ", disks.Select(d => d.At)), stamp, set.Id);
        var at = disks.ToDictionary(d => d.Disk.Id, d => d.At);
        // A disk whose space can't be read counts as having unlimited room.
        var free = disks.ToDictionary(d => d.Disk.Id, d => SpaceOf(d.At)?.Free ?? long.MaxValue);
        var maxFile = disks.ToDictionary(d => d.Disk.Id, d => DiskFormat.MaxFileSize(d.At));
        var held = new Dictionary<string, BackupFileEntry>(StringComparer.OrdinalIgnoreCase);
        var folderDisk = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in catalog.GetBackupInventory(set.Id))
        {
            held[Key(f.Folder, f.RelPath)] = f;
            // The last inventory entry seen for a top folder decides its disk. Files at the
            // source's top share the key "".
            folderDisk[Key(f.Folder, Top(f.RelPath))] = f.DiskId;
        }

        int copied = 0, updated = 0, archived = 0, unchanged = 0, failed = 0, waiting = 0, noRoom = 0;
        long bytes = 0;
        var warnings = new List<string>();
        var todo = new List<Item>();
        progress?.Report(new BackupProgress("Looking for changes", 0, 0, 0, 0, ""));
        // Offline sources are skipped whole: their copies are neither archived nor counted.
        foreach (var source in sources.Where(s => s.Online && !ct.IsCancellationRequested))
        {
            var folder = folders[source.Key];
            if (!Directory.Exists(source.Path))
            {
                warnings.Add($"{source.Label} wasn't there ({source.Path}), so its copies were left as they were.");
                continue;
            }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unread = false;
            foreach (var (rel, file) in Files(source.Path, reserved, () => unread = true))
            {
                seen.Add(rel);
                var old = held.GetValueOrDefault(Key(folder, rel));
                if (old is not null && Same(old, file.Length, file.LastWriteTimeUtc)) unchanged++;
                else todo.Add(new Item(folder, rel, file.FullName, file.Length, file.LastWriteTimeUtc, old));
            }
            // When a folder couldn't be listed, deletions aren't looked for. Files in it would
            // look deleted and be moved to versions.
            if (unread)
            {
                warnings.Add($"Part of {source.Label} couldn't be read ({source.Path}), so copies of files not found there were left as they were.");
                continue;
            }
            todo.AddRange(held.Values.Where(f => f.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase) && !seen.Contains(f.RelPath))
                .Select(f => new Item(folder, f.RelPath, null, f.Size, f.ModifiedUtc, f)));
        }

        // Only copies count toward the bytes; moves to versions don't.
        long bytesTotal = todo.Where(t => t.Source is not null).Sum(t => t.Size), bytesDone = 0;
        var done = 0;
        foreach (var item in todo)
        {
            progress?.Report(new BackupProgress("Copying", done++, todo.Count, bytesDone, bytesTotal, item.RelPath));
            // A deletion is skipped, not counted as waiting, on cancel or when its disk is absent.
            // The inventory keeps it, so a later run tries again.
            if (item.Source is null)
            {
                // Deleted since the last run: its copy moves under versions once its disk is connected.
                if (ct.IsCancellationRequested || !at.TryGetValue(item.Old!.DiskId, out var home)) continue;
                try { Archive(home, stamp, item.Folder, item.RelPath); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    failed++;
                    catalog.AddBackupOp(runId, BackupAction.Archive, item.Folder, item.RelPath, item.Size, OpState.Failed, ex.Message);
                    continue;
                }
                // The inventory row goes only after the move succeeded.
                catalog.RemoveBackupFile(item.Old.DiskId, item.Folder, item.RelPath);
                catalog.AddBackupOp(runId, BackupAction.Archive, item.Folder, item.RelPath, item.Size, OpState.Done, null);
                archived++;
                continue;
            }
            if (ct.IsCancellationRequested) { waiting++; continue; }

            // A changed file stays on its disk; a new one goes where its folder is, or else where there's most room.
            var folderKey = Key(item.Folder, Top(item.RelPath));
            long? diskId = item.Old?.DiskId ?? (folderDisk.TryGetValue(folderKey, out var known) ? known : null);
            // A file whose disk isn't connected waits for that disk; it is never put on another.
            if (diskId is { } placed && !at.ContainsKey(placed)) { waiting++; continue; }
            bool Fits(long id) => free[id] >= item.Size && maxFile[id] >= item.Size;
            // A new file spills over to the disk with most room when its folder's disk can't take
            // it. With none fitting, diskId stays, and it is counted as not fitting below. Free 10
            // GB on A and 50 GB on B: a 4 GB file in a new folder goes to B.
            if (item.Old is null && (diskId is null || !Fits(diskId.Value)))
                diskId = free.Keys.Where(Fits).OrderByDescending(id => free[id]).Select(id => (long?)id).FirstOrDefault() ?? diskId;
            // With no disk connected at all, a file waits rather than failing for room.
            if (diskId is null && at.Count == 0) { waiting++; continue; }
            // A changed file on a full disk isn't moved elsewhere; it counts as not fitting.
            if (diskId is not { } target || free[target] < item.Size) { noRoom++; continue; }
            if (item.Size > maxFile[target])
            {
                failed++;
                if (!warnings.Contains(DiskFormat.TooBigForFat32)) warnings.Add(DiskFormat.TooBigForFat32);
                catalog.AddBackupOp(runId, item.Old is null ? BackupAction.Copy : BackupAction.Update, item.Folder, item.RelPath, item.Size, OpState.Failed, DiskFormat.TooBigForFat32);
                continue;
            }

            var action = item.Old is null ? BackupAction.Copy : BackupAction.Update;
            var dest = Path.Combine(at[target], item.Folder, item.RelPath);
            try
            {
                // The old copy moves to versions before the new one is written, so nothing is
                // overwritten.
                if (item.Old is not null) Archive(at[target], stamp, item.Folder, item.RelPath);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Writing under the part suffix and renaming leaves no half file under the real
                // name. The time set from the source lets Same match on the next run.
                File.Copy(item.Source, dest + PartSuffix, true);
                File.SetLastWriteTimeUtc(dest + PartSuffix, item.ModifiedUtc);
                File.Move(dest + PartSuffix, dest, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                try { File.Delete(dest + PartSuffix); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                // A full disk is marked as having no room, so later files don't try it this run.
                // No op is logged for this.
                if (IsDiskFull(ex)) { free[target] = 0; noRoom++; continue; }
                failed++;
                catalog.AddBackupOp(runId, action, item.Folder, item.RelPath, item.Size, OpState.Failed, ex.Message);
                continue;
            }
            free[target] -= item.Size;
            // Later files of a new folder follow it to this disk.
            folderDisk[folderKey] = target;
            catalog.SetBackupFile(new BackupFileEntry(target, item.Folder, item.RelPath, item.Size, item.ModifiedUtc));
            catalog.AddBackupOp(runId, action, item.Folder, item.RelPath, item.Size, OpState.Done, null);
            if (item.Old is null) copied++; else updated++;
            bytes += item.Size;
            bytesDone += item.Size;
        }
        progress?.Report(new BackupProgress("Copying", todo.Count, todo.Count, bytesDone, bytesTotal, ""));

        // A cancel outranks errors in the run's state.
        var state = ct.IsCancellationRequested ? RunState.Cancelled
            : failed > 0 || noRoom > 0 ? RunState.CompletedWithErrors
            : RunState.Succeeded;
        var parts = new[]
        {
            copied > 0 ? $"{copied:N0} copied" : null,
            updated > 0 ? $"{updated:N0} updated" : null,
            archived > 0 ? $"{archived:N0} moved to versions" : null,
            failed > 0 ? $"{failed:N0} failed" : null,
            noRoom > 0 ? $"{noRoom:N0} didn't fit" : null,
            waiting > 0 ? $"{waiting:N0} still to copy" : null,
        }.OfType<string>().ToList();
        var summary = (state == RunState.Cancelled ? "Stopped: " : "")
            + (parts.Count == 0 ? "nothing new to copy" : string.Join(", ", parts))
            + (bytes > 0 ? $" ({MultiDiskBackup.FormatBytes(bytes)})" : "")
            + $"; {unchanged:N0} already up to date.";
        catalog.FinishBackupRun(runId, state, summary);
        return new SetBackupReport(runId, state, copied, updated, archived, unchanged, failed, waiting, noRoom, bytes, warnings, summary);
    }

    /// <summary>The files of a source to back up, each with its path relative to the source: links aren't
    /// followed, and reserved folders, our own holding folder and the system's are left out.</summary>
    public static IEnumerable<(string RelPath, FileInfo File)> Files(string folder, IReadOnlyCollection<string> reserved) =>
        Files(folder, reserved, null);

    /// <summary>As above; <paramref name="unreadable"/> is told whenever a folder couldn't be listed.</summary>
    private static IEnumerable<(string RelPath, FileInfo File)> Files(string folder, IReadOnlyCollection<string> reserved, Action? unreadable)
    {
        var top = RootPolicy.Normalize(folder);
        var skip = reserved.Where(p => !string.IsNullOrWhiteSpace(p)).Select(RootPolicy.Normalize).ToList();
        // A source inside a reserved folder yields no files.
        if (skip.Any(r => RootPolicy.IsWithin(r, top))) yield break;
        // Unreadable folders must throw so they can be reported. Reparse points are skipped so
        // links aren't followed.
        var options = new EnumerationOptions { IgnoreInaccessible = false, AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System };
        var pending = new Stack<DirectoryInfo>([new DirectoryInfo(top)]);
        while (pending.Count > 0)
        {
            List<FileSystemInfo> entries;
            // The listing is materialised inside the try, because a yield can't sit in a try with
            // a catch. Errors surface here, not in the caller's loop.
            try { entries = pending.Pop().EnumerateFileSystemInfos("*", options).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { unreadable?.Invoke(); continue; }
            foreach (var entry in entries)
            {
                if (entry is DirectoryInfo sub)
                {
                    if (!SkippedFolders.Contains(sub.Name) && !skip.Any(r => RootPolicy.IsWithin(r, sub.FullName))) pending.Push(sub);
                }
                else if (entry is FileInfo file && !file.Name.EndsWith(PartSuffix, StringComparison.OrdinalIgnoreCase)
                         && !file.Name.Contains(".prinotor-shrink", StringComparison.OrdinalIgnoreCase) && !MediaTypes.IsMacMetadata(file.Name))
                    yield return (Path.GetRelativePath(top, file.FullName), file);
            }
        }
    }

    /// <summary>Whether a copy in the inventory is of the file as it is now.</summary>
    public static bool Same(BackupFileEntry copy, long size, DateTime modifiedUtc) =>
        copy.Size == size && Math.Abs(copy.ModifiedUtc.Ticks - modifiedUtc.Ticks) <= TimeSlack;

    /// <summary>Moves a copy under versions\{run}\ on its own disk, where it is kept.</summary>
    public static void Archive(string disk, string stamp, string folder, string relPath)
    {
        var from = Path.Combine(disk, folder, relPath);
        if (!File.Exists(from)) return;
        var to = Path.Combine(disk, VersionsFolder, stamp, folder, relPath);
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        File.Move(from, to, true);
    }

    /// <summary>Free and total space where a path lands: a pretend disk's, else the drive (or mount) it sits on.</summary>
    public static (long Free, long Total)? SpaceOf(string path)
    {
        if (TestDisks.Space(path) is { } pretend) return pretend;
        try
        {
            var full = Path.GetFullPath(path);
            // The longest matching root wins, so "/mnt/usb/b" maps to the "/mnt/usb" mount, not
            // "/".
            var drive = DriveInfo.GetDrives()
                .Where(d => d.IsReady && RootPolicy.IsWithin(d.RootDirectory.FullName, full))
                .MaxBy(d => d.RootDirectory.FullName.Length);
            return drive is null ? null : (drive.AvailableFreeSpace, drive.TotalSize);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>Disk full: ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL on Windows, ENOSPC elsewhere.</summary>
    private static bool IsDiskFull(Exception ex) =>
        (ex.HResult & 0xFFFF) is 0x70 or 0x27 || (!OperatingSystem.IsWindows() && ex.HResult == 28);

    /// <summary>
    /// "\0" can't occur in a path, so folder "a" with "b\c" never collides with folder "a\b" with
    /// "c".
    /// </summary>
    private static string Key(string folder, string relPath) => folder + "\0" + relPath;

    /// <summary>The first folder of a relative path: the grain a source is spread over disks by.</summary>
    private static string Top(string relPath)
    {
        // Either separator ends the top folder: "photos/2020/a.jpg" gives "photos", "a.jpg" gives
        // "".
        var cut = relPath.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        return cut < 0 ? "" : relPath[..cut];
    }
}
