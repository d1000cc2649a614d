using System.Net.Http;
using System.Net.Sockets;
using Prinotor.Core.Model;
using Prinotor.Web.Services;

namespace Prinotor.Premium.Cast;

/// Everything a TV menu needs, held once for all the menus on a page, so each opens
/// already remembering the last search.
public sealed class CastState : ICastSession, IAsyncDisposable
{
    /// <summary>
    /// The client's own timeout is switched off, so any limit on a DLNA request has to come from
    /// the token it is given. One client serves every DlnaRenderer made here.
    /// </summary>
    private static readonly HttpClient DlnaHttp = new(){Timeout = System.Threading.Timeout.InfiniteTimeSpan};
    private readonly CastLinks links;
    private readonly CastDiscovery discovery;
    private readonly CastServer server;
    private readonly Ffmpeg ffmpeg;
    private readonly RootRegistry roots;
    private readonly PrivateMode privateMode;
    private readonly FirewallRules firewall;
    private readonly FileLog log;

    /// <summary>
    /// Only CastAsync and StopAsync take this, so two loads or a load and a stop never interleave.
    /// Commands and status polls don't wait on it.
    /// </summary>
    private readonly SemaphoreSlim _ops = new(1, 1);
    private ICastPlayer? _player;
    private CancellationTokenSource? _poll;
    private string? _token;
    /// <summary>
    /// Where in the file a converted stream begins. The device counts from zero in its own stream,
    /// so this is added back to get a position in the file.
    /// </summary>
    private double _offset;
    private double? _probedDuration;
    private bool _sawPlaying;
    private bool _finishedSent;
    /// <summary>
    /// Set once the converted retry after a device error has been made. A forced conversion keeps
    /// it as it was.
    /// </summary>
    private bool _triedConversion;
    /// <summary>
    /// The last position in the file seen while playing or paused. It is where a converted retry
    /// starts, and what the finished check compares against.
    /// </summary>
    private double _lastPosition;
    /// <summary>
    /// Status answers missed in a row since the last good one.
    /// </summary>
    private int _failures;
    private bool _pollError;
    /// <summary>
    /// Poll failures before this moment are not reported.
    /// </summary>
    private DateTime _quietUntil;
    /// The photo asked for most recently. Several presses can be waiting for their turn at
    /// once; only the newest may put a slide up.
    private long _wantedPhoto;
    /// The link behind the current cast, or `null` between casts. It says whether the
    /// stream is being converted.
    private CastLink? _link;

    public CastState(CastDiscovery discovery, CastLinks links, CastServer server,
        Ffmpeg ffmpeg, RootRegistry roots, PrivateMode privateMode, FirewallRules firewall, FileLog log)
    {
        this.discovery = discovery;
        this.links = links;
        this.server = server;
        this.ffmpeg = ffmpeg;
        this.roots = roots;
        this.privateMode = privateMode;
        this.firewall = firewall;
        this.log = log;
        // Devices stays empty until a search finishes.
        Devices = Array.Empty<CastDevice>();
        Status = CastStatus.Loading;
    }

    public event Action? Changed;
    public event Action? Finished;

    /// <summary>
    /// Casting is offered only while private mode is off.
    /// </summary>
    public bool Available => !privateMode.IsOn;

    public IReadOnlyList<CastDevice> Devices { get; private set; }
    public bool Searching { get; private set; }
    /// Whether anyone has run a search yet. The first menu opened starts one.
    public bool HasSearched { get; private set; }

    /// Which menu is open, when there's more than one of them on the page.
    public string? MenuAt { get; private set; }

    // What's casting now.

    public CastDevice? Device { get; private set; }
    public MediaFile? Media { get; private set; }
    public CastStatus Status { get; private set; }

    /// What went wrong last, for the menu to show. Cleared by the next attempt.
    public string? Error { get; private set; }

    public bool Busy { get; private set; }
    public bool IsCasting => Device is not null;
    public bool IsCastingPlayer => IsCasting && Media?.Kind != MediaKind.Photo;
    public bool Converted => _link?.Convert == true && Media?.Kind != MediaKind.Photo;
    public bool CanSetVolume => _player?.CanSetVolume == true;
    /// <summary>
    /// Loading and Buffering count as playing, so toggling during a load sends a pause rather than
    /// a play.
    /// </summary>
    public bool IsPlaying => Status.State is CastPlayState.Playing or CastPlayState.Buffering or CastPlayState.Loading;

    /// <summary>
    /// For example, a converted stream started at 600 s that the device puts at 30 s gives 630.
    /// Unconverted, the offset is 0 and the device's figure stands.
    /// </summary>
    public double Position => _offset + Status.Position;

