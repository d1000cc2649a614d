using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;

namespace Prinotor.Premium.Details;

/// <summary>
/// Music details for the songs and music videos in the library, from two public
/// services, looked up only when asked:
///
///   1. Recognition. MusicBrainz (musicbrainz.org) is matched against each track's
///      title and artist (minus any "(Official Video)"/"(Live)" decoration); the
///      best recording gives the album it appeared on and its year.
///   2. Genres. The artist's MusicBrainz entry links to Wikidata, whose genre
///      statements name the artist's genres (cached per artist). The first two
///      are stored as the track's looked-up genre.
///
/// MusicBrainz requests are spaced at least 1.1 seconds apart and identify the
/// app in their user agent; when a service asks to slow down, the request is
/// retried a couple of times after a pause.
/// </summary>
public sealed partial class SongFinder : ISongFinder, IDetailsFinder
{
    private readonly CatalogDb _catalog;
    private readonly RootRegistry _roots;
    private readonly MediaInfoService _info;
    private readonly FileLog _log;

    private readonly object _gate = new();
    private readonly Dictionary<string, List<string>> _artistGenres = [];
    private DateTime _lastCall = DateTime.MinValue;
    private readonly SemaphoreSlim _one = new(1, 1);
    private readonly SemaphoreSlim _pace = new(1, 1);

    public SongFinder(CatalogDb catalog, RootRegistry roots, MediaInfoService info, FileLog log)
    {
        _catalog = catalog;
        _roots = roots;
        _info = info;
        _log = log;
    }

    /// <summary>The client the questions go through.</summary>
    internal HttpClient Http { get; set; } = Shared;
    internal static readonly HttpClient Shared = CreateClient();
    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Prinotor/1.0 ( https://music-app.example )");
        c.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return c;
    }

    /// <summary>Look up everything that needs it and isn't looked up yet. Returns
    /// how many songs got details; 0 when nothing's due or a run is already on.</summary>
    public async Task<int> LookUpPendingAsync(Action<int, int, string> progress, CancellationToken ct)
    {
        // A zero timeout means a second caller returns 0 at once instead of queuing behind a
        // running pass.
        if (!await _one.WaitAsync(0, ct)) return 0;
        try { return await LookUpAllAsync(progress, ct); }
        finally { _one.Release(); }
    }

    private async Task<int> LookUpAllAsync(Action<int, int, string> progress, CancellationToken ct)
    {
        // Tracks on offline roots are left out and stay due.
        var todo = _catalog.GetTracksNeedingDetails().Where(f => _roots.IsOnline(f.RootId)).ToList();
        var tags = _info.All();
        int found = 0;
        for (int i = 0; i < todo.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var f = todo[i];
            var guess = Guess(f, tags.GetValueOrDefault(f.Id));
            progress?.Invoke(i, todo.Count, guess.Artist is { } a ? $"{a} – {guess.Title}" : guess.Title);

            TrackDetails details;
            try
            {
                // Without an artist, or with a title under 2 characters, nothing is asked and the
                // track is saved as not found.
                var match = guess.Artist is null || guess.Title.Length < 2
                    ? null : await LookUpAsync(f.Id, guess.Title, guess.Artist, ct);
                details = match ?? new TrackDetails(f.Id, false, null, null, null, null,
                    Array.Empty<string>(), null, DateTime.UtcNow);
                _catalog.SaveTrackDetails(details);
                if (details.Found)
                {
                    found++;
                    if (details.Genres.Count > 0)
                        _catalog.SetLookedUpGenre(f.Id, string.Join("; ", details.Genres.Take(2)));
                    // Every 10 finds, the info is reloaded so details appear during a long run.
                    if (found % 10 == 0) { _info.Reload(); progress?.Invoke(i + 1, todo.Count, guess.Title); }
                }
            }
            catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                _log.Info($"Music details: couldn't reach MusicBrainz ({e.Message}); will try again later.");
                break; // offline – the track stays "due" for the next time
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
            {
                _log.Info($"Music details for “{guess.Title}”: {e.Message}");
                _catalog.SaveTrackDetails(new TrackDetails(f.Id, false, null, null, null, null,
                    Array.Empty<string>(), null, DateTime.UtcNow));
            }
        }
        progress?.Invoke(todo.Count, todo.Count, "");
        if (todo.Count > 0) _log.Info($"Music details: found {found} of {todo.Count} song(s)/music video(s).");
        _info.Reload();
        return found;
    }

