namespace Prinotor.Web.Services;

using Prinotor.Core.Catalog;
using Prinotor.Core.Model;

/// <summary>The looked-up details per movie (found or not), cached until the details table changes.
/// </summary>
public sealed class MovieLookup(CatalogDb catalog, RootRegistry roots, IEnumerable<IMovieFinder> finders)
{
    public const string Setting = "movies.lookup";
    private readonly object _gate = new();
    private (long Version, IReadOnlyDictionary<long, MovieDetails> Map)? _cache;

    /// Raised while and after details are looked up or forgotten.
    public event Action? Changed;

    /// Off until the owner turns it on.
    public bool Enabled
    {
        get => catalog.GetSetting(Setting) == "on";
        set => catalog.SetSetting(Setting, value ? "on" : "off");
    }

    public IReadOnlyDictionary<long, MovieDetails> All()
    {
        // The version is read before the map, so if the table changes during the read, the stored
        // version is already stale and the next call reads again. The lock is not held during the
        // database read.
        var v = catalog.TableVersion("movie_details");
        lock (_gate)
            if (_cache is { } c && c.Version == v) return c.Map;
        var map = catalog.GetMovieDetails();
        lock (_gate) _cache = (v, map);
        return map;
    }

    /// <summary>
    /// Gives null both for a file never asked about and for one whose lookup found nothing.
    /// </summary>
    public MovieDetails? Of(long mediaId) => All().GetValueOrDefault(mediaId) is { Found: true } d ? d : null;

    /// Files on a connected drive that no source has been asked about yet: what "Look up more" would do.
    public int Pending() => catalog.GetMoviesNeedingDetails().Count(f => roots.IsOnline(f.RootId));

    /// <summary>
    /// Looks up every file not yet asked about, using the first finder there is.
    /// </summary>
    public async Task<int> LookUpPendingAsync(Action<int, int, string>? progress, CancellationToken ct)
    {
        var src = finders.FirstOrDefault();
        if (src is null) return 0;
        // Changed fires on every progress step so listeners refresh during the lookup.
        var found = await src.LookUpPendingAsync((i, n, title) => { progress?.Invoke(i, n, title); Changed?.Invoke(); }, ct);
        Changed?.Invoke();
        return found;
    }

    public void Forget(long mediaId) { catalog.ForgetMovieDetails(mediaId); Changed?.Invoke(); }
}
