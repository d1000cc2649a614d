using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Prinotor.Core.Catalog;
using Prinotor.Core.Downloads;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Core.Profiles;
using Prinotor.Core.Scanning;

namespace Prinotor.Web.Services;

/// <summary>
/// Saves files from the web into a library. Downloads run in the background, two at a
/// time, entirely on the server — they keep going while the page navigates.
///
/// Kids' profiles are refused.
/// </summary>
public sealed class DownloadService : IDisposable
{
    public event Action? Changed;

    private readonly object _gate = new();
    private readonly List<DownloadItem> _items = [];
    private readonly RootRegistry _roots;
    private readonly CatalogDb _catalog;
    private readonly JobService _jobs;
    private readonly FileLog _log;
    private readonly HttpClient _http;
    private readonly HashSet<long> _rootsToScan = [];
    private readonly SemaphoreSlim _slots = new(Parallel);
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly StreamDownloader? _streams;
    private readonly string _tempRoot;

    private long _lastNotify;
    private int _nextId;
    private bool _scanPending;

    public DownloadService(RootRegistry roots, CatalogDb catalog, JobService jobs, FileLog log,
        StreamDownloader streams, AppDataPaths paths)
        : this(roots, catalog, jobs, log, handler: null, streams, paths.DownloadTempFolder) { }

    /// <summary>A new service starts with an empty temp folder — anything left behind is
    /// older than this process and nobody else is using the directory.</summary>
    internal DownloadService(RootRegistry roots, CatalogDb catalog, JobService jobs, FileLog log,
        HttpMessageHandler? handler, StreamDownloader? streams = null, string? tempRoot = null)
    {
        _roots = roots;
        _catalog = catalog;
        _jobs = jobs;
        _log = log;
        _streams = streams;
        // Each service owns this folder. Clearing it on start removes work folders left by an
        // earlier process.
        _tempRoot = tempRoot ?? Path.Combine(Path.GetTempPath(), "prinotor-download-temp");
        TryDeleteFolder(_tempRoot);

        // No overall timeout — that would cut off honest large files. The per-read stall
        // timeout catches downloads that stop making progress.
        _http = new HttpClient(handler ?? GuardedHandler()) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Prinotor/1.0");
    }

    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    public IReadOnlyList<DownloadItem> Items
    {
        // A copy, so callers can enumerate while downloads are added. The items themselves are
        // shared and keep changing.
        get { lock (_gate) return _items.ToList(); }
    }

    /// <summary>The openly-shared libraries a download can go into. Private-vault libraries
    /// aren't listed: there's no way to unlock them from this page, and "Automatic" already
    /// keeps downloaded videos out of a private library.</summary>
    public IReadOnlyList<LibraryRoot> Destinations() => _roots.Roots.Values
        .Where(r => r.Kind != LibraryKind.Reserved && !_roots.IsReservedPath(r.Path))
        .OrderBy(r => r.Kind).ThenBy(r => r.Label).ToList();

    public IReadOnlyList<DownloadItem> Add(IEnumerable<Uri> links, long? rootId, string folder)
    {
        ViewerScope.DenyKids("download from the web");

        var safeFolder = DownloadRules.Folder(folder);
        var added = new List<DownloadItem>();
        lock (_gate)
        {
            // A single paste adds at most 500 links.
            foreach (var url in links.Take(500))
            {
                // Ids start at 1 and are only handed out under the lock, so they never repeat.
                var item = new DownloadItem { Id = ++_nextId, Url = url, RootId = rootId,
                    Folder = safeFolder, State = DownloadState.Queued };
                _items.Add(item);
                added.Add(item);
            }
        }
        // Started after the loop so "X (1/3)" counts the whole batch already queued.
        foreach (var item in added) _ = RunAsync(item);
        Notify(force: true);
        return added;
    }

    /// <summary>The folder offered for the Downloads library until one is chosen. Sits
    /// next to the private vault, which also keeps it out of every shared library.</summary>
    public string SuggestedFolder() => SuggestedFolder(_roots.PrivateVault);

