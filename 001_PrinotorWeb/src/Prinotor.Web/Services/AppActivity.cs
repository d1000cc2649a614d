namespace Prinotor.Web.Services;

/// <summary>Tracks when the app last had any user activity — page requests and
/// UI events arriving over the circuit. <see cref="IdleFor"/> tells how long
/// the app has gone unused.</summary>
public sealed class AppActivity
{
    private long _lastTicks = DateTime.UtcNow.Ticks;

    /// <summary>
    /// Interlocked keeps the 64-bit tick value from tearing when it is read and written on
    /// different threads.
    /// </summary>
    public DateTime LastUsedUtc => new(Interlocked.Read(ref _lastTicks), DateTimeKind.Utc);
    public TimeSpan IdleFor => DateTime.UtcNow - LastUsedUtc;

    public void Touch() => Interlocked.Exchange(ref _lastTicks, DateTime.UtcNow.Ticks);
}
