using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

/// <summary>Reads what each song and video is — the title, artist, album, genre, year and track number its own file
///    says about itself — in the background, while Prinotor is running, so a song is never listed as the name of the
///    folder it happens to be in when the file itself knows better. Same shape as every other background service here:
///    read a little, pause, say so to the browser, read a little more.
///    <para>It can also ask the assistant to name the genres of films that have none.</para></summary>
public sealed partial class MediaInfoService(CatalogDb catalog, RootRegistry roots, IAskPrinotor assistant, FileLog log) : BackgroundService
{
    private readonly CatalogDb _catalog = catalog;
    private readonly RootRegistry _roots = roots;
    private readonly IAskPrinotor _assistant = assistant;
    private readonly FileLog _log = log;
    private readonly SemaphoreSlim _wake = new(0);           // a change to the library wakes the reader early
    private readonly object _gate = new();                   // _cache and the version it was read at, kept together
    private (long version, IReadOnlyDictionary<long, MediaInfo> info)? _cache;
    private long _version;                                   // bumps when the library changes, so the cache isn't trusted past that

    /// <summary>Fires when a file's details have been read, or its genre set or guessed — the browser asks itself again
    ///    then. Does not mean the reading is finished: this goes off a few times as a library's files are read, not once.</summary>
    public event Action? Changed;

    /// <summary>Every file's details as Prinotor has read them so far — read at most once per moment the library changes.</summary>
    public IReadOnlyDictionary<long, MediaInfo> All()
    {
        // The version is read before the database, so a change during GetMediaInfo leaves the
        // cache marked older, and the next call reads again.
        var version = Interlocked.Read(ref _version);
        // The lock guards only the cache, not the read. Two callers can both read the database at
        // the same time.
        lock (_gate) if (_cache is { } c && c.version == version) return c.info;
        var info = _catalog.GetMediaInfo();
        lock (_gate) _cache = (version, info);
        return info;
    }

    /// <summary>Wakes the reader to look again, now.</summary>
    public void Poke()
    {
        // A poke is skipped while one is already pending, so a burst of pokes usually wakes the
        // loop once rather than running several passes back to back.
        if (_wake.CurrentCount == 0) _wake.Release();
    }

    /// <summary>Sorts each chosen film or video into a genre the user typed, or clears it (<paramref name="genre"/> null) —
    ///    a whole selection at once. The user's word then overrides what Prinotor read out of the file or guessed.</summary>
    public int SetGenre(IEnumerable<long> ids, string? genre)
    {
        var n = _catalog.SetGenre(ids, genre, GenreSource.You);
        Bump();
        Poke();                                  // so whatever's left still unnamed gets looked at soon, not at the next slow pass
        return n;
    }

    /// <summary>How many films or videos are still waiting for a genre.</summary>
    public int MoviesWithoutGenre() => _catalog.GetMoviesWithoutGenre().Count;

    /// <summary>Refuses the cached details until the library is read again — a root's location has just changed under them.</summary>
    public void Reload() => Bump();