    /// <summary>What to ask about, from the file and (if there) its embedded tags.</summary>
    internal static (string Title, string? Artist) Guess(MediaFile f, MediaInfo? tags)
    {
        string name = Path.GetFileNameWithoutExtension(f.FileName);
        string? artist = tags?.Artist, title = tags?.Title;
        if (title is null || artist is null)
        {
            string from = Clean(name);
            // The split is capped at 2 parts, so "A - B - C" gives artist "A" and title "B - C".
            var parts = from.Split(new[] { " - ", " – ", " — ", " _ " }, 2, StringSplitOptions.TrimEntries);
            if (parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0)
            {
                artist ??= parts[0];
                title ??= parts[1];
            }
            title ??= from;
            if (artist is null)
            {
                var crumbs = f.RelativeFolder.Split('\\', StringSplitOptions.RemoveEmptyEntries);
                // crumbs[^1] is the file's own folder, so "Music\Artist\Album" gives "Artist".
                // Only backslashes separate folders here.
                if (crumbs.Length >= 2) artist = crumbs[^2]; // the folder above the album's names the artist
            }
        }
        // Tag values are cleaned too, not just names taken from the file name.
        return (Clean(title), artist is null ? null : Clean(artist));
    }

    /// <summary>Strip what the internet doesn't (the leading "01 " track numbers and
    /// " - ", "(Official Video)", "(HD)", "(Lyric Video)", "ft. …" a re-search
    /// trips over).</summary>
    internal static string Clean(string s)
    {
        // This turns "01 Song", "3. Song" and "12 - Song" into "Song". The lookahead requires a
        // non-digit after the number.
        s = Regex.Replace(s, @"^\s*(?:0\d{1,2}[\s._-]+|\d{1,3}\s*[.)]\s*|\d{1,3}\s+-\s+)(?=\D)", "");
        // Any bracketed group containing one of these words goes, so "Song (Official HD Video)"
        // becomes "Song".
        s = Regex.Replace(s, @"[\(\[][^\)\]]*\b(official|video|audio|lyrics?|hd|hq|4k|remaster(ed)?|visuali[sz]er|live|explicit|clip)\b[^\)\]]*[\)\]]", "", RegexOptions.IgnoreCase);
        // Everything from "ft.", "feat." or "featuring" to the end is dropped.
        s = Regex.Replace(s, @"\s+(ft\.?|feat\.?|featuring)\s+.*$", "", RegexOptions.IgnoreCase);
        s = s.Replace('_', ' ');
        return Regex.Replace(s, @"\s{2,}", " ").Trim(' ', '-', '.', '–');
    }

    private async Task<TrackDetails?> LookUpAsync(long mediaId, string title, string artist, CancellationToken ct)
    {
        // Each value becomes a quoted phrase. Quotes and backslashes turn into spaces so they
        // cannot end the phrase early.
        var q = $"recording:{Lucene(title)} AND artist:{Lucene(artist)}";
        // First the studio recording (an official album release), else anything.
        foreach (var query in new[] { q + " AND status:official AND primarytype:album", q })
        {
            var json = await GetAsync("https://musicbrainz.org/ws/2/recording?query="
                + Uri.EscapeDataString(query) + "&fmt=json&limit=50", musicBrainz: true, ct);
            var best = Best(json, title, artist);
            if (best is not null) return await DetailsAsync(mediaId, best, artist, ct);
        }
        return null;
    }

