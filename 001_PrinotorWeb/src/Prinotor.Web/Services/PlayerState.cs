using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Microsoft.Data.Sqlite;

namespace Prinotor.Web.Services;

/// <summary>
/// The player's one state: what is playing, the queue, and UI state - expanded over the whole
/// browser screen vs. the compact bar. The whole queue and position are remembered per profile,
/// so playback can be restored later.
/// </summary>
public sealed class PlayerState(RootRegistry roots, Ffmpeg ffmpeg, ProgressService progress, UiPrefs prefs,
    CatalogDb catalog, WatchLaterService watchLater, HistoryService history)
{
    public event Action? Changed;

    public enum RepeatMode { Off, All, One }

    public const string PrefKey = "player";

    public List<MediaFile> Queue { get; } = [];

    // Loaded from the profile's settings on first read.
    private RepeatMode? _repeat;

    public RepeatMode Repeat => _repeat ??= prefs.Load(PrefKey + ".repeat", RepeatMode.Off);

    public void CycleRepeat()
    {
        // Cycles Off, All, One, then Off again, saved at once.
        _repeat = Repeat switch { RepeatMode.Off => RepeatMode.All, RepeatMode.All => RepeatMode.One, _ => RepeatMode.Off };
        prefs.Save(PrefKey + ".repeat", _repeat.Value);
        Changed?.Invoke();
    }

    /// <summary>Whether the browser starts playing on its own; off when a saved position is
    /// loaded without being asked to play.</summary>
    public bool AutoPlay { get; private set; } = true;

    public MediaFile? Current { get; private set; }
    private int _index = -1;

    /// <summary>
    /// Bumped on every new source; part of <see cref="Source"/> so the browser loads it afresh.
    /// </summary>
    private int _version;

    private double _position;
    private double? _restoreAt;
    private bool _restored;

    /// <summary>
    /// How much of the current item has been played. Once it has played for this long it goes
    /// into the history. Counted only while actually playing forward, so scrubbing back and
    /// forth does not inflate it.
    /// </summary>
    private long _playedId;
    private double _playedSeconds;
    private double _playedLast;
    private long? _historyRow;
    private const double MinListened = 10;

    /// <summary>True when the current item is converted by FFmpeg instead of played as it is.</summary>
    public bool IsTranscoding { get; private set; }

    /// <summary>
    /// Where the current transcoded stream begins, in seconds. The browser's clock always starts
    /// at zero on a fragmented MP4, so this is added back to get the real position; seeking past
    /// what has been transcoded restarts the stream here.
    /// </summary>
    public double TranscodeStart { get; private set; }

    /// <summary>The current video's length in seconds, if the container reports one.</summary>
    public double? Duration { get; set; }

    /// <summary>A message for the player's error state, shown to the user.</summary>
    public string? Error { get; private set; }

    /// <summary>Whether the player covers the whole screen rather than the compact bar.</summary>
    public bool Expanded { get; set; } = true;

    /// <summary>Whether the player is collapsed out of sight while playback goes on.</summary>
    public bool Minimized { get; private set; }

    /// <summary>
    /// One update for both flags: setting them one at a time would briefly ask for an impossible
    /// layout, a collapsed player in the full view, and the two bumps would settle unevenly.
    /// </summary>
    public void SetView(bool expanded, bool minimized)
    {
        if (Expanded == expanded && Minimized == minimized) return;
        Expanded = expanded; Minimized = minimized;
        ViewChanged?.Invoke();
    }

    /// <summary>Raised when <see cref="Expanded"/> or <see cref="Minimized"/> changes.</summary>
    public event Action? ViewChanged;

    /// <summary>A video is playing in the corner while the rest of the app stays in view.</summary>
    public bool VideoInCorner => IsVideo && Current is not null && !Expanded && !Minimized;

    public bool CanConvert => ffmpeg.IsAvailable;

    /// <summary>Where the current video was left off last time, if it was.</summary>
    public double? ResumedFrom { get; private set; }

    /// <summary>Where the browser should start a file it plays directly.</summary>
    public double NativeStartAt =>
        IsTranscoding ? 0 : _restoreAt ?? (ResumedFrom.HasValue ? ResumeAtSeconds : 0);

    private double ResumeAtSeconds { get; set; }

    public void ForgetResume()
    {
        ResumedFrom = null;
        Changed?.Invoke();
    }

    public void ReportPosition(double absoluteSeconds, double? elementDuration)
    {
        var cur = Current;
        if (cur is null) return;
        _position = absoluteSeconds;
        Remember();
        // While transcoding, only the probed Duration counts; 0 means unknown.
        var duration = IsTranscoding ? Duration ?? 0 : elementDuration ?? Duration ?? 0;
        CountPlayed(cur, absoluteSeconds, duration);
        // Only videos keep a resume point; every kind still counts towards history.
        if (cur.Kind != MediaKind.Video) return;
        progress.Save(cur.Id, absoluteSeconds, duration);
    }

    private void CountPlayed(MediaFile cur, double position, double duration)
    {
        // The first report after Start, which zeroes _playedId, only sets the baseline, so even
        // replaying the same item counts from nothing.
        if (_playedId != cur.Id)
        {
            _playedId = cur.Id;
            _playedSeconds = 0;
            _playedLast = position;
            _historyRow = null;
            return;
        }
        var step = position - _playedLast;
        _playedLast = position;
        // Only small forward steps count: reports at 100 s then 101.5 s add 1.5 s, while a jump
        // from 100 s to 400 s, or any step back, adds nothing.
        if (step > 0 && step < 30) _playedSeconds += step;
        // History starts after 10 counted seconds; the first write makes the row, later ones
        // update it.
        if (_playedSeconds < MinListened) return;
        // A failed history write must not break position reporting, so those errors are dropped.
        try
        {
            if (_historyRow is { } row)
                history.Update(row, _playedSeconds, position, duration);
            else
                _historyRow = history.Start(cur.Id, _playedSeconds, position, duration);
        }
        catch (Exception e) when (e is SqliteException or InvalidOperationException)
        {
        }
    }

    private void Remember()
    {
        if (Current is null || _index < 0)
        {
            prefs.Forget(PrefKey);
            return;
        }
        prefs.Save(PrefKey, new SavedPlayer(Queue.Select(q => q.Id).ToList(), _index, Math.Round(_position, 1)));
    }

    /// <summary>Brings back the queue and position saved for this profile, once.</summary>
    public void Restore()
    {
        // Runs once per instance, and never over something already playing.
        if (_restored) return;
        _restored = true;
        if (Current is not null) return;
        var saved = prefs.Load<SavedPlayer?>(PrefKey, null);
        if (saved is null || saved.Index < 0 || saved.Index >= saved.Queue.Count) return;
        var found = catalog.GetMediaByIds(saved.Queue).ToDictionary(f => f.Id);
        // Keeps the saved order but drops ids the catalogue no longer has, which shifts indices,
        // so the saved current item is found again by id.
        var items = saved.Queue.Where(found.ContainsKey).Select(id => found[id]).ToList();
        var at = items.FindIndex(f => f.Id == saved.Queue[saved.Index]);
        // Nothing is restored if that item is gone or its file can't be resolved.
        if (at < 0 || roots.TryResolve(items[at], out _) is null) return;
        Queue.Clear();
        Queue.AddRange(items);
        // Passing the saved position makes AutoPlay false, so a restore doesn't start playing by
        // itself.
        Start(at, items[at], saved.Position);
        // Must come after Start, which expands a video; a restored video goes to the compact bar
        // instead.
        if (IsVideo) SetView(false, false);
        Changed?.Invoke();
    }

    public int Version => _version;

    public bool IsVideo => Current?.Kind == MediaKind.Video;

    /// <summary>
    /// The version in the query gives every new source a new URL, so the browser reloads it.
    /// </summary>
    public string? Source =>
        Current is null ? null
        : IsTranscoding ? $"/media/{Current.Id}/transcode?start={TranscodeStart:0.###}&v={_version}"
        : $"/media/{Current.Id}/file?v={_version}";

    public void Play(IReadOnlyList<MediaFile> items, int startIndex = 0)
    {
        if (items.Count == 0) return;
        Queue.Clear();
        Queue.AddRange(items);
        var at = Math.Clamp(startIndex, 0, items.Count - 1);
        // A video always opens full screen here, even when a video was already playing.
        if (items[at].Kind == MediaKind.Video) SetView(true, false);
        PlayAt(at, true);
    }

    public void Play(MediaFile item) => Play([item]);

    /// <summary>
    /// With forward, unresolvable items are skipped onward; without it, the first one stops with
    /// its error. Current stays as it was when nothing starts.
    /// </summary>
    public void PlayAt(int index, bool forward = false)
    {
        Error = null;
        for (; index >= 0 && index < Queue.Count; index++)
        {
            var item = Queue[index];
            if (roots.TryResolve(item, out var why) is not null)
            {
                Start(index, item);
                return;
            }
            Error = "Skipped \"" + item.FileName + "\": " + why;
            if (!forward)
            {
                Changed?.Invoke();
                return;
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Next wraps to the start only under RepeatMode.All; Previous never wraps.
    /// </summary>
    public void Next() => Advance(1, false, Repeat == RepeatMode.All);

    public void Previous() => Advance(-1);

    public void Ended()
    {
        var cur = Current;
        if (cur is not null && cur.Kind == MediaKind.Video)
        {
            // A finished video loses its resume point and is marked watched before repeating or
            // moving on.
            progress.Clear(cur.Id);
            watchLater.Watched(cur.Id);
        }
        if (Repeat == RepeatMode.One && Current is not null && _index >= 0)
        {
            PlayAt(_index);
            return;
        }
        Advance(1, true, Repeat == RepeatMode.All);
    }

    /// <summary>
    /// The first failure of a direct play switches to transcoding from the restore or resume point;
    /// a failure while already transcoding, or without FFmpeg, becomes the error.
    /// </summary>
    public void PlaybackFailed()
    {
        if (Current is null) return;
        if (!IsTranscoding && ffmpeg.IsAvailable)
        {
            IsTranscoding = true;
            TranscodeStart = _restoreAt ?? (ResumedFrom.HasValue ? ResumeAtSeconds : 0);
            _version++;
            Changed?.Invoke();
            _ = ProbeAsync(Current);
            return;
        }
        Error = ffmpeg.IsAvailable
            ? "\"" + Current.FileName + "\" could not be played, even after conversion."
            : "Your browser can't play " + Current.Extension + " files. Use \"Open in system player\", or install FFmpeg to convert on the fly.";
        Changed?.Invoke();
    }

    public void SeekTranscoded(double seconds)
    {
        if (!IsTranscoding) return;
        TranscodeStart = Math.Max(0, seconds);
        _version++;
        Changed?.Invoke();
    }

    public void ContinueAt(double seconds)
    {
        var cur = Current;
        if (cur is null || _index < 0) return;
        Start(_index, cur, Math.Max(0, seconds), true);
    }

    public void Stop()
    {
        Current = null;
        _index = -1;
        IsTranscoding = false;
        Remember();
        Changed?.Invoke();
    }

    public void ClearQueue()
    {
        Queue.Clear();
        Stop();
    }

    public void Remove(int index)
    {
        if (index < 0 || index >= Queue.Count) return;
        // Removing the playing item stops playback; removing one before it shifts _index to keep
        // pointing at the same item.
        if (index == _index)
        {
            Queue.RemoveAt(index);
            Stop();
            return;
        }
        Queue.RemoveAt(index);
        if (index < _index) _index--;
        Remember();
        Changed?.Invoke();
    }

    public void PlayNext(IReadOnlyList<MediaFile> items)
    {
        if (items.Count == 0) return;
        if (Current is null || _index < 0)
        {
            Play(items);
            return;
        }
        var ids = items.Select(i => i.Id).ToHashSet();
        // Walks backwards so RemoveAt doesn't shift the items still to check. Later copies of the
        // new items are removed and the playing item isn't inserted again; copies before it stay.
        for (var i = Queue.Count - 1; i > _index; i--)
            if (ids.Contains(Queue[i].Id)) Queue.RemoveAt(i);
        var playing = Current.Id;
        Queue.InsertRange(_index + 1, items.Where(i => i.Id != playing));
        Remember();
        Changed?.Invoke();
    }

    public void AddToQueue(IReadOnlyList<MediaFile> items)
    {
        if (items.Count == 0) return;
        if (Current is null || _index < 0)
        {
            Play(items);
            return;
        }
        Queue.AddRange(items);
        Remember();
        Changed?.Invoke();
    }

    public void Move(int index, int step)
    {
        var to = index + step;
        if (index < 0 || index >= Queue.Count || to < 0 || to >= Queue.Count) return;
        (Queue[index], Queue[to]) = (Queue[to], Queue[index]);
        if (_index == index) _index = to;
        else if (_index == to) _index = index;
        Remember();
        Changed?.Invoke();
    }

    public int CurrentIndex => _index;

    /// <summary>Takes deleted files out of the queue; stops if the current one is among them.</summary>
    public void RemoveDeleted(IReadOnlyCollection<long> ids)
    {
        if (!Queue.Any(q => ids.Contains(q.Id))) return;
        var currentGone = Current is { } cur && ids.Contains(cur.Id);
        var currentId = Current?.Id;
        Queue.RemoveAll(q => ids.Contains(q.Id));
        if (currentGone)
        {
            Stop();
            return;
        }
        // Found again by id, since removals before it shift its index.
        _index = currentId is { } id ? Queue.FindIndex(q => q.Id == id) : -1;
        Remember();
        Changed?.Invoke();
    }

    private void Advance(int step, bool endOfQueueStops = false, bool wrap = false)
    {
        // Only Online items are candidates; offline ones are passed over without setting Error.
        for (var i = _index + step; i >= 0 && i < Queue.Count; i += step)
        {
            if (roots.AvailabilityOf(Queue[i]) == Availability.Online)
            {
                PlayAt(i);
                return;
            }
        }
        if (wrap && step > 0)
        {
            // The wrap scans from 0 up to and including the current index, so a one-item queue
            // under repeat-all plays its item again.
            for (var i = 0; i <= _index && i < Queue.Count; i++)
            {
                if (roots.AvailabilityOf(Queue[i]) == Availability.Online)
                {
                    PlayAt(i);
                    return;
                }
            }
        }
        // At the end of the queue nothing new starts; Current stays and listeners are told.
        if (endOfQueueStops) Changed?.Invoke();
    }

    /// <summary>
    /// restoreAt means "start here, paused" unless autoPlay says otherwise; 0 or less counts as no
    /// restore point, so a saved resume point can apply.
    /// </summary>
    private void Start(int index, MediaFile item, double? restoreAt = null, bool? autoPlay = null)
    {
        var wasVideo = Current?.Kind == MediaKind.Video;
        _playedId = 0;
        AutoPlay = autoPlay ?? !restoreAt.HasValue;
        _restoreAt = restoreAt > 0 ? restoreAt : null;
        _position = restoreAt ?? 0;
        _index = index;
        Current = item;
        Duration = null;
        TranscodeStart = 0;
        _version++;
        // Decided up front from the extension; PlaybackFailed may still switch to transcoding
        // later.
        IsTranscoding = ffmpeg.IsAvailable && !WebMedia.BrowserCanTryPlaying(item.Extension);
        ResumedFrom = null;
        ResumeAtSeconds = 0;
        if (_restoreAt is { } at)
        {
            if (IsTranscoding) TranscodeStart = at;
        }
        else if (item.Kind == MediaKind.Video)
        {
            var saved = progress.Get(item.Id);
            if (saved is not null)
            {
                ResumedFrom = saved.Position;
                ResumeAtSeconds = ResumeRules.ResumeAt(saved);
                if (IsTranscoding) TranscodeStart = ResumeAtSeconds;
            }
        }
        if (IsTranscoding) _ = ProbeAsync(item);
        // Only expands when switching from a non-video, so going from video to video keeps the
        // current view.
        if (item.Kind == MediaKind.Video && !wasVideo) SetView(true, false);
        Remember();
        Changed?.Invoke();
    }

    private async Task ProbeAsync(MediaFile item)
    {
        var path = roots.TryResolve(item, out _);
        if (path is null) return;
        var seconds = await ffmpeg.ProbeDurationAsync(path, CancellationToken.None);
        // The probe finishes later; its result is dropped if another item has started meanwhile.
        if (Current?.Id == item.Id)
        {
            Duration = seconds;
            Changed?.Invoke();
        }
    }

    public sealed record SavedPlayer(List<long> Queue, int Index, double Position);
}