    /// <summary>Pure version so the vault-dependent path is testable without the service.</summary>
    public static string SuggestedFolder(string? privateVault)
    {
        if (privateVault is { Length: > 0 })
            return Path.Combine(RootPolicy.Normalize(privateVault), "Downloads");
        // No vault configured (dev): keep the standard location rather than guessing deeper,
        // since this only renders a field's placeholder until someone picks a folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads", "Prinotor");
    }

    /// <summary>Creates the dedicated Downloads library. Returns an error, or null on success.</summary>
    public string? CreateDownloadsLibrary(string path, string dataFolder, IEnumerable<LibraryRoot> guarded)
    {
        // Pasted paths often arrive quoted, so surrounding quotes are stripped.
        path = (path ?? "").Trim().Trim('"');
        if (path.Length == 0) return "Choose a folder.";
        if (!Path.IsPathFullyQualified(path)) return "Enter a full folder path, like D:\\Downloads (or use Browse…).";
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return "That isn't a valid folder path."; }
        // For example, "D:\" stays as is, while "D:\Downloads\" becomes "D:\Downloads".
        if (full.Length > 3) full = full.TrimEnd('\\');      // keep drive roots like D:\

        // Checked in order from most specific to general, and all before anything is created on
        // disk. A refused path leaves no empty folder behind.
        var privacyProblem = _roots.PrivateModeProblem(full);
        if (privacyProblem is not null) return privacyProblem;
        if (_roots.IsReservedPath(full))
            return "That folder is reserved (for example the private vault), so it can't hold your downloads.";

        var reject = RootPolicy.Validate(full, guarded, dataFolder);
        if (reject is not null) return reject;

        try { Directory.CreateDirectory(full); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return $"Windows didn't allow creating that folder: {ex.Message}"; }

