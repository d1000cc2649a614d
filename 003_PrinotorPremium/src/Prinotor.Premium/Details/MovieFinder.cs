using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;

namespace Prinotor.Premium.Details;

/// <summary>
/// Movie details for the films in the Movies libraries, looked up only when asked: each title (from the
/// file name, or the file's own title) is searched on English Wikipedia; the first article that names
/// the film and whose Wikidata item has a director gives a few lines about it, and the item its genres,
/// year, directors and main cast. Only the titles are sent.
/// </summary>
public sealed partial class MovieFinder(CatalogDb catalog, RootRegistry roots, MediaInfoService info, FileLog log) : IMovieFinder
{
    /// <summary>
    /// Lets only one lookup run at a time across callers.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);

    /// <summary>The client the questions go through: the song finder's, with its user agent.</summary>
    internal HttpClient Http { get; set; } = SongFinder.Shared;

    /// <summary>Look up every movie that needs it. Returns how many were found; 0 when nothing's due or a
    /// run is already on.</summary>
    public async Task<int> LookUpPendingAsync(Action<int, int, string> progress, CancellationToken ct)
    {
        // A zero timeout never queues: a second caller gets 0 at once. Release is in the finally
        // only, so it runs only after the wait succeeded.
        if (!await _one.WaitAsync(0, ct)) return 0;
        try
        {
            // Movies on offline roots are skipped without saving anything for them, so they are
            // still due once the root is back.
            var todo = catalog.GetMoviesNeedingDetails().Where(f => roots.IsOnline(f.RootId)).ToList();
            var tags = info.All();
            var found = 0;
            for (var i = 0; i < todo.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var f = todo[i];
                var (title, year) = Guess(f, tags.GetValueOrDefault(f.Id));
                progress?.Invoke(i, todo.Count, title);
                MovieDetails? details;
                // A guessed title under two characters is not searched and is saved as not found.
                // A network failure or timeout ends the run without saving. When the caller's
                // token is cancelled, the filter lets the exception through instead of logging it
                // as offline.
                try { details = title.Length < 2 ? null : await LookUpAsync(f.Id, title, year, ct); }
                catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
                {
                    log.Info($"Movie details: couldn't reach Wikipedia ({e.Message}); will try again later.");
                    break; // offline: the movie stays "due" for the next time
                }
                catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or FormatException)
                {
                    log.Info($"Movie details for “{title}”: {e.Message}");
                    details = null;
                }
                // A miss or an unreadable answer is still saved, with found set to false and the
                // guessed title and year.
                catalog.SaveMovieDetails(details ?? new MovieDetails(f.Id, false, title, year, [], [], [], "", "", DateTime.UtcNow));
                if (details is not null) found++;
            }
            progress?.Invoke(todo.Count, todo.Count, "");
            if (todo.Count > 0) log.Info($"Movie details: found {found} of {todo.Count} movie(s).");
            return found;
        }
        finally { _one.Release(); }
    }

    /// <summary>The title and year to ask about: the file's own title when it has one, else its name
    /// up to the year, with release junk cut off.</summary>
    internal static (string Title, int? Year) Guess(MediaFile f, MediaInfo? tags)
    {
        var name = Path.GetFileNameWithoutExtension(f.FileName);
        var m = TitleAndYear().Match(name);
        // A tag title is used only when longer than two characters. Otherwise the file-name title
        // is used, and the whole name when the pattern did not match.
        var title = tags?.Title is { Length: > 2 } t ? t : m.Success ? m.Groups[1].Value : name;
        // A year from the tags wins over one from the file name, e.g. "Heat.1995.1080p" gives
        // title "Heat" and year 1995.
        int? year = tags?.Year ?? (m.Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : null);
        return (MediaInfoService.TitleFor(f with { RelativePath = f.FileName }, new MediaInfo(f.Id, title, null, null, null, null, null, GenreSource.None)), year);
    }

    private async Task<MovieDetails?> LookUpAsync(long mediaId, string title, int? year, CancellationToken ct)
    {
        // With no year, the text is "title  film" with two spaces, which the Replace collapses.
        // The search returns at most five pages, each with a three-sentence plain intro and its
        // Wikidata item id.
        var search = await GetAsync("https://en.wikipedia.org/w/api.php?action=query&format=json&formatversion=2&prop=extracts%7Cpageprops"
            + "&exintro=1&explaintext=1&exsentences=3&ppprop=wikibase_item&generator=search&gsrlimit=5&gsrsearch="
            + Uri.EscapeDataString($"{title} {year} film".Replace("  ", " ")), ct);
        // The generator's pages carry their search rank in "index". A page without one sorts last.
        var pages = ((search?["query"]?["pages"] as JsonArray) ?? []).OfType<JsonNode>().OrderBy(p => (int?)p["index"] ?? 99);
        foreach (var page in pages)
        {
            var name = (string?)page["title"] ?? "";
            // A trailing bracket is cut before comparing, so "Heat (1995 film)" is compared as
            // "Heat". Pages that don't match, or that have no Wikidata item, are skipped.
            if (Similar(title, Regex.Replace(name, @"\s*\([^)]*\)$", "")) <= 0 || (string?)page["pageprops"]?["wikibase_item"] is not { } item)
                continue;
            var claims = (await GetAsync(Wikidata + "&props=claims&ids=" + item, ct))?["entities"]?[item]?["claims"];
            var directors = Ids(claims, "P57");
            if (directors.Count == 0) continue; // not a film
            // Wikidata times look like "+1995-12-15T00:00:00Z", so characters 1 to 4 are the year.
            var released = ((string?)claims?["P577"]?[0]?["mainsnak"]?["datavalue"]?["value"]?["time"]) is { Length: >= 5 } time
                && int.TryParse(time[1..5], CultureInfo.InvariantCulture, out var y) ? y : (int?)null;
            // The check is skipped when either year is unknown. A difference of one year still
            // passes, e.g. 1995 against 1996.
            if (year is not null && released is not null && Math.Abs(year.Value - released.Value) > 1) continue; // another film of that name
            var genres = Ids(claims, "P136").Take(4).ToList();
            var cast = Ids(claims, "P161").Take(8).ToList();
            // One request fetches every label, with ids joined by "|". Directors is never empty
            // here, so the id list isn't either. An English label is preferred, and "mul" is the
            // fallback.
            var labels = await GetAsync(Wikidata + "&props=labels&languages=en%7Cmul&ids="
                + string.Join("%7C", genres.Concat(directors).Concat(cast).Distinct()), ct);
            List<string> Named(IEnumerable<string> ids) => ids
                .Select(id => (string?)(labels?["entities"]?[id]?["labels"]?["en"] ?? labels?["entities"]?[id]?["labels"]?["mul"])?["value"])
                .OfType<string>().ToList();
            // The first qualifying page wins. It stores the article's title, not the title asked
            // for, and the Wikidata year over the guessed one.
            return new MovieDetails(mediaId, true, name, released ?? year, Named(genres).Select(GenreName).Distinct().ToList(),
                Named(directors), Named(cast), (string?)page["extract"] ?? "",
                "https://en.wikipedia.org/wiki/" + Uri.EscapeDataString(name.Replace(' ', '_')), DateTime.UtcNow);
        }
        return null;
    }

    private const string Wikidata = "https://www.wikidata.org/w/api.php?action=wbgetentities&format=json";

    /// <summary>The item ids a Wikidata statement names, in order.</summary>
    private static List<string> Ids(JsonNode? claims, string property) => ((claims?[property] as JsonArray) ?? [])
        .Select(c => (string?)c?["mainsnak"]?["datavalue"]?["value"]?["id"]).OfType<string>().ToList();

    /// <summary>"crime film" becomes "Crime": the suffix goes and a lower-case name is title-cased.</summary>
    internal static string GenreName(string label)
    {
        var x = Regex.Replace(label.Trim(), @"\s+(film|movie)$", "", RegexOptions.IgnoreCase);
        // A label that already has a capital is kept as written: "LGBT-related film" becomes
        // "LGBT-related", while "science fiction film" becomes "Science Fiction".
        return x.Any(char.IsUpper) ? x : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(x);
    }

    /// <summary>How alike two names are: 4 when they are the same (ignoring case, accents, punctuation
    /// and a leading "the"), 2 when one holds the other's words, -10 otherwise.</summary>
    public static double Similar(string a, string b)
    {
        string x = Plain(a), y = Plain(b);
        if (x.Length == 0 || y.Length == 0) return -10;
        if (x == y) return 4;
        // Padding with spaces makes this whole-word containment: "heat" is found in "heat wave"
        // but not in "heathers".
        return $" {x} ".Contains($" {y} ", StringComparison.Ordinal) || $" {y} ".Contains($" {x} ", StringComparison.Ordinal) ? 2 : -10;
    }

    private static string Plain(string s)
    {
        var text = new StringBuilder();
        // FormD splits "é" into "e" plus a combining mark. The mark is dropped, so "Amélie"
        // becomes "amelie". Any other non-letter, non-digit becomes a word break.
        foreach (var c in s.Normalize(NormalizationForm.FormD).ToLowerInvariant())
            if (char.IsLetterOrDigit(c)) text.Append(c);
            else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) text.Append(' ');
        var words = text.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only a leading article is dropped, and only when more words follow, so "The" alone stays
        // "the".
        return string.Join(' ', words.SkipWhile((w, i) => i == 0 && words.Length > 1 && w is "the" or "a" or "an"));
    }

    private async Task<JsonNode?> GetAsync(string url, CancellationToken ct)
    {
        using var response = await Http.GetAsync(url, ct);
        // A 404 reads as no data. Any other failure status throws HttpRequestException, which the
        // run treats as offline.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// The year must be 19xx or 20xx after at least one separator. It must end at a word boundary
    /// or "_", so "1995_1080p" matches and "19951" does not. With the lazy title, the first
    /// year-like token wins.
    /// </summary>
    [GeneratedRegex(@"^(.+?)[\s._(\[-]+((?:19|20)\d\d)(?:\b|_)")]
    private static partial Regex TitleAndYear();
}