    /// <summary>
    /// Raising the version makes All reread on its next call.
    /// </summary>
    void Bump()
    {
        Interlocked.Increment(ref _version);
        Changed?.Invoke();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Library changes wake the reader. The subscription is undone in the finally block when
        // the service stops.
        _roots.Changed += Poke;

        try
        {
            await Task.Delay(TimeSpan.FromSeconds(4), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                // A failed pass is logged and tried again after the wait. Only cancellation ends
                // the loop.
                try { await ReadPendingAsync(stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException) { _log.Error(ex, "Reading song and movie details"); }

                // Idly checks again for anything unread, unless something wakes it sooner.
                await _wake.WaitAsync(TimeSpan.FromMinutes(10), stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
        finally { _roots.Changed -= Poke; }
    }

    async Task ReadPendingAsync(CancellationToken ct)
    {
        // Skips any file whose library drive is offline — there's no path to read it from.
        var pending = _catalog.GetMediaNeedingInfo(int.MaxValue).Where(f => _roots.IsOnline(f.RootId)).ToList();
        // An empty pass neither logs nor raises Changed.
        if (pending.Count == 0) return;

        var lastNotify = DateTime.UtcNow;
        var read = 0;
        foreach (var f in pending)
        {
            ct.ThrowIfCancellationRequested();
            // The root or the file can be gone by now; neither is this pass's problem, the next pass's query just won't
            //    offer the file.
            var path = _roots.TryResolve(f, out _);
            if (path is null) continue;
            var t = FileDetails.Read(path);
            // A file whose details can't be read is still saved, with every field null, together
            // with its size and modified time.
            _catalog.SaveFileInfo(f.Id, f.Size, f.ModifiedUtc, t?.Title, t?.Artist, t?.Album, t?.Genre, t?.Year, t?.Track);
            read++;

            // Tells the browser part-way through too, not just on each pass: one library's files can take many minutes
            //    to read.
            if (DateTime.UtcNow - lastNotify > TimeSpan.FromSeconds(2)) { lastNotify = DateTime.UtcNow; Bump(); }
            if (read % 50 == 0) await Task.Delay(10, ct); // a few rows at a time, opening a header is cheap but not free on a disk or a network share
        }

        _log.Info($"Read the details of {read:N0} song(s)/video(s).");
        Bump();
    }

    /// <summary>The films with no genre, asked about in their order — twelve at a time, each batch's names numbered
    ///    so the reply can refer to them — with a progress report per batch.</summary>
    public async Task<int> GuessMovieGenresAsync(Action<int, int> progress, CancellationToken ct)
    {
        // The list is taken once. Films given a genre by the user during the run are still asked
        // about.
        var todo = _catalog.GetMoviesWithoutGenre();
        var info = All();              // a stale read here only means a title is a moment rough — it's advice, not the library
        var done = 0; var named = 0;
        foreach (var batch in todo.Chunk(12))
        {
            ct.ThrowIfCancellationRequested();
            // Progress is reported before each batch. For 30 films that is (0,30), (12,30),
            // (24,30), then (30,30) at the end.
            progress(done, todo.Count);
            // Numbers restart at 1 in each batch, and a reply's n maps back to batch[n - 1].
            var names = batch.Select((f, i) => $"{i + 1}. {TitleFor(f, info.GetValueOrDefault(f.Id))}").ToList();
            // The doubled braces are escapes, so the example JSON reaches the prompt as written.
            var prompt = $"For each film or video below, give its genres: 1 to 3 from this list only: {string.Join(", ", MovieGenres)}.\nUse what you know about the film; if you don't know it, judge from the title. Reply with JSON only: {{\"items\":[{{\"n\":1,\"genres\":[\"Comedy\"]}}]}}\n\n{string.Join("\n", names)}";
            var json = await _assistant.CompleteJsonAsync("You label films with genres. You answer with JSON only.", prompt, ct);
            // An out-of-range number or an empty genre list is ignored. Up to three genres are
            // stored joined with "; ".
            foreach (var (n, genres) in ParseGuesses(json))
                if (n >= 1 && n <= batch.Length && genres.Count > 0) named += _catalog.SetGenre([batch[n - 1].Id], string.Join("; ", genres), GenreSource.Ai);
            done += batch.Length;
            Bump();                    // a batch's worth comes off the list — let the browser see how much is left
        }

        progress(todo.Count, todo.Count);
        _log.Info($"AI genres: {named} of {todo.Count} movie(s) got a genre.");
        return named;
    }

    /// <summary>The best name a film has: the reading's title if it gave a usable one (longer than two characters),
    ///    else the filename, with release junk — resolution, codec, "WEBRip", "YIFY" — cut off.</summary>
    internal static string TitleFor(MediaFile f, MediaInfo? info)
    {
        var title = info?.Title is { Length: > 2 } t ? t : Path.GetFileNameWithoutExtension(f.FileName);
        title = Regex.Replace(title, @"\s*-?\s*https?://\S+", ""); // a filename can carry its own download address; as a guess it is noise
        // Dots and underscores become spaces first, so the word boundaries in Junk can match. Junk
        // then cuts from the first listed token to the end. "Some.Film.2010.1080p.BluRay" becomes
        // "Some Film 2010".
        title = Junk().Replace(title.Replace('.', ' ').Replace('_', ' '), " ");
        title = Regex.Replace(title, @"\s{2,}", " ").Trim();

        // A very short title says little on its own, so the file's folder is given to the guess too, unless the title
        //    already contains it.
        var folder = f.RelativeFolder.Length > 0 ? Path.GetFileName(f.RelativeFolder) : null;
        // The folder is added only to titles under six characters, for example "Up (in folder
        // “Films”)".
        return folder is { Length: > 0 } && !title.Contains(folder, StringComparison.OrdinalIgnoreCase) && title.Length < 6
            ? $"{title} (in folder “{folder}”)"
            : title;
    }

    [GeneratedRegex(@"\b(1080p|720p|2160p|4k|x264|x265|h264|h265|hevc|bluray|brrip|bdrip|webrip|web-dl|webdl|hdrip|dvdrip|aac|ac3|dts|yify|yts|rarbg|proper|remastered|extended)\b.*$", RegexOptions.IgnoreCase)]
    private static partial Regex Junk();

    /// <summary>The genres one batch's reply names, item by item — genres that aren't in <see cref="MovieGenres"/> are
    ///    dropped here, so a caller never sees a guess it can't store.</summary>
    internal static List<(int Number, List<string> Genres)> ParseGuesses(string? json)
    {
        var parsed = new List<(int Number, List<string> Genres)>();
        // A null or blank reply gives no items.
        if (string.IsNullOrWhiteSpace(json)) return parsed;
        try
        {
            var items = JsonNode.Parse(json)?["items"]?.AsArray(); // a reply wrapped differently, or a different shape, is one missed batch, not an error
            if (items is null) return parsed;
            foreach (var item in items)
                if (item?["n"] is JsonValue nv && nv.TryGetValue(out int n))
                {
                    // An item without a genres array is kept with no genres, and the caller then
                    // ignores it.
                    var g = item["genres"] as JsonArray ?? [];
                    // Matching ignores case, and the Sci-Fi spellings map to "Science Fiction".
                    // Duplicates are removed before the top three are kept.
                    var genres = g.Select(x => x?.GetValue<string>()?.Trim())
                                  .Select(x => MovieGenres.FirstOrDefault(m => m.Equals(x, StringComparison.OrdinalIgnoreCase) || (x is "Sci-Fi" or "SciFi" or "Science-Fiction" && m is "Science Fiction")))
                                  .OfType<string>()
                                  .Distinct().Take(3).ToList();
                    parsed.Add((n, genres));
                }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException) { }
        // If parsing fails part-way, the items read before the failure are still returned.
        return parsed;
    }

    /// <summary>The genres a movie is asked to be sorted into.</summary>
    public static readonly string[] MovieGenres =
    [
        "Action", "Adventure", "Animation", "Comedy", "Crime", "Documentary", "Drama", "Family", "Fantasy", "History",
        "Horror", "Music", "Musical", "Mystery", "Romance", "Science Fiction", "Thriller", "War", "Western", "Short"
    ];
}
