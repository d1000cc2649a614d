using System.Text.Json;
using Prinotor.Core.Catalog;
using Prinotor.Core.IO;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;
using Microsoft.Extensions.Hosting;

namespace Prinotor.Premium.Watch;

/// <summary>Keeps the watched folders under watch, and answers "what's waiting there", the answer
/// being checked on a timer and whenever a change is noticed - a file that's still being written
/// doesn't show up until its size has settled, so an import never takes a file half written.</summary>
public sealed class FolderWatchService : BackgroundService
{
    private readonly CatalogDb _catalog;
    private readonly RootRegistry _roots;
    private readonly JobService _jobs;
    private readonly AppDataPaths _paths;
    private readonly PrivateMode _privateMode;
    private readonly FileLog _log;
    private readonly RecentlyDeleted? _holding;

    private const string Key = "watch.folders";
    private static readonly TimeSpan SettleAfter = TimeSpan.FromMinutes(2);

    public const string ImportJob = "Importing new files";

    /// <summary>Guards the configured folders, what's waiting and the change watchers.</summary>
    private readonly object _gate = new();
    private List<WatchedFolder>? _watches;

    /// <summary>What's waiting in each watched folder, refreshed on the background loop, so a page
    /// can show it without listing a watched folder itself.</summary>
    private Dictionary<string, List<WaitingFile>> _ready = new();
    /// <summary>
    /// The size each waiting file had at the last check, keyed by path regardless of case. A file
    /// counts as settled once two checks see the same size.
    /// </summary>
    private readonly Dictionary<string, long> _sizes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Holds at most one permit, so any number of pokes between checks wake the loop only once.
    /// </summary>
    private readonly SemaphoreSlim _poke = new(0, 1);

    public FolderWatchService(CatalogDb catalog, RootRegistry roots, JobService jobs, AppDataPaths paths,
        PrivateMode privateMode, FileLog log, RecentlyDeleted? holding = null)
    {
        _catalog = catalog;
        _roots = roots;
        _jobs = jobs;
        _paths = paths;
        _privateMode = privateMode;
        _log = log;
        _holding = holding;
    }

    /// <summary>Off while private mode is on.</summary>
    public bool Available => !_privateMode.IsOn;

    /// <summary>Raised when the folders, or what's waiting in one, change. The app re-renders on it.</summary>
    public event Action? Changed;

    public IReadOnlyList<WatchedFolder> Watches
    {
        // Hands out a copy, so callers never see the list change under them.
        get { lock (_gate) return [.. Load()]; }
    }

    public IReadOnlyList<WaitingFile> WaitingIn(string id)
    {
        lock (_gate) return _ready.TryGetValue(id, out var files) ? [.. files] : [];
    }

    public int WaitingCount { get { lock (_gate) return _ready.Values.Sum(l => l.Count); } }

