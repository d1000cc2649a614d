using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

/// <summary>What kind of device plays a cast.</summary>
public enum CastKind { Dlna, Chromecast }

/// <summary>What a cast device says it is doing.</summary>
public enum CastPlayState { Idle, Loading, Buffering, Playing, Paused, Stopped, Finished, Error }

/// <summary>A TV or Chromecast found on the home network. <see cref="Details"/> is what the finder
/// read about it (a DLNA TV's description), for the player that drives it.</summary>
public sealed record CastDevice(string Id, string Name, CastKind Kind, string Host, int Port,
    string? Model = null, object? Details = null)
{
    /// <summary>What the menu calls this kind of device.</summary>
    public string KindLabel => Kind == CastKind.Chromecast ? "Chromecast" : "TV";
}

/// <summary>Where a cast is: its state, the position and length in seconds, the volume (0 to 1)
/// when known, and what went wrong when it failed.</summary>
public sealed record CastStatus(CastPlayState State, double Position, double? Duration, double? Volume,
    string? Error = null)
{
    /// <summary>A cast that is starting: nothing known yet.</summary>
    public static CastStatus Loading { get; } = new(CastPlayState.Loading, 0, null, null);
}

/// <summary>Casting for one page: the devices found, the menu that is open and what is playing
/// where (Premium's CastState). NoCast when there is no casting.</summary>
public interface ICastSession
{
    event Action? Changed;
    /// <summary>Raised when what was cast has played to its end.</summary>
    event Action? Finished;

    /// <summary>Whether casting can be offered at all.</summary>
    bool Available { get; }
    IReadOnlyList<CastDevice> Devices { get; }
    bool Searching { get; }
    /// <summary>Whether a search has been run yet.</summary>
    bool HasSearched { get; }
    /// <summary>Which menu is open, when there's more than one on the page.</summary>
    string? MenuAt { get; }

    CastDevice? Device { get; }
    MediaFile? Media { get; }
    CastStatus Status { get; }
    /// <summary>What went wrong last, for the menu to show.</summary>
    string? Error { get; }
    bool Busy { get; }
    bool IsCasting { get; }
    /// <summary>Casting a video or song, rather than a photo.</summary>
    bool IsCastingPlayer { get; }
    /// <summary>Whether the file is converted on its way to the device.</summary>
    bool Converted { get; }
    bool CanSetVolume { get; }
    bool IsPlaying { get; }
    /// <summary>Seconds into the file.</summary>
    double Position { get; }
    /// <summary>The file's length in seconds, when known.</summary>
    double? Duration { get; }
    /// <summary>Whether the page reports the browser as the remote.</summary>
    bool BrowserRemote { get; }

    void SetBrowserRemote(bool available);
    void ToggleMenu(string where);
    void CloseMenu();
    /// <summary>Looks for devices; fresh skips the last search's answer.</summary>
    Task SearchAsync(bool fresh);
    /// <summary>Plays the file on the device from the given second. False when it didn't start.</summary>
    Task<bool> CastAsync(CastDevice device, MediaFile file, double startSeconds = 0, bool forceConvert = false);
    Task TogglePauseAsync();
    Task SeekAsync(double seconds);
    /// <summary>Sets the device's volume, 0 to 1.</summary>
    Task SetVolumeAsync(double level);
    /// <summary>Stops casting; returns the second it had reached, to carry on from here.</summary>
    Task<double> StopAsync();
}

/// <summary>Used when there is no casting: no devices, nothing cast, and every request does nothing.</summary>
public sealed class NoCast : ICastSession
{
    public event Action? Changed { add { } remove { } }
    public event Action? Finished { add { } remove { } }

    public bool Available => false;
    public IReadOnlyList<CastDevice> Devices => [];
    public bool Searching => false;
    public bool HasSearched => false;
    public string? MenuAt => null;

    public CastDevice? Device => null;
    public MediaFile? Media => null;
    public CastStatus Status => CastStatus.Loading;
    public string? Error => null;
    public bool Busy => false;
    public bool IsCasting => false;
    public bool IsCastingPlayer => false;
    public bool Converted => false;
    public bool CanSetVolume => false;
    public bool IsPlaying => false;
    public double Position => 0;
    public double? Duration => null;
    public bool BrowserRemote => false;

    public void SetBrowserRemote(bool available) { }
    public void ToggleMenu(string where) { }
    public void CloseMenu() { }
    public Task SearchAsync(bool fresh) => Task.CompletedTask;
    public Task<bool> CastAsync(CastDevice device, MediaFile file, double startSeconds = 0, bool forceConvert = false) => Task.FromResult(false);
    public Task TogglePauseAsync() => Task.CompletedTask;
    public Task SeekAsync(double seconds) => Task.CompletedTask;
    public Task SetVolumeAsync(double level) => Task.CompletedTask;
    public Task<double> StopAsync() => Task.FromResult(0d);
}

/// <summary>The cast devices the last search found, for the answers about casting (Premium's CastDiscovery).</summary>
public interface ICastDevicesSeen
{
    IReadOnlyList<CastDevice> Last { get; }
}

/// <summary>Used when there is no casting: no device has been seen.</summary>
public sealed class NoCastDevicesSeen : ICastDevicesSeen
{
    public IReadOnlyList<CastDevice> Last => [];
}
