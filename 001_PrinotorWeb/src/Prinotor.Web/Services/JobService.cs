using System.Diagnostics;
using Prinotor.Core;
using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>
/// Runs one background job at a time, with cancellation and progress.
/// </summary>
public sealed class JobService(FileLog log)
{
    private readonly FileLog _log = log;
    private readonly object _gate = new();
    // Status messages from worker threads reach subscribers at most once
    // every 150 ms unless forced.
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private CancellationTokenSource? _cts;
    private long _lastNotify;

    public event Action? Changed;

    public bool IsBusy { get; private set; }
    public string Title { get; private set; } = "";
    public string Status { get; private set; } = "Ready";
    public double? Progress { get; private set; }
    public bool LastFailed { get; private set; }

    /// <summary>
    /// Fires once when any job ends (success, failure or cancelled), with the
    /// job's title, how it finished and who started it (0 = nobody present).
    /// </summary>
    public event Action<string, string, bool, long>? Finished;

    /// <summary>The profile that started the running job (0 = nobody present).</summary>
    public long StartedBy { get; private set; }

    /// <summary>
    /// While a job runs, this returns false without touching any state. The lock guards only IsBusy
    /// and _cts.
    /// </summary>
    public bool TryStart(string title, Func<CancellationToken, Task> work)
    {
        lock (_gate)
        {
            if (IsBusy)
            {
                return false;
            }
            IsBusy = true;
            _cts = new CancellationTokenSource();
        }
        Title = title;
        Status = title + "…";
        Progress = null;
        LastFailed = false;
        Notify(force: true);

        var ct = _cts!.Token;
        var started = Stopwatch.GetTimestamp();
        _log.Info("Job started: " + title);
        // The worker runs in the scope of whoever asked for it.
        var who = ViewerScope.Current;
        // The caller's viewer scope is captured here and reapplied inside the worker.
        StartedBy = who?.ProfileId ?? 0;
        _ = Task.Run(async () =>
        {
            using var asStarter = ViewerScope.Use(who);
            try
            {
                await work(ct);
            }
            catch (OperationCanceledException)
            {
                // The finish log recognises cancellation by this " cancelled." suffix, so keep the
                // two wordings in step.
                Status = title + " cancelled.";
            }
            catch (Exception ex)
            {
                _log.Error(ex, title);
                Status = title + " failed: " + ex.Message;
                LastFailed = true;
            }
            finally
            {
                // IsBusy is cleared before Finished fires, so a handler can start the next job.
                lock (_gate)
                {
                    IsBusy = false;
                    _cts?.Dispose();
                    _cts = null;
                }
                Progress = null;
                _log.Info($"Job {(LastFailed ? "failed" : Status.EndsWith(" cancelled.", StringComparison.Ordinal) ? "cancelled" : "finished")}: {title} after {Took(Stopwatch.GetElapsedTime(started))} · {Status}");
                Notify(force: true);
                // Only InvalidOperationException from handlers is caught here.
                try { Finished?.Invoke(title, Status, LastFailed, StartedBy); }
                catch (InvalidOperationException ex) { _log.Error(ex, "Job finished"); }
            }
        });
        return true;
    }

    // For the log: short and readable either way.
    internal static string Took(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes}m" :
        t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes}m {t.Seconds}s" :
        $"{t.TotalSeconds:0.0}s";

    /// <summary>Report progress from inside the job. Rate-limited; <paramref name="done"/> (the last word) bypasses.</summary>
    public void Report(string status, double? fraction = null, bool done = false)
    {
        Status = status;
        // 1.2 becomes 1 and -0.1 becomes 0.
        Progress = fraction is null ? null : Math.Clamp(fraction.Value, 0, 1);
        Notify(done);
    }

    public void Cancel()
    {
        lock (_gate)
        {
            // When no job is running, _cts is null and this does nothing.
            _cts?.Cancel();
        }
    }

    private void Notify(bool force)
    {
        var now = _clock.ElapsedMilliseconds;
        // Workers and the finishing task call this at the same time, hence Interlocked. A call 100
        // ms after the last notification is dropped.
        if (!force && now - Interlocked.Read(ref _lastNotify) < 150)
        {
            return;
        }
        Interlocked.Exchange(ref _lastNotify, now);
        Changed?.Invoke();
    }

}
