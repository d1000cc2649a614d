namespace Prinotor.Web.Services;

using Prinotor.Core.Catalog;

/// <summary>The looked-up details per song (found or not), cached until the details table changes. The looking up
/// is done by the song finders Premium supplies; with none there is nothing to look up.
/// </summary>
public sealed class MusicLookup(CatalogDb catalog, RootRegistry roots, IEnumerable<ISongFinder> finders)
{
    public const string Setting = "music.lookup";
    private readonly object _gate = new();
    private (long Version, IReadOnlyDictionary<long, TrackDetails> Map)? _cache;

    /// Raised while and after details are looked up or forgotten.
    public event Action? Changed;

    /// Off until the owner turns it on.
    public bool Enabled
    {
        get => catalog.GetSetting(Setting) == "on";
        set => catalog.SetSetting(Setting, value ? "on" : "off");
    }

    public IReadOnlyDictionary<long, TrackDetails> All()
    {
        var v = catalog.TableVersion("track_details");
        lock (_gate)
            if (_cache is { } c && c.Version == v) return c.Map;
        var map = catalog.GetTrackDetails();
        lock (_gate) _cache = (v, map);
        return map;
    }

    public TrackDetails? Of(long mediaId) => All().GetValueOrDefault(mediaId) is { Found: true } d ? d : null;

    /// Songs on a connected drive that no source has been asked about yet: what "Look up details" would do.
    public int Pending() => catalog.GetTracksNeedingDetails().Count(f => roots.IsOnline(f.RootId));

    /// <summary>
    /// Looks up every song not yet asked about, with each finder in turn; 0 when there is none.
    /// </summary>
    public async Task<int> LookUpPendingAsync(Action<int, int, string>? progress, CancellationToken ct)
    {
        var found = 0;
        foreach (var src in finders)
            found += await src.LookUpPendingAsync((i, n, title) => { progress?.Invoke(i, n, title); Changed?.Invoke(); }, ct);
        Changed?.Invoke();
        return found;
    }

    public void Forget(long mediaId) { catalog.ForgetTrackDetails(mediaId); Changed?.Invoke(); }
}
