using System.Diagnostics;
using System.Text.Json;
using Prinotor.Core.Catalog;
using Prinotor.Core.IO;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Core.Profiles;

namespace Prinotor.Core.Scanning;

/// <summary>
/// Walks one library root into the catalog. It enumerates, it never reads a file body — media
/// become metadata rows. Reparse points are skipped, never followed (RootPolicy.AssertSafe is
/// rule 3 at the root; this is rule 4 at depth). Missing = not seen this pass; nothing is deleted.
/// </summary>
public sealed partial class LibraryScanner(CatalogDb catalog)
{
    private const int BatchSize = 500;

    private static readonly HashSet<string> SkippedFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "$RECYCLE.BIN", "System Volume Information", "$WinREAgent", "Config.Msi",
        ".prinotor-deleted",   // our own reserve, at any depth — archive → restore must not walk back in
        "node_modules", ".git", ".svn", ".hg"
    };

    public const int MassMissingMin = 500;

    /// <param name="excludedPaths">Paths never scanned, even under this root.</param>
    public ScanResult Scan(LibraryRoot root, IProgress<ScanProgress>? progress = null, CancellationToken ct = default,
        IReadOnlyCollection<string>? excludedPaths = null, ScanMode mode = ScanMode.Full)
    {
        var clock = Stopwatch.StartNew();
        using var viewer = ViewerScope.AsOwner();        // background work never runs as the person's account
        using var _io = BackgroundIo.Begin();
        if (!MediaTypes.IsScannable(root.Kind))
        { throw new InvalidOperationException("Reserved roots are never scanned."); }

        string rootPath = RootPolicy.Normalize(root.Path);
        // Under a reserve path, nothing inside is a library — the rule is about the folder, not the root row.
        var excluded = (excludedPaths ?? [])
            .Where(p => !string.IsNullOrWhiteSpace(p)).Select(RootPolicy.Normalize).ToList();
        if (excluded.Any(x => RootPolicy.IsWithin(x, rootPath)))
        { throw new InvalidOperationException("This library is inside a reserved folder and is never scanned."); }
        var top = new DirectoryInfo(rootPath);
        if (!top.Exists)
        { return new ScanResult(root, RootOnline: false, Completed: false, FilesIndexed: 0, 0, 0, 0); }
        if (top.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            // The root was recorded as ours and has become a redirection since. Scanning through
            // it anyway would catalog whatever it points at in place of the library.
            throw new PathGuardException($"Root {rootPath} is a junction or symbolic link; refusing to scan it.");
        }

        // Quick/Verify: folder mtime says what changed, so a change-free library is proved
        // without parsing a file. Falls back to a Full when there's no usable tree to diff against.
        if (mode != ScanMode.Full && CanQuick(root, rootPath, mode == ScanMode.Quick))
        { return QuickScan(root, rootPath, excluded, progress, ct, clock); }

        int estimate = catalog.CountFolders(root.Id);

        ScanCheckpoint? checkpoint = LoadCheckpoint(root, rootPath);
        long scanId = checkpoint?.ScanId ?? DateTime.UtcNow.Ticks;
        var batch = new List<CatalogDb.ScannedFile>(BatchSize);
        var seenFolders = new List<(string Rel, long Ticks)>();
        var pending = new Stack<DirectoryInfo>();
        if (checkpoint is null)
        { pending.Push(top); }
        else
        {
            // Order preserved: the stack it was popped from comes back as it was.
            for (int i = checkpoint.Pending.Count - 1; i >= 0; i--)
            {
                if (RootPolicy.IsWithin(rootPath, checkpoint.Pending[i]))
                { pending.Push(new DirectoryInfo(checkpoint.Pending[i])); }
            }
        }

        int resumedFolders = checkpoint?.Folders ?? 0;
        int indexed = checkpoint?.Indexed ?? 0, folders = checkpoint?.Folders ?? 0;
        int reparse = checkpoint?.Reparse ?? 0, inaccessible = checkpoint?.Inaccessible ?? 0;
        int sinceReport = 0;
        var unreadable = checkpoint?.Unreadable ?? [];
        long startCount = checkpoint?.StartCount ?? catalog.CountMedia(root.Id);
        var lastSave = DateTime.UtcNow;
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false,          // we LEARN about protected dirs: "checked, protected"
            AttributesToSkip = FileAttributes.None,
            ReturnSpecialDirectories = false
        };
        while (pending.Count > 0)
        {
            if (ct.IsCancellationRequested)
            { Checkpoint(null); ct.ThrowIfCancellationRequested(); }
            if (DateTime.UtcNow - lastSave >= CheckpointEvery)
            { Checkpoint(null); }
            var current = pending.Pop();
            folders++;
            progress?.Report(new ScanProgress(root.Label, indexed, folders, current.FullName,
                sinceReport, estimate, clock.Elapsed, false, resumedFolders));
            long ticks;
            try
            {
                current.Refresh();
                ticks = current.LastWriteTimeUtc.Ticks;
            }
            catch (IOException) { ticks = 0; }              // rename race: one key missed, next pass recaptures
            List<FileSystemInfo> children;
            try
            {
                // Read it whole, in isolation. The enumerator's lazy I/O is the throw, so it must stay INSIDE the try.
                children = current.EnumerateFileSystemInfos("*", options).ToList();
            }
            catch (DirectoryNotFoundException) when (Directory.Exists(rootPath))
            {
                continue;                     // vanished between listing and entering; skip
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException)
            {
                inaccessible++;
                // Missing is absence of EVIDENCE. An unreadable folder is not evidence — and
                // everything inside it must stay exactly where it was.
                unreadable.Add(Rel(current));
                continue;
            }
            seenFolders.Add((Rel(current), ticks));

            foreach (var entry in children)
            {
                FileAttributes attributes;
                try { attributes = entry.Attributes; }
                catch (IOException) { unreadable.Add(Rel(current)); continue; }
                if (attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    reparse++;
                    continue;                    // never follow (rule 4)
                }
                if (entry is DirectoryInfo subdir)
                {
                    if (!attributes.HasFlag(FileAttributes.System)
                        && !SkippedFolderNames.Contains(subdir.Name)
                        && RootPolicy.IsWithin(rootPath, subdir.FullName)
                        && !excluded.Any(x => RootPolicy.IsWithin(x, subdir.FullName)))  // under a reserve path = not part of this library, whatever it contains
                    { pending.Push(subdir); }
                    continue;
                }
                if (entry is not FileInfo file
                    || file.Name.Contains(".prinotor-shrink", StringComparison.OrdinalIgnoreCase)  // our own pass's scratch — never catalog it
                    || MediaTypes.IsMacMetadata(file.Name))
                { continue; }
                MediaKind? kind = MediaTypes.Classify(file);
                if (kind is null || !MediaTypes.LibraryAccepts(root.Kind, kind.Value))
                { continue; }
                long size; DateTime modified;
                try { size = file.Length; modified = file.LastWriteTimeUtc; }
                catch (IOException) { unreadable.Add(Rel(current)); continue; }
                string relativePath = Path.GetRelativePath(rootPath, file.FullName);
                batch.Add(new CatalogDb.ScannedFile(relativePath, file.Name, file.Extension, kind.Value,
                    size, modified));
                indexed++;
                if (batch.Count >= BatchSize)
                {
                    catalog.UpsertScanned(root.Id, scanId, batch);
                    batch.Clear();
                    if (progress is not null) { sinceReport = (int)Math.Max(0, catalog.CountMedia(root.Id) - startCount); }
                    progress?.Report(new ScanProgress(root.Label, indexed, folders, current.FullName,
                        sinceReport, estimate, clock.Elapsed, false, resumedFolders));
                    if (ct.IsCancellationRequested)
                    {
                        Checkpoint(current);
                        ct.ThrowIfCancellationRequested();
                    }
                }
            }
        }
        catalog.UpsertScanned(root.Id, scanId, batch);
        if (progress is not null) { sinceReport = (int)Math.Max(0, catalog.CountMedia(root.Id) - startCount); }
        catalog.SetSetting(CheckpointKey(root), null);           // complete — the next pass starts its own
        catalog.SaveFolders(root.Id, scanId, seenFolders);

        // Folders are evidence too: a deleted folder is the person's removal and goes from the tree.
        // An unreadable folder keeps its whole tree, exactly as it was.
        foreach (string bubble in unreadable.Distinct(StringComparer.OrdinalIgnoreCase))
        { catalog.KeepFolderTree(root.Id, scanId, bubble); }
        catalog.DropUnseenFolders(root.Id, scanId);

        if (!Directory.Exists(rootPath))
        {
            // Disconnected mid-scan: report the partial pass, flag nothing.
            return new ScanResult(root, RootOnline: true, Completed: false, FilesIndexed: indexed,
                MarkedMissing: 0, SkippedReparsePoints: reparse, InaccessibleFolders: inaccessible);
        }
        catalog.SetSetting(LastFullKey(root), DateTime.UtcNow.ToString("O"));
        // Even on a completed scan, don't flag what never had evidence — an unreadable folder
        // under a live root is ABSENCE OF EVIDENCE, so every one of them stays out of the unseen set.
        foreach (string bubble in unreadable.Distinct(StringComparer.OrdinalIgnoreCase))
        { catalog.KeepUnder(root.Id, scanId, bubble); }
        // A mass miss (at least MassMissingMin, and more than half of everything unseen) parks as
        // "check first" until someone confirms it; only then is it flagged.
        (long massMisses, long unseenTotal) = catalog.CountUnseen(root.Id, scanId);
        string confirmKey = $"confirm-missing:{root.Id}";
        bool unconfirmed = massMisses >= MassMissingMin && massMisses * 2 > unseenTotal
            && catalog.GetSetting(confirmKey) is null;
        if (unconfirmed)
        {
            catalog.SetSetting(confirmKey, massMisses.ToString(System.Globalization.CultureInfo.InvariantCulture));
            catalog.MarkRootScanned(root.Id, DateTime.UtcNow);
            progress?.Report(new ScanProgress(root.Label, indexed, folders, null, sinceReport, 0, default, false, 0));
            return new ScanResult(root, RootOnline: true, Completed: true, FilesIndexed: indexed, MarkedMissing: 0,
                SkippedReparsePoints: reparse, InaccessibleFolders: inaccessible)
            { MassMissingHeld = massMisses, Resumed = checkpoint is not null };
        }
        catalog.SetSetting(confirmKey, null);              // small miss, or someone confirmed
        int missing = catalog.MarkUnseenMissing(root.Id, scanId);
        catalog.MarkRootScanned(root.Id, DateTime.UtcNow);
        progress?.Report(new ScanProgress(root.Label, indexed, folders, null,
            sinceReport, estimate, clock.Elapsed, false, resumedFolders));
        return new ScanResult(root, RootOnline: true, Completed: true, FilesIndexed: indexed,
            MarkedMissing: missing, SkippedReparsePoints: reparse,
            InaccessibleFolders: inaccessible) { Resumed = checkpoint is not null };

        string Rel(DirectoryInfo d)
        {
            string r = Path.GetRelativePath(rootPath, d.FullName);
            return r == "." ? "" : r;
        }

        void Checkpoint(DirectoryInfo? current)
        {
            // The rows land first, so a checkpoint is never ahead of the catalog it resumes into.
            if (batch is { Count: > 0 }) { catalog.UpsertScanned(root.Id, scanId, batch); batch.Clear(); }
            if (seenFolders is { Count: > 0 }) { catalog.SaveFolders(root.Id, scanId, seenFolders); seenFolders.Clear(); }
            var paths = pending.Select(d => d.FullName).ToList();
            if (current is not null) { paths.Insert(0, current.FullName); }   // the folder being read is walked again first
            SaveCheckpoint(root, new ScanCheckpoint(rootPath, scanId, paths,
                indexed, folders, reparse, inaccessible, unreadable, startCount, DateTime.UtcNow));
            lastSave = DateTime.UtcNow;
        }
    }

    public int QuickParallelism { get; init; } = 8;

    public TimeSpan CheckpointEvery { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>A Full shorter ago than this and Verify has nothing it can honestly promise —
    /// "verified" would be a stamp, not a check.</summary>
    public static readonly TimeSpan FullCheckEvery = TimeSpan.FromDays(7);

    /// <summary>A checkpoint older than this is a lost interruption, not a draft to finish.</summary>
    public static readonly TimeSpan CheckpointMaxAge = TimeSpan.FromDays(7);

    public static readonly TimeSpan StartupRecheckAfter = TimeSpan.FromHours(2);

    private static string LastFullKey(LibraryRoot root) => $"scan-full:{root.Id}";

    private bool CanQuick(LibraryRoot root, string rootPath, bool force)
    {
        if (HasCheckpoint(root) || catalog.CountFolders(root.Id) == 0)
        { return false; }                              // resume or seed: exactly the walk Full exists for
        if (force) { return true; }                    // Verify promises only this precondition + freshness
        string? when = catalog.GetSetting(LastFullKey(root));
        if (when is null || !DateTime.TryParse(when, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var last)
            || DateTime.UtcNow - last.ToUniversalTime() > FullCheckEvery) { return false; }
        return KeepsFolderTimes(rootPath);
    }

    private static long FreshTime(DirectoryInfo d)
    {
        try
        {
            d.Refresh();
            return d.LastWriteTimeUtc.Ticks;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return 0; }                                                  // never equals a stored mtime — unseen next time
    }

    /// <summary>Folders first, then only what moved: a new subtree is one queue entry, a changed
    /// folder is one listing. A folder that cannot be read is left exactly as it was.</summary>
    private ScanResult QuickScan(LibraryRoot root, string rootPath, List<string> excluded,
        IProgress<ScanProgress>? progress, CancellationToken ct, Stopwatch clock)
    {
        string Full(string rel) => rel.Length == 0 ? rootPath : Path.Combine(rootPath, rel);
        string Rel(string full)
        {
            string r = Path.GetRelativePath(rootPath, full);
            return r == "." ? "" : r;
        }

        long scanId = DateTime.UtcNow.Ticks;
        var before = catalog.GetFolders(root.Id);
        int total = before.Count;
        long startCount = catalog.CountMedia(root.Id);

        // Every folder gets one cheap look — a single metadata read, no children — so the
        // ones that moved, are new, or are gone are what the walk pays for, not all of them.
        var changed = new System.Collections.Concurrent.ConcurrentBag<(string, long)>();
        var gone = new System.Collections.Concurrent.ConcurrentBag<string>();
        int looked = 0;
        Parallel.ForEach(before, new ParallelOptions { MaxDegreeOfParallelism = QuickParallelism, CancellationToken = ct }, kv =>
        {
            int seen;
            try
            {
                var probe = new DirectoryInfo(Full(kv.Key));
                if (!probe.Exists) { gone.Add(kv.Key); }
                else if (probe.LastWriteTimeUtc.Ticks != kv.Value) { changed.Add((kv.Key, probe.LastWriteTimeUtc.Ticks)); }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* left as-is: never attest what was not read */ }
            seen = Interlocked.Increment(ref looked);
            if (seen % 200 == 0) { progress?.Report(new ScanProgress(root.Label, 0, seen, null, 0, total, clock.Elapsed, true)); }
        });

        if (!Directory.Exists(rootPath))
        { return new ScanResult(root, true, false, 0, 0, 0, 0) { Quick = true }; }

        // Each folder's known subfolders, so a changed folder that lost one is seen to have lost it.
        var byParent = before.Keys.Where(k => k.Length > 0)
            .GroupBy(k => Path.GetDirectoryName(k) ?? "", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        var queue = new Queue<(string Rel, long Ticks)>(changed.OrderBy(c => c.Item1, StringComparer.OrdinalIgnoreCase));
        var unseen = new HashSet<string>(gone, StringComparer.OrdinalIgnoreCase);
        var folders = new List<(string Rel, long Ticks)>();
        var batch = new List<CatalogDb.ScannedFile>(BatchSize);
        int indexed = 0, reparse = 0, inaccessible = 0, examined = 0;
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.None,
            ReturnSpecialDirectories = false
        };
        while (queue.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (rel, ticks) = queue.Dequeue();
            if (unseen.Any(g => rel.StartsWith(g + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            { continue; }                        // already inside a folder we are removing
            examined++;
            progress?.Report(new ScanProgress(root.Label, indexed, total, Full(rel),
                (int)Math.Max(0, catalog.CountMedia(root.Id) - startCount), total, clock.Elapsed, true));
            List<FileSystemInfo> children;
            try
            {
                children = new DirectoryInfo(Full(rel)).EnumerateFileSystemInfos("*", options).ToList();
            }
            catch (DirectoryNotFoundException) when (Directory.Exists(rootPath)) { unseen.Add(rel); continue; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { inaccessible++; continue; }

            var presentDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in children)
            {
                FileAttributes attributes;
                try { attributes = entry.Attributes; }
                catch (IOException) { continue; }
                if (attributes.HasFlag(FileAttributes.ReparsePoint)) { reparse++; continue; }
                if (entry is DirectoryInfo sub)
                {
                    if (attributes.HasFlag(FileAttributes.System) || SkippedFolderNames.Contains(sub.Name)
                        || !RootPolicy.IsWithin(rootPath, sub.FullName)
                        || excluded.Any(x => RootPolicy.IsWithin(x, sub.FullName)))
                    { continue; }
                    string subRel = Rel(sub.FullName);
                    presentDirs.Add(subRel);
                    if (!before.ContainsKey(subRel))
                    { queue.Enqueue((subRel, FreshTime(sub))); }   // a new subtree is one entry, read like any other
                }
                else if (entry is FileInfo file)
                {
                    if (file.Name.Contains(".prinotor-shrink", StringComparison.OrdinalIgnoreCase)
                        || MediaTypes.IsMacMetadata(file.Name))
                    { continue; }
                    var kind = MediaTypes.Classify(file);
                    if (kind is null || !MediaTypes.LibraryAccepts(root.Kind, kind.Value)) { continue; }
                    long size; DateTime modified;
                    try { size = file.Length; modified = file.LastWriteTimeUtc; }
                    catch (IOException) { continue; }
                    batch.Add(new CatalogDb.ScannedFile(Rel(file.FullName), file.Name, file.Extension,
                        kind.Value, size, modified));
                    indexed++;
                    if (batch.Count >= BatchSize) { catalog.UpsertScanned(root.Id, scanId, batch); batch.Clear(); }
                }
            }
            // A folder that existed until now and is not in this listing is a removal.
            foreach (var child in byParent.GetValueOrDefault(rel) ?? [])
            { if (!presentDirs.Contains(child)) { unseen.Add(child); } }

            folders.Add((rel, ticks));
        }
        catalog.UpsertScanned(root.Id, scanId, batch);
        int sinceReport = (int)Math.Max(0, catalog.CountMedia(root.Id) - startCount);

        // The same gate as the Full pass, applied to this diff: a pass meaning to remove hundreds
        // of books at once is the shape of a disconnect or a silently changed folder mtime.
        // Held, never removed, until someone confirms.
        int wouldAffect = folders.Sum(f => catalog.CountUnseenIn(root.Id, scanId, f.Rel))
            + unseen.Sum(g => catalog.CountUnder(root.Id, g) + catalog.CountUnseenIn(root.Id, scanId, g));
        long wouldMiss = catalog.CountUnseen(root.Id, scanId).Item2;
        string confirmKey = $"confirm-missing:{root.Id}";
        if (wouldAffect >= MassMissingMin && wouldAffect * 2 > wouldMiss
            && catalog.GetSetting(confirmKey) is null)
        {
            catalog.SetSetting(confirmKey, wouldAffect.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return new ScanResult(root, true, true, indexed, 0, reparse, inaccessible)
            { Quick = true, FoldersChanged = examined, MassMissingHeld = wouldAffect };
        }
        catalog.SetSetting(confirmKey, null);                 // small change, or someone confirmed

        int missing = folders.Sum(f => catalog.MarkUnseenInMissing(root.Id, scanId, f.Rel));
        foreach (string g in unseen)
        {
            missing += catalog.MarkUnderMissing(root.Id, g) + catalog.MarkUnseenInMissing(root.Id, scanId, g);
            catalog.RemoveFolderTree(root.Id, g);
        }
        catalog.SaveFolders(root.Id, scanId, folders);
        catalog.MarkRootScanned(root.Id, DateTime.UtcNow);
        progress?.Report(new ScanProgress(root.Label, indexed, total, null, sinceReport, total, clock.Elapsed, true));
        return new ScanResult(root, true, true, indexed, missing, reparse, inaccessible)
        { Quick = true, FoldersChanged = examined };
    }

    private static string CheckpointKey(LibraryRoot root) => $"scan-resume:{root.Id}";

    private void SaveCheckpoint(LibraryRoot root, ScanCheckpoint c)
        => catalog.SetSetting(CheckpointKey(root), JsonSerializer.Serialize(c));

    private ScanCheckpoint? LoadCheckpoint(LibraryRoot root, string rootPath)
    {
        string? json = catalog.GetSetting(CheckpointKey(root));
        if (json is null or "") { return null; }
        try
        {
            var c = JsonSerializer.Deserialize<ScanCheckpoint>(json);
            if (c is not null
                && string.Equals(c.RootPath, rootPath, StringComparison.OrdinalIgnoreCase)
                && DateTime.UtcNow - c.SavedUtc < CheckpointMaxAge && c.Pending.Count > 0)
            { return c; }
        }
        catch (JsonException) { /* fall through to a clean start */ }
        catalog.SetSetting(CheckpointKey(root), null);           // stale or for a different root
        return null;
    }

    /// <summary>The person stopped a scan. When a full pass finished recently, the checkpoint is
    /// dropped, so the next scan starts over instead of resuming.</summary>
    public void Cancelled(LibraryRoot root)
    {
        string? when = catalog.GetSetting(LastFullKey(root));
        if (when is not null && DateTime.TryParse(when, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var last)
            && DateTime.UtcNow - last.ToUniversalTime() <= FullCheckEvery)
        {
            catalog.SetSetting(CheckpointKey(root), null);
        }
    }

    /// <summary>Is there an interrupted scan waiting to resume for this root?</summary>
    public bool HasCheckpoint(LibraryRoot root)
    {
        string? json = catalog.GetSetting(CheckpointKey(root));
        return json is not null && json.Length > 0;
    }

    /// <summary>Whether a root is due a scan at start: one never scanned, scanned longer than
    /// StartupRecheckAfter ago, left mid-walk by a checkpoint, or holding a miss to confirm.</summary>
    public bool CheckDueAtStart(LibraryRoot root, DateTime nowUtc)
    {
        if (root.LastScanUtc is { } seen && nowUtc - seen <= StartupRecheckAfter && !HasCheckpoint(root)
            && catalog.GetSetting($"confirm-missing:{root.Id}") is not ({ Length: > 0 }))
        { return false; }
        return true;
    }

    public sealed record ScanCheckpoint(string RootPath, long ScanId, List<string> Pending, int Indexed,
        int Folders, int Reparse, int Inaccessible, List<string> Unreadable, long StartCount, DateTime SavedUtc);
}
