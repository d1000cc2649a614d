/*
 * Drives the Photos page's Places and Albums sides, its filter toggles and its life cycle.
 * Query-string links and user actions change view, album, place or filter fields and then call the
 * shared Regroup, which rebuilds what the grid shows. Places grouping fills either folders or
 * shown files, depending on how far into country and town the user has gone. Service change events
 * arrive through handlers that hop onto the renderer with InvokeAsync before touching state. After
 * the first render the grid script is attached and later calls SetColumns, while scrubber labels
 * are pushed whenever they are marked dirty.
 */
using System.IO;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Pages;

public partial class Photos : RootAwarePage
{
    /// <summary>
    /// Handed to the grid script together with the grid element when it attaches on first render.
    /// </summary>
    private const int Gap = 12;


    /// <summary>
    /// Finds the mode in Views by its first item and returns the second; First throws for a mode
    /// with no entry, so every mode shown needs one.
    /// </summary>
    private static string ViewLabel(ViewMode v) => Views.First(x => x.Item1 == v).Item2;

    /// <summary>The side the user is working in (<c>?view=</c>)—kept on the query string so a shared link
    /// lands on the same thing.</summary>
    [SupplyParameterFromQuery(Name = "view")]
    public string? ViewParam { get; set; }

    /// <summary>The sidebar's place links (<c>?country=</c> is two letters, <c>?city=</c> a town name).</summary>
    [SupplyParameterFromQuery(Name = "country")]
    public string? CountryParam { get; set; }

    /// <summary>
    /// Only honoured when the country parameter is valid, since the city is dropped whenever no
    /// country is set.
    /// </summary>
    [SupplyParameterFromQuery(Name = "city")]
    public string? CityParam { get; set; }

    /// <summary>
    /// Read in OnParametersSet once loading is done; its presence also stops OnInitializedAsync
    /// from restoring the saved view.
    /// </summary>
    [SupplyParameterFromQuery(Name = "tag")]
    public string? TagParam { get; set; }

    /// <summary>Applies a link's view once per link: honouring it on every render would fight the filter row's
    /// own links.</summary>
    private (string? View, string? Country, string? City)? _appliedLink;

    /// <summary>
    /// Returns true only when it changed the view state, so callers know a Regroup is needed.
    /// </summary>
    private bool ApplyPlaceLink()
    {
        // Any other view value, or none, leaves the page as it is.
        if (ViewParam is not ("places" or "albums")) return false;
        // Nullable tuple equality compares all three parts, so the same link seen again is a
        // no-op, while a new country or city on the same view applies afresh.
        if (_appliedLink.HasValue && _appliedLink == (ViewParam, CountryParam, CityParam)) return false;
        _appliedLink = (ViewParam, CountryParam, CityParam);

        if (ViewParam == "albums")
        {
            _view = ViewMode.Albums;
            _album = null;
            _fRoot = null;
            _fPath = null;
            return true;
        }

        _view = ViewMode.Places;
        _album = null;
        _fRoot = null;
        _fPath = null;
        // The country must be exactly two letters and is upper-cased, so "fr" becomes "FR"; "fra"
        // gives null, which also discards the city and lands on the country list.
        _placeCountry = CountryParam?.Length == 2 ? CountryParam.ToUpperInvariant() : null;
        _placeCity = _placeCountry == null ? null : CityParam;
        return true;
    }

    protected override void OnParametersSet()
    {
        // The && skips the link check until loading is done; before that, OnInitializedAsync has
        // already applied the link.
        if (_loaded && ApplyPlaceLink()) Regroup();

        if (!_loaded) return;
        var wanted = TagParam;
        if (wanted?.Length > 0)
        {
            // Nulled as soon as it is read, so each value handed in is acted on just once here.
            TagParam = null;
            // Matched case-insensitively on the option's text; an unknown tag leaves the current
            // filters untouched.
            var tag = _tagOptions.FirstOrDefault(o => o.Text.Equals(wanted, StringComparison.OrdinalIgnoreCase));
            if (tag != null)
            {
                // The tag link replaces every other filter rather than adding to them.
                ClearAll();
                _tagSel.Add(tag.Id);
                Regroup();
            }
        }
    }

