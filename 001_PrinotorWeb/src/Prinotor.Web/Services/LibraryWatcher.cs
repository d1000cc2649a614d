using System.Collections.Concurrent;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Scanning;

namespace Prinotor.Web.Services;

/// <summary>
/// Keeps each library's catalogue in step with its folders while the app runs:
/// one file system watcher per online library, and a check some seconds
/// after the last change, through the same job every scan uses.
/// </summary>
public sealed partial class LibraryWatcher(RootRegistry roots, CatalogDb catalog, JobService jobs, FileLog log) : BackgroundService
{
    // How long things must stay still before a check runs. A bulk copy pauses
    // between files; this keeps the check off the back of it.
    public static TimeSpan Settle { get; set; } = TimeSpan.FromSeconds(4);

    private readonly RootRegistry _roots = roots;
    private readonly CatalogDb _catalog = catalog;
    private readonly JobService _jobs = jobs;
    private readonly FileLog _log = log;

    private readonly ConcurrentDictionary<long, FileSystemWatcher> _watchers = new();
    private readonly ConcurrentDictionary<long, DateTime> _dirty = new();
    // Whether each library was online last time the watchers looked in. A library
    // that comes back online (a drive plugged in) needs a check even though
    // nothing changed while it was away, and the settling must not forget it.
    private readonly ConcurrentDictionary<long, bool> _wasOnline = new();
    private readonly SemaphoreSlim _wake = new(0);