        // The folder exists before the library is recorded.
        _catalog.AddRoot(LibraryKind.Downloads, full, "Downloads");
        _roots.Reload();
        Notify(force: true);
        return null;
    }

    public void Cancel(int id)
    {
        lock (_gate)
        {
            var item = _items.FirstOrDefault(i => i.Id == id);
            // A running task sees this through its token and records the outcome itself.
            item?.Cts?.Cancel();                       // the task cleans up and marks it Cancelled
        }
        lock (_gate)
        {
            var item = _items.FirstOrDefault(i => i.Id == id);
            // A queued item is marked at once, so the list shows it without waiting for a slot.
            if (item is { State: DownloadState.Queued }) item.State = DownloadState.Cancelled;
        }
        Notify(force: true);
    }

    public void CancelAll()
    {
        // Works from a snapshot, because Cancel takes the lock and changes the items.
        foreach (var item in Items.Where(i => i.IsActive)) Cancel(item.Id);
    }

    public void Retry(int id)
    {
        DownloadItem? item;
        lock (_gate)
        {
            // Only a finished failure or cancel can be retried. A running or completed item is
            // left alone.
            item = _items.FirstOrDefault(i => i.Id == id && i.State is DownloadState.Failed or DownloadState.Cancelled);
            if (item is null) return;
            item.State = DownloadState.Queued;
            item.Error = null;
            // A clean start — the partial file is already deleted.
            item.Received = 0;
            item.Total = null;
            item.Fraction = null;
            item.BytesPerSecond = 0;
        }
        _ = RunAsync(item);
        Notify(force: true);
    }

    public void Remove(int id)
    {
        // Active items stay, since their task still updates them.
        lock (_gate) _items.RemoveAll(i => i.Id == id && !i.IsActive);
        Notify(force: true);
    }

    public void ClearFinished()
    {
        lock (_gate) _items.RemoveAll(i => !i.IsActive);
        Notify(force: true);
    }

    // -------------------------------------------------------------------------

    private async Task RunAsync(DownloadItem item)
    {
        var cts = new CancellationTokenSource();
        // Set before waiting for a slot, so Cancel can reach an item that is still queued.
        item.Cts = cts;
        // Waits without a token, so a cancelled queued item still takes its turn here. Its token
        // is already cancelled, so the next awaited call throws and the item ends as Cancelled.
        await _slots.WaitAsync();
        try
        {
            try
            {
                // Before connecting — so a link to this PC gets a plain refusal.
                await EnsureNotThisPcAsync(item.Url, cts.Token);
                await DownloadAsync(item, item.Url, cts.Token);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // The partial file went with the flow that wrote it (see DownloadAsync and
                // SaveStreamAsync).
                item.State = DownloadState.Cancelled;
                Notify(force: true);
                ScanWhenIdle();
                return;
            }
            catch (Exception ex)
            {
                item.Error = Friendly(ex);
                item.State = DownloadState.Failed;
                Notify(force: true);
                _log.ServerError("download", $"{item.Url}: {ex}");
                ScanWhenIdle();
                return;
            }
            item.State = DownloadState.Done;
            Notify(force: true);
            ScanWhenIdle();
        }
        finally { _slots.Release(); }
    }

    private async Task DownloadAsync(DownloadItem item, Uri url, CancellationToken ct, bool followPage = true)
    {
        // A link that already names a playlist is saved as a stream straight away.
        if (followPage && StreamRules.IsManifest(url, null))
        {
            await SaveStreamAsync(item, url, ct);
            return;
        }

        using var stallWatch = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Covers the wait for the response headers. The read loop below restarts the same timer
        // for the body.
        stallWatch.CancelAfter(StallTimeout);
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stallWatch.Token);

        if (!response.IsSuccessStatusCode)
            throw new DownloadProblem(PageMeta.Refusal((int)response.StatusCode, response.ReasonPhrase));

        var contentType = response.Content.Headers.ContentType?.MediaType;
        var landed = response.RequestMessage?.RequestUri ?? url;

        // A playlist behind a plain link is saved as a stream.
        if (StreamRules.IsManifest(landed, contentType))
        {
            // Freed before the stream save starts, so the connection isn't held for the whole
            // stream. The using disposes it again at the end, which does no harm.
            response.Dispose();
            await SaveStreamAsync(item, landed, ct);
            return;
        }

        // When what the link gave turns out to be a web page, the video tool gets the first
        // try, and the picture the page names — a product photo from an online shop, say —
        // is saved instead when that doesn't work out.
        if (DownloadRules.IsWebPage(contentType))
        {
            if (!followPage)
                throw new DownloadProblem(
                    "The page's picture link led to another page, not a picture.");

            // At most 2,000,000 bytes are read. Anything past that is ignored when looking for the
            // page's picture. It is read with stallWatch's token, before that source is disposed.
            var page = await ReadTextAsync(response, 2_000_000, stallWatch.Token);
            response.Dispose();

            var image = PageMeta.MainImage(page, landed);
            var shop = PageMeta.IsProductPage(page) && image is not null;    // no video on an online shop

            if (!shop && _streams is { CanSavePages: true })
            {
                try { await SavePageVideoAsync(item, ct); return; }
                catch (DownloadProblem) when (image is not null && !ct.IsCancellationRequested) { }
            }

            if (image is null)
                throw new DownloadProblem(
                    "That link is a web page, not a file. To save videos from pages like YouTube or Vimeo, " +
                    "install the free yt-dlp tool (open a terminal and run: winget install yt-dlp.yt-dlp), " +
                    "then restart Prinotor.");

            // The video attempt may have filled in progress and a part count, so they are reset
            // before the picture starts from zero.
            item.Method = "Page picture";
            item.FileName = null;
            item.Received = 0;
            item.Total = null;
            item.Fraction = null;
            item.Part = 1;
            item.BytesPerSecond = 0;
            Notify(force: true);
            // One hop at most: with followPage false, a second page throws instead of recursing
            // again.
            await DownloadAsync(item, image, ct, followPage: false);
            return;
        }

        // Named from the address actually reached after redirects, so a redirect to the real file
        // gives its name.
        var name = DownloadRules.FileName(landed,
            SuggestedName(response.Content.Headers.ContentDisposition), contentType);
        var kind = MediaTypes.Classify(Path.GetExtension(name))
            ?? throw new DownloadProblem(
                "Prinotor only saves photos, videos, music and documents" +
                (Path.GetExtension(name) is { Length: > 0 } e ? $" (this is a {e} file)" : "") + ".");

        var root = PickRoot(item.RootId, kind);
        var folder = Path.Combine(root.Path, item.Folder);

        // The folder box is free text, so re-check it against the reserved folders.
        if (_roots.IsReservedPath(folder))
            throw new DownloadProblem("That folder is reserved and can't be used for downloads.");

        Directory.CreateDirectory(folder);
        var target = DownloadRules.UniquePath(folder, name);
        var temp = target + ".part";

        item.FileName = Path.GetFileName(target);
        item.SavedTo = item.Folder.Length > 0 ? $"{root.Label} › {item.Folder}" : root.Label;
        item.Total = response.Content.Headers.ContentLength;
        Notify(force: true);

        try
        {
            // The download stops if it makes no progress for StallTimeout (read timeout).
            await using (var stream = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 64 * 1024, useAsync: true))
            {
                var buffer = new byte[64 * 1024];
                var started = _clock.Elapsed;
                while (true)
                {
                    // A stall is measured per read, so a slow download that keeps moving is never
                    // cut off, while 60 seconds with no bytes is.
                    stallWatch.CancelAfter(StallTimeout);          // restarts with every read
                    var read = await stream.ReadAsync(buffer.AsMemory(), stallWatch.Token);
                    if (read == 0) break;
                    // The disk write uses only the caller's token, so a slow drive doesn't trip
                    // the stall timer.
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    item.Received += read;
                    var seconds = (_clock.Elapsed - started).TotalSeconds;
                    if (seconds > 0.5) item.BytesPerSecond = item.Received / seconds;
                    Notify();
                }
            }

            // Only checked when the server sent a Content-Length; without one, any non-empty body
            // counts as complete.
            if (item.Total is { } expected && item.Received < expected)
                throw new DownloadProblem($"The download stopped early ({Format.Size(item.Received)} of {Format.Size(expected)}). Try again.");
            if (item.Received == 0)
                throw new DownloadProblem("The server sent an empty file.");

            // Another download may have taken the name while this one ran, so the unique name is
            // picked again just before the move.
            if (File.Exists(target)) { target = DownloadRules.UniquePath(folder, name); item.FileName = Path.GetFileName(target); }
            File.Move(temp, target);

            // Only now does the scan have something to find — and when several downloads
            // finish together this keeps it to the one background pass.
            lock (_gate) _rootsToScan.Add(root.Id);
        }
        catch
        {
            // A cancel, a lost connection or a full drive leaves a partial file. The file
            // belongs to this flow alone: remove it before anything else can race for it.
            try { File.Delete(temp); } catch { }
            throw;
        }
    }

    /// <summary>Refuses, before anything connects, a host that resolves to this PC itself
    /// or to any other blocked address.</summary>
    private async Task EnsureNotThisPcAsync(Uri url, CancellationToken ct)
    {
        if (AllowLocalAddresses) return;                           // the tests' server listens on 127.0.0.1
        IPAddress[] addresses;
        try { addresses = await Dns.GetHostAddressesAsync(url.Host, ct); }
        catch (SocketException) { throw new DownloadProblem("Couldn't reach that website. Check the link and your internet connection."); }

        // No addresses at all is refused too, rather than letting the connect step decide.
        if (addresses.Length == 0 || addresses.Any(DownloadRules.IsBlockedAddress))
            throw new DownloadProblem("Links to this PC itself can't be downloaded.");
    }

    // -------------------------------------------------------------------------
    // Streams and page videos

    /// <summary>Saves a playlist link as one video file. The finished file gets the same
    /// type check and library move as a page video.</summary>
    private async Task SaveStreamAsync(DownloadItem item, Uri url, CancellationToken ct)
    {
        if (_streams is not { CanSaveStreams: true })
            throw new DownloadProblem("Install FFmpeg to save streaming video (see the README).");

        item.Method = "Stream";
        await EnsureNotThisPcAsync(url, ct);
        var root = PickRoot(item.RootId, MediaKind.Video);
        var name = StreamRules.FileName(url, DateTime.Now);
        item.FileName = name;
        Notify(force: true);

        // Probed first, for the progress bar and a clean "live, can't save" message.
        var length = await _streams!.StreamLengthAsync(url, ct);
        // A null length is treated as live only when the tool can probe. Without probing, the save
        // goes ahead with no duration and no fraction.
        if (length is null && _streams.CanProbe)
            throw new DownloadProblem("This stream is live (or couldn't be read), so it can't be saved. Try again once it has finished.");
        item.Duration = length;

        var work = WorkFolder();
        try
        {
            var temp = Path.Combine(work, name);
            var started = _clock.Elapsed;
            await _streams.SaveStreamAsync(url, temp, p =>
            {
                // The bar follows the video tool's own measure of how far through it is.
                item.Received = p.Bytes;
                // Skipped when the length is unknown or zero, which also avoids dividing by zero.
                // The clamp keeps a slight overrun from showing past 100%. For example, 30 s done
                // of 120 s gives 0.25.
                if (p.Seconds is { } done && length is > 0)
                    item.Fraction = Math.Clamp(done / length.Value, 0, 1);
                var seconds = (_clock.Elapsed - started).TotalSeconds;
                if (seconds > 0.5) item.BytesPerSecond = p.Bytes / seconds;
                Notify();
            }, ct);
            MoveIntoLibrary(item, root, temp);
        }
        finally { TryDeleteFolder(work); }
    }

    /// <summary>Saves the video on a page Prinotor's own reading couldn't make out: yt-dlp
    /// does the digging, and whatever it saved gets the same type check and library move.</summary>
    private async Task SavePageVideoAsync(DownloadItem item, CancellationToken ct)
    {
        item.Method = "Video page";
        await EnsureNotThisPcAsync(item.Url, ct);
        var root = PickRoot(item.RootId, MediaKind.Video);
        Notify(force: true);

        var work = WorkFolder();
        try
        {
            var temp = await _streams!.SavePageVideoAsync(item.Url, work, p =>
            {
                // A smaller piece arriving after a finished one means part one succeeded
                // and part two has begun.
                if (item.Fraction is > 0.9 && p.Fraction is < 0.5) item.Part++;
                item.Received = p.Bytes;
                item.Total = p.Total;
                item.Fraction = p.Fraction;
                if (p.BytesPerSecond is { } speed) item.BytesPerSecond = speed;
                // A placeholder until MoveIntoLibrary sets the real name.
                item.FileName ??= "Finding the video…";
                Notify();
            }, ct);
            MoveIntoLibrary(item, root, temp);
        }
        finally { TryDeleteFolder(work); }
    }

    /// <summary>Type-checks a finished file and moves it into its library for scanning.</summary>
    private void MoveIntoLibrary(DownloadItem item, LibraryRoot root, string temp)
    {
        // Wrapped as a URI so a tool-saved name goes through the same naming rules as a direct
        // link. Escaping keeps characters like # or ? inside the path.
        var name = DownloadRules.FileName(
            new Uri("https://x/" + Uri.EscapeDataString(Path.GetFileName(temp))), null, null);
        var kind = MediaTypes.Classify(Path.GetExtension(name));
        if (kind is not (MediaKind.Video or MediaKind.Audio))
            throw new DownloadProblem("What the page offered wasn't a video.");
        // The library was picked for Video. An audio result that the chosen library can't hold
        // goes to the Automatic choice instead of failing.
        if (!MediaTypes.LibraryAccepts(root.Kind, kind.Value))
            root = PickRoot(null, kind.Value);

        var folder = Path.Combine(root.Path, item.Folder);
        if (_roots.IsReservedPath(folder))
            throw new DownloadProblem("That folder is reserved and can't be used for downloads.");
        Directory.CreateDirectory(folder);

        var target = DownloadRules.UniquePath(folder, name);
        File.Move(temp, target);

        item.FileName = Path.GetFileName(target);
        item.SavedTo = item.Folder.Length > 0 ? $"{root.Label} › {item.Folder}" : root.Label;
        item.Received = new FileInfo(target).Length;
        item.Total = item.Received;                    // a video's size isn't known until it's done
        item.Fraction = 1;
        lock (_gate) _rootsToScan.Add(root.Id);        // only now is there something to find
    }

    /// <summary>A fresh folder of its own under the temp root, for one stream or page video.</summary>
    private string WorkFolder()
    {
        // The "N" format is 32 hex digits with no dashes, so each stream or page video gets its
        // own folder for TryDeleteFolder to remove whole.
        var folder = Path.Combine(_tempRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static void TryDeleteFolder(string dir)
    {
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch { }
    }

    /// <summary>The library a download lands in: the one the person chose (it has to hold
    /// that kind of file), or Downloads — which holds everything — when left on Automatic.</summary>
    private LibraryRoot PickRoot(long? rootId, MediaKind kind)
    {
        LibraryRoot? root;
        if (rootId is { } id)
        {
            root = _roots.Get(id) ?? throw new DownloadProblem("That library no longer exists.");
            if (!MediaTypes.LibraryAccepts(root.Kind, kind))
                throw new DownloadProblem($"\"{root.Label}\" doesn't show {kind.ToString().ToLowerInvariant()} files. Pick another library, or \"Automatic\".");
        }
        else
        {
            root = DownloadsLibrary() ?? throw new DownloadProblem("Choose a folder for your Downloads library first (top of the Downloads page).");
        }

        if (!_roots.IsOnline(root.Id))
            throw new DownloadProblem($"\"{root.Label}\" is offline. Connect the drive and retry.");
        return root;
    }

    public LibraryRoot? DownloadsLibrary() => _roots.Roots.Values
        .Where(r => r.Kind == LibraryKind.Downloads && !_roots.IsReservedPath(r.Path))
        .OrderBy(r => r.Id).FirstOrDefault();

    /// <summary>Throttled, because a download can report thousands of times per second.</summary>
    private void Notify(bool force = false)
    {
        var now = _clock.ElapsedMilliseconds;
        // At most one update per 300 ms unless forced. State changes force, so they are never
        // swallowed. Interlocked because downloads report from several threads.
        if (!force && now - Interlocked.Read(ref _lastNotify) < 300) return;
        Interlocked.Exchange(ref _lastNotify, now);
        Changed?.Invoke();
    }

    /// <summary>Once downloads stop, scans just the libraries a download finished into.</summary>
    private void ScanWhenIdle()
    {
        lock (_gate)
        {
            // A scan starts only once nothing is active, something finished into a library and no
            // scan loop is already waiting.
            if (_items.Any(i => i.IsActive) || _rootsToScan.Count == 0 || _scanPending) return;
            _scanPending = true;
        }
        _ = Task.Run(async () =>
        {
            // Waits out a running scan rather than racing it — but bounded, so a scan that
            // never finishes (or never starts) can't leave this loop running forever.
            for (var wait = 0; wait < 900; wait++)            // 900 × 2s ≈ 30 min
            {
                List<LibraryRoot> targets;
                // Roots removed in the meantime come back null from Get and are dropped.
                lock (_gate) { targets = _rootsToScan.Select(_roots.Get).OfType<LibraryRoot>().ToList(); }
                // TryStart returning false means the job can't start now, so the loop tries again
                // in 2 s.
                if (_jobs.TryStart("Adding downloads", ct =>
                    {
                        // Cleared only once this scan really runs, so one that never starts
                        // leaves the roots marked.
                        lock (_gate) _rootsToScan.Clear();

                        var scanner = new LibraryScanner(_catalog);
                        try
                        {
                            foreach (var root in targets)
                            {
                                ct.ThrowIfCancellationRequested();
                                _jobs.Report($"Adding downloads to {root.Label}…");
                                scanner.Scan(root, ct: ct, excludedPaths: _roots.ReservedPaths());
                            }
                            _jobs.Report($"Downloads added to {string.Join(", ", targets.Select(t => t.Label))}", done: true);
                        }
                        finally { _roots.Reload(); }
                        return Task.CompletedTask;
                    })) break;
                await Task.Delay(2000);
            }
            // Also reached after giving up. The roots stay marked, so the next finished download
            // tries again.
            lock (_gate) _scanPending = false;
        });
    }

    // -------------------------------------------------------------------------
    // The request's shape, separated out so it can be tested without a network (PDR §30).

    /// <summary>One body, read at once, for the page scan. The <paramref name="ct"/> carries
    /// the caller's stall deadline, so read before that is disposed.</summary>
    private static async Task<string> ReadTextAsync(HttpResponseMessage response, int maxBytes, CancellationToken ct)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        var bytes = new byte[maxBytes];
        int read = 0;
        while (read < maxBytes)
        {
            int n = await stream.ReadAsync(bytes.AsMemory(read, maxBytes - read), ct);
            if (n == 0) break;
            read += n;
        }
        return System.Text.Encoding.UTF8.GetString(bytes, 0, read);
    }

    private static string? SuggestedName(ContentDispositionHeaderValue? cd)
    {
        // The extended filename* form wins over plain filename when both are present.
        var name = cd?.FileNameStar ?? cd?.FileName;
        return name?.Trim('"');
    }

    /// <summary>Plain-language messages (PDR §23.1). Never the Windows error numbers.</summary>
    private static string Friendly(Exception ex) => ex switch
    {
        OperationCanceledException => "The server stopped responding.",
        HttpRequestException { InnerException: BlockedAddressException } => "Links to this PC itself can't be downloaded.",
        HttpRequestException { InnerException: SocketException }
            => "Couldn't reach that website. Check the link and your internet connection.",
        HttpRequestException h => $"Download failed: {h.Message}",
        UnauthorizedAccessException => "Windows didn't allow saving into that folder.",
        IOException io when io.HResult == unchecked((int)0x80070070) => "The drive is full.",
        _ => $"Download failed: {ex.Message}",
    };

    /// <summary>Two at a time, decided when the service starts.</summary>
    private const int Parallel = 2;

    private sealed class BlockedAddressException() : Exception("Blocked address");

    /// <summary>The one place that checks where a request is about to connect. Done at
    /// connect time — not before — so redirects re-check too: a server that answers the
    /// first request from a safe address and redirects to 127.0.0.1 never gets the
    /// redirect followed.</summary>
    private static SocketsHttpHandler GuardedHandler() => new()
    {
        AllowAutoRedirect = true,
        MaxAutomaticRedirections = 10,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(30),
        ConnectCallback = async (ctx, ct) =>
        {
            // Runs for every connection, redirects included. Blocked addresses are dropped and
            // only the rest are tried, so a host with both kinds connects to the allowed ones.
            // Only a host with no allowed address is refused.
            var addresses = await Dns.GetHostAddressesAsync(ctx.DnsEndPoint.Host, ct);
            var safe = addresses.Where(a => !DownloadRules.IsBlockedAddress(a)).ToArray();
            if (safe.Length == 0) throw new BlockedAddressException();

            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(safe, ctx.DnsEndPoint.Port, ct);
                // The stream owns the socket, so disposing the stream closes it. On a failed
                // connect the catch closes it instead.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        },
    };

    /// <summary>Loopback only, for tests that stand up a local server.</summary>
    internal bool AllowLocalAddresses { get; set; }

    public void Dispose()
    {
        // Running downloads are cancelled before the client they use is disposed.
        CancelAll();
        _http.Dispose();
    }
}