    /// <summary>
    /// A null country shows the country list, and a country with a null city shows its towns; an
    /// empty city opens the "Elsewhere" group.
    /// </summary>
    private void OpenPlace(string? country, string? city)
    {
        _placeCountry = country;
        _placeCity = city;
        Regroup();
    }

    /// <summary>
    /// Regroups only while Places is showing; other views pick up new places on their next regroup.
    /// </summary>
    private void OnPlacesChanged() => InvokeAsync(() =>
    {
        if (_view != ViewMode.Places) return;
        Regroup();
        StateHasChanged();
    });
    // ---- Places ------------------------------------------------------------------------

    private void PlacesView(List<MediaFile> list)
    {
        // Keyed by media id: files with no place entry never appear anywhere in this view.
        var placed = Places.All();
        var geotagged = list.Where(f => placed.ContainsKey(f.Id)).ToList();

        if (_placeCountry == null)
        {
            // Country level: e.g. 5 French files in Paris, Lyon and one with no town group under
            // "c|FR" with Towns 2, since null towns are not counted, labelled "2 towns". Biggest
            // groups come first.
            _folders = geotagged.GroupBy(f => placed[f.Id].Country)
                .Select(g => (Group: g, Towns: g.Select(f => placed[f.Id].City).OfType<string>().Distinct().Count()))
                .OrderByDescending(x => x.Group.Count())
                .Select(x => new Folder($"c|{x.Group.Key}", PlaceText.CountryName(x.Group.Key), x.Group.Count(),
                    Latest(x.Group), x.Towns switch { 0 => null, 1 => "1 town", _ => $"{x.Towns} towns" },
                    Country: x.Group.Key))
                .ToList();
            return;
        }

        // Town level groups a missing town under "", shown as "Elsewhere"; each group's region
        // comes from its first file.
        var inCountry = geotagged.Where(f => placed[f.Id].Country == _placeCountry).ToList();
        // With a town chosen, files are listed directly; an empty city string matches the files
        // that have no town.
        if (_placeCity == null)
        {
            _folders = inCountry.GroupBy(f => placed[f.Id].City ?? "")
                .OrderByDescending(g => g.Count())
                .Select(g => new Folder($"t|{g.Key}", g.Key.Length == 0 ? "Elsewhere" : g.Key, g.Count(), Latest(g),
                    g.Key.Length == 0 ? "Not near a town" : placed[g.First().Id].Region,
                    Country: _placeCountry!, City: g.Key))
                .ToList();
        }
        else
            _shown = inCountry.Where(f => (placed[f.Id].City ?? "") == _placeCity).ToList();
    }

    /// <summary>The most recent photo or video of a group, for its cover.</summary>
    private MediaFile Latest(IEnumerable<MediaFile> files) => files.MaxBy(DateOf)!;
    // ---- Albums ------------------------------------------------------------------------

    private string AlbumName(long id) => _albums.FirstOrDefault(a => a.Id == id)?.Name ?? "Album";

    /// <summary>
    /// Drops the open album if it no longer exists, then reloads the open album's media ids in
    /// album order, or empties them.
    /// </summary>
    private void LoadAlbums()
    {
        _albums = Collections.Albums();
        if (_album is { } a && _albums.All(x => x.Id != a)) _album = null;
        _albumOrder = _album is { } current ? Collections.Items(current).Select(i => i.Media.Id).ToList() : [];
    }

    /// <summary>
    /// Marshalled onto the renderer because the change may be raised from elsewhere.
    /// </summary>
    private void OnCollectionsChanged() => InvokeAsync(() =>
    {
        LoadAlbums();
        Regroup();
        StateHasChanged();
    });

    /// <summary>Asks for a name and creates the album; null when the user cancels.</summary>
    private async Task<long?> CreateAlbumAsync()
    {
        // The browser prompt returns null on cancel, which is treated like a blank name.
        var name = await JS.InvokeAsync<string?>("prompt",
            "Album name (e.g. Summer 2024, Best of the kids, Wedding):", "");
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Create's ArgumentException text is shown to the user in an alert, and the method returns
        // null.
        try { return Collections.Create(name, CollectionKind.Album); }
        catch (ArgumentException ex) { await JS.InvokeVoidAsync("alert", ex.Message); return null; }
    }

    private async Task NewAlbumAsync()
    {
        // Only switches to Albums when an album was actually made.
        if (await CreateAlbumAsync() is not { } id) return;
        _view = ViewMode.Albums;
        OpenAlbum(id);
    }

