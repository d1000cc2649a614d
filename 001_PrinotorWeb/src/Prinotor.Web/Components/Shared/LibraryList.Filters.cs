/*
 * Lets the library list filter, group and look up details for its files, and remembers the filters
 * per library. Filter toggles change fields such as _rootSel, _tagSel, _watching and _laterOnly,
 * then call ReloadAsync to rebuild the list. RestoreFilters reads the saved preferences back, and
 * SaveFilters writes them. The _filtersReady flag turns SaveFilters off while a restore is under
 * way. Change events from the services run through InvokeAsync, refresh the cached state they
 * affect, and re-render.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

public partial class LibraryList : RootAwarePage
{
    /// <summary>Groups the files by genre (a file can be in more than one),
    /// A to Z, "No genre" last. A group whose genre was guessed for every file says so.</summary>
    private List<Group> GenreGroups()
    {
        // Keys ignore case, so "Rock" and "rock" share one group, labelled with the spelling seen
        // first. The list inside each tuple is a reference, so the copy that TryGetValue returns
        // adds to the stored list.
        var groups = new Dictionary<string, (string Label, List<MediaFile> Files)>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in _items)
        {
            // A file with no details or no genres goes under the "?" key. A file tagged ["Rock",
            // "Drama"] is added to both groups.
            var genres = DetailsOf(f)?.Genres is { Count: > 0 } list ? list : ["?"];
            foreach (var genre in genres)
            {
                if (!groups.TryGetValue(genre, out var g))
                    groups[genre] = g = (genre == "?" ? "No genre" : genre, []);
                g.Files.Add(f);
            }
        }

        return groups.Select(kv =>
        {
            var files = kv.Value.Files.OrderBy(f => DetailsOf(f)?.Artist ?? "\uffff", StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(f => f.FileName, StringComparer.CurrentCultureIgnoreCase).ToList();
            // A group only exists once a file has been added to it, so All never runs on an empty
            // list. The "No genre" group is never marked as guessed.
            var guessed = kv.Key != "?" && files.All(GenreIsInferred);
            // Keys look like "g|rock", and the "No genre" group's key is "g|?", which the ordering
            // below uses to put it last.
            return new Group("g|" + kv.Key.ToLowerInvariant(), kv.Value.Label, guessed ? "guessed by AI" : null, files);
        }).OrderBy(g => g.Key == "g|?" ? 1 : 0).ThenBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Joins the non-blank artist, album and genre with " · ". For example, Artist "A", no album
    /// and Genre "Rock;Pop" gives "A · Rock, Pop". Returns null when there are no details or all
    /// three are blank.
    /// </summary>
    private string? DetailLine(MediaFile f)
    {
        var d = DetailsOf(f);
        if (d is null) return null;
        var parts = new[] { d.Artist, d.Album, d.Genre?.Replace(';', ',') }.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    /// <summary>
    /// Case-insensitive substring search over title, artist, album and genre. Null fields fail the
    /// "== true" test, and a file with no details never matches.
    /// </summary>
    private bool DetailsMatch(MediaFile f, string text)
    {
        var d = DetailsOf(f);
        return d is not null && new[] { d.Title, d.Artist, d.Album, d.Genre }
            .Any(p => p?.Contains(text, StringComparison.OrdinalIgnoreCase) == true);
    }
    /// <summary>
    /// Genres can be set by hand only in Movies and Custom libraries.
    /// </summary>
    private bool CanSetGenre => Library is LibraryKind.Movies or LibraryKind.Custom;
    private bool MusicLike => IsMusic || Custom?.Content == LibraryContent.Music;

    /// <summary>
    /// Only selected files that are currently in Shown are taken, so hidden selections are left
    /// out. With nothing picked, no field changes.
    /// </summary>
    private Task SetGenreAsync()
    {
        var picked = Shown.Where(f => _selected.Contains(f.Id)).ToList();
        if (picked.Count > 0)
        {
            _genreFiles = picked;
            _genreName = null;
            _genreFromSelection = true;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Passes the quoted folder or group name, and marks the files as not coming from the
    /// selection, so GenreClosed leaves the selection alone.
    /// </summary>
    private Task SetGenreHereAsync()
    {
        var here = HereFiles();
        if (here.Count > 0)
        {
            _genreFiles = here;
            _genreName = $"“{HereName}”";
            _genreFromSelection = false;
        }
        return Task.CompletedTask;
    }

    /// <summary>Closes the genre dialog, showing the message a save passes, if any.</summary>
    private void GenreClosed(string? message)
    {
        // The selection is cleared only after a save that started from the selection. _genreFiles
        // is reset either way.
        if (message is not null)
        {
            _flash = message;
            if (_genreFromSelection) _selected.Clear();
        }
        _genreFiles = null;
    }

    /// <summary>The files behind "here": the folder (or album/artist/genre), shown.</summary>
    private List<MediaFile> HereFiles() => Grouped ? Shown.ToList() : PlayableHere().ToList();
    /// <summary>
    /// Tried in order: the open group's title, then the last segment of the folder path
    /// ("Music/Live" gives "Live"), then the root's label, and finally Title when the root is
    /// unknown or has no label.
    /// </summary>
    private string HereName => Grouped ? _openTitle : _fPath.Length > 0 ? Path.GetFileName(_fPath) : (_fRoot is long root ? Roots.Get(root)?.Label : null) ?? Title;

    /// <summary>Whether a folder (or album, artist or genre) is open, so "here" means something.</summary>
    private bool HereOpen => Grouped ? _open is not null : _fRoot is not null;

    /// <summary>
    /// Any other view, including "all", falls back to "folder".
    /// </summary>
    private string HereNoun => View switch { "albums" => "album", "artists" => "artist", "genres" => "genre", _ => "folder" };

    /// <summary>
    /// Whatever message ManyAsync returns becomes the flash text.
    /// </summary>
    private async Task DownloadHereAsync() => _flash = await Dl.ManyAsync(HereFiles(), HereName);

    /// <summary>
    /// The pending count is cached for 10 seconds, because the render reads it more than once.
    /// Libraries that are neither movies nor music-like always get 0.
    /// </summary>
    private int ToLookUp
    {
        get
        {
            // Setting At to DateTime.MinValue forces a refresh on the next read, since the gap is
            // then far over 10 seconds.
            if (DateTime.UtcNow - _toLookUp.At > TimeSpan.FromSeconds(10))
                _toLookUp = (DateTime.UtcNow, Library == LibraryKind.Movies ? Movies.Pending()
                    : MusicLike ? Songs.Pending() : 0);
            return _toLookUp.Number;
        }
    }

    /// <summary>
    /// Builds the buttons by hand with fixed sequence numbers. The music button uses 0–10 and the
    /// movie button 11–19, so Blazor's diff can tell the two apart when only one is rendered.
    /// </summary>
    private RenderFragment LookUpButton => builder =>
    {
        // Only an owner who can make changes sees the music button, and only while some songs are
        // still pending.
        if (MusicLike && Who.IsOwner && Who.CanChange && ToLookUp > 0)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", "btn");
            builder.AddAttribute(2, "disabled", Jobs.IsBusy);
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LookUpMusicAsync));
            builder.AddAttribute(4, "title", "Fills in the artist, album, year and genre your files don't have, from MusicBrainz and Wikidata. Only titles and artists are sent.");
            builder.OpenComponent<Icon>(5);
            builder.AddComponentParameter(6, "Name", "search");
            builder.AddComponentParameter(7, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(8, " Look up details (");
            // Formatted with N0, so 1234 shows as "1,234" in an English culture.
            builder.AddContent(9, ToLookUp.ToString("N0"));
            builder.AddContent(10, ")");
            builder.CloseElement();
        }

        if (Library == LibraryKind.Movies && Who.IsOwner && Who.CanChange && _items.Count > 0)
        {
            // The movie button also shows when lookup is off, so clicking it brings up the notice
            // that explains how to turn it on.
            if (!Movies.Enabled || ToLookUp > 0)
            {
                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "class", "btn");
                builder.AddAttribute(13, "disabled", Jobs.IsBusy);
                builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LookUpMoviesAsync));
                builder.AddAttribute(15, "title", "Finds each movie on Wikipedia by its title: genres, year, director, cast and what it's about. Only the titles are sent.");
                builder.OpenComponent<Icon>(16);
                builder.AddComponentParameter(17, "Name", "search");
                builder.AddComponentParameter(18, "Size", 14);
                builder.CloseComponent();
                builder.AddContent(19, " Look up details");
                builder.CloseElement();
            }
        }
    };

    private async Task LookUpMusicAsync()
    {
        // Checks the licence before the enabled check, so an unlicensed user sees the premium
        // dialog and not the setup notice.
        if (!License.Has(Prinotor.Core.Licensing.Feature.OnlineDetails)) { PremiumUi.Open(Prinotor.Core.Licensing.Feature.OnlineDetails); return; }

        if (!Songs.Enabled) { Notices.Bring("music.lookup"); NoticesPanel.Open("music.lookup"); return; }
        // Clears the cached count so the button's number is read again on the next render.
        _toLookUp = (DateTime.MinValue, 0);
        Jobs.TryStart("Looking up song details", async ct =>
        {
            // i counts from zero. With i = 4 and n = 10 this reports "5 of 10" at 0.4. When n is 0
            // the fraction is null, which avoids 0/0 giving NaN.
            var done = await Songs.LookUpPendingAsync((i, n, title) =>
                Jobs.Report($"Looking up {i + 1:N0} of {n:N0}: {title}", n == 0 ? null : (double)i / n), ct);
            Jobs.Report($"Found details for {done:N0} song(s). The Artists, Albums and Genres tabs use them.", done: true);
        });
    }

    private async Task LookUpMoviesAsync()
    {
        if (!License.Has(Prinotor.Core.Licensing.Feature.OnlineDetails)) { PremiumUi.Open(Prinotor.Core.Licensing.Feature.OnlineDetails); return; }

        if (!Movies.Enabled) { Notices.Bring("movies.lookup"); NoticesPanel.Open("movies.lookup"); return; }
        Jobs.TryStart("Looking up movie details", async ct =>
        {
            var done = await Movies.LookUpPendingAsync((i, n, title) =>
                Jobs.Report($"Looking up {i + 1:N0} of {n:N0}: {title}", n == 0 ? null : (double)i / n), ct);
            Jobs.Report($"Found details for {done:N0} movie(s). Open a movie's info (i) to see them.", done: true);
        });
    }

    private async Task GuessGenresAsync()
    {
        // Nothing starts until the local model reports ready; otherwise a browser alert shows the
        // reason, or a default one.
        var (ready, why) = await Assistant.LocalModelAsync();
        if (!ready)
        {
            await JS.InvokeVoidAsync("alert", "The local AI isn't ready: "
                + (why ?? "Ollama isn't available.") + "\n\nSet it up on the Ask Prinotor page, then try again.");
            return;
        }
        Jobs.TryStart("Guessing movie genres", async ct =>
        {
            // The progress fraction is null for a total of 0, as in the lookups above.
            var done = await Details.GuessMovieGenresAsync((d, total) =>
                Jobs.Report($"Guessing genres: {d:N0} of {total:N0} movies", total == 0 ? null : (double)d / total), ct);
            Jobs.Report($"Genres guessed for {done:N0} movie(s). Fix any with Select → Genre…", done: true);
        });
    }

    /// <summary>
    /// Service events can arrive off the renderer's context, so the work is marshalled with
    /// InvokeAsync before fields change.
    /// </summary>
    private void OnDetailsChanged() => InvokeAsync(() =>
    {
        _details = Details.All();
        // Only Movies keep a count of files with no genre; every other library gets 0.
        _noGenre = Library == LibraryKind.Movies ? _items.Count(f => DetailsOf(f)?.Genre is null) : 0;
        // Browse views group by details, so they are rebuilt; the "all" view is not.
        if (View != "all") Browse();
        StateHasChanged();
    });

    protected override async Task OnParametersSetAsync()
    {
        // A "Browse by" tab changed the view: start again from the top.
        if (View != _shownView)
        {
            // Going back to the top clears the open root, folder path and group before regrouping.
            _shownView = View;
            _fRoot = null;
            _fPath = "";
            _open = null;
            Browse();
        }
        // Unless the library itself changed, nothing reloads here.
        if (Custom?.Id == _shownLibrary) return;
        // True only on the first parameters for a Custom library, while no items are loaded yet.
        // In that case the selection and the filters restored in OnInitializedAsync stay as they
        // are.
        var leaving = _shownLibrary is null && Custom is not null && _items.Count == 0;
        _shownLibrary = Custom?.Id;
        if (!leaving) { _selected.Clear(); RestoreFilters(); }
        await ReloadAsync();
    }

    // Helpers (also used by the templates)
    /// <summary>How many filters are set (folders, tags, missing files, in progress, watch later).</summary>
    private int FilterCount => _rootSel.Count + _tagSel.Count + (HideMissing ? 0 : 1) + (_watching ? 1 : 0) + (_laterOnly ? 1 : 0);

    private Task ToggleLaterOnlyAsync() { _laterOnly = !_laterOnly; return ReloadAsync(); }

    /// <summary>Forgets the saved playback position of the selected videos, so they play from the start.</summary>
    private void ResetProgressSelected()
    {
        // Only selected files that have saved progress are passed on, and the number cleared comes
        // from Progress.Clear.
        var done = Progress.Clear(_selected.Where(_progress.ContainsKey).ToList());
        _flash = $"Reset {done} video(s): they'll play from the start";
    }

    /// <summary>Adds the video(s) you've checked to the top of Watch later.</summary>
    private void LaterSelected()
    {
        // Only selected files still in Shown are added.
        var added = Later.Add(Shown.Where(i => _selected.Contains(i.Id)));
        _flash = added > 0 ? $"Saved {added} video(s) to Watch later" : "Already on Watch later";
    }

    private void OnLaterChanged() => InvokeAsync(async () =>
    {
        _later = Later.All();
        // The list itself only depends on Watch later in later-only mode, so other changes just
        // re-render.
        if (_laterOnly) await ReloadAsync();
        StateHasChanged();
    });

    private Task ToggleWatchingAsync() { _watching = !_watching; return ReloadAsync(); }

    private List<(string Label, Action Clear)> ActiveChips()
    {
        var chips = new List<(string Label, Action Clear)>();
        // Each chip pairs a label with an action that clears just that filter. The actions only
        // change fields, so reloading is left to the caller.
        if (!string.IsNullOrWhiteSpace(_search)) chips.Add(("Search: “" + _search.Trim() + "”", () => _search = ""));
        foreach (var rid in _rootSel.ToList())
        {
            var r = rid;
            chips.Add(("Folder: " + (Roots.Get(r)?.Label ?? "?"), () => _rootSel.Remove(r)));
        }
        foreach (var t in _tagSel.ToList())
        {
            var id = t;
            // A tag no longer among the options is shown as "?".
            var name = _tagOptions.FirstOrDefault(o => o.Id == id)?.Text ?? "?";
            chips.Add(("Tag: " + name, () => _tagSel.Remove(id)));
        }
        if (!HideMissing) chips.Add(("Showing missing files", () => HideMissing = true));
        if (_watching) chips.Add(("Watching: in progress", () => _watching = false));
        if (_laterOnly) chips.Add(("Watch later", () => _laterOnly = false));
        // Clearing the sort chip also drops _sortPicked, so the saved choice is forgotten too.
        if (_sort != ListSort.Added) chips.Add(("Sort: " + SortLabels.First(x => x.Sort == _sort).Label, () => { _sort = ListSort.Added; _sortPicked = false; }));
        return chips;
    }

    private Task FlipFolderAsync(long id)
    {
        // Remove returns false when the id is absent, so this toggles it in or out.
        if (!_rootSel.Remove(id)) _rootSel.Add(id);
        return ReloadAsync();
    }

    private Task AllFoldersAsync()
    {
        _rootSel.Clear();
        return ReloadAsync();
    }

    private Task FlipTagAsync(long id)
    {
        if (!_tagSel.Remove(id)) _tagSel.Add(id);
        return ReloadAsync();
    }

    private Task ToggleMissingAsync()
    {
        HideMissing = !HideMissing;
        return ReloadAsync();
    }

    private Task ClearFiltersAsync()
    {
        _search = "";
        _rootSel.Clear();
        _tagSel.Clear();
        // These are the same defaults RestoreFilters uses when nothing was saved. The grid setting
        // is left as it is.
        HideMissing = true;
        _watching = false;
        _laterOnly = false;
        _sort = ListSort.Added;
        _sortPicked = false;
        return ReloadAsync();
    }

    /// <summary>Applies the sort picked from the menu and remembers that it was picked.</summary>
    private Task OnSortAsync(ChangeEventArgs e)
    {
        // A value that doesn't parse leaves the sort as it was but still reloads. A parsed one
        // also clears _cols.
        if (Enum.TryParse<ListSort>(e.Value?.ToString(), out var picked))
        {
            _sort = picked;
            _sortPicked = true;
            _cols.Clear();
        }
        return ReloadAsync();
    }

    /// <summary>
    /// Added orders by Id, highest first. Any sort not listed keeps the incoming order.
    /// </summary>
    private List<MediaFile> Sorted(IEnumerable<MediaFile> files) => _sort switch
    {
        ListSort.Added => files.OrderByDescending(f => f.Id).ToList(),
        ListSort.Newest => files.OrderByDescending(f => f.ModifiedUtc).ToList(),
        ListSort.Largest => files.OrderByDescending(f => f.Size).ToList(),
        _ => files.ToList(),
    };

    /// <summary>Turns grid mode on or off, and remembers it for this library.</summary>
    private void SetGrid(bool grid) { _grid = grid; SaveFilters(); }

    /// <summary>The key these filters are remembered under: per library, pinned collection
    /// included, so opening one shows what you last looked at there without leaking the rest.</summary>
    private string PrefsKey => $"list.{Library}{(Custom is not null ? "." + Custom.Id : "")}";

    /// <summary>Reads what was set last time back into the fields, falling back to each
    /// library's default when nothing was saved (grid for Movies and some collections, list for everything else).</summary>
    private void RestoreFilters()
    {
        // While this is false, any SaveFilters call made as fields are set does nothing, so a
        // half-restored state is never written.
        _filtersReady = false;
        // When a TagParam is given, saved filters are ignored and the defaults below apply.
        var saved = string.IsNullOrEmpty(TagParam) ? Prefs.Load<SavedFilters>(PrefsKey) : null;
        _search = saved?.Search ?? "";
        _rootSel.Clear();
        // folders is the current shape; folder is one the menu saved before there were many
        _rootSel.UnionWith((saved?.Folders ?? (long.TryParse(saved?.Folder, out var one) ? [one] : new List<long>()))
            .Where(id => Roots.Get(id) is not null));
        HideMissing = saved?.HideMissing ?? true;
        _grid = saved?.Grid ?? (Library == LibraryKind.Movies || Custom?.Content is LibraryContent.PhotosOnly or LibraryContent.Videos or LibraryContent.Everything);
        _tagSel.Clear();
        _tagSel.UnionWith(saved?.Tags ?? []);
        _watching = saved?.Watching ?? false;
        // "I picked a sort" survives a reload, and clearing "Sort: <name>" removes it.
        _sortPicked = saved?.SortChosen ?? false;
        // saved is non-null here, because _sortPicked can only be true if it came from saved.
        // Values outside the enum fall back to Added.
        _sort = _sortPicked && Enum.IsDefined(typeof(ListSort), saved!.Sort) ? (ListSort)saved.Sort : ListSort.Added;
        _filtersReady = true;
    }

    /// <summary>Remembers what's set now for this library, so leaving and coming back
    /// doesn't start from scratch. Called whenever a filter, folder or tag changes.</summary>
    private void SaveFilters()
    {
        if (!_filtersReady) return;
        // The single-folder field is written empty; folders are kept in the list. The sort is
        // stored as an int.
        Prefs.Save(PrefsKey, new SavedFilters(_search, "", HideMissing, _tagSel.ToList(), _grid,
            _watching, _rootSel.ToList(), (int)_sort, _sortPicked));
    }

    protected override async Task OnInitializedAsync()
    {
        Player.Changed += OnPlayerChanged;
        Notes.Changed += OnNotesChanged;
        Progress.Changed += OnProgressChanged;
        Later.Changed += OnLaterChanged;
        Info.Changed += OnInfoChanged;
        Tags.Changed += OnTagsChanged;
        Deleter.Deleted += OnDeleted;
        Collections.Changed += OnCollectionsChanged;
        Details.Changed += OnDetailsChanged;
        // Filters are restored before the first reload, so that reload already uses them.
        RestoreFilters();
        _collections = Collections.NamesByMedia();
        _progress = Progress.All();
        await ReloadAsync();
    }

    private void OnInfoChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// The "in progress" filter depends on progress, so a change refreshes the map and reloads.
    /// </summary>
    private void OnProgressChanged(long id) => InvokeAsync(async () => { _progress = Progress.All(); await ReloadAsync(); StateHasChanged(); });

    /// <summary>
    /// A missing fraction counts as half watched, giving "50%". A fraction of 0.123 gives "12.3%",
    /// with a '.' under any culture.
    /// </summary>
    internal static string WatchedPct(PlaybackProgress p) => ((p.Fraction ?? 0.5) * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

    private void OnNotesChanged(long id) => InvokeAsync(async () => { await ReloadAsync(); StateHasChanged(); });

    /// <summary>
    /// Puts the note first, then one "Name: Value" line per field, skipping empty strings.
    /// </summary>
    private static string NoteTooltip(MediaAnnotation a)
        => string.Join("\n", a.Fields.Select(x => x.Name + ": " + x.Value).Prepend(a.Note)
            .Where(s => s.Length > 0));

    private void OnPlayerChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// A change to the roots can change which files exist, so the list reloads.
    /// </summary>
    protected override Task OnRootsChangedAsync() => ReloadAsync();
}
