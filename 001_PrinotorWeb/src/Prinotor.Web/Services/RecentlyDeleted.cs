/*
 * Keeps deleted files and folders in a hidden holding folder instead of erasing them, records each
 * one in the catalog, and later restores or erases it. Hold picks a holding folder on the same
 * drive as the item, falls back to the recycle bin, moves the item into a unique slot, and saves a
 * JSON snapshot of each file's tags, note, fields, favorite flag and albums. Restore moves the
 * item back under a free name, reindexes it in its library root and reapplies that snapshot. Erase
 * serves DeleteForever, Empty and the background purge, which deletes items older than the keep
 * period. Changed is raised after the list or the keep period changes.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Scanning;
using System.Text.Json;

namespace Prinotor.Web.Services;

/// <summary>
/// Runs as a hosted background service; ExecuteAsync is the loop that purges expired items.
/// </summary>
public sealed class RecentlyDeleted : BackgroundService
{
    private readonly CatalogDb catalog;
    private readonly RootRegistry roots;
    private readonly AppDataPaths paths;
    private readonly FileLog log;

    public RecentlyDeleted(CatalogDb catalog, RootRegistry roots, AppDataPaths paths,
        FileLog log)
    {
        this.catalog = catalog;
        this.roots = roots;
        this.paths = paths;
        this.log = log;
    }

    public event Action? Changed;
    /// <summary>
    /// Catalog setting key for the keep period; the setter writes it in invariant culture so the
    /// getter's int.TryParse reads it back the same way.
    /// </summary>
    public const string KeepDaysSetting = "deleted.keep_days";
    public const int DefaultKeepDays = 180;

    /// <summary>
    /// Labels used by KeepText; a keep period that is not in this list is shown as a plain day
    /// count.
    /// </summary>
    public static readonly (int days, string label)[] KeepChoices =
    [
        (30, "1 month"),
        (90, "3 months"),
        (180, "6 months"),
        (365, "1 year"),
    ];

    public int KeepDays
    {
        // A missing, unparsable, zero or negative setting falls back to DefaultKeepDays, so the
        // keep period is always positive.
        get => int.TryParse(catalog.GetSetting(KeepDaysSetting), out int d) && d > 0
            ? d : DefaultKeepDays;
        set
        {
            catalog.SetSetting(KeepDaysSetting,
                value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// With no match, FirstOrDefault returns the default tuple (0, null), so label is null and the
    /// fallback applies: a keep period of 45 gives "45 days".
    /// </summary>
    public string KeepText => KeepChoices.FirstOrDefault(c => c.days == KeepDays).label
        ?? $"{KeepDays} days";

    public IReadOnlyList<DeletedItem> Items() => catalog.GetDeleted();

    public (int Items, long Bytes) Totals() => catalog.DeletedTotals();

    public DateTime GoneUtc(DeletedItem item) => item.DeletedUtc.AddDays(KeepDays);

    /// <summary>
    /// Ceiling counts a part day as a whole one, so 2.1 days left shows 3; an item already past its
    /// date shows 0.
    /// </summary>
    public int DaysLeft(DeletedItem item) => Math.Max(0,
        (int)Math.Ceiling((GoneUtc(item) - DateTime.UtcNow).TotalDays));

    /// <summary>
    /// Returns the holding folder for a path, or null if it can't be made. A path on the data
    /// folder's drive uses a folder inside DataFolder; any other drive uses a folder at that
    /// drive's root. For example, "D:\Photos\a.jpg" gives "D:\.prinotor-deleted". This keeps Hold's
    /// move on one volume.
    /// </summary>
    internal string? HoldingFolderFor(string path)
    {
        try
        {
            string? drive = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(drive)) return null;
            string? own = Path.GetPathRoot(Path.GetFullPath(paths.DataFolder));
            string holding = string.Equals(drive, own, StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(paths.DataFolder, ".prinotor-deleted")
                : Path.Combine(drive, ".prinotor-deleted");
            var info = Directory.CreateDirectory(holding);
            // The Hidden attribute is set only when it is missing, so repeated calls don't rewrite
            // the attributes.
            if (!info.Attributes.HasFlag(FileAttributes.Hidden))
                info.Attributes |= FileAttributes.Hidden;
            return holding;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// True when the item can go either to a holding folder or to a recycle bin. HoldingFolderFor
    /// creates the folder as a side effect.
    /// </summary>
    public bool CanHold(string path) => HoldingFolderFor(path) is not null
        || DeleteService.HasRecycleBin(path);

    /// <summary>
    /// Returns null on success, or a message to show the user. The optional root and files are
    /// stored so that Restore can reindex the item and give back its tags.
    /// </summary>
    public string? Hold(string path, LibraryRoot? root = null,
        IReadOnlyList<MediaFile>? files = null)
    {
        bool folder = Directory.Exists(path);
        if (!folder && !File.Exists(path)) return "not found";
        string? holding = HoldingFolderFor(path);
        if (holding is null)
        {
            if (!DeleteService.HasRecycleBin(path))
                return "this drive can't keep deleted files, so delete it in File Explorer "
                    + "if you're sure";
            // A recycle-bin delete adds no catalog entry, so it never appears in Recently deleted.
            // The result is whatever Send returns.
            return RecycleBin.Send(path);
        }

        // Trimming a trailing backslash keeps a folder path such as "D:\Trips\" from yielding an
        // empty name.
        string name = Path.GetFileName(path.TrimEnd('\\'));
        // The slot name is a UTC timestamp to the second plus 8 hex characters of a new GUID. Two
        // items with the same name held in the same second therefore get separate slots.
        string slot = Path.Combine(holding,
            $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}");
        string heldPath = Path.Combine(slot, name);
        long bytes;
        int count;
        try
        {
            Directory.CreateDirectory(slot);
            if (folder)
            {
                // Size and file count are taken before the move. Reparse points are skipped so
                // linked folders aren't counted, and unreadable entries are ignored instead of
                // failing.
                var kept = new DirectoryInfo(path)
                    .EnumerateFiles("*", new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.ReparsePoint
                    }).ToList();
                bytes = kept.Sum(f => f.Length);
                count = kept.Count;
                Directory.Move(path, heldPath);
            }
            else
            {
                bytes = new FileInfo(path).Length;
                count = 1;
                File.Move(path, heldPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Removes the slot created above if the move failed, so no empty slots pile up.
            TryDeleteEmpty(slot);
            return ex is UnauthorizedAccessException
                ? "Windows didn't allow it (the file may be read-only or in use)"
                : ex.Message;
        }

        // A snapshot failure is only logged. The item is still held, but without its tags to give
        // back.
        string? snapshot = null;
        if (files is not null && files.Count > 0)
        {
            try
            {
                snapshot = JsonSerializer.Serialize(files.Select(Snapshot).ToList());
            }
            catch (Exception ex) when (ex is InvalidOperationException
                or NotSupportedException)
            {
                log.Info("Recently deleted: couldn't remember tags: " + ex.Message);
            }
        }

        // Kind stays null for folders and for extensions MediaTypes doesn't recognise.
        string? kind = folder ? null
            : MediaTypes.Classify(Path.GetExtension(path))?.ToString();
        // The full original path is stored because Restore moves the item back there.
        catalog.AddDeleted(new DeletedItem(0, folder, name, Path.GetFullPath(path),
            heldPath, bytes, count, kind, root?.Id, DateTime.UtcNow, snapshot));
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Captures one file's catalog state by relative path; Reapply reads it back after a restore.
    /// </summary>
    private DeletedSnapshot Snapshot(MediaFile f)
    {
        var a = catalog.GetAnnotation(f.Id);
        return new DeletedSnapshot(f.RelativePath,
            catalog.GetMediaTags(f.Id).ToList(), a.Note, a.Fields.ToList(),
            catalog.IsFavorite(f.Id), catalog.GetCollectionIdsFor(f.Id).ToList());
    }

    /// <summary>
    /// Owner-only. Throws InvalidOperationException with a user-facing message on failure, and
    /// returns the path the item was restored to.
    /// </summary>
    public string Restore(long id)
    {
        Prinotor.Core.Profiles.ViewerScope.OwnerOnly("restore deleted files");
        var item = catalog.GetDeletedItem(id)
            ?? throw new InvalidOperationException("It's not in Recently deleted any more.");
        // DriveThere tells a disconnected drive apart from a held file that is gone.
        if (!File.Exists(item.HeldPath) && !Directory.Exists(item.HeldPath))
            throw new InvalidOperationException(DriveThere(item.HeldPath)
                ? "Its file is gone from the holding folder."
                : "Its drive isn't connected. Plug it in and try again.");

        // FreeName avoids overwriting whatever now sits at the original path.
        string target = FreeName(item.OriginalPath, item.IsFolder);
        try
        {
            // Recreates parent folders that may have been removed since the delete.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (item.IsFolder) Directory.Move(item.HeldPath, target);
            else File.Move(item.HeldPath, target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException("Couldn't put it back: " + ex.Message, ex);
        }
        // The slot folder is removed only when empty. The catalog entry goes only after the move
        // has succeeded.
        TryDeleteEmpty(Path.GetDirectoryName(item.HeldPath)!);
        catalog.RemoveDeleted(item.Id);
        log.Info($"Restored {item.Name} from Recently deleted to {target}.");

        // Reindexing happens only when the root is still registered and the target lies inside it.
        if (item.RootId is long rootId
            && roots.Get(rootId) is LibraryRoot root && IsUnder(target, root.Path))
        {
            try
            {
                string rel = Path.GetRelativePath(root.Path, target);
                // A single recognised media file is upserted directly. Folders and unrecognised
                // files fall back to a quick scan of the whole root.
                if (!item.IsFolder
                    && MediaTypes.Classify(Path.GetExtension(target)) is MediaKind kind)
                {
                    var fi = new FileInfo(target);
                    catalog.UpsertScanned(root.Id, 0, new[]
                    {
                        new CatalogDb.ScannedFile(rel, fi.Name, fi.Extension, kind, fi.Length,
                            fi.LastWriteTimeUtc)
                    });
                }
                else
                {
                    new LibraryScanner(catalog).Scan(root, null, CancellationToken.None,
                        roots.ReservedPaths(), ScanMode.Quick);
                }
                Reapply(item, root, rel);
                roots.Reload();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or JsonException or InvalidOperationException)
            {
                // The files are already back at this point, so a reindex failure is only logged.
                log.Info("Restored " + item.Name + ", but couldn't give back everything: "
                    + ex.Message);
            }
        }
        Changed?.Invoke();
        return target;
    }

    /// <summary>
    /// Gives snapshot state back to the restored files, first mapping each old relative path to its
    /// current one.
    /// </summary>
    private void Reapply(DeletedItem item, LibraryRoot root, string rel)
    {
        if (item.Snapshot is null) return;
        var kept = JsonSerializer.Deserialize<List<DeletedSnapshot>>(item.Snapshot) ?? [];
        string oldRel = Path.GetRelativePath(root.Path, item.OriginalPath);
        foreach (var s in kept)
        {
            // A single file always maps to rel. A folder restored under a new name swaps the
            // prefix: oldRel "Trips", rel "Trips (restored)" turns "Trips\a.jpg" into "Trips
            // (restored)\a.jpg". Entries outside the folder keep their path.
            string newRel = !item.IsFolder || string.Equals(oldRel, rel, StringComparison.OrdinalIgnoreCase)
                        || !s.RelativePath.StartsWith(oldRel + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase)
                    ? (item.IsFolder ? s.RelativePath : rel)
                    : rel + s.RelativePath[oldRel.Length..];
            // Files the catalog doesn't know at the new path are skipped.
            long? id = catalog.FindMediaId(root.Id, newRel);
            if (id is not long applyTo) continue;
            foreach (string tag in s.Tags)
                catalog.AddTagToMedia(new[] { applyTo }, tag);
            if (s.Note.Length > 0 || s.Fields.Count > 0)
                catalog.SetAnnotation(applyTo, s.Note, s.Fields);
            if (s.Favorite) catalog.SetFavorite(applyTo, true);
            if (s.Albums.Count > 0 && catalog.GetMedia(applyTo) is MediaFile f)
            {
                // Albums deleted since the item was held are skipped.
                var stillThere = catalog.GetCollections().Select(c => c.Id).ToHashSet();
                foreach (long albumId in s.Albums.Where(stillThere.Contains))
                    catalog.AddToCollection(albumId, new[] { f });
            }
        }
    }

    /// <summary>
    /// Picks the first free name. "a.jpg" becomes "a (restored).jpg", then "a (restored 2).jpg";
    /// folders get no extension.
    /// </summary>
    private static string FreeName(string original, bool folder)
    {
        bool Taken(string p) => File.Exists(p) || Directory.Exists(p);
        if (!Taken(original)) return original;
        string folderName = Path.GetDirectoryName(original)!;
        string stem = folder ? Path.GetFileName(original)
                             : Path.GetFileNameWithoutExtension(original);
        string ext = folder ? "" : Path.GetExtension(original);
        for (int n = 1; ; n++)
        {
            var candidate = Path.Combine(folderName,
                $"{stem} (restored{(n > 1 ? " " + n : "")}){ext}");
            if (!Taken(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Owner-only. With force set, a disconnected drive still drops the entry, and a failed delete
    /// throws.
    /// </summary>
    public void DeleteForever(long id)
    {
        Prinotor.Core.Profiles.ViewerScope.OwnerOnly("delete files for good");
        var item = catalog.GetDeletedItem(id)
            ?? throw new InvalidOperationException("It's not in Recently deleted any more.");
        Erase(item, force: true);
        Changed?.Invoke();
    }

    /// <summary>
    /// Owner-only. Returns how many items were erased; items on missing drives or with failed
    /// deletes stay listed.
    /// </summary>
    public int Empty()
    {
        Prinotor.Core.Profiles.ViewerScope.OwnerOnly("empty Recently deleted");
        int n = catalog.GetDeleted().Count(item => Erase(item, force: false));
        Changed?.Invoke();
        return n;
    }

    /// <summary>
    /// The keep period is read once, so every item is compared against the same value.
    /// </summary>
    public int PurgeExpired()
    {
        int keep = KeepDays;
        int n = catalog.GetDeleted()
            .Where(i => i.DeletedUtc.AddDays(keep) <= DateTime.UtcNow)
            .Count(item => Erase(item, force: false));
        if (n > 0)
        {
            log.Info($"Recently deleted: {n} item(s) older than {keep} days deleted for good.");
            Changed?.Invoke();
        }
        return n;
    }

    /// <summary>
    /// Deletes the held copy, then the catalog entry. Without force, items on a disconnected drive
    /// are kept and errors return false. With force and the drive gone, nothing exists on disk, so
    /// only the entry is removed.
    /// </summary>
    private bool Erase(DeletedItem item, bool force)
    {
        if (!DriveThere(item.HeldPath) && !force) return false;
        try
        {
            if (Directory.Exists(item.HeldPath))
                Directory.Delete(item.HeldPath, recursive: true);
            else if (File.Exists(item.HeldPath))
            {
                // Clears read-only so File.Delete doesn't refuse the file.
                File.SetAttributes(item.HeldPath, FileAttributes.Normal);
                File.Delete(item.HeldPath);
            }
            TryDeleteEmpty(Path.GetDirectoryName(item.HeldPath)!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Info("Recently deleted: couldn't delete " + item.HeldPath + ": " + ex.Message);
            if (!force) return false;
            throw new InvalidOperationException("Couldn't delete it: " + ex.Message, ex);
        }
        catalog.RemoveDeleted(item.Id);
        return true;
    }

    /// <summary>
    /// True only when the path has a root and that root exists. A relative or invalid path gives
    /// false.
    /// </summary>
    public static bool DriveThere(string path)
    {
        try
        {
            string? drive = Path.GetPathRoot(path);
            return drive is { Length: > 0 } && Directory.Exists(drive);
        }
        catch (ArgumentException) { return false; }
    }

    private static bool IsUnder(string path, string folder)
    {
        // The trailing separator keeps "C:\Photos2\x" from counting as under "C:\Photos".
        string f = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(f, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes the folder only when it is empty; errors are ignored because this is only tidying.
    /// </summary>
    private static void TryDeleteEmpty(string folder)
    {
        try
        {
            if (Directory.Exists(folder)
                && !Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The first purge waits a minute after start-up, then repeats every 12 hours.
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken).ConfigureAwait(false);
            while (!stoppingToken.IsCancellationRequested)
            {
                // A failed purge is logged and the loop carries on; cancellation ends the loop
                // quietly.
                try { PurgeExpired(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or InvalidOperationException)
                {
                    log.Info("Recently deleted clean-up: " + ex.Message);
                }
                await Task.Delay(TimeSpan.FromHours(12), stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }
}