    /// <summary>An album just made from an idea: open it.</summary>
    private void OpenIdeaAlbum(long id)
    {
        _view = ViewMode.Albums;
        OpenAlbum(id);
        // Set after OpenAlbum so AlbumName can find the reloaded album.
        _flash = "Made the album “" + AlbumName(id) + "”.";
    }

    private void OpenAlbum(long id)
    {
        _album = id;
        LoadAlbums();
        Regroup();
    }

    private async Task AddSelectedToAlbumAsync(ChangeEventArgs e)
    {
        var chosen = e.Value?.ToString();
        // A value of "new" prompts for an album, a number such as "42" picks that album, and
        // anything else does nothing.
        var target = chosen == "new" ? await CreateAlbumAsync() : long.TryParse(chosen, out var id) ? id : null;
        if (target is not { } albumId || _selected.Count == 0) return;

        var items = _all.Where(f => _selected.Contains(f.Id)).ToList();
        // The count added can be lower than the count chosen, e.g. 5 chosen and 3 added gives
        // "Added 3 … (2 were already in it)".
        var added = Collections.Add(albumId, items);
        _flash = $"Added {added} to the album “{AlbumName(albumId)}”"
                 + (added < items.Count ? $" ({items.Count - added} were already in it)" : "");
        _selected.Clear();
    }

    private void RemoveSelectedFromAlbum()
    {
        if (_album is not { } id || _selected.Count == 0) return;
        // The count is taken before removal and reports the whole selection.
        var removed = _selected.Count;
        Collections.Remove(id, _selected.ToList());
        _flash = $"Removed {removed} from the album (the files stay in your library)";
        _selected.Clear();
    }

    private async Task RenameAlbumAsync()
    {
        if (_album is not { } id) return;
        var name = await JS.InvokeAsync<string?>("prompt", "Album name:", AlbumName(id));
        if (string.IsNullOrWhiteSpace(name)) return;
        try { Collections.Update(id, name, CollectionKind.Album); }
        catch (ArgumentException ex) { await JS.InvokeVoidAsync("alert", ex.Message); }
    }

    private async Task DownloadAlbumAsync()
    {
        if (_album is not { } id) return;
        // ManyAsync's returned text becomes the flash message.
        _flash = await Dl.ManyAsync(Collections.Items(id).Select(i => i.Media), AlbumName(id));
    }

    private async Task DeleteAlbumAsync()
    {
        if (_album is not { } id) return;
        var ok = await JS.InvokeAsync<bool>("confirm",
            "Delete the album “" + AlbumName(id) + "”?\n\n" +
            "Only the album goes. The photos and videos stay in your library, untouched.");
        if (!ok) return;
        // Runs only after the user confirms; the open album is cleared afterwards.
        Collections.Delete(id);
        _album = null;
    }
    // ---- Filters -----------------------------------------------------------------------

    private int FilterCount => _kinds.Count + _roots.Count + _peopleSel.Count + _tagSel.Count + _fieldTerms.Count
                               + (_favOnly ? 1 : 0) + (_watching ? 1 : 0) + (_laterOnly ? 1 : 0);

    private void ToggleLaterOnly()
    {
        _laterOnly = !_laterOnly;
        Regroup();
    }

    private void ResetProgressSelected()
    {
        // Only selected files that have a saved position are passed to Clear; the count it returns
        // is reported.
        var n = Progress.Clear(_selected.Where(_progress.ContainsKey).ToList());
        _flash = $"Reset {n} video(s): they'll play from the start";
    }

    private async Task DownloadSelectedAsync()
        => _flash = await Dl.ManyAsync(_filtered.Where(f => _selected.Contains(f.Id)), "Prinotor photos");

    private void LaterSelected()
    {
        var added = Later.Add(_filtered.Where(f => _selected.Contains(f.Id)));
        _flash = added > 0 ? $"Saved {added} video(s) to Watch later" : "Already on Watch later";
    }

    private void OnLaterChanged() => InvokeAsync(() =>
    {
        _later = Later.All();
        if (_laterOnly) Regroup();
        StateHasChanged();
    });

    private void ToggleWatching()
    {
        _watching = !_watching;
        Regroup();
    }

