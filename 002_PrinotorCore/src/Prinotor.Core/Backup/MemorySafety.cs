using Prinotor.Core.Catalog;
using Prinotor.Core.Model;

namespace Prinotor.Core.Backup;

/// <summary>
/// Safety from what we already know — no files are read, no disks attached.
///
/// To know which of your files would be <i>lost</i> if a disk died today, combine the catalog
/// (every file, and whether it is copied elsewhere) with the backup inventories (which
/// copies are the same bytes) and the backup disks.
///
/// Because it can answer instantly it backs a number shown on every open.
/// </summary>
public sealed class MemorySafety(CatalogDb catalog, IDiskIdentity disks)
{
    /// <summary>Copies of a file count when their timestamps agree only within FAT's resolution.</summary>
    private const long TimeSlack = 2 * TimeSpan.TicksPerSecond;

    private readonly CatalogDb _catalog = catalog;
    private readonly IDiskIdentity _disks = disks;

    public SafetyReport Check(IEnumerable<LibraryRoot> libraries)
    {
        var roots = libraries.Where(r => r.Kind != LibraryKind.Reserved).ToDictionary(r => r.Id);
        var rootDrive = roots.Values.ToDictionary(r => r.Id, DriveOf);
        var sets = _catalog.GetBackupSets();

        // Index every backup-inventory row by set, folder and path, so a catalog
        // row can find its backed-up copies with one dictionary lookup.
        // Keyed on set+folder+relpath: two sets both naming "Latest" are different.
        var held = new Dictionary<(long SetId, string Folder, string RelPath), List<(string Drive, long Size, long Ticks)>>(new HeldComparer());
        foreach (var set in sets)
        {
            // Uses the same "disk:" form as DriveOf, so a backup disk on the library's own
            // physical disk adds no second drive.
            var diskDrive = set.Disks.ToDictionary(d => d.Id, d => d.PhysicalId is { Length: > 0 } p ? "disk:" + p : "backup:" + d.Key);
            foreach (var row in _catalog.GetBackupInventory(set.Id))
            {
                // Inventory rows for disks no longer in the set are ignored.
                if (!diskDrive.TryGetValue(row.DiskId, out var drive)) continue;
                var k = (set.Id, row.Folder, row.RelPath);
                if (!held.TryGetValue(k, out var copies)) held[k] = copies = [];
                copies.Add((drive, row.Size, row.ModifiedUtc.Ticks));
            }
        }

        // Living paths that share a content hash, with the drive each one sits on.
        var safeRows = _catalog.GetSafetyRows().Where(r => roots.ContainsKey(r.RootId)).ToList();
        // Each list includes the row's own drive, and only hashes held by two or more living paths
        // are kept.
        var extraByHash = safeRows
            .Where(r => r.Sha256 is not null)
            .GroupBy(r => r.Sha256!)
            .Where(g => g.Count() > 1)
            .ToDictionary(g => g.Key, g => g.Select(r => rootDrive[r.RootId]).ToList());

        var byLevel = new Dictionary<SafetyLevel, SafetyTally>();
        var mediaByLevel = new Dictionary<SafetyLevel, SafetyTally>();
        var levelById = new Dictionary<long, SafetyLevel>();
        var perRoot = roots.Keys.ToDictionary(id => id, _ => (Files: 0, Risky: 0, RiskyBytes: 0L, OnlyCopy: 0, Behind: 0));
        var risk = new Dictionary<(long RootId, string Folder), (int Files, long Bytes, int OnlyCopy)>();

        foreach (var row in safeRows)
        {
            var drive = rootDrive[row.RootId];
            // Counts distinct drives. copyCount counts every copy, including copies on the same
            // drive.
            var copies = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { drive };
            var copyCount = 1;
            var lagging = false;

            // A copy behind a backup set counts only if it sits at the same path and
            // matches in size and timestamp; any other copy there means the backup is behind.
            foreach (var set in sets)
            {
                // Sets that do not include this root are skipped. The value is the folder the root
                // is backed up under.
                if (set.Roots.GetValueOrDefault(row.RootId.ToString()) is not { } layout) continue;
                if (!held.TryGetValue((set.Id, layout, row.RelPath), out var views)) continue;
                foreach (var (drive2, size, ticks) in views)
                {
                    // A mismatch marks the backup behind, but a matching copy on another drive
                    // still makes the file Safe below.
                    if (size == row.Size && Math.Abs(ticks - row.MtimeTicks) <= TimeSlack)
                    {
                        copies.Add(drive2);
                        copyCount++;
                    }
                    else lagging = true;
                }
            }

            // Identical copies at other living paths (any drive, same content hash).
            if (row.Sha256 is not null && extraByHash.TryGetValue(row.Sha256, out var others))
            {
                // The list includes this row itself. With 3 paths sharing a hash, 2 are added.
                copyCount += others.Count - 1;
                foreach (var d in others) copies.Add(d);
            }

            // Order matters. Two distinct drives beat everything, then a stale backup, then
            // duplicates on one drive.
            var level = copies.Count >= 2 ? SafetyLevel.Safe
                : lagging ? SafetyLevel.BackupOutdated
                : copyCount > 1 ? SafetyLevel.SameDisk
                : SafetyLevel.OnlyCopy;

            // Add returns a new tally, so the result is written back.
            byLevel[level] = byLevel.GetValueOrDefault(level, SafetyTally.Zero).Add(row.Size);

            // The tally behind "n of your videos would be lost".
            var personal = roots[row.RootId].Kind == LibraryKind.PersonalMedia;
            if (personal && row.Kind is MediaKind.Photo or MediaKind.Video)
                mediaByLevel[level] = mediaByLevel.GetValueOrDefault(level, SafetyTally.Zero).Add(row.Size);

            // The tuple is a copy, so the changes only stick through the write-back after the if.
            var tally = perRoot[row.RootId];
            tally.Files++;
            if (level != SafetyLevel.Safe)
            {
                // Only rows at risk are recorded. A missing id means Safe.
                levelById[row.Id] = level;
                tally.Risky++;
                tally.RiskyBytes += row.Size;
                if (level == SafetyLevel.OnlyCopy) tally.OnlyCopy++;
                if (level == SafetyLevel.BackupOutdated) tally.Behind++;

                var top = TopFolder(row.RelPath);
                var key = (row.RootId, top);
                var cur = risk.GetValueOrDefault(key);
                risk[key] = (cur.Files + 1, cur.Bytes + row.Size, cur.OnlyCopy + (level == SafetyLevel.OnlyCopy ? 1 : 0));
            }
            perRoot[row.RootId] = tally;
        }

        var libSafety = roots.Values.OrderBy(x => x.Id).Select(root =>
        {
            var t = perRoot[root.Id];
            var covered = sets.Where(s => s.Includes(root)).Select(s => s.Id).ToList();
            return new LibrarySafety(root, t.Files, t.Risky, t.RiskyBytes, t.OnlyCopy, t.Behind, covered, rootDrive[root.Id]);
        }).ToList();

        // Folders with the most only-copy files come first, then those with the most risky files,
        // capped at MaxFolders.
        var folders = risk
            .OrderByDescending(f => f.Value.OnlyCopy)
            .ThenByDescending(f => f.Value.Files)
            .Take(MaxFolders)
            .Select(f => new RiskFolder(f.Key.RootId, f.Key.Folder, f.Value.Files, f.Value.Bytes, f.Value.OnlyCopy, rootDrive[f.Key.RootId]))
            .ToList();

        return new SafetyReport(byLevel, mediaByLevel, libSafety, folders, levelById, sets.Count, safeRows.Any(r => r.Sha256 is not null), DateTime.UtcNow);
    }