    /// The full length: the device's own while it has one, and after a conversion the one
    /// probed from the file, since the device only knows its stream.
    public double? Duration => Converted ? _probedDuration : Status.Duration ?? _probedDuration;

    /// Whether the page reports the browser as the remote, set through SetBrowserRemote.
    public bool BrowserRemote { get; private set; }

    public void SetBrowserRemote(bool available)
    {
        if (BrowserRemote == available) return;
        BrowserRemote = available;
        Changed?.Invoke();
    }

    /// The server's problem, if it has one, for the menu to show instead of a TV list.
    public string? ServerProblem => server.Problem;

    // ------------------------------------------------------------------ menus

    public void ToggleMenu(string where)
    {
        // Pressing the same menu again closes it, and pressing another moves it there. Only an
        // opening before any search has run starts one.
        MenuAt = MenuAt == where ? null : where;
        if (MenuAt is not null && !HasSearched && !Searching) _ = SearchAsync(false);
        Changed?.Invoke();
    }

    public void CloseMenu()
    {
        if (MenuAt is null) return;
        MenuAt = null;
        Changed?.Invoke();
    }

    public async Task SearchAsync(bool fresh)
    {
        // A second search while one runs is dropped, not queued, and its `fresh` goes with it.
        if (Searching) return;
        Searching = true;
        Changed?.Invoke();
        try
        {
            // On a socket or I/O failure the previous list stays. Other exceptions reach the
            // caller.
            Devices = await discovery.FindAsync(fresh, CancellationToken.None);
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            log.Error(ex, "Looking for TVs");
        }
        finally
        {
            Searching = false;
            // This is set even when the search failed, so reopening the menu doesn't retry on its
            // own.
            HasSearched = true;
            Changed?.Invoke();
        }
    }

    // ------------------------------------------------------------------ casting