    /// <summary>
    /// Remove returns false when the id was absent, so one call switches a filter value on or off.
    /// </summary>
    private void Flip(HashSet<long> set, long id)
    {
        if (!set.Remove(id)) set.Add(id);
        Regroup();
    }

    private void ClearFilters()
    {
        _kinds.Clear();
        _roots.Clear();
        _peopleSel.Clear();
        _tagSel.Clear();
        _fieldTerms.Clear();
        _favOnly = false;
        _watching = false;
        _laterOnly = false;
        Regroup();
    }

    private void OnFinderClosed(string? message)
    {
        _finderOpen = false;
        if (message != null) _flash = message;
    }

    private void OnInfoChanged() => InvokeAsync(StateHasChanged);

    private void OnProgressChanged(long id) => InvokeAsync(() =>
    {
        // A full regroup happens only when the Watching filter is on and this id entered or left
        // the progress map; otherwise refreshing the map is enough.
        var wasKnown = _progress.ContainsKey(id);
        _progress = Progress.All();
        if (_watching && wasKnown != _progress.ContainsKey(id)) Regroup();
        StateHasChanged();
    });

    // ---- Life cycle -------------------------------------------------------------------

    protected override Task OnInitializedAsync()
    {
        Favs.Changed += OnFavoriteChanged;
        Later.Changed += OnLaterChanged;
        Notes.Changed += OnNotesChanged;
        Progress.Changed += OnProgressChanged;
        Info.Changed += OnInfoChanged;
        Tags.Changed += OnTagsChanged;
        Deleter.Deleted += OnDeleted;
        Collections.Changed += OnCollectionsChanged;
        Moves.Moved += OnMoved;
        Places.Changed += OnPlacesChanged;
        if (string.IsNullOrEmpty(TagParam)) RestoreView();   // a shared link should always start where asked
        // Its result is ignored here because ReloadAsync regroups anyway.
        ApplyPlaceLink();
        LoadAlbums();
        _progress = Progress.All();
        return ReloadAsync();
    }

    /// <summary>
    /// Gates OnParametersSet, so links and tags are not applied to data that has not loaded.
    /// </summary>
    private bool _loaded;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Created once; scrubber labels are pushed only after this reference exists.
            _ref = DotNetObjectReference.Create(this);
            try
            {
                await JS.InvokeVoidAsync("prinotor.photoGrid.attach", _grid, _ref, Gap);
            }
            catch (JSException ex)
            {
                Log.Error(ex, "Observing grid width (app.js not loaded?)");
            }
        }

        // The flag is cleared before the call, so one dirty mark leads to one push even if it
        // fails.
        if (_scrubberDirty && _ref != null)
        {
            _scrubberDirty = false;
            var (labels, layout) = Scrubber();
            try
            {
                await JS.InvokeVoidAsync("prinotor.photoGrid.labels", _grid, labels, layout, _shown.Count);
            }
            catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException)
            {
                // A regrouping raced this (the element morphed under us); the regroup's own render calls again.
            }
        }
    }

    /// <summary>
    /// Holds the latest search delay, so a newer keystroke can cancel the older wait.
    /// </summary>
    private CancellationTokenSource? _debounce;

    private async Task OnSearch(ChangeEventArgs e)
    {
        _search = e.Value?.ToString() ?? "";
        _debounce?.Cancel();
        var cts = _debounce = new CancellationTokenSource();
        try
        {
            // Typing within 250 ms cancels the earlier delay, so only the last change regroups.
            await Task.Delay(250, cts.Token);
            Regroup();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Called from the grid script when it knows its width: how many tiles fit per row, and how tall
    /// a row is.</summary>
    [JSInvokable]
    public Task SetColumns(int cols, int rowHeight) => InvokeAsync(() =>
    {
        // A new row height only needs a re-render; zero or negative heights are ignored.
        if (rowHeight > 0 && rowHeight != _rowHeight)
        {
            _rowHeight = rowHeight;
            StateHasChanged();     // the filler that rounds the grid out next pass uses the real height
        }

        // Zero or negative counts, and counts that did not change, skip re-chunking.
        if (cols == _cols || cols <= 0) return;
        _cols = cols;
        Chunk();
        StateHasChanged();
    });

    /// <summary>
    /// A change of roots reloads all media.
    /// </summary>
    protected override Task OnRootsChangedAsync() => ReloadAsync();
}
