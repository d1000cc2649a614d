using Prinotor.Core.Catalog;

namespace Prinotor.Web.Services;

/// <summary>
/// Gets to know new photos and videos by itself, and then works out album ideas (Settings › AI models ›
/// Background helper; on unless the owner turns it off). A few new files are done straight away; a big pile
/// waits until nobody has used Prinotor or the PC for <see cref="IdleAfter"/> and nothing runs full screen,
/// and stops within seconds when someone does (it carries on from there later). It waits for a job someone
/// started, never runs on a laptop's battery, and rests for an hour when asked to.
/// </summary>
public sealed partial class BackgroundHelper(IServiceProvider services, CatalogDb catalog, JobService jobs,
    AppActivity activity, IAlbumIdeas ideas, FileLog log) : BackgroundService
{
    public const string Setting = "helper.enabled";

    /// <summary>Up to this many waiting files are done straight away; more wait until nobody is using the PC.</summary>
    public const int FewFiles = 150;
    public static readonly TimeSpan IdleAfter = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan PauseFor = TimeSpan.FromHours(1);
    public static readonly TimeSpan LookEvery = TimeSpan.FromMinutes(1);

    /// <summary>Where the analyses and look-ups find their services (BackgroundHelper.Work.cs).</summary>
    private readonly IServiceProvider _services = services;
    private readonly SemaphoreSlim _poke = new(0, 1);
    private readonly object _gate = new();
    private CancellationTokenSource? _run;
    private DateTime? _pausedUntil;
    private long _ideasAt = -1;

    /// <summary>Raised whenever the status, the switch or the pause changes (often, while it works).</summary>
    public event Action? Changed;

    /// <summary>Raised with what was done ("looked at 12 new photos"), after each piece of work.</summary>
    public event Action<string>? Finished;

    /// <summary>On unless the owner turned it off; turning it off stops what it is doing.</summary>
    public bool Enabled
    {
        get => catalog.GetSetting(Setting) != "off";
        set
        {
            catalog.SetSetting(Setting, value ? "on" : "off");
            if (!value) Stop();
            Say(value ? "Waiting for new photos and videos" : "Off");
            Poke();
        }
    }

    /// <summary>Working on something right now.</summary>
    public bool Busy { get; private set; }

    /// <summary>What it is doing, or why it waits.</summary>
    public string Status { get; private set; } = "Waiting for new photos and videos";

    /// <summary>What it did last, and when; null until it has done something.</summary>
    public string? LastDone { get; private set; }

    /// <summary>When the rest asked for by <see cref="Pause"/> ends (UTC); null when it isn't resting.</summary>
    public DateTime? PausedUntil
    {
        get { lock (_gate) return _pausedUntil is { } until && until > DateTime.UtcNow ? until : null; }
    }

    /// <summary>Stops now and rests for an hour.</summary>
    public void Pause()
    {
        lock (_gate) _pausedUntil = DateTime.UtcNow + PauseFor;
        Stop();
        Say($"Resting until {PausedUntil!.Value.ToLocalTime():t}");
    }

    /// <summary>Ends the rest and carries on now.</summary>
    public void Resume()
    {
        lock (_gate) _pausedUntil = null;
        Say("Waiting for new photos and videos");
        Poke();
    }

    /// <summary>Looks for work now rather than at the next minute (new files, or a look-up just turned on).</summary>
    public void Poke()
    {
        try { _poke.Release(); }
        catch (SemaphoreFullException) { }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); // let the app settle first
            while (!stoppingToken.IsCancellationRequested)
            {
                await RunAsync(stoppingToken);
                await _poke.WaitAsync(LookEvery, stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>One look: does each piece of work that is waiting, when the rules above let it.</summary>
    internal async Task RunAsync(CancellationToken stoppingToken)
    {
        if (!Enabled) { Say("Off"); return; }
        if (PausedUntil is { } until) { Say($"Resting until {until.ToLocalTime():t}"); return; }
        if (jobs.IsBusy) { Say("Waiting for “" + jobs.Title + "” to finish"); return; }
        if (PcIdle.OnBattery) { Say("Waiting while this PC runs on battery"); return; }

        var steps = new List<Step>();
        MoreSteps(steps);
        bool did = false;
        foreach (var step in steps.Append(Ideas(() => did)))
        {
            int waiting = step.Waiting();
            if (waiting == 0) continue;
            bool big = waiting > FewFiles;
            if (big && !NobodyAround()) { Say($"{waiting:N0} files wait until nobody is using this PC"); return; }

            using var run = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            lock (_gate) _run = run;
            Busy = true;
            Say(step.Doing + "…");
            // A big pile stops the moment someone is back.
            using var watch = big ? new Timer(_ =>
            {
                try { if (!NobodyAround()) run.Cancel(); }
                catch (ObjectDisposedException) { } // the work ended meanwhile
            }, null, 5000, 5000) : null;
            try
            {
                var what = await step.Run((i, n, name) => Say($"{step.Doing}: {i + 1:N0} of {n:N0}"), run.Token);
                did = true;
                if (what != null)
                {
                    LastDone = $"{what} ({DateTime.Now:g})";
                    Finished?.Invoke(what);
                }
            }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { }
            catch (Exception ex) when (ex is not OperationCanceledException) { log.Error(ex, "Background helper: " + step.Doing); }
            finally
            {
                lock (_gate) _run = null;
                Busy = false;
                Changed?.Invoke();
            }
            if (run.IsCancellationRequested) break;
        }
        if (!Busy && PausedUntil == null && Enabled) Say("Waiting for new photos and videos");
    }

    /// <summary>One kind of work: what to say while it runs, how many files wait for it, and the work,
    /// which reports its progress and says what it did (null for nothing worth telling).</summary>
    private sealed record Step(string Doing, Func<int> Waiting,
        Func<Action<int, int, string?>, CancellationToken, Task<string?>> Run);

    /// <summary>The analyses and look-ups, in BackgroundHelper.Work.cs.</summary>
    partial void MoreSteps(List<Step> steps);

    /// <summary>Album ideas, worked out after new files arrive or something above did its work.</summary>
    private Step Ideas(Func<bool> didSomething) => new("Working out album ideas",
        () => didSomething() || catalog.TableVersion("media") != Interlocked.Read(ref _ideasAt) ? 1 : 0,
        (_, _) =>
        {
            Interlocked.Exchange(ref _ideasAt, catalog.TableVersion("media"));
            int n = ideas.Refresh();
            return Task.FromResult(n == 0 ? null : $"found {n:N0} album idea{(n == 1 ? "" : "s")}");
        });

    /// <summary>Nobody has used Prinotor or this PC for a while, and nothing runs full screen.</summary>
    private bool NobodyAround() =>
        activity.IdleFor >= IdleAfter && PcIdle.UserIdleFor >= IdleAfter && !PcIdle.FullScreen;

    private void Stop()
    {
        lock (_gate) _run?.Cancel();
    }

    private void Say(string status)
    {
        Status = status;
        Changed?.Invoke();
    }
}