    private static JsonNode? Best(JsonNode? json, string title, string artist)
    {
        JsonNode? best = null; double bestScore = 0;
        // If the title itself names a version such as "live" or "remix", such recordings are not
        // filtered out.
        bool justified = VersionWords().IsMatch(title);
        foreach (JsonNode? r in (json?["recordings"] as JsonArray) ?? new JsonArray())
        {
            // Recordings MusicBrainz scores below 80 are ignored.
            if (r is null || (r["score"]?.GetValue<int>() ?? 0) < 80) continue;
            var rt = r["title"]?.GetValue<string>() ?? "";
            var rc = string.Join(" ", ((r["artist-credit"] as JsonArray) ?? new JsonArray())
                .Select(a => a?["name"]?.GetValue<string>()));
            if (!justified && (VersionWords().IsMatch(r["disambiguation"]?.GetValue<string>() ?? "") || VersionWords().IsMatch(rt))) continue;
            // A credit that does not match the artist costs 10, which on its own usually keeps the
            // total under the threshold of 6.
            double score = MovieFinder.Similar(title, rt)
                         + (MovieFinder.Similar(artist, rc) > 0 || rc.Contains(artist, StringComparison.OrdinalIgnoreCase) ? 4 : -10);
            var releases = ((r["releases"] as JsonArray) ?? new JsonArray()).OfType<JsonNode>().ToList();
            // Prefer a recording on a studio album (not a compilation, live album or
            // remix), then on any studio release, and mark down one known only from
            // bootlegs.
            score += releases.Any(x => IsStudio(x) && Type(x) == "Album") ? 4 : releases.Any(x => IsStudio(x)) ? 2 : releases.All(x => x["status"]?.GetValue<string>() == "Bootleg") ? -4 : 0;
            // For example, 9 official releases add log10(10)*1.5 = 1.5, and 99 or more add the
            // maximum of 3.
            score += Math.Min(3, Math.Log10(1 + releases.Count(x => x["status"]?.GetValue<string>() == "Official")) * 1.5);
            var firstYear = (string?)r["first-release-date"];
            // This small tie-breaker favours earlier recordings: 1990 adds 0.11 and 2020 adds
            // 0.08.
            if (firstYear is { Length: >= 4 } && int.TryParse(firstYear[..4], out var y)) score += (2100 - y) / 1000.0;
            // A strict comparison keeps the first of equally scored recordings.
            if (score > bestScore) { bestScore = score; best = r; }
        }
        // Below a total of 6 the search counts as no match, and the next query is tried.
        return bestScore >= 6 ? best : null;
    }