    /// <summary>A sorted fingerprint of what's waiting, which lets a caller notice a change by
    /// comparing one string rather than keeping its own copy of what it has seen.</summary>
    public string WaitingStamp
    {
        get
        {
            lock (_gate) return string.Join("|", _ready.Values
                .SelectMany(l => l).Select(f => f.Path).Order(StringComparer.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Callers must hold _gate. The list is read from settings once and then kept.
    /// </summary>
    private List<WatchedFolder> Load()
    {
        if (_watches is not null) return _watches;
        try
        {
            string? json = _catalog.GetSetting(Key);
            _watches = string.IsNullOrEmpty(json)
                ? []
                : JsonSerializer.Deserialize<List<WatchedFolder>>(json) ?? [];
        }
        catch (JsonException e) { _log.Error(e, "Watched folders"); _watches = []; }
        return _watches;
    }

    private void Save() => _catalog.SetSetting(Key, JsonSerializer.Serialize(_watches ?? []));

    // ── the folders under watch ────────────────────────────────────────────────────────────────

    private List<string> Skip()
    {
        // Nothing the library owns is "waiting somewhere else": the libraries, the reserved places
        // and the app's own data folder are left out of every watched folder's listing.
        var skip = _roots.Roots.Values.Select(r => r.Path).ToList();
        skip.AddRange(_roots.ReservedPaths());
        skip.Add(_paths.DataFolder);
        return skip;
    }

    /// <summary>Adds a folder to watch, returning why not if it can't be (not a valid folder, not a
    /// place that exists, a network folder, a library's own or a reserved place) - by default only
    /// what arrives from now on counts as waiting.</summary>
    public string? Add(string path, bool includeExisting = false)
    {
        ViewerScope.OwnerOnly("watch folders");
        string full;
        // The trailing backslash is dropped so "D:\Photos\" and "D:\Photos" count as the same
        // folder in the duplicate check.
        try { full = Path.GetFullPath(path.Trim()).TrimEnd('\\'); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "That isn't a valid folder.";
        }

        // "D:" needs its backslash back before it names the drive's root folder.
        if (full.Length == 2 && full[1] == ':') full += @"\";

        if (!Directory.Exists(full)) return "That folder doesn't exist, or its drive isn't connected.";
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            return "Network folders can't be watched.";

        var inLibrary = _roots.Roots.Values.FirstOrDefault(r =>
            r.Kind != LibraryKind.Reserved && RootPolicy.IsWithin(r.Path, full));
        if (inLibrary is not null)
            return $"That folder is part of the library \"{inLibrary.Label}\" already, so its new files show up by themselves.";
        if (_roots.IsReservedPath(full)) return "That's a private or never-scan place, so Prinotor doesn't look in it.";

        lock (_gate)
        {
            var all = Load();
            // Adding a folder that is already watched is not an error.
            if (all.Any(w => string.Equals(w.Path, full, StringComparison.OrdinalIgnoreCase)))
                return null; // already watching it

            string name = Path.GetFileName(full.TrimEnd('\\'));
            all.Add(new WatchedFolder(
                Guid.NewGuid().ToString("N")[..10], full,
                includeExisting ? DateTime.MinValue : DateTime.UtcNow,
                $"From {(string.IsNullOrEmpty(name) ? "folder" : name)}",
                MoveOriginals: false,
                SkipExistingNames: true));
            Save();
        }
        // Runs after the lock is released, so a Changed handler that reads the service isn't
        // called while _gate is held.
        Rewatch();
        Poke();
        Changed?.Invoke();
        return null;
    }

    public void Remove(string id)
    {
        ViewerScope.OwnerOnly("watch folders");
        lock (_gate)
        {
            Load().RemoveAll(w => w.Id == id);
            _ready.Remove(id);
            Save();
        }
        Rewatch();
        Changed?.Invoke();
    }

    public void Update(WatchedFolder watch)
    {
        ViewerScope.OwnerOnly("watch folders");
        lock (_gate)
        {
            var all = Load();
            int i = all.FindIndex(w => w.Id == watch.Id);
            if (i < 0) return;
            all[i] = watch;
            Save();
        }
        Poke();
        Changed?.Invoke();
    }

    /// <summary>Puts the files already sitting in the folder back in, rather than only what arrives
    /// from here on.</summary>
    public void IncludeExisting(string id)
    {
        var w = Watches.FirstOrDefault(x => x.Id == id);
        if (w is not null) Update(w with { SinceUtc = DateTime.MinValue });
    }

    /// <summary>Counts everything that arrived up to <paramref name="upTo"/> as handled; anything
    /// that arrived later stays waiting.</summary>
    public void MarkHandled(string id, DateTime upTo)
    {
        lock (_gate)
        {
            var all = Load();
            int i = all.FindIndex(w => w.Id == id);
            if (i < 0) return;
            // SinceUtc only moves forward, so an older upTo never brings handled files back.
            if (upTo > all[i].SinceUtc) all[i] = all[i] with { SinceUtc = upTo };
            Save();
            if (_ready.TryGetValue(id, out var files))
                _ready[id] = files.Where(f => f.ArrivedUtc > upTo).ToList();
        }
        Changed?.Invoke();
    }

    // ── importing ──────────────────────────────────────────────────────────────────────────────

    /// <summary>Brings <paramref name="picks"/> into the library each belongs to, then, when asked,
    /// moves the originals that were copied to Recently deleted (or the recycle bin), and scans, so
    /// what's filed is there already.</summary>
    public bool Import(WatchedFolder watch, IReadOnlyList<ImportPick> picks, string? subfolder, bool moveOriginals)
    {
        ViewerScope.OwnerOnly("import files");
        // Taken before the job starts: the latest arrival among the files waiting now, or SinceUtc
        // if none are. With files arriving at 10:00 and 10:05, upTo is 10:05, so anything arriving
        // during the import stays waiting.
        var handledUpTo = WaitingIn(watch.Id).Select(f => f.ArrivedUtc).DefaultIfEmpty(watch.SinceUtc).Max();
        // Keeps the chosen subfolder and move setting on the watch for next time.
        Update(watch with { Subfolder = subfolder, MoveOriginals = moveOriginals });

        return _jobs.TryStart(ImportJob, async ct =>
        {
            int added = 0, recycled = 0;
            var problems = new List<string>();
            try
            {
                // Each library gets its own destination, import and scan.
                foreach (var group in picks.GroupBy(p => p.Root.Id))
                {
                    var root = group.First().Root;
                    string dest = ContentImporter.Destination(root, string.IsNullOrWhiteSpace(subfolder) ? null : subfolder.Trim());
                    // When SkipExistingNames is set, a file whose name is already taken in the
                    // destination isn't imported.
                    var files = group.Select(p => p.File).Where(f => !watch.SkipExistingNames || !File.Exists(Path.Combine(dest, f.Name))).ToList();
                    var report = await ContentImporter.ImportAsync(
                        files.Select(f => new ImportItem(
                            f.Name, f.Size, SafeWriteTime(f.Path),
                            _ => Task.FromResult<Stream>(new FileStream(f.Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)),
                            null)).ToList(),
                        dest, root.Kind,
                        (i, n, done, total, name) => _jobs.Report($"Importing {i + 1:N0} of {n:N0} into {root.Label}: {name}",
                            total > 0 ? (double)done / total : null),
                        ct);
                    // Files the importer found already there count toward the total as well.
                    added += report.Added + report.AlreadyThere;
                    problems.AddRange(report.Problems);

                    if (moveOriginals)
                        foreach (var f in files.Where(f => CopiedTo(dest, f)))
                        {
                            // Recently deleted is used when it is available, otherwise the recycle
                            // bin. On an error the original stays and isn't counted.
                            string? err = _holding is { } hold ? hold.Hold(f.Path) : RecycleBin.Send(f.Path);
                            if (err is null) recycled++;
                        }

                    // Scans the whole library the files went into, so they show up there.
                    new Prinotor.Core.Scanning.LibraryScanner(_catalog).Scan(_roots.Get(root.Id) ?? root,
                        null, ct, _roots.ReservedPaths(), Prinotor.Core.Scanning.ScanMode.Full);
                }
                // Reached only if every library imported without throwing. Otherwise the files
                // stay waiting.
                MarkHandled(watch.Id, handledUpTo);
                _jobs.Report($"Imported {added:N0} file(s) from {watch.Name}" +
                             (recycled > 0 ? $"; {recycled:N0} original(s) moved to Recently deleted" : "") +
                             (problems.Count > 0 ? $". {problems.Count} not imported: {string.Join("; ", problems.Take(2))}" : "."),
                    done: true);
            }
            finally
            {
                // Runs even if the import fails, so roots are reloaded and the folders are checked
                // again.
                _roots.Reload();
                Poke();
            }
        });
    }

    /// <summary>The file's modification time, or none if it can't be read.</summary>
    private static DateTime? SafeWriteTime(string path)
    {
        try { return File.GetLastWriteTimeUtc(path); }
        catch (IOException) { return null; }
    }

    /// <summary>Whether the import wrote this file, rather than skipping it as already there - a move
    /// must never touch an original the import didn't bring in, because the copy that counts as "the
    /// same thing" may have been a different file that merely shares its name and size. A "copy N"
    /// name counts too: a name that's already taken imports as "photo (2).jpg", and that file is
    /// this one, not someone else's picture that happens to match.</summary>
    private static bool CopiedTo(string dest, WaitingFile f)
    {
        try
        {
            string stem = Path.GetFileNameWithoutExtension(f.Name);
            string ext = Path.GetExtension(f.Name);
            // For "photo.jpg" the pattern also finds "photos.jpg", but only "photo.jpg" or "photo
            // (2).jpg" of the same size pass the test below.
            return new DirectoryInfo(dest).EnumerateFiles($"{stem}*{ext}").Any(c =>
                c.Length == f.Size &&
                (c.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase) ||
                 System.Text.RegularExpressions.Regex.IsMatch(
                     c.Name, $"^{System.Text.RegularExpressions.Regex.Escape(stem)} \\(\\d+\\){System.Text.RegularExpressions.Regex.Escape(ext)}$",
                     System.Text.RegularExpressions.RegexOptions.IgnoreCase)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    // ── watching for things to arrive ──────────────────────────────────────────────────────────

    public void Poke()
    {
        // Another caller can release between the count check and Release. The exception covers
        // that case.
        try { if (_poke.CurrentCount == 0) _poke.Release(); }
        catch (SemaphoreFullException) { /* already poked */ }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Private mode is only looked at here, so turning it off later doesn't start watching
        // until restart.
        if (_privateMode.IsOn) return;
        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken).ConfigureAwait(false);
        Rewatch();
        while (!stoppingToken.IsCancellationRequested)
        {
            try { Check(); }
            catch (Exception e) when (e is not OperationCanceledException) { _log.Error(e, "Watched folders"); }

            // Wakes on a poke, or after 30 seconds otherwise.
            try { await _poke.WaitAsync(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            // A short pause after a notice lets a burst of changes settle before the next look.
            try { await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>What's waiting in each watched folder right now.</summary>
    internal void Check()
    {
        List<WatchedFolder> watches;
        // Only the list is copied under the lock. The folders are listed outside it, so readers
        // aren't held up by a slow disk.
        lock (_gate) { watches = Load().ToList(); }
        var skip = Skip();
        var settled = DateTime.UtcNow;
        var ready = new Dictionary<string, List<WaitingFile>>();

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var watch in watches)
        {
            var current = new List<WaitingFile>();
            foreach (var file in FolderWatch.Waiting(watch, skip, minSize: 2000))
            {
                seen.Add(file.Path);
                bool steady;
                lock (_gate)
                {
                    // A file is settled if its size matches the last check, or it arrived over two
                    // minutes ago. A file seen for the first time at 1 MB waits one more check.
                    // One that arrived ten minutes earlier is ready at once.
                    steady = (_sizes.TryGetValue(file.Path, out long size) && size == file.Size)
                             || settled - file.ArrivedUtc > SettleAfter;
                    _sizes[file.Path] = file.Size;
                }
                if (steady) current.Add(file);
            }
            // A folder with nothing settled gets no entry, so WaitingIn returns an empty list for
            // it.
            if (current.Count > 0) ready[watch.Id] = current;
        }

        bool changed;
        lock (_gate)
        {
            // Ones that have gone - imported away, or deleted - don't keep a size to compare against.
            foreach (string gone in _sizes.Keys.Where(k => !seen.Contains(k)).ToList())
                _sizes.Remove(gone);

            // Path and size are compared, so Changed fires only when the list really differs, not
            // on every check.
            changed = Stamp(_ready) != Stamp(ready);
            _ready = ready;
        }
        if (changed) Changed?.Invoke();
    }

    private static string Stamp(Dictionary<string, List<WaitingFile>> d) =>
        string.Join("|", d.Values.SelectMany(l => l).Select(f => f.Path + ":" + f.Size).Order(StringComparer.OrdinalIgnoreCase));

    // ── change notices ─────────────────────────────────────────────────────────────────────────

    private void Rewatch()
    {
        if (_privateMode.IsOn) return;
        lock (_gate)
        {
            var wanted = Load().ToDictionary(w => w.Id);

            // Watchers of folders no longer configured are released.
            foreach (string gone in _watchers.Keys.Where(id => !wanted.ContainsKey(id)).ToList())
            { _watchers[gone].Dispose(); _watchers.Remove(gone); }

            // One change watcher for each folder that hasn't one yet; a folder that can't give
            // notices is still checked on the timer.
            foreach (var watch in wanted.Values.Where(w => !_watchers.ContainsKey(w.Id)))
            {
                try
                {
                    // A folder that is missing now gets no watcher. A later Rewatch tries again.
                    if (!Directory.Exists(watch.Path)) continue;
                    var fsw = new FileSystemWatcher(watch.Path)
                    {
                        IncludeSubdirectories = watch.Subfolders,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    };
                    fsw.Created += (_, _) => Poke();
                    fsw.Renamed += (_, _) => Poke();
                    fsw.Changed += (_, _) => Poke();
                    fsw.EnableRaisingEvents = true;
                    // Only a watcher that started is kept, so a folder that failed is tried again
                    // on the next Rewatch.
                    _watchers[watch.Id] = fsw;
                }
                catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException)
                {
                    _log.Info($"Can't get change notices for {watch.Path} ({e.Message}); it's checked every half minute instead.");
                }
            }
        }
    }

    public override void Dispose()
    {
        lock (_gate)
        {
            foreach (var w in _watchers.Values) w.Dispose();
            _watchers.Clear();
        }
        base.Dispose();
    }
}