    /// Starts `file` playing on `device`, replacing whatever was on it.
    public async Task<bool> CastAsync(CastDevice device, MediaFile file, double startSeconds, bool forceConvert = false)
    {
        // The link is made before waiting for the lock. Every path that doesn't keep it revokes
        // it.
        var link = links.Create(file.Id, device.Kind, startSeconds, forceConvert);
        if (link is null)
        {
            Error = "\"" + file.FileName + "\" can't be cast.";
            Changed?.Invoke();
            return false;
        }
        // Set before waiting, so presses still queued behind an earlier load already know
        // which photo is the newest.
        var path = roots.TryResolve(file, out _);
        if (file.Kind == MediaKind.Photo) Interlocked.Exchange(ref _wantedPhoto, file.Id);
        await _ops.WaitAsync();
        try
        {
            // A photo that's no longer the newest asked for is skipped while the same TV is
            // in use: a later press puts its own slide up.
            if (file.Kind == MediaKind.Photo && Interlocked.Read(ref _wantedPhoto) != file.Id)
            {
                // A stale photo for a different TV still goes through. Returning `true` treats the
                // skipped press as handled.
                if (Device?.Id == device.Id) { links.Revoke(link.Token); return true; }
            }
            // The status loop of the cast being replaced stops here.
            _poll?.Cancel();
            Busy = true;
            Error = null;
            MenuAt = null;
            Changed?.Invoke();

            var local = CastNetwork.LocalAddressFor(device.Host)
                ?? throw new CastException("This PC can't reach " + device.Name + " on the network.");
            if (!await server.EnsureListeningAsync(local))
            {
                throw new CastException(server.Problem ?? "Prinotor couldn't start serving to the TV.");
            }

            // With the same TV and an open player, the connection is reused and only the new media
            // is loaded.
            if (_player is null || Device?.Id != device.Id)
            {
                // A TV is one stream at a time, so the old one goes first rather than
                // piling a second connection onto a device that may not have a second player.
                await ClosePlayerAsync(stopDevice: true);
                _player = device.Kind == CastKind.Chromecast
                    ? await ChromecastClient.ConnectAsync(device.Host, device.Port, CancellationToken.None, true)
                    : new DlnaRenderer(device.Details as DlnaDevice ?? throw new CastException("That TV can't be controlled."), DlnaHttp);
            }

            var title = Path.GetFileNameWithoutExtension(file.FileName);
            var url = $"http://{local}:{server.Port}{link.Path}";
            // If the load throws, nothing below runs. The previous cast's token, device and status
            // stay, which is why the catches restart its polling.
            await _player.LoadAsync(
                new CastMedia(url, link.ContentType, title, file.Kind, startSeconds, file.Size, link.Convert),
                CancellationToken.None);

            // The old link is revoked only after the new load has succeeded.
            links.Revoke(_token);
            _token = link.Token;
            _link = link;
            Device = device;
            Media = file;
            _offset = link.Convert ? link.StartSeconds : 0;
            _sawPlaying = false;
            _finishedSent = false;
            _lastPosition = startSeconds;
            _failures = 0;
            // This gives four seconds in which poll failures go unreported; see PollOnceAsync.
            _quietUntil = DateTime.UtcNow + TimeSpan.FromSeconds(4);
            // Something went wrong before, but this attempt works: don't carry the last
            // failure's message into a cast that is, in fact, casting.
            if (_pollError)
            {
                _pollError = false;
                Error = null;
            }
            // The automatic retry and a seek in a converted stream both force conversion and keep
            // the flag. This means a converted stream that also fails doesn't trigger another
            // retry.
            if (!forceConvert) _triedConversion = false;
            // The volume is carried over so the slider doesn't jump while loading. A converted
            // stream starts at 0 because the offset holds the start point.
            Status = CastStatus.Loading with { Position = link.Convert ? 0 : startSeconds, Volume = Status.Volume };
            // The last file's length is dropped. ProbeAsync sets the new one only if this file is
            // still the one cast.
            _probedDuration = null;

            // The file's own length, probed in the background; a photo has none.
            if (path is not null && file.Kind != MediaKind.Photo) _ = ProbeAsync(path, file.Id);
            StartPolling();
            return true;
        }
        catch (CastException e)
        {
            links.Revoke(link.Token);
            // With the firewall managed by the workplace, its own message says more.
            Error = firewall.ManagedByWorkplace ? FirewallRules.WorkplaceMessage(device.Name) : e.Message;
            // Written down: on the page it's gone the next time anything is tried.
            log.Info("Cast to " + device.Name + ": " + e.Message
                + (firewall.ManagedByWorkplace ? " (the firewall is managed by group policy)" : ""));
            // Polling was cancelled at the top, so it is restarted only when an earlier cast is
            // still connected.
            if (_player is not null && Device is not null) StartPolling();
            return false;
        }
        catch (Exception e) when (e is IOException or SocketException or HttpRequestException)
        {
            links.Revoke(link.Token);
            // What was casting before still is, so its status loop goes on.
            Error = "Couldn't cast to " + device.Name + ".";
            log.Error(e, "Cast to " + device.Name);
            if (_player is not null && Device is not null) StartPolling();
            return false;
        }
        finally
        {
            Busy = false;
            _ops.Release();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Which command goes out is decided from the last polled status.
    /// </summary>
    public Task TogglePauseAsync() => CommandAsync(p => IsPlaying ? p.PauseAsync(CancellationToken.None) : p.PlayAsync(CancellationToken.None));

    public async Task SeekAsync(double seconds)
    {
        var device = Device;
        var media = Media;
        if (device is null || media is null) return;

        // The lock is not held here, so the reload takes it through CastAsync like any cast and
        // replaces the link.
        if (Converted)
        {
            // Their stream has no position of its own, so what was asked for is started over
            // at that point rather than seeked to.
            await CastAsync(device, media, seconds, forceConvert: true);
            return;
        }
        // Shown now rather than when the device next answers, so the bar doesn't snap back
        // to where it was before the drag.
        Status = Status with { Position = seconds };
        await CommandAsync(p => p.SeekAsync(seconds, CancellationToken.None));
    }

    public async Task SetVolumeAsync(double level)
    {
        // Shown now: the device is only asked for its status once a second, so waiting for
        // the next answer makes the slider chase its own tail.
        Status = Status with { Volume = level };
        await CommandAsync(p => p.SetVolumeAsync(level, CancellationToken.None));
    }

    /// Stops and lets go, returning where the stream had got to.
    public async Task<double> StopAsync()
    {
        // This is read before closing, because closing resets Status and the position would be
        // lost.
        var resumeAt = Position;
        await _ops.WaitAsync();
        try { await ClosePlayerAsync(stopDevice: true); }
        finally { _ops.Release(); }
        Changed?.Invoke();
        // This is not awaited; the stop returns without waiting for the server.
        _ = server.StopIfIdleAsync();
        return resumeAt;
    }

    /// <summary>
    /// Commands go to whichever player is held when they start, even during a load. Only a
    /// CastException is turned into an Error.
    /// </summary>
    private async Task CommandAsync(Func<ICastPlayer, Task> command)
    {
        var player = _player;
        if (player is null) return;
        try
        {
            Error = null;
            await command(player);
        }
        catch (CastException e)
        {
            Error = e.Message;
        }
        Changed?.Invoke();
    }

    private async Task ProbeAsync(string path, long id)
    {
        var seconds = await ffmpeg.ProbeDurationAsync(path);
        // The result is dropped if another file was cast while probing.
        if (Media?.Id == id) _probedDuration = seconds;
    }

    private void StartPolling()
    {
        // Each loop holds its own token source, so a cancelled loop stops even after _poll points
        // at a newer one.
        _poll?.Cancel();
        var cts = _poll = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(1), cts.Token); }
                catch (OperationCanceledException) { break; }
                await PollOnceAsync(cts.Token);
            }
        });
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        var player = _player;
        if (player is null) return;

        CastStatus status;
        try
        {
            status = await player.GetStatusAsync(ct);
            _failures = 0;
            if (_pollError)
            {
                _pollError = false;
                Error = null;
            }
        }
        catch (OperationCanceledException) { return; }
        catch (CastException e)
        {
            // The first ticks after a load may still read the end of what it replaced, so
            // failures are not reported for a short while.
            if (DateTime.UtcNow < _quietUntil) return;
            // A single missed answer is no failure: only so many in a row, more for a photo,
            // are reported.
            if (++_failures == (Media?.Kind == MediaKind.Photo ? 15 : 5))
            {
                // The count must equal the limit, so it is reported once. For a video the fifth
                // miss in a row sets the error, and the sixth and later don't again.
                Error = e.Message;
                _pollError = true;
                // Written to the log as well, with the inner cause when there is one.
                log.Info("Cast to " + Device?.Name + ": " + e.Message
                    + (e.InnerException is null ? "" : " (" + e.InnerException.Message + ")"));
                Changed?.Invoke();
            }
            return;
        }

        // A status that arrives after its loop was cancelled by a new cast or a stop is thrown
        // away. It can't overwrite the new cast's status.
        if (ct.IsCancellationRequested) return;
        Status = status;

        if (status.State == CastPlayState.Playing)
            _sawPlaying = true;

        // A reported zero leaves the last position as it was.
        if (status.State is CastPlayState.Playing or CastPlayState.Paused
            && status.Position > 0) _lastPosition = Position;

        switch (status.State)
        {
            case CastPlayState.Stopped:
                Error = "Casting ended on " + Device?.Name + ".";
                // The device ended the session itself, so no STOP is sent.
                await ClosePlayerAsync(stopDevice: false);
                Changed?.Invoke();
                break;

            case CastPlayState.Error when Media is { } m && Device is { } d
                && !_triedConversion && !Converted && ffmpeg.IsAvailable
                && WebMedia.IsPlayable(m):
                // The browser plays it but this TV won't, so it is tried once more, converted.
                // Once per cast: a TV that can't take one either lands back on this same error
                // with nothing to try next.
                _triedConversion = true;
                // This is not awaited, because CastAsync cancels this very loop. It resumes from
                // the last position seen in the file.
                _ = CastAsync(d, m, _lastPosition, forceConvert: true);
                break;

            // The device saying Finished is enough. An idle after playing also counts when it
            // lands within 15 s of the end: for a 3600 s file last seen at 3590, idle counts as
            // finished. Finished is raised once per cast.
            case CastPlayState.Finished or CastPlayState.Idle when !_finishedSent
                && Media?.Kind != MediaKind.Photo
                && (status.State == CastPlayState.Finished
                    || _sawPlaying && Duration is { } total && _lastPosition >= total - 15):
                _finishedSent = true;
                Changed?.Invoke();
                Finished?.Invoke();
                break;

            default:
                Changed?.Invoke();
                break;
        }
    }

    /// <summary>
    /// This leaves the state as between casts: no device, media or link, and the token revoked.
    /// </summary>
    private async Task ClosePlayerAsync(bool stopDevice)
    {
        _poll?.Cancel();
        _poll = null;
        var player = _player;
        if (player is not null)
        {
            _player = null;
            if (stopDevice)
            {
                // A device that fails to stop is let go of all the same.
                try { await player.StopAsync(CancellationToken.None); }
                catch (CastException) { }
            }
            try { await player.DisposeAsync(); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }
        links.Revoke(_token);
        _token = null;
        _link = null;
        Device = null;
        Media = null;
        Status = CastStatus.Loading;
    }

    public async ValueTask DisposeAsync()
    {
        // Only the connection is closed here; the device isn't told to stop.
        _poll?.Cancel();
        var player = _player;
        if (player is not null)
        {
            _player = null;
            try { await player.DisposeAsync(); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }
    }
}