    private async Task<TrackDetails?> DetailsAsync(long mediaId, JsonNode best, string artist, CancellationToken ct)
    {
        var credit = (best["artist-credit"] as JsonArray) ?? new JsonArray();
        var first = credit.FirstOrDefault();
        string artistName = first?["name"]?.GetValue<string>() ?? artist;
        string? artistId = first?["artist"]?["id"]?.GetValue<string>();
        // The album the track first appeared on: the oldest studio album.
        var releases = ((best["releases"] as JsonArray) ?? new JsonArray())
            .OfType<JsonNode>().OrderByDescending(x => IsStudio(x) && Type(x) == "Album")
            .ThenByDescending(IsStudio)
            .ThenByDescending(x => x["status"]?.GetValue<string>() != "Bootleg")
            .ThenBy(ReleaseDate).ToList();
        string? album = releases.FirstOrDefault()?["title"]?.GetValue<string>();
        string? firstDate = best["first-release-date"]?.GetValue<string>();
        // Min skips nulls, so with no dated studio release the date stays null and so does the
        // year.
        string? date = firstDate is { Length: >= 4 } ? firstDate
            : releases.Where(IsStudio).Select(ReleaseDate).Where(d => d != "9999").DefaultIfEmpty().Min();
        int? year = date is { Length: >= 4 } && int.TryParse(date[..4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y) ? y : null;
        var g = artistId is null ? new List<string>() : await GenresOfAsync(artistId, ct);
        return new TrackDetails(mediaId, true, best["title"]?.GetValue<string>(), artistName, album, year,
            g, "https://musicbrainz.org/recording/" + best["id"]?.GetValue<string>(), DateTime.UtcNow);
    }

    /// <summary>Genres for an artist: the genre statements of the artist's Wikidata
    /// item (found through the artist's MusicBrainz links), at most four, by their
    /// English names. Cached per artist; an artist MusicBrainz doesn't know or
    /// without a Wikidata link simply has none.</summary>
    private async Task<List<string>> GenresOfAsync(string artistId, CancellationToken ct)
    {
        // A cached list is shared, and empty lists are cached too, so each artist is fetched at
        // most once.
        lock (_gate) if (_artistGenres.TryGetValue(artistId, out var cached)) return cached;
        var genres = new List<string>();
        var rel = await GetAsync("https://musicbrainz.org/ws/2/artist/" + artistId + "?inc=url-rels&fmt=json", musicBrainz: true, ct);
        var urls = ((rel?["relations"] as JsonArray) ?? new JsonArray())
            .Select(r => r?["url"]?["resource"]?.GetValue<string>())
            .FirstOrDefault(u => u?.Contains("wikidata.org/wiki/Q", StringComparison.Ordinal) == true);
        if (urls is not null)
        {
            // This keeps the item id after the last slash, for example ".../wiki/Q123" becomes
            // "Q123".
            string q = urls[(urls.LastIndexOf('/') + 1)..];
            var w = await GetAsync("https://www.wikidata.org/w/api.php?action=wbgetentities&format=json&props=claims&ids=" + q, musicBrainz: false, ct);
            var ids = ((w?["entities"]?[q]?["claims"]?["P136"] as JsonArray) ?? new JsonArray())
                .Select(c => c?["mainsnak"]?["datavalue"]?["value"]?["id"]?.GetValue<string>())
                .OfType<string>().Take(4).ToList();
            if (ids.Count > 0)
            {
                // "%7C" is an encoded "|" separating the ids. The English label is preferred, and
                // "mul" is the fallback.
                var labels = await GetAsync("https://www.wikidata.org/w/api.php?action=wbgetentities&format=json&props=labels&languages=en%7Cmul&ids="
                    + string.Join("%7C", ids), musicBrainz: false, ct);
                foreach (var id in ids)
                {
                    var l = labels?["entities"]?[id]?["labels"]?["en"] ?? labels?["entities"]?[id]?["labels"]?["mul"];
                    if (l?["value"]?.GetValue<string>() is { } label) genres.Add(GenreName(label));
                }
            }
        }
        // Deduplication comes after GenreName, so "Rock music" and "rock" collapse into one.
        genres = genres.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        lock (_gate) _artistGenres[artistId] = genres;
        return genres;
    }

    /// <summary>A genre label is often "X music"; the suffix goes, and an all
    /// lower-case name is title-cased.</summary>
    internal static string GenreName(string label)
    {
        var x = Regex.Replace(label.Trim(), @"\s+music$", "", RegexOptions.IgnoreCase);
        // "hip hop music" becomes "Hip Hop", while a label with any capital, like "J-pop", is kept
        // as is.
        return x.Any(char.IsUpper) ? x : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(x);
    }

    private async Task<JsonNode?> GetAsync(string url, bool musicBrainz, CancellationToken ct)
    {
        for (int attempt = 0; ; attempt++)
        {
            if (musicBrainz)
            {
                await _pace.WaitAsync(ct);
                try
                {
                    // Checking and stamping _lastCall under _pace spaces every MusicBrainz call,
                    // retries included, at least 1.1 seconds apart. For example, a call made 0.4
                    // seconds after the last one waits 0.7 seconds. Wikidata calls skip this.
                    var wait = _lastCall.AddMilliseconds(1100) - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
                    _lastCall = DateTime.UtcNow;
                }
                finally { _pace.Release(); }
            }
            using var response = await Http.GetAsync(url, ct);
            var status = (int)response.StatusCode;
            if (status is 429 or 503)
            {
                if (attempt >= 2) throw new HttpRequestException("the music service asked to slow down");
                // The backoff is 3 seconds, then 6. A third slow-down reply throws
                // HttpRequestException, which ends the whole run as if offline.
                await Task.Delay(TimeSpan.FromSeconds(3 * (attempt + 1)), ct);
                continue;
            }
            // A 404 yields null, and callers read a null document as having no recordings,
            // relations or claims.
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            response.EnsureSuccessStatusCode();
            return JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
        }
    }

    /// <summary>A clean studio release: an official release with no secondary
    /// types (not a compilation, anthology, soundtrack, remix, or live album).</summary>
    private static bool IsStudio(JsonNode release)
        => release["status"]?.GetValue<string>() == "Official"
           && ((release["release-group"]?["secondary-types"] as JsonArray) ?? new JsonArray()).Count == 0;

    private static string? Type(JsonNode release) => release["release-group"]?["primary-type"]?.GetValue<string>();
    [GeneratedRegex(@"\b(live|demo|remix|mix|acoustic|instrumental|karaoke|cover|rehearsal|session|edit|version)\b", RegexOptions.IgnoreCase)]
    private static partial Regex VersionWords();
    internal static string Lucene(string s) => "\"" + s.Replace("\\", " ").Replace("\"", " ") + "\"";

    /// <summary>A release's date for sorting; "9999" when it has none usable.</summary>
    internal static string ReleaseDate(JsonNode x)
    {
        var d = x["date"]?.GetValue<string>();
        // "9999" sorts after any real date, so undated releases come last.
        return d is null || d.Length < 4 ? "9999" : d;
    }
}