    public const int MaxFolders = 8;

    /// <summary>
    /// Which physical disk a library sits on, falling back to its volume when the disk
    /// cannot be identified.
    /// </summary>
    private string DriveOf(LibraryRoot root)
    {
        string? physical = null;
        // Any of these failures falls back to the volume rather than failing the whole check.
        try { physical = _disks.PhysicalDiskId(root.Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }

        if (physical is { Length: > 0 })
            return "disk:" + physical;
        // "C:\Photos" gives "volume:C:". A path with no root uses the whole path.
        var vol = Path.GetPathRoot(root.Path)?.TrimEnd('\\', '/');
        return "volume:" + (string.IsNullOrEmpty(vol) ? root.Path : vol).ToUpperInvariant();
    }

    /// <summary>"Personal\Kids" from "Personal\Kids\bike.mp4" — the useful grain for "one folder".</summary>
    public static string TopFolder(string relPath)
    {
        var parts = relPath.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // "bike.mp4" gives "", "Personal\x.jpg" gives "Personal", and "A\B\C\d.mp4" gives "A\B".
        return parts.Length <= 1 ? "" : string.Join(Path.DirectorySeparatorChar, parts.Take(Math.Min(2, parts.Length - 1)));
    }

    private sealed class HeldComparer : IEqualityComparer<(long, string, string)>
    {
        public bool Equals((long, string, string) a, (long, string, string) b)
            => a.Item1 == b.Item1 && string.Equals(a.Item2, b.Item2, StringComparison.OrdinalIgnoreCase)
               && string.Equals(a.Item3, b.Item3, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Must use the same case-insensitive hashing as Equals, or equal keys would miss.
        /// </summary>
        public int GetHashCode((long, string, string) k)
            => HashCode.Combine(k.Item1, StringComparer.OrdinalIgnoreCase.GetHashCode(k.Item2), StringComparer.OrdinalIgnoreCase.GetHashCode(k.Item3));
    }
}
