using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using Prinotor.Core.Ai;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Premium.Ai;
using Prinotor.Premium.People;
using Prinotor.Premium.Places;
using Prinotor.Web.Services;

namespace Prinotor.Premium.Ideas;

/// <summary>Builds album suggestions from the owner's library on a background thread, and keeps the
/// last good result while a rebuild runs. The grouping, kind filter and dedupe run over the
/// <i>device</i> photos, which at tens of thousands is the expensive part and does not block the
/// interface. The version refreshes whenever any catalog table behind it changes, so a new scan,
/// face batch, AI batch or edit brings fresh ideas without restarting.</summary>
public sealed class AlbumIdeasService(CatalogDb catalog, RootRegistry roots, AiService ai, FaceService faces,
    PlaceService places, BestShots best, CollectionService collections, FileLog log)
{
    /// <summary>Set whenever a fresh list lands, so a page already on screen can repaint.</summary>
    public event Action? Changed;

    /// <summary>
    /// Limits automatic rebuilds to one per two minutes after the last build finished. Refresh
    /// ignores it.
    /// </summary>
    internal static readonly TimeSpan RefreshGap = TimeSpan.FromMinutes(2);

    // Within 1.2% above the threshold counts as a hit for occasion ideas, so the picked themes are
    // the most confident ones.
    internal const float ThemeMargin = 0.012f;

    private const string DismissedSetting = "albums.ideas.dismissed";

    /// <summary>Occasion ideas, in the order they are shown. The query is a full sentence, which suits
    /// a transformer model.</summary>
    internal static readonly (string Key, string Name, string Title, string Query)[] Occasions =
    [
        ("weddings", "Weddings", "a wedding", "a wedding with a bride in a wedding dress"),
        ("birthdays", "Birthdays & parties", "a birthday or a party", "a birthday party with a cake and candles"),
        ("christmas", "Christmas", "Christmas", "a christmas tree with decorations and presents"),
        ("graduations", "Graduations", "a graduation", "a graduation ceremony with caps and gowns"),
        ("babies", "Little ones", "babies and toddlers", "a cute baby or toddler"),
        ("family", "Family together", "a family photo", "a family portrait of grandparents, parents and children together"),
        ("pets", "Our pets", "a pet", "a pet dog or cat at home"),
        ("beach", "Beach days", "a day at the beach", "people on a sandy beach by the sea"),
        ("snow", "Snow & mountains", "snow and mountains", "snowy mountains and a winter landscape"),
        ("city-lights", "City lights", "a city at night", "a city skyline lit up at night"),
        ("stage", "On stage", "concerts and performances", "a singer performing on stage with a microphone"),
        ("nature", "Out in nature", "forests, lakes and hikes", "a hike on a forest trail or by a lake"),
        ("food", "Food we loved", "food", "a plate of delicious food on a table"),
        ("sports", "Sports & games", "sports", "people playing a sport or a game outdoors"),
        ("sights", "Sightseeing", "famous sights", "a famous landmark or monument that tourists visit"),
    ];

    /// <summary>The ideas the current viewer may open. A kid never sees every photo, so a cover that is
    /// not theirs would reveal there is one anyway; the filter is applied to the result, never
    /// to the shared pipeline, so the family-wide list stays intact.</summary>
    public IReadOnlyList<AlbumIdea> ForViewer()
    {
        var shown = All();
        var filter = ViewerScope.Current?.Filter;
        if (filter is null) return shown;

        // For a kid, both the photos and the covers are cut to what the filter allows. An idea
        // left with under 12 photos or no cover is hidden for that viewer only.
        var allowed = catalog.QueryMedia(new CatalogDb.MediaQuery { IncludeMissing = false })
            .Where(filter.Allows).Select(f => f.Id).ToHashSet();
        return shown.Select(i => i with
        {
            Ids = i.Ids.Where(allowed.Contains).ToList(),
            Covers = i.Covers.Where(allowed.Contains).ToList(),
        }).Where(i => i.Ids.Count >= 12 && i.Covers.Count > 0).ToList();
    }

    /// <summary>The full list, owner view. On a cold cache it waits for the build; otherwise it returns
    /// the last good list and, when the catalog moved on and the gap has passed, queues a refresh.</summary>
    public IReadOnlyList<AlbumIdea> All()
    {
        // Read outside the lock because it queries the catalog.
        var version = Version();
        Task<IReadOnlyList<AlbumIdea>> build;
        lock (_gate)
        {
            if (_cache is { } hit)
            {
                // A stale list is still returned at once. At most one background rebuild starts,
                // and only once the gap has passed.
                if (hit.Version != version && _running is null && DateTime.UtcNow - hit.At >= RefreshGap)
                    _running = Start();
                return hit.Ideas;
            }
            // Cold cache: join the build in flight or start one, then block on it.
            build = _running ?? (_running = Start());
        }
        // Work runs on the thread pool and takes the lock only briefly, so blocking here does not
        // hold the gate. A failed build rethrows to every waiter.
        return build.GetAwaiter().GetResult();
    }

    /// <summary>Asks for a rebuild even when nothing in the catalog changed since the last one.
    /// This waits out whatever is in flight rather than adding a second pass.</summary>
    public IReadOnlyList<AlbumIdea> Refresh()
    {
        Task<IReadOnlyList<AlbumIdea>> build;
        // A build already in flight is joined even if it read an older version. No second pass is
        // started.
        lock (_gate) build = _running ?? (_running = Start());
        return build.GetAwaiter().GetResult();
    }

    /// <summary>The shape of <see cref="All"/>: the versions of every table the ideas are built from,
    /// plus the dismissed list, so any change there marks the cached list stale.</summary>
    private long Version() => catalog.TableVersion("media", "media_ai",
        "media_quality", "media_geo", "media_faces", "people", "person_refs", "collections", "collection_items")
        + (catalog.GetSetting(DismissedSetting)?.Length ?? 0);

    private Task<IReadOnlyList<AlbumIdea>> Start() => Task.Run(() =>
    {
        // _running is cleared even when Work throws, so the next call can start a fresh build.
        try { return Work(); }
        finally { lock (_gate) _running = null; }
    });

    private IReadOnlyList<AlbumIdea> Work()
    {
        // Read before building, so changes made during the build leave the cache stale and bring
        // another rebuild later.
        var version = Version();
        var clock = Stopwatch.StartNew();
        List<AlbumIdea> ideas;

        // This is the whole-library owner pass, not one person's share: kids are filtered where the
        // result is published, by ForViewer.
        using (ViewerScope.AsOwner())
        {
            var all = catalog.QueryMedia(new CatalogDb.MediaQuery { IncludeMissing = false }).Where(CountsForIdeas).ToList();
            var taken = best.TakenDates();
            var where = places.All();
            // Without faces or AI, empty maps stand in, so ideas still build, just without names
            // or tags.
            var people = faces.IsInstalled
                ? (IReadOnlyDictionary<long, IReadOnlyList<string>>)faces.NamesByMedia()
                : new Dictionary<long, IReadOnlyList<string>>();
            var tags = ai.IsInstalledCurrent
                ? (IReadOnlyDictionary<long, IReadOnlyList<string>>)ai.BuildTags()
                : new Dictionary<long, IReadOnlyList<string>>();
            var scores = best.Scores(all);
            // Which albums already hold a photo is read once, and every pass below only looks it up.
            var albumsOf = new Dictionary<long, List<long>>();
            // A photo in several albums lists every album id.
            foreach (var album in collections.Albums())
                foreach (var item in collections.Items(album.Id))
                    (albumsOf.TryGetValue(item.Media.Id, out var saved) ? saved : albumsOf[item.Media.Id] = []).Add(album.Id);
            var portraits = all.Select(f => new IdeaPhoto(f.Id, best.Taken(f, taken),
                    where.GetValueOrDefault(f.Id) is { } at ? PlaceText.Label(at) : null,
                    people.GetValueOrDefault(f.Id) ?? [], tags.GetValueOrDefault(f.Id) ?? [],
                    scores.GetValueOrDefault(f.Id), taken.ContainsKey(f.Id)))
                .ToList();
            var dismissed = Dismissed();
            // Names match case-insensitively. For duplicate names, the first person's relation
            // wins.
            var relations = catalog.GetPeople().Where(x => x.Relation is not null)
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Relation!, StringComparer.OrdinalIgnoreCase);
            var peopleIdeas = AlbumIdeas.Find(portraits, id => albumsOf.GetValueOrDefault(id) ?? ([]),
                dismissed, AlbumIdeas.MaxIdeas, relations);
            var family = AlbumIdeas.FamilyIdeas(portraits, relations, id => albumsOf.GetValueOrDefault(id) ?? ([]), dismissed);
            var themes = Themes(portraits.Select(i => i.Id).ToHashSet());
            var photosById = portraits.ToDictionary(i => i.Id);
            // Occasion ideas are given the people and family ideas already chosen.
            var occasions = AlbumIdeas.Themes(themes, photosById, id => albumsOf.GetValueOrDefault(id) ?? [], dismissed, [.. peopleIdeas, .. family]);
            // People come first, then family, then occasions, so occasions are the first to be cut
            // at MaxIdeas.
            ideas = peopleIdeas.Concat(family).Concat(occasions).Take(AlbumIdeas.MaxIdeas).ToList();
            // The library, for turning the ids an idea holds back into the files behind them, so the
            // distinct covers can be picked.
            var byId = all.ToDictionary(f => f.Id);
            ideas = ideas.Select(i => i with { Covers = DistinctCovers(i, byId, taken, scores) }).ToList();
        }

        // Stamped with the version read at the start and the finish time, from which RefreshGap is
        // measured.
        lock (_gate) _cache = (version, ideas, DateTime.UtcNow);
        log.Info($"Album ideas: {ideas.Count} found in {clock.Elapsed.TotalSeconds:0.0} s: {string.Join("; ", ideas.Select(i => $"{i.Name} ({i.Ids.Count})"))}");
        // Raised on the build thread, outside the lock.
        Changed?.Invoke();
        return ideas;
    }

    /// <summary>The covers an idea shows: its own covers first, then its other photos by score, skipping
    /// any with the same size and taken date as one already picked, and stopping at the original
    /// number of covers.</summary>
    private List<long> DistinctCovers(AlbumIdea idea, Dictionary<long, MediaFile> byId,
        IReadOnlyDictionary<long, DateTime> taken, IReadOnlyDictionary<long, double> scores)
    {
        // Copies are recognised by equal size and taken date. An id missing from the library
        // always passes. E.g. covers a, b, c, where b copies a, give a, c, then the best-scoring
        // other photo.
        var seen = new HashSet<(long Size, DateTime Taken)>();
        var rest = idea.Ids.Except(idea.Covers).OrderByDescending(id => scores.GetValueOrDefault(id));
        return idea.Covers.Concat(rest)
            .Where(id => !byId.TryGetValue(id, out var file) || seen.Add((file.Size, best.Taken(file, taken))))
            .Take(idea.Covers.Count)
            .ToList();
    }

    /// <summary>Finds the photos that match each occasion, keeping the ones at or above the threshold
    /// plus the margin, so only the confident picks come back. Returns nothing when AI is not
    /// installed.</summary>
    private List<ThemeMatch> Themes(IReadOnlySet<long> pool)
    {
        if (!ai.IsInstalledCurrent) return [];

        // E.g. a match level of 0.25 gives a cut of 0.262.
        var sure = ai.MatchLevel + ThemeMargin;
        var result = new List<ThemeMatch>();
        foreach (var occasion in Occasions)
        {
            // At most 400 per occasion, the first in the order FindMatches gives.
            var up = ai.FindMatches(occasion.Query)
                .Where(m => m.Score >= sure && pool.Contains(m.MediaId)).Take(400).Select(m => m.MediaId).ToList();
            result.Add(new ThemeMatch(occasion.Key, occasion.Name, occasion.Title, up));
        }
        log.Info("Album ideas, occasions: " + string.Join(", ", result.Select(t => $"{t.Key} {t.Ids.Count}")));
        return result;
    }

    // Only visible photos on device libraries count, leaving out screenshots and the app's own output.
    private bool CountsForIdeas(MediaFile f) => f.Kind is MediaKind.Photo && !f.IsHidden &&
        roots.Get(f.RootId)?.Kind == LibraryKind.PersonalMedia && !CleanupService.IsScreenshot(f) &&
        !f.RelativePath.StartsWith("Made with Prinotor" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private HashSet<string> Dismissed()
    {
        // An unreadable setting counts as no dismissals, and the next Dismiss overwrites it.
        try { return JsonSerializer.Deserialize<HashSet<string>>(catalog.GetSetting(DismissedSetting) ?? "[]") ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>Hides one idea for good, remembers it, and drops it from the cached list instead of
    /// waiting for the next rebuild.</summary>
    public void Dismiss(string key)
    {
        // Refused to kids before anything is written.
        ViewerScope.DenyKids("change albums");
        var dismissed = Dismissed();
        dismissed.Add(key);
        // Capped so a long-running library cannot grow this setting without limit.
        catalog.SetSetting(DismissedSetting, JsonSerializer.Serialize(dismissed.TakeLast(500)));
        Forget(key);
        Changed?.Invoke();
    }

    /// <summary>Creates an album from one idea, its photos added in order of the date they were
    /// taken.</summary>
    public long Create(AlbumIdea idea, string name)
    {
        // Ids no longer in the library, or missing, are left out of the album.
        var files = catalog.QueryMedia(new CatalogDb.MediaQuery { IncludeMissing = false }).Where(f => idea.Ids.Contains(f.Id)).ToList();
        var taken = best.TakenDates();
        var id = collections.Create(string.IsNullOrWhiteSpace(name) ? idea.Name : name.Trim(), CollectionKind.Album);
        collections.Add(id, files.OrderBy(f => best.Taken(f, taken)));
        Forget(idea.Key);   // no longer a suggestion, so out of the cached list now
        return id;
    }

    private void Forget(string key)
    {
        lock (_gate)
            if (_cache is { } hit)
                _cache = (hit.Version, hit.Ideas.Where(i => i.Key != key).ToList(), DateTime.MinValue);
    }

    // The last finished list with the version it was built against and when, and the build in
    // flight, if any; both are read and swapped under the lock.
    private readonly object _gate = new();
    private (long Version, IReadOnlyList<AlbumIdea> Ideas, DateTime At)? _cache;
    private Task<IReadOnlyList<AlbumIdea>>? _running;
}
