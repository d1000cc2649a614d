/*
 * Holds the root page's library data, filter and selection state, and the handlers that change
 * them. Most handlers update filter or view fields and then call Regroup to rebuild what the grid
 * shows. PassesFilters combines the filters, each active one narrowing the result, and an empty
 * multi-select set means no restriction. Selection mode drives hiding and deleting, and favorite
 * and delete events from shared services come back through InvokeAsync. Dispose unsubscribes from
 * every service event it names, then detaches the grid script before releasing the .NET object
 * reference that script used.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Licensing;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Prinotor.Core.Model;

namespace Prinotor.Web.Components.Pages;

[Route("/")]
public partial class Photos : RootAwarePage
{
    /// <summary>
    /// The framework fills these before the component runs; default! only silences the nullable
    /// warning for that window.
    /// </summary>
    [Inject] private PremiumState PremiumUi { get; set; } = default!;
    [Inject] private LicenseService License { get; set; } = default!;
    [Inject] private IPlaces Places { get; set; } = default!;
    [Inject] private ProfileSession Who { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private UiPrefs Prefs { get; set; } = default!;
    [Inject] private AskContext Ask { get; set; } = default!;
    [Inject] private MoveService Moves { get; set; } = default!;
    [Inject] private CollectionService Collections { get; set; } = default!;
    [Inject] private HiddenService Hidden { get; set; } = default!;
    [Inject] private DeleteService Deleter { get; set; } = default!;
    [Inject] private TagService Tags { get; set; } = default!;
    [Inject] private InfoPanelState Info { get; set; } = default!;
    [Inject] private ProgressService Progress { get; set; } = default!;
    [Inject] private AnnotationService Notes { get; set; } = default!;
    [Inject] private WatchLaterService Later { get; set; } = default!;
    [Inject] private FavoriteService Favs { get; set; } = default!;
    [Inject] private IPeople Faces { get; set; } = default!;
    [Inject] private ISmartSearch Ai { get; set; } = default!;
    [Inject] private ViewerState Viewer { get; set; } = default!;
    [Inject] private PlayerState Player { get; set; } = default!;
    [Inject] private Downloader Dl { get; set; } = default!;

    /// <summary>
    /// Ids 0 and 1 are the values stored in _kinds and tested in PassesFilters; PassesFilters also
    /// tests id 2 for documents, which is not among these options.
    /// </summary>
    private IReadOnlyList<MultiSelect.Option> KindOptions { get; } =
        new[] { new MultiSelect.Option(0, "Photos"), new MultiSelect.Option(1, "Videos") };

    private IReadOnlyList<MediaCollection> _albums = Array.Empty<MediaCollection>();
    private bool _adding;
    private List<long> _albumOrder = new();

    /// <summary>
    /// _all is the full loaded set and everything else is derived from it; _shown is the display
    /// order that range selection, the viewer and the video queue all follow.
    /// </summary>
    private IReadOnlyList<MediaFile> _all = Array.Empty<MediaFile>();
    private List<MediaFile> _shown = new();
    private List<MediaFile> _filtered = new();
    private List<MediaFile[]> _rows = new();

    /// <summary>
    /// Keyed by file id; OnDeleted checks these keys to decide whether any deleted file is on
    /// screen and a repaint is needed.
    /// </summary>
    private Dictionary<long, int> _indexOf = new();
    private int _rowHeight = 262;

    private bool _scrubberDirty = true;
    private List<Folder> _folders = new();
    /// <summary>
    /// Per-file lookups keyed by file id; a file with no entry simply has no date, tags or people.
    /// </summary>
    private IReadOnlyDictionary<long, DateTime> _taken = new Dictionary<long, DateTime>();
    private IReadOnlyDictionary<long, IReadOnlyList<string>> _tags = new Dictionary<long, IReadOnlyList<string>>();
    private IReadOnlyDictionary<long, IReadOnlyList<string>> _names = new Dictionary<long, IReadOnlyList<string>>();
    private IReadOnlyList<Person> _people = Array.Empty<Person>();
    /// <summary>
    /// Person id to the set of file ids showing that person; the People filter treats a person
    /// missing here as matching nothing.
    /// </summary>
    private Dictionary<long, HashSet<long>> _personMedia = new();
    private readonly HashSet<long> _peopleSel = new();   // People filter
    private readonly HashSet<long> _tagSel = new();      // tags to filter by (any of)
    private IReadOnlyList<MultiSelect.Option> _tagOptions = Array.Empty<MultiSelect.Option>();
    /// <summary>
    /// Tag id to tag text; the tag filter compares this text, ignoring case, against a file's entry
    /// in _tags.
    /// </summary>
    private Dictionary<long, string> _tagNames = new();
    private IReadOnlyList<UserTag> _userTags = Array.Empty<UserTag>();
    private int _cols = 5;
    private string _search = "";
    private ParsedQuery _query = new("", Array.Empty<FieldTerm>());
    /// <summary>
    /// Structured field conditions; ActiveChips shows one removable chip for each.
    /// </summary>
    private readonly List<FieldTerm> _fieldTerms = new();
    private Dictionary<long, MediaAnnotation> _notes = new();     // per-file notes + custom fields
    private Dictionary<long, PlaybackProgress> _progress = new();
    private HashSet<long> _later = new();
    private HashSet<long> _favs = new();
    /// <summary>Multi-select checkbox lists: empty means "all".</summary>
    private readonly HashSet<long> _kinds = new();
    /// <summary>
    /// Library root ids to keep; empty means every root.
    /// </summary>
    private readonly HashSet<long> _roots = new();
    /// <summary>
    /// Ids of the selected files, used by hide and delete; it is cleared when selection mode is
    /// turned off.
    /// </summary>
    private readonly HashSet<long> _selected = new();
    private string _summary = "";
    private SortOrder _sort = SortOrder.Added;
    /// <summary>Status line shown after an action such as hide or delete.</summary>
    private string? _flash;

    private string? _placeCountry;
    private string? _placeCity;
    /// <summary>
    /// Open album id in the Albums view; null shows the album list.
    /// </summary>
    private long? _album;
    private ElementReference _grid;
    /// <summary>
    /// Released in Dispose, only after the grid script has been detached.
    /// </summary>
    private DotNetObjectReference<Photos>? _ref;
    private bool _finderOpen;
    private bool _watching;
    private bool _laterOnly;
    private bool _favOnly;
    private ViewMode _view;
    /// <summary>
    /// Folders view scope: the root and path being browsed, both null at the top level.
    /// </summary>
    private long? _fRoot;
    private string? _fPath;
    private bool _selecting;
    /// <summary>
    /// Last tile clicked in selection mode; a shift-click selects from here.
    /// </summary>
    private long? _anchor;

    /// <summary>
    /// Default slideshow: shuffled, with the other two settings passed as given.
    /// </summary>
    private SlideOptions _slideOpts = new(SlideOrder.Shuffle, 5, true);
    private static readonly (ViewMode Id, string Label)[] Views =
     { (ViewMode.All, "All"), (ViewMode.Folders, "Folders"), (ViewMode.Albums, "Albums"), (ViewMode.Places, "Places") };

    private static readonly (SortOrder Sort, string Label)[] SortLabels =
    {
        (SortOrder.Added, "Recently added"), (SortOrder.Newest, "Newest first"), (SortOrder.Oldest, "Oldest first"),
        (SortOrder.NameAsc, "Name A–Z"), (SortOrder.NameDesc, "Name Z–A"), (SortOrder.Largest, "Largest first")
    };

    private static readonly (SlideOrder Order, string Label, string Hint)[] SlideOrders =
    {
        (SlideOrder.Shuffle, "Shuffle", "A random order every time"),
        (SlideOrder.ByYear, "By year", "Year by year, oldest first, with a title for each year"),
        (SlideOrder.ByOccasion, "By occasion", "Folder by folder (e.g. Birthday Party), each in the order taken, with a title for each"),
        (SlideOrder.OldestTaken, "Oldest taken first", "By the date the photo was taken"),
        (SlideOrder.NewestTaken, "Newest taken first", "By the date the photo was taken"),
        (SlideOrder.RecentlyAdded, "Recently added", "The photos added to Prinotor most recently first"),
        (SlideOrder.OldestAdded, "Oldest added", "The photos added to Prinotor first")
    };

    private void StartAdding() => _adding = true;

    /// <summary>
    /// Smart search needs a license; without one the premium prompt opens and the finder stays
    /// closed.
    /// </summary>
    private void OpenFinder()
    {
        if (License.Has(Feature.SmartSearch)) { _finderOpen = true; return; }
        PremiumUi.Open(Feature.SmartSearch);
    }

    /// <summary>
    /// Each active filter can only reject, so the order of the checks does not change the result.
    /// Example with _kinds = {1}: a photo fails all three kind clauses and is rejected, while a
    /// video matches the second clause and goes on to the next check.
    /// </summary>
    private bool PassesFilters(MediaFile f)
    {
        if (_favOnly && !_favs.Contains(f.Id)) return false;
        if (_watching && !_progress.ContainsKey(f.Id)) return false;
        if (_laterOnly && !_later.Contains(f.Id)) return false;
        if (_kinds.Count > 0
            && !(_kinds.Contains(0) && f.Kind == MediaKind.Photo)
            && !(_kinds.Contains(1) && f.Kind == MediaKind.Video)
            && !(_kinds.Contains(2) && IsDocument(f)))
            return false;
        if (_roots.Count > 0 && !_roots.Contains(f.RootId)) return false;
        // People filter is any-of: the file passes if at least one selected person has it in their
        // media set.
        if (_peopleSel.Count > 0 && !_peopleSel.Any(p => _personMedia.GetValueOrDefault(p)?.Contains(f.Id) ?? false)) return false;
        if (_tagSel.Count > 0)
        {
            var tags = _tags.GetValueOrDefault(f.Id);
            // Tag filter is any-of by name; a file with no tag entry fails, and a selected tag id
            // missing from _tagNames can never match.
            if (tags == null || !_tagSel.Any(id => _tagNames.TryGetValue(id, out var name) && tags.Contains(name, StringComparer.OrdinalIgnoreCase)))
                return false;
        }
        return true;
    }

    private void OnSort(ChangeEventArgs e)
    {
        // An unparseable value keeps the current sort, but the grid is still regrouped.
        if (Enum.TryParse<SortOrder>(e.Value?.ToString(), out var sort)) _sort = sort;
        Regroup();
    }

    /// <summary>Every chip for the current filter, as (label, remove) pairs —
    /// rendered as removable pills so the filter state is visible.</summary>
    private List<(string Label, Action Remove)> ActiveChips()
    {
        // Each remove action only resets its own piece of state and does not call Regroup itself.
        // The ToList copies give each lambda its own value to remove.
        var chips = new List<(string, Action)>();
        if (_view == ViewMode.Folders) chips.Add((string.IsNullOrEmpty(_fPath) ? "View: Folders" : "Folder: " + _fPath, () => { _view = ViewMode.All; _fRoot = null; _fPath = null; }));
        if (_view == ViewMode.Albums) chips.Add((_album is long a ? "Album: " + AlbumName(a) : "View: Albums", () => { _view = ViewMode.All; _album = null; }));
        if (!string.IsNullOrWhiteSpace(_search)) chips.Add(("Search: “" + _search.Trim() + "”", () => _search = ""));
        foreach (var t in _fieldTerms.ToList()) chips.Add(("Field · " + AnnotationSearch.Format(t), () => _fieldTerms.Remove(t)));
        foreach (var k in _kinds.ToList()) chips.Add(("Type: " + KindOptions.First(o => o.Id == k).Text, () => _kinds.Remove(k)));
        foreach (var r in _roots.ToList()) chips.Add(("Library: " + (Roots.Get(r)?.Label ?? "?"), () => _roots.Remove(r)));
        foreach (var p in _peopleSel.ToList()) chips.Add(("Person: " + (_people.FirstOrDefault(x => x.Id == p)?.Name ?? "?"), () => _peopleSel.Remove(p)));
        foreach (var t in _tagSel.ToList()) chips.Add(("Tag: " + _tagNames.GetValueOrDefault(t, "?"), () => _tagSel.Remove(t)));
        if (_favOnly) chips.Add(("Favorites", () => _favOnly = false));
        if (_watching) chips.Add(("Watching: in progress", () => _watching = false));
        if (_laterOnly) chips.Add(("Watch later", () => _laterOnly = false));
        // Sort appears as a chip only when it differs from the default, Added.
        if (_sort != SortOrder.Added) chips.Add(("Sort: " + SortLabels.First(s => s.Sort == _sort).Label, () => _sort = SortOrder.Added));
        return chips;
    }

    private void ClearAll()
    {
        // Resets view, scope, search and every filter to their defaults; the selection is left as
        // it is.
        _view = ViewMode.All; _album = null; _fRoot = null; _fPath = null;
        _search = ""; _fieldTerms.Clear(); _kinds.Clear(); _roots.Clear(); _peopleSel.Clear(); _tagSel.Clear(); _favOnly = false; _watching = false; _laterOnly = false; _sort = SortOrder.Added;
        Regroup();
    }

    private void SetView(ViewMode v)
    {
        // Places is a Premium view.
        if (v == ViewMode.Places && !License.Has(Feature.Places))
        { PremiumUi.Open(Feature.Places); return; }
        // Switching view drops any album, folder or place scope, so the new mode starts from the
        // whole library.
        _view = v; _album = null; _fRoot = null; _fPath = null; _placeCountry = _placeCity = null;
        Regroup();       // show the whole library again under the new mode
    }

    /// <summary>Change folder (Folders view): the root that contains the folder and the
    /// folder to look inside, then regroup over that scope.</summary>
    private void Navigate(long? root, string? folder)
    {
        _fRoot = root; _fPath = folder;
        Regroup();
    }

    /// <summary>
    /// Precedence: an album wins over a place, and a place over a folder path.
    /// </summary>
    private void OpenFolder(Folder f)
    {
        // A row may stand for an album or a place; open what it stands for.
        if (f.Album is { } a) OpenAlbum(a);
        else if (f.Country is { } country) OpenPlace(country, f.City);
        else Navigate(f.Root, f.Path);
    }

    private string Tooltip(MediaFile f)
    {
        var tags = _tags.GetValueOrDefault(f.Id);
        var people = _names.GetValueOrDefault(f.Id);
        var note = _notes.GetValueOrDefault(f.Id);
        // Builds the tile tooltip line by line, with the location first. Notes longer than 140
        // characters are cut: a 200-character note shows its first 140 and an ellipsis.
        return Roots.Location(f)
            + (people is { Count: > 0 } ? "\nPeople: " + string.Join(", ", people) : "")
            + (tags is { Count: > 0 } ? "\nContains: " + string.Join(", ", tags) : "")
            + (string.IsNullOrEmpty(note?.Note) ? "" : "\nNote: " + (note!.Note!.Length > 140 ? note.Note[..140] + "…" : note.Note))
            + (note?.Fields is { Count: > 0 } fs ? "\n" + string.Join("\n", fs.Select(x => x.Name + ": " + x.Value)) : "");
    }

    private void Click(MediaFile f, MouseEventArgs e)
    {
        // A shift/ctrl/cmd click starts selection mode; a plain click opens the file.
        if (!_selecting && (e.ShiftKey || e.CtrlKey || e.MetaKey)) { _selecting = true; _flash = null; }

        // In selection mode a click never opens the file.
        if (_selecting)
        {
            // Shift-click extends a selection: everything shown between
            // the last clicked tile and this one. Ctrl/cmd-click just toggles.
            if (e.ShiftKey && _anchor is long from && SelectRange(from, f.Id)) return;
            // Add returns false when the id is already selected, so the second click on a tile
            // deselects it.
            if (!_selected.Add(f.Id)) _selected.Remove(f.Id);
            _anchor = f.Id;
            return;
        }

        // Documents and videos have their own openers; anything else goes to the viewer with the
        // whole shown list so it can page through in grid order.
        if (f.Kind == MediaKind.Document) OpenDocument(f);
        else if (f.Kind == MediaKind.Video) PlayVideo(f);
        else Viewer.Open(_shown, f, PlayVideo);
    }

    /// <summary>Play one video in the global <see cref="PlayerState"/> player, queued with
    /// the other videos shown, in the grid's order.</summary>
    private void PlayVideo(MediaFile f)
    {
        var queue = _shown.Where(i => i.Kind == MediaKind.Video).ToList();
        // If the file is not in the queue, FindIndex returns -1, which Math.Max turns into 0 so
        // playback starts with the first video.
        Player.Play(queue, Math.Max(0, queue.FindIndex(v => v.Id == f.Id)));
    }

    /// <summary>Selects everything from <paramref name="from"/> to <paramref name="to"/>
    /// in the grid's current display order (false if either isn't shown).</summary>
    private bool SelectRange(long from, long to)
    {
        // Works in either direction and includes both ends: from index 7 to index 3 selects
        // indices 3 to 7. Nothing outside the range is deselected.
        var i0 = _shown.FindIndex(x => x.Id == from);
        var i1 = _shown.FindIndex(x => x.Id == to);
        if (i0 < 0 || i1 < 0) return false;
        for (var i = Math.Min(i0, i1); i <= Math.Max(i0, i1); i++) _selected.Add(_shown[i].Id);
        // The anchor moves to the tile just clicked, so the next shift-click extends from here.
        _anchor = to;
        return true;
    }

    private void ToggleSelecting()
    {
        _selecting = !_selecting;
        _flash = null;   // results from the last selection no longer describe it
        // Leaving selection mode drops the whole selection.
        if (!_selecting) _selected.Clear();
    }

    /// <summary>Hide the selected files after a confirmation: they disappear from everywhere
    /// in Prinotor and are never shown, previewed or played. Reversible in Settings › Hidden;
    /// the files stay on disk and backups include them.</summary>
    private async Task HideSelectedAsync()
    {
        // Selected files that HiddenService.CanHide rejects are left out without notice; if none
        // remain, no prompt is shown.
        var files = _all.Where(f => _selected.Contains(f.Id) && HiddenService.CanHide(f)).ToList(); if (files.Count == 0) return;
        var what = files.Count == 1 ? "“" + files[0].FileName + "”" : $"these {files.Count} photos and videos";
        // Uses the browser's confirm dialog; cancelling leaves the selection and the grid
        // unchanged.
        if (!await JS.InvokeAsync<bool>("confirm",
                $"Hide {what}?\n\nThey disappear from everywhere in Prinotor and are never shown, previewed or played. " +
                "They're listed (by name only) in Settings › Hidden, where you can unhide them.\n\n" +
                "The files stay where they are on disk, and backups still include them."))
            return;
        var n = this.Hidden.Hide(files);
        // The hidden files are removed from _all locally. The count in the message is the
        // service's result, not files.Count.
        _all = _all.Except(files).ToList(); Regroup();
        _selected.Clear(); _flash = $"Hid {n} file(s). They're in Settings › Hidden.";
    }

    /// <summary>Move the selected files to Recently deleted, after a confirmation that
    /// states the consequence.</summary>
    private async Task DeleteSelectedAsync()
    {
        // Unlike hide, this does not prune _all; the grid drops the files when the Deleter.Deleted
        // event reaches OnDeleted.
        var files = _all.Where(f => _selected.Contains(f.Id)).ToList();
        if (files.Count == 0) return;
        var what = files.Count == 1 ? "“" + files[0].FileName + "”" : $"these {files.Count} files";
        if (!await JS.InvokeAsync<bool>("confirm",
                $"Delete {what}?\n\nThey go to Recently deleted (in Settings), so you can restore them. " +
                "Their notes, tags and other details in Prinotor are removed."))
            return;
        var outcome = Deleter.Delete(files);
        _selected.Clear();
        _flash = outcome.Summary;
    }

    /// <summary>A delete happened: the grid drops the deleted files.</summary>
    private void OnDeleted(IReadOnlyCollection<long> ids)
        => InvokeAsync(() =>
        {
            // InvokeAsync runs this on the component's renderer context. _all is always pruned,
            // but the regroup and repaint are skipped when no deleted id is on screen.
            _all = _all.Where(f => !ids.Contains(f.Id)).ToList();
            if (!ids.Any(_indexOf.ContainsKey)) return;   // nothing shown here → no paint
            Regroup();
            StateHasChanged();
        });

    /// <summary>A favorite changed somewhere (this tab's button or another's): keep the
    /// Favorites-only filter in step.</summary>
    private void OnFavoriteChanged(long id, bool on)
        => InvokeAsync(() =>
        {
            // The current state is read from Favs rather than taken from the event argument.
            if (Favs.IsFavorite(id)) _favs.Add(id); else _favs.Remove(id);
            // Only the Favorites-only view changes membership when a favorite flips; otherwise a
            // repaint is enough.
            if (_favOnly) Regroup();
            StateHasChanged();
        });

    /// <summary>
    /// _favs is not touched here; it updates when Favs raises Changed and OnFavoriteChanged runs.
    /// </summary>
    private void ToggleFav(MediaFile f) => Favs.Toggle(f.Id);

    private void ToggleFavOnly()
    {
        _favOnly = !_favOnly;
        Regroup();
    }

    public override void Dispose()
    {
        base.Dispose();
        // Unsubscribing keeps the shared services from calling into this page after it is
        // disposed.
        Favs.Changed -= OnFavoriteChanged;
        Later.Changed -= OnLaterChanged;
        Notes.Changed -= OnNotesChanged;
        Progress.Changed -= OnProgressChanged;
        Info.Changed -= OnInfoChanged;
        Tags.Changed -= OnTagsChanged;
        Deleter.Deleted -= OnDeleted;
        Moves.Moved -= OnMoved;
        Collections.Changed -= OnCollectionsChanged;
        Places.Changed -= OnPlacesChanged;
        // Captured into a local so the continuation disposes the reference that existed at
        // teardown.
        var jsRef = _ref;
        // Detach the grid's script first, then release the .NET reference.
        UnobserveAsync().ContinueWith(
            _ => jsRef?.Dispose(),
            TaskScheduler.Default);
    }

    /// <summary>Detach the grid's script at teardown (best effort).</summary>
    private async Task UnobserveAsync()
    {
        // Only these exceptions are swallowed, since the page or circuit may already be gone; any
        // other error faults the task, and the continuation still releases the reference.
        try { await JS.InvokeVoidAsync("prinotor.photoGrid.detach", _grid); }
        catch (Exception e) when (e is JSException or JSDisconnectedException or TaskCanceledException or ObjectDisposedException) { }
    }
}