    /// <summary>The libraries with a change waiting to settle.</summary>
    internal IReadOnlyCollection<long> Pending => _dirty.Keys.ToList();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);

        // Subscribed before the first Sync, so a registry change during start-up runs Sync again.
        // Sync can therefore run on two threads at once.
        _roots.Changed += OnRootsChanged;
        try
        {
            Sync(initial: true);
            while (!stoppingToken.IsCancellationRequested)
            {
                // Ordinary marks do not release the semaphore and are picked up by the two-second
                // timeout. A check runs between Settle and Settle plus two seconds after the last
                // change.
                await _wake.WaitAsync(TimeSpan.FromSeconds(2), stoppingToken);
                CheckSettled();
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _roots.Changed -= OnRootsChanged;
            foreach (var fsw in _watchers.Values)
            {
                fsw.Dispose();
            }
            _watchers.Clear();
        }
    }

    private void OnRootsChanged()
    {
        // An exception escaping here would reach whatever raised Changed, so it is logged instead.
        try { Sync(initial: false); }
        catch (Exception ex) { _log.Error(ex, "Updating library watchers"); }
    }

    private void Sync(bool initial)
    {
        var live = _roots.Roots.Values
            .Where(r => MediaTypes.IsScannable(r.Kind))
            .ToDictionary(r => r.Id);

        // Gone, offline or pointed at another folder: drop the old watcher.
        foreach (var id in _watchers.Keys.Where(id => !live.ContainsKey(id) || !_roots.IsOnline(id) || _watchers[id].Path != live[id].Path).ToList())
        {
            if (_watchers.TryRemove(id, out var old))
            {
                old.Dispose();
            }
        }
        // With its state forgotten, a library re-added under the same id is treated as first seen,
        // not as coming back online.
        foreach (var id in _wasOnline.Keys.Where(id => !live.ContainsKey(id)).ToList())
        {
            _wasOnline.TryRemove(id, out _);
        }

        foreach (var root in live.Values)
        {
            var online = _roots.IsOnline(root.Id);
            // Only a recorded false counts. A library seen for the first time is not coming
            // online.
            var cameOnline = online && _wasOnline.TryGetValue(root.Id, out var before) && !before;
            _wasOnline[root.Id] = online;
            if (online)
            {
                // A drive coming back online gets a check now rather than waiting
                // for the next change to settle; at start-up, so does a library
                // whose check has fallen due.
                if (cameOnline || initial && new LibraryScanner(_catalog).CheckDueAtStart(root, DateTime.UtcNow))
                {
                    MarkDirty(root.Id, immediately: true);
                }
                // A concurrent Sync may have added a watcher for the same id meanwhile; the one
                // that loses is disposed.
                if (!_watchers.ContainsKey(root.Id) && Watch(root) is { } fsw && !_watchers.TryAdd(root.Id, fsw))
                {
                    fsw.Dispose();
                }
            }
        }
    }

    private FileSystemWatcher? Watch(LibraryRoot root)
    {
        try
        {
            // When events overflow the 64 KB buffer, Error is raised, and that marks the library
            // dirty below.
            var fsw = new FileSystemWatcher(root.Path)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 64 * 1024,
            };
            var id = root.Id;
            FileSystemEventHandler handler = (_, e) => { if (Matters(e.FullPath)) MarkDirty(id); };
            fsw.Created += handler;
            fsw.Deleted += handler;
            fsw.Changed += handler;
            // Both names are checked, so renaming a media file to a name that does not matter
            // still counts.
            fsw.Renamed += (_, e) => { if (Matters(e.FullPath) || Matters(e.OldFullPath)) MarkDirty(id); };
            fsw.Error += (_, _) => MarkDirty(id);  // events may have been missed: check anyway
            fsw.EnableRaisingEvents = true;
            return fsw;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // A path that cannot be watched gets no watcher.
            return null;
        }
    }

    // An immediate mark means run at the next tick of the settling check rather
    // than wait out the usual pause.
    private void MarkDirty(long rootId, bool immediately = false)
    {
        // MinValue is always older than Settle, so the mark is due at the next check. Each
        // ordinary event resets the time, so a steady stream of changes holds the check off until
        // things are quiet. A later ordinary mark replaces an immediate one.
        _dirty[rootId] = immediately ? DateTime.MinValue : DateTime.UtcNow;
        if (immediately)
        {
            _wake.Release();
        }
    }

    private void CheckSettled()
    {
        var due = _dirty.Where(kv => DateTime.UtcNow - kv.Value >= Settle).Select(kv => kv.Key).ToList();
        if (due.Count == 0)
        {
            return;
        }
        var targets = due.Select(_roots.Get).OfType<LibraryRoot>().Where(r => _roots.IsOnline(r.Id) && MediaTypes.IsScannable(r.Kind)).ToList();
        // Marks for roots that are offline, gone or no longer scannable are dropped, not kept for
        // later.
        foreach (var id in due.Where(id => targets.All(t => t.Id != id)))
        {
            _dirty.TryRemove(id, out _);  // offline or gone: drop the mark
        }
        if (targets.Count == 0)
        {
            return;
        }

        if (!_jobs.TryStart("Checking for new files", ct => CheckAsync(targets, ct)))
        {
            return;  // a scan or a check is running; the change stays marked
        }
        foreach (var t in targets)
        {
            _dirty.TryRemove(t.Id, out _);
        }
    }

    private Task CheckAsync(IReadOnlyList<LibraryRoot> targets, CancellationToken ct)
    {
        // One snapshot for all targets, taken before the first scan.
        var before = _catalog.GetRootStats();
        var scanner = new LibraryScanner(_catalog);
        var results = new List<string>();
        try
        {
            foreach (var root in targets)
            {
                ct.ThrowIfCancellationRequested();
                ScanResult result;
                try
                {
                    result = scanner.Scan(root,
                        new LibraryScanJob.Reporter(p => LibraryScanJob.Track(_jobs, p)),
                        ct, _roots.ReservedPaths());
                }
                catch (OperationCanceledException) { scanner.Cancelled(root); throw; }
                if (!result.RootOnline)
                {
                    continue;
                }
                // A root missing from the stats reads as zeros, so a library's first check reports
                // all its files as new.
                var (oldFiles, _, oldMissing) = before.GetValueOrDefault(root.Id);
                var (newFiles, _, newMissing) = _catalog.GetRootStats().GetValueOrDefault(root.Id);
                if (newFiles != oldFiles || newMissing != oldMissing)
                {
                    results.Add($"{root.Label}: {Change(newFiles - oldFiles, newMissing - oldMissing)}");
                }
            }
            _jobs.Report(results.Count == 0 ? "Libraries are up to date." : "Updated " + string.Join("; ", results), done: true);
        }
        finally
        {
            LibraryScanJob.Track(_jobs, null);
            // Reload the libraries only if their counts changed.
            var after = _catalog.GetRootStats();
            // Compares the whole stats tuple, including the middle value the messages above
            // ignore.
            if (targets.Any(t => before.GetValueOrDefault(t.Id) != after.GetValueOrDefault(t.Id)))
            {
                _roots.Reload();
            }
        }
        // The scan runs synchronously inside this method; the returned Task is already complete.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Example: files 3 and missing -2 give "3 new, 2 back".
    /// </summary>
    private static string Change(int files, int missing)
    {
        var parts = new List<string>();
        if (files > 0) parts.Add($"{files:N0} new");
        if (missing > 0) parts.Add($"{missing:N0} gone");
        if (missing < 0) parts.Add($"{-missing:N0} back");
        if (files < 0) parts.Add($"{-files:N0} removed");
        return parts.Count == 0 ? "changed" : string.Join(", ", parts);
    }
}
