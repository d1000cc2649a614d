using Prinotor.Web.Services;

namespace Prinotor.Premium.Cast;

/// <summary>
/// Drives one cast device: a DLNA TV (DlnaRenderer) or a Chromecast. Every call may throw a
/// <see cref="CastException"/> when the device says no or doesn't answer.
/// </summary>
public interface ICastPlayer : IAsyncDisposable
{
    /// <summary>Whether the device lets its volume be set.</summary>
    bool CanSetVolume { get; }

    /// <summary>Has the device fetch the media's link and start playing it.</summary>
    Task LoadAsync(CastMedia media, CancellationToken ct);
    Task PlayAsync(CancellationToken ct);
    Task PauseAsync(CancellationToken ct);
    Task StopAsync(CancellationToken ct);
    /// <summary>Moves to the given second of what is playing.</summary>
    Task SeekAsync(double seconds, CancellationToken ct);
    /// <summary>Asks the device what it is doing.</summary>
    Task<CastStatus> GetStatusAsync(CancellationToken ct);
    /// <summary>Sets the device's volume, 0 to 1.</summary>
    Task SetVolumeAsync(double level, CancellationToken ct);
}
