/*
 * Lists the catalog's documents as a virtualized table or a paged thumbnail grid. The list can be
 * narrowed by full-text search, type, library, tag, favorites and hand-made folders, and a user
 * with change rights can tick rows and act on them. ReloadAsync pulls documents, notes, tags and
 * favorites into fields, SearchTextAsync fills the hit map for the current words, and Regroup is
 * called after each change of state. Service events are subscribed in OnInitializedAsync and
 * removed in Dispose, and each handler goes back through InvokeAsync. The chosen view is stored
 * through UiPrefs and restored before the first load unless a tag arrives in the query string.
 */
using Prinotor.Core;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using Prinotor.Web;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;

namespace Prinotor.Web.Components.Pages;

/// <summary>
/// Every document (PDF, Word, spreadsheet, e-book, plain text), shown as a list or as thumbnails, with
/// folders of your own, filters by type, library, tag and favorites, and a selection to act on.
///
/// It also searches <b>inside</b> the documents: the text <see cref="DocumentIndexer"/> reads from them
/// is searched along with their names.
/// </summary>
[Route("/documents")]
public partial class Documents : RootAwarePage
{
    /// <summary>
    /// Added is the default the page falls back to; BestMatch is switched on by OnSearch while
    /// there are words in the box.
    /// </summary>
    private enum DocSort { Newest, Oldest, NameAsc, Largest, BestMatch, Added }

    /// <summary>
    /// Dropdown entries in display order. ActiveChips looks up the current sort's label here with
    /// First, so every DocSort value needs an entry.
    /// </summary>
    private static readonly (DocSort Sort, string Label)[] SortLabels =
    [
        (DocSort.Added, "Recently added"),
        (DocSort.Newest, "Newest first"),
        (DocSort.Oldest, "Oldest first"),
        (DocSort.NameAsc, "Name A–Z"),
        (DocSort.Largest, "Largest first"),
        (DocSort.BestMatch, "Best match")
    ];

    /// <summary>The kinds of document and the extensions that make one of each, in the order the chips
    /// appear. "Type" is an extension in practice: a .docm, an .fb2 and a .mobi are not a Word document
    /// or an e-book, so they fall to "Other" instead of pretending.</summary>
    private static readonly (long Id, string Label, string[] Extensions)[] TypeGroups =
    [
        (1, "PDF", [".pdf"]),
        (2, "Word", [".doc", ".docx", ".odt", ".rtf", ".pages"]),
        (3, "Excel", [".xls", ".xlsx", ".ods", ".csv", ".numbers"]),
        (4, "PowerPoint", [".ppt", ".pptx", ".odp", ".key"]),
        (5, "Text", [".txt", ".md", ".log", ".json", ".xml"]),
        (6, "Web & e-books", [".htm", ".html", ".epub"])
    ];

    /// <summary>One document plus the search's snippet and rank for it, so the table can draw both
    /// straight from <see cref="Rows"/>.</summary>
    private sealed record Row(MediaFile File, string? Snippet, double Rank);

    /// <summary>The view kept between visits.</summary>
    private sealed record SavedView(string? Search, List<long>? Types, List<long>? Tags, List<long>? Roots,
        bool FavOnly, DocSort Sort, bool FolderView, long? Folder, bool Grid = false, bool SortChosen = false);

    /// <summary>
    /// Every document ReloadAsync loaded: kind Document only, with missing files excluded.
    /// OnDeleted prunes it without going back to the catalog.
    /// </summary>
    private IReadOnlyList<MediaFile> _all = [];
    /// <summary>
    /// The rows currently shown, each with its search snippet and rank. The grid reads this list
    /// directly, while the table reads it through Rows.
    /// </summary>
    private List<Row> _shown = [];
    /// <summary>
    /// Column-header sort state shared by every SortTh header and applied by Rows. OnSort clears it
    /// when a sort is picked from the dropdown.
    /// </summary>
    private readonly TableSort _cols = new("size", "date");
    /// <summary>
    /// How many thumbnails the grid draws. ShowMore raises it by 120 each time, so 300 matches show
    /// as 120, then 240, then all 300.
    /// </summary>
    private int _gridLimit = 120;

    /// <summary>
    /// Raw text of the search box. AnnotationSearch.Parse takes out the free-text part before the
    /// full-text query runs.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// Selected type-group ids: 1 to 6 from TypeGroups, or 9 for Other.
    /// </summary>
    private readonly HashSet<long> _types = new();
    /// <summary>
    /// Selected tag ids, matched against a document's tag names through _tagNames.
    /// </summary>
    private readonly HashSet<long> _tagSel = new();
    /// <summary>
    /// Selected library root ids, compared with MediaFile.RootId.
    /// </summary>
    private readonly HashSet<long> _roots = new();
    private DocSort _sort = DocSort.Added;
    /// <summary>
    /// Tag chips for the filter panel. Only tags that are on at least one loaded document appear,
    /// with that count as the hint.
    /// </summary>
    private IReadOnlyList<MultiSelect.Option> _tagOptions = [];
    /// <summary>
    /// Maps tag id to name for the chips in _tagOptions. An id missing here is dropped from _tagSel
    /// on reload.
    /// </summary>
    private Dictionary<long, string> _tagNames = new();
    /// <summary>
    /// Tag names for each media id, as GetAllMediaTags returned them.
    /// </summary>
    private Dictionary<long, List<string>> _tags = new();
    private Dictionary<long, MediaAnnotation> _notes = new();
    private HashSet<long> _favs = new();
    /// <summary>
    /// Full-text hits keyed by media id, answering the words held in _hitsFor.
    /// </summary>
    private Dictionary<long, DocumentHit> _hits = new();
    /// <summary>
    /// The parsed search text that _hits answers. SearchTextAsync skips the query when the new text
    /// equals it, so reload and index progress set it to "\0" to keep that comparison from
    /// skipping.
    /// </summary>
    private string _hitsFor = "";
    private IReadOnlyList<MediaCollection> _folders = [];
    /// <summary>
    /// Media ids of the open folder in the folder's own order; empty when no folder is open.
    /// </summary>
    private List<long> _folderOrder = [];

    private bool _adding;
    private bool _loaded;
    private bool _hasDocs;
    private bool _favOnly;
    /// <summary>
    /// True only while the current BestMatch sort was set by typing. Clearing the search can then
    /// restore Recently added without undoing a sort the user picked.
    /// </summary>
    private bool _autoBest;
    private bool _folderView;
    /// <summary>
    /// Id of the folder open in folder view; null shows the folder tiles instead.
    /// </summary>
    private long? _folder;

    private readonly HashSet<long> _selected = new();
    private bool _selecting;
    /// <summary>
    /// Media id of the row toggled last, which starts the next Shift-click range.
    /// </summary>
    private long? _anchor;
    /// <summary>
    /// Message shown in the select bar after an action. ToggleSelecting clears it.
    /// </summary>
    private string? _flash;
    private string _summary = "";
    /// <summary>
    /// Indexer progress as of the last reload or index event. SetSummary and the reading pill both
    /// read it.
    /// </summary>
    private DocumentIndexStatus _status = new(0, 0, 0);
    /// <summary>
    /// Token of the pending debounced search. Each keystroke cancels the previous one.
    /// </summary>
    private CancellationTokenSource? _debounce;
    private bool _grid;   // false: list; true: thumbnails.
    /// <summary>
    /// Set during RestoreView. SaveView does nothing while it is true.
    /// </summary>
    private bool _restoring;
    /// <summary>
    /// When index progress last started a fresh text search. OnIndexerChanged waits three seconds
    /// between such searches.
    /// </summary>
    private DateTime _lastIndexRefresh;
    /// <summary>
    /// Sends row keys for the table or the grid element after each render. Dispose detaches it from
    /// both elements.
    /// </summary>
    private readonly ScrubberFeed _scrubber = new();
    /// <summary>
    /// Captured by RenderTable and RenderGrid so the scrubber and Dispose can address the element
    /// in use.
    /// </summary>
    private ElementReference _tableEl;
    private ElementReference _thumbEl;

    /// <summary>Arrive filtered to one tag: /documents?tag=Taxes, a tag chip being a link. Applied once
    /// the tags exist to match (OnParametersSet), so the page never sits on an unknown one.</summary>
    [SupplyParameterFromQuery(Name = "tag")] public string? TagParam { get; set; }

    /// <summary>
    /// CanChange gates every control that changes anything: Add, Select, the row checkboxes, folder
    /// rename and delete, and New folder.
    /// </summary>
    [Inject] private ProfileSession Who { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private UiPrefs Prefs { get; set; } = null!;
    [Inject] private DocumentIndexer Indexer { get; set; } = null!;
    [Inject] private InfoPanelState Info { get; set; } = null!;
    [Inject] private CollectionService Collections { get; set; } = null!;
    [Inject] private HiddenService Hidden { get; set; } = null!;
    [Inject] private DeleteService Deleter { get; set; } = null!;
    [Inject] private TagService Tags { get; set; } = null!;
    [Inject] private FavoriteService Favs { get; set; } = null!;
    [Inject] private AnnotationService Notes { get; set; } = null!;
    [Inject] private Downloader Dl { get; set; } = null!;

    // ---------------- layout ----------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed for each call site so Blazor's diff can match frames between
        // renders. The helpers take a base number and add offsets to it, which is why callers
        // leave gaps.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Documents · Prinotor")));
        builder.CloseComponent();

        // The top block holds the header, the toolbar, the active-filter chips, breadcrumbs in
        // folder view, and the selection bar while selecting or while a flash message is set.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "list-top");
        RenderHeader(builder);
        RenderToolbar(builder);
        RenderChips(builder);
        if (_folderView) RenderCrumbs(builder);
        if (_selecting || _flash != null) RenderSelectBar(builder);
        builder.CloseElement();

        // Waits for the first load: until then _hasDocs is still false, and the empty-library
        // screen would flash up.
        if (!_hasDocs && _loaded)
        {
            builder.OpenComponent<EmptyLibrary>(311);
            builder.AddComponentParameter(312, "What", "documents");
            builder.AddComponentParameter(313, "IconName", "file");
            builder.AddComponentParameter(314, "Color", "#3b82f6");
            builder.CloseComponent();
        }

        // Folder view with no folder open shows tiles in place of documents. Once a folder is
        // opened, rendering falls through to the list or grid.
        if (_folderView && _folder == null)
        {
            RenderFolderTiles(builder);
        }
        else
        {
            // The no-match note needs documents to exist at all, since EmptyLibrary already covers
            // the case of none. Its wording differs in folder view.
            if (_loaded && _shown.Count == 0 && _hasDocs)
            {
                builder.OpenElement(339, "div");
                builder.AddAttribute(340, "class", "empty");
                builder.AddContent(341, _folderView
                    ? "This folder is empty. Select documents in All documents and choose Add to folder…"
                    : "No documents match.");
                builder.CloseElement();
            }
            if (_grid) RenderGrid(builder); else RenderTable(builder);
        }

        // The Add dialog is always in the tree and is shown or hidden by _adding, which its
        // OnClose resets.
        builder.OpenComponent<AddContentDialog>(556);
        builder.AddComponentParameter(557, "Visible", _adding);
        builder.AddComponentParameter(558, "Library", LibraryKind.Documents);
        builder.AddComponentParameter(559, "Title", "Documents");
        builder.AddComponentParameter(560, "OnClose", EventCallback.Factory.Create(this, () => _adding = false));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders an Icon using sequence numbers seq to seq+3, the last only when a CSS class is
    /// given. Callers continue numbering past them.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int seq, string name, int size, string? cssClass = null)
    {
        builder.OpenComponent<Icon>(seq);
        builder.AddComponentParameter(seq + 1, "Name", name);
        builder.AddComponentParameter(seq + 2, "Size", size);
        if (cssClass != null) builder.AddComponentParameter(seq + 3, "Class", cssClass);
        builder.CloseComponent();
    }

    /// <summary>
    /// Title and summary line with a refresh button, then the actions: a reading pill while the
    /// indexer works, Add (hidden while selecting) and the Select/Done toggle.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "page-head photos-head");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "photos-title");
        builder.AddMarkupContent(10, "<h1>Documents</h1>");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "muted small summary-line");
        builder.AddContent(13, _summary);
        builder.AddContent(14, " ");
        builder.OpenComponent<RefreshButton>(15);
        builder.AddComponentParameter(16, "Library", (LibraryKind?)LibraryKind.Documents);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "head-actions");
        // A non-null Indexer.Current is taken to mean reading is under way. The pill's counts come
        // from _status as it stood at the last reload or index event.
        if (Indexer.Current != null)
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "pill doc-reading");
            builder.AddAttribute(22, "title", "Reading the text inside documents so you can search it");
            AddIcon(builder, 23, "refresh", 12);
            builder.AddContent(26, $" Reading {_status.Read} / {_status.Total}…");
            builder.CloseElement();
        }
        // Add is hidden while selecting, so only the select bar's actions are on offer.
        if (!_selecting && Who.CanChange)
        {
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "btn");
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _adding = true));
            builder.AddAttribute(34, "title", "Copy new documents in, from this device or a folder");
            AddIcon(builder, 35, "plus", 14);
            builder.AddContent(38, " Add");
            builder.CloseElement();
        }
        if (Who.CanChange)
        {
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "class", "btn " + (_selecting ? "primary" : ""));
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSelecting));
            builder.AddAttribute(42, "title", "Tick documents to put them in a folder, tag or delete them");
            AddIcon(builder, 43, "check", 14);
            builder.AddContent(46, " ");
            builder.AddContent(47, _selecting ? "Done" : "Select");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Toolbar: the All/Folders switch, the search box, the filter panel button, the
    /// list/thumbnails switch and the sort dropdown.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "toolbar photos-bar");

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "segmented");
        builder.AddAttribute(53, "role", "tablist");
        builder.OpenElement(54, "button");
        builder.AddAttribute(55, "class", _folderView ? "" : "active");
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFolderView(false)));
        builder.AddContent(57, "All");
        builder.CloseElement();
        builder.OpenElement(59, "button");
        builder.AddAttribute(60, "class", _folderView ? "active" : "");
        builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFolderView(true)));
        builder.AddContent(62, "Folders");
        // The count appears only when folders exist, e.g. "Folders (3)".
        builder.AddContent(63, _folders.Count > 0 ? $" ({_folders.Count})" : "");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(65, "label");
        builder.AddAttribute(66, "class", "search grow-search");
        AddIcon(builder, 67, "search", 16);
        builder.OpenElement(71, "input");
        builder.AddAttribute(72, "placeholder", "Search names and the text inside documents…");
        builder.AddAttribute(73, "title", "Finds documents whose name, notes, tags or text contain all the words. \"Quoted words\" match an exact phrase. field:value searches a custom field.");
        builder.AddAttribute(74, "value", _search);
        // oninput, not onchange, so every keystroke reaches OnSearch, which debounces it.
        builder.AddAttribute(75, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearch));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<FiltersButton>(77);
        builder.AddComponentParameter(78, "Count", FilterCount);
        builder.AddComponentParameter(79, "OnClear", EventCallback.Factory.Create(this, ClearFilters));
        builder.AddComponentParameter(80, "Title", "Type, favorites, library and tags");
        // The panel's content is this page's RenderFilters method, converted to a RenderFragment.
        builder.AddComponentParameter(81, "ChildContent", (RenderFragment)RenderFilters);
        builder.CloseComponent();

        builder.OpenElement(143, "div");
        builder.AddAttribute(144, "class", "segmented view-switch");
        builder.AddAttribute(145, "title", "How to show documents");
        builder.OpenElement(146, "button");
        builder.AddAttribute(147, "class", _grid ? "" : "active");
        builder.AddAttribute(148, "title", "List");
        builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetGrid(false)));
        AddIcon(builder, 150, "list", 15);
        builder.CloseElement();
        builder.OpenElement(154, "button");
        builder.AddAttribute(155, "class", _grid ? "active" : "");
        builder.AddAttribute(156, "title", "Thumbnails");
        builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetGrid(true)));
        AddIcon(builder, 158, "grid", 15);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(162, "label");
        builder.AddAttribute(163, "class", "sort-pick");
        builder.AddAttribute(164, "title", "Sort");
        AddIcon(builder, 165, "down", 14);
        builder.OpenElement(169, "select");
        // The dropdown looks set whenever the sort differs from the default Recently added.
        builder.AddAttribute(170, "class", _sort != DocSort.Added ? "has-value" : "");
        // The enum is rendered as its name, which matches the option values below. OnSort parses
        // the name back.
        builder.AddAttribute(171, "value", _sort);
        builder.AddAttribute(172, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSort));
        builder.AddAttribute(173, "title", "Sort");
        foreach (var (sort, label) in SortLabels)
        {
            builder.OpenElement(174, "option");
            builder.AddAttribute(175, "value", sort);
            builder.AddContent(176, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Filter panel with a favorites toggle, type chips with counts, library chips and tag chips.
    /// Every chip flips its id in the matching set through Flip.
    /// </summary>
    private void RenderFilters(RenderTreeBuilder b)
    {
        b.OpenElement(82, "section");
        b.AddMarkupContent(83, "<h3>Show</h3>");
        b.OpenElement(84, "div");
        b.AddAttribute(85, "class", "filter-chips");
        b.OpenElement(86, "button");
        b.AddAttribute(87, "type", "button");
        b.AddAttribute(88, "class", "pick-chip fav " + (_favOnly ? "on" : ""));
        b.AddAttribute(89, "title", "Favorites only");
        b.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFav));
        AddIcon(b, 91, "heart", 13, _favOnly ? "filled" : "");
        b.AddContent(95, " Favorites");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(97, "section");
        b.AddMarkupContent(98, "<h3>Type</h3>");
        b.OpenElement(99, "div");
        b.AddAttribute(100, "class", "filter-chips");
        foreach (var o in TypeOptions) AddPickChip(b, 101, o, _types, "file");
        b.CloseElement();
        b.CloseElement();

        // The library section appears when there is more than one library, or when a library
        // filter is already on, so it can still be turned off.
        if (LibraryOptions.Count > 1 || _roots.Count > 0)
        {
            b.OpenElement(113, "section");
            b.AddMarkupContent(114, "<h3>Library</h3>");
            b.OpenElement(115, "div");
            b.AddAttribute(116, "class", "filter-chips");
            foreach (var o in LibraryOptions) AddPickChip(b, 117, o, _roots, null);
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(125, "section");
        b.AddMarkupContent(126, "<h3>Tags <a class=\"small\" href=\"tags\">Manage</a></h3>");
        // Empty when no loaded document carries any tag, because _tagOptions lists only tags in
        // use.
        if (_tagOptions.Count == 0)
        {
            b.AddMarkupContent(127, "<p class=\"muted small\">No tagged documents yet.</p>");
        }
        else
        {
            b.OpenElement(128, "div");
            b.AddAttribute(129, "class", "filter-chips scroll");
            foreach (var o in _tagOptions) AddPickChip(b, 130, o, _tagSel, "tag");
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Draws one toggle chip for an option, using sequence offsets seq to seq+12; the optional icon
    /// takes seq+4 to seq+7.
    /// </summary>
    private void AddPickChip(RenderTreeBuilder b, int seq, MultiSelect.Option o, HashSet<long> set, string? icon)
    {
        b.OpenElement(seq, "button");
        b.AddAttribute(seq + 1, "type", "button");
        b.AddAttribute(seq + 2, "class", "pick-chip " + (set.Contains(o.Id) ? "on" : ""));
        // The lambda captures both the set and the id, so this one method serves types, libraries
        // and tags.
        b.AddAttribute(seq + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Flip(set, o.Id)));
        if (icon != null)
        {
            AddIcon(b, seq + 4, icon, 12);
            b.AddContent(seq + 8, " ");
        }
        b.AddContent(seq + 9, o.Text);
        // The hint carries the count for types and tags, or "offline" for a library.
        if (o.Hint != null)
        {
            b.OpenElement(seq + 10, "span");
            b.AddAttribute(seq + 11, "class", "muted");
            b.AddContent(seq + 12, o.Hint);
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Chip bar of everything narrowing the list. Each ✕ runs that chip's own remove action and
    /// then Regroup, because the actions only change fields.
    /// </summary>
    private void RenderChips(RenderTreeBuilder builder)
    {
        // An empty list means nothing narrows the view, so no bar is drawn.
        var chips = ActiveChips();
        if (chips.Count == 0) return;
        builder.OpenElement(177, "div");
        builder.AddAttribute(178, "class", "chip-bar");
        foreach (var (label, remove) in chips)
        {
            builder.OpenElement(179, "span");
            builder.AddAttribute(180, "class", "filter-chip");
            builder.AddContent(181, label);
            builder.OpenElement(182, "button");
            builder.AddAttribute(183, "type", "button");
            builder.AddAttribute(184, "title", "Remove");
            builder.AddAttribute(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { remove(); Regroup(); }));
            AddIcon(builder, 186, "x", 12);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(189, "button");
        builder.AddAttribute(190, "class", "link-btn small");
        builder.AddAttribute(191, "type", "button");
        builder.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAll));
        builder.AddContent(193, "Clear all");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Breadcrumbs: Folders goes back to the tiles. An open folder adds its name and, for users who
    /// may change things, rename and delete buttons.
    /// </summary>
    private void RenderCrumbs(RenderTreeBuilder builder)
    {
        builder.OpenElement(194, "div");
        builder.AddAttribute(195, "class", "crumbs");
        builder.OpenElement(196, "button");
        builder.AddAttribute(197, "class", "link-btn");
        builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFolder(null)));
        builder.AddContent(199, "Folders");
        builder.CloseElement();
        if (_folder is { } open)
        {
            AddIcon(builder, 200, "right", 14);
            builder.OpenElement(204, "span");
            builder.AddContent(205, FolderName(open));
            builder.CloseElement();
            if (Who.CanChange)
            {
                builder.OpenElement(206, "button");
                builder.AddAttribute(207, "class", "icon-btn small");
                builder.AddAttribute(208, "title", "Rename folder");
                builder.AddAttribute(209, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RenameFolderAsync));
                AddIcon(builder, 210, "edit", 14);
                builder.CloseElement();
                builder.OpenElement(214, "button");
                builder.AddAttribute(215, "class", "icon-btn small danger-hover");
                builder.AddAttribute(216, "title", "Delete folder (the documents stay)");
                builder.AddAttribute(217, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteFolderAsync));
                AddIcon(builder, 218, "trash", 14);
                builder.CloseElement();
            }
        }
        builder.AddMarkupContent(221, "<span class=\"spacer\"></span>");
        // New folder is offered only at tile level, with no folder open.
        if (_folder == null && Who.CanChange)
        {
            builder.OpenElement(222, "button");
            builder.AddAttribute(223, "class", "btn small primary");
            builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewFolderAsync));
            AddIcon(builder, 225, "plus", 14);
            builder.AddContent(228, " New folder");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Selection bar with the ticked count, folder, tag, download, hide and delete actions, and the
    /// flash message. It is also drawn outside selection mode just to show a flash.
    /// </summary>
    private void RenderSelectBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(229, "div");
        builder.AddAttribute(230, "class", "toolbar sub " + (_selecting ? "select-bar" : ""));
        if (_selecting)
        {
            // Every action is disabled while nothing is ticked, and Clear appears only once
            // something is.
            var none = _selected.Count == 0;
            builder.OpenElement(231, "span");
            builder.AddAttribute(232, "class", "muted small");
            builder.AddContent(233, _selected.Count);
            builder.AddContent(234, " selected");
            builder.AddMarkupContent(235, "<span class=\"mouse-hint\"> · Shift+click selects a range</span>");
            builder.CloseElement();

            builder.OpenElement(237, "select");
            // The value "" keeps the placeholder as the visible choice. AddToFolderAsync reads
            // "new" as create-a-folder and any other value as a folder id.
            builder.AddAttribute(238, "value", "");
            builder.AddAttribute(239, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, AddToFolderAsync));
            builder.AddAttribute(240, "disabled", none);
            builder.AddAttribute(241, "title", "Put the selected documents in a folder");
            builder.OpenElement(242, "option");
            builder.AddAttribute(243, "value", "");
            builder.AddContent(244, "Add to folder…");
            builder.CloseElement();
            foreach (var folder in _folders)
            {
                builder.OpenElement(245, "option");
                builder.AddAttribute(246, "value", folder.Id);
                builder.AddContent(247, folder.Name);
                builder.CloseElement();
            }
            builder.OpenElement(248, "option");
            builder.AddAttribute(249, "value", "new");
            builder.AddContent(250, "+ New folder…");
            builder.CloseElement();
            builder.CloseElement();

            // Offered only inside an open folder, the one RemoveFromFolder acts on.
            if (_folderView && _folder != null)
            {
                builder.OpenElement(251, "button");
                builder.AddAttribute(252, "class", "btn small");
                builder.AddAttribute(253, "disabled", none);
                builder.AddAttribute(254, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveFromFolder));
                builder.AddContent(255, "Remove from folder");
                builder.CloseElement();
            }

            builder.OpenElement(256, "select");
            builder.AddAttribute(257, "value", "");
            builder.AddAttribute(258, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, TagSelectedAsync));
            builder.AddAttribute(259, "disabled", none);
            builder.AddAttribute(260, "title", "Tag the selected documents");
            builder.OpenElement(261, "option");
            builder.AddAttribute(262, "value", "");
            builder.AddContent(263, "Tag…");
            builder.CloseElement();
            // Tags are read from TagService on each render, so a new tag appears here without a
            // reload.
            foreach (var t in Tags.Mine())
            {
                builder.OpenElement(264, "option");
                builder.AddAttribute(265, "value", t.Id);
                builder.AddContent(266, t.Name);
                builder.CloseElement();
            }
            builder.OpenElement(267, "option");
            builder.AddAttribute(268, "value", "new");
            builder.AddContent(269, "+ New tag…");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(271, "button");
            builder.AddAttribute(272, "class", "btn small");
            builder.AddAttribute(273, "disabled", none);
            builder.AddAttribute(274, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadSelectedAsync));
            builder.AddAttribute(275, "title", "Save a copy of the selected documents to your Downloads folder (several come as one zip)");
            AddIcon(builder, 276, "download", 14);
            builder.AddContent(279, " Download");
            builder.CloseElement();

            builder.OpenElement(281, "button");
            builder.AddAttribute(282, "class", "btn small owner-only");
            builder.AddAttribute(283, "disabled", none);
            builder.AddAttribute(284, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideSelectedAsync));
            builder.AddAttribute(285, "title", "Hide them: never shown or opened; listed only in Settings › Hidden");
            AddIcon(builder, 286, "lock", 14);
            builder.AddContent(289, " Hide");
            builder.CloseElement();

            builder.OpenElement(291, "button");
            builder.AddAttribute(292, "class", "btn small danger owner-only");
            builder.AddAttribute(293, "disabled", none);
            builder.AddAttribute(294, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSelectedAsync));
            AddIcon(builder, 295, "trash", 14);
            builder.AddContent(298, " Delete");
            builder.CloseElement();

            if (_selected.Count > 0)
            {
                builder.OpenElement(299, "button");
                builder.AddAttribute(300, "class", "btn ghost small");
                builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selected.Clear()));
                builder.AddContent(302, "Clear");
                builder.CloseElement();
            }
        }
        builder.AddMarkupContent(303, "<span class=\"spacer\"></span>");
        if (_flash != null)
        {
            builder.OpenElement(304, "span");
            builder.AddAttribute(305, "class", "flash");
            AddIcon(builder, 306, "check", 14);
            builder.AddContent(309, " ");
            builder.AddContent(310, _flash);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Folder tiles, each keyed by folder id and opening its folder on click. With no folders, the
    /// note is followed by an empty grid element.
    /// </summary>
    private void RenderFolderTiles(RenderTreeBuilder builder)
    {
        if (_folders.Count == 0)
            builder.AddMarkupContent(315, "<div class=\"empty\">No folders yet. Press <strong>New folder</strong>, or select documents and choose <strong>Add to folder…</strong> Folders only group documents; the files stay where they are.</div>");
        builder.OpenElement(316, "div");
        builder.AddAttribute(317, "class", "folder-grid");
        foreach (var c in _folders)
        {
            builder.OpenElement(318, "button");
            builder.SetKey(c.Id);
            builder.AddAttribute(319, "class", "folder-tile");
            builder.AddAttribute(320, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFolder(c.Id)));
            builder.OpenElement(321, "div");
            builder.AddAttribute(322, "class", "folder-cover doc-folder-cover");
            AddIcon(builder, 323, "folder", 46);
            builder.OpenElement(327, "span");
            builder.AddAttribute(328, "class", "folder-count");
            builder.AddContent(329, c.ItemCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(331, "div");
            builder.AddAttribute(332, "class", "tile-name");
            AddIcon(builder, 333, "folder", 14, "accent");
            builder.AddContent(337, " ");
            builder.AddContent(338, c.Name);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Thumbnail grid of the first _gridLimit rows, followed by ShowMore. Its element is captured
    /// for the scrubber.
    /// </summary>
    private void RenderGrid(RenderTreeBuilder builder)
    {
        builder.OpenElement(342, "div");
        builder.AddAttribute(343, "class", "thumb-grid doc-grid");
        builder.AddElementReferenceCapture(344, r => _thumbEl = r);
        foreach (var row in _shown.Take(_gridLimit))
        {
            var f = row.File;
            var isSelected = _selected.Contains(f.Id);
            // Anything not Online is drawn dimmed, cannot be opened, and shows its availability
            // value as a badge.
            var availability = Roots.AvailabilityOf(f);
            var unavailable = availability != Availability.Online;

            builder.OpenElement(345, "div");
            builder.SetKey(f.Id);
            builder.AddAttribute(346, "class", "thumb-card " + (isSelected ? "selected" : "") + " " + (unavailable ? "unavailable" : ""));

            builder.OpenElement(347, "button");
            builder.AddAttribute(348, "class", "thumb-art kind-document " + TypeClass(f.Extension));
            builder.AddAttribute(349, "title", "Open");
            builder.AddAttribute(350, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(f)));
            builder.AddAttribute(351, "disabled", unavailable);
            AddIcon(builder, 352, "file", 34, "placeholder");
            builder.OpenElement(357, "span");
            builder.AddAttribute(358, "class", "doc-tile-ext");
            builder.AddContent(359, ExtLabel(f.Extension));
            builder.CloseElement();
            if (_favs.Contains(f.Id))
            {
                builder.OpenElement(360, "span");
                builder.AddAttribute(361, "class", "doc-fav");
                AddIcon(builder, 362, "heart", 13, "filled");
                builder.CloseElement();
            }
            if (unavailable)
            {
                builder.OpenElement(366, "span");
                builder.AddAttribute(367, "class", "badge warn corner");
                builder.AddContent(368, availability);
                builder.CloseElement();
            }
            builder.CloseElement();

            if (Who.CanChange)
            {
                builder.OpenElement(369, "input");
                builder.AddAttribute(370, "type", "checkbox");
                builder.AddAttribute(371, "class", "thumb-check");
                builder.AddAttribute(372, "checked", isSelected);
                builder.AddAttribute(373, "title", "Select (Shift+click for a range)");
                // Uses onclick rather than onchange so that GridCheck receives the MouseEventArgs
                // with the Shift state.
                builder.AddAttribute(374, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => GridCheck(f, e)));
                builder.CloseElement();
            }

            builder.OpenElement(375, "button");
            builder.AddAttribute(376, "class", "icon-btn small thumb-info " + (Info.File?.Id == f.Id ? "active" : ""));
            builder.AddAttribute(377, "title", "Info, text preview & notes");
            builder.AddAttribute(378, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Info.Toggle(f)));
            AddIcon(builder, 379, "info", 15);
            builder.CloseElement();

            builder.OpenElement(383, "div");
            builder.AddAttribute(384, "class", "thumb-title");
            builder.AddAttribute(385, "title", f.FileName);
            builder.AddContent(386, Path.GetFileNameWithoutExtension(f.FileName));
            builder.CloseElement();

            // Only full-text hits carry a snippet. Highlight turns the snippet's [[ ]] marks into
            // mark elements.
            if (!string.IsNullOrEmpty(row.Snippet))
            {
                builder.OpenElement(387, "div");
                builder.AddAttribute(388, "class", "doc-snippet");
                builder.AddContent(389, Highlight(row.Snippet));
                builder.CloseElement();
            }

            builder.OpenElement(390, "div");
            builder.AddAttribute(391, "class", "thumb-sub muted small");
            builder.AddAttribute(392, "title", Roots.Location(f));
            // A document at a library's top level has an empty RelativeFolder, so the library
            // label is shown instead.
            builder.AddContent(393, f.RelativeFolder.Length > 0 ? f.RelativeFolder : Roots.RootLabel(f));
            builder.AddMarkupContent(394, " · ");
            builder.AddContent(395, Format.Size(f.Size));
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenComponent<ShowMore>(397);
        // With 300 rows and a limit of 120, Shown is 120 and Total is 300. Once the limit reaches
        // 360, Shown is capped at 300.
        builder.AddComponentParameter(398, "Shown", Math.Min(_gridLimit, _shown.Count));
        builder.AddComponentParameter(399, "Total", _shown.Count);
        builder.AddComponentParameter(400, "OnMore", EventCallback.Factory.Create(this, () => _gridLimit += 120));
        builder.CloseComponent();
    }

    /// <summary>
    /// Sortable column header bound to the shared _cols. It uses seq to seq+6, so callers step by
    /// 8; Changed re-renders so that Rows is recomputed.
    /// </summary>
    private void AddSortTh(RenderTreeBuilder builder, int seq, string key, string cssClass, string label)
    {
        builder.OpenComponent<SortTh>(seq);
        builder.AddComponentParameter(seq + 1, "Sort", _cols);
        builder.AddComponentParameter(seq + 2, "Changed", EventCallback.Factory.Create(this, StateHasChanged));
        builder.AddComponentParameter(seq + 3, "Key", key);
        builder.AddComponentParameter(seq + 4, "Class", cssClass);
        builder.AddComponentParameter(seq + 5, "ChildContent", (RenderFragment)(b => b.AddContent(seq + 6, label)));
        builder.CloseComponent();
    }

    /// <summary>
    /// List view: a table whose body is virtualized over Rows at a fixed 42-pixel row height.
    /// Spacers are rendered as tr elements so the table markup stays valid.
    /// </summary>
    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(401, "div");
        builder.AddAttribute(402, "class", "table-wrap");
        builder.OpenElement(403, "table");
        builder.AddAttribute(404, "class", "table doc-table");
        builder.AddAttribute(405, "data-grid", "documents");
        builder.AddElementReferenceCapture(406, r => _tableEl = r);

        builder.OpenElement(407, "thead");
        builder.OpenElement(408, "tr");
        builder.OpenElement(409, "th");
        builder.AddAttribute(410, "class", "col-check");
        if (Who.CanChange)
        {
            builder.OpenElement(411, "input");
            builder.AddAttribute(412, "type", "checkbox");
            builder.AddAttribute(413, "title", "Select all shown");
            // Checked only when every shown row is ticked. The count test comes first, so rows are
            // scanned only when at least as many ids are ticked as rows are shown.
            builder.AddAttribute(414, "checked", _shown.Count > 0 && _selected.Count >= _shown.Count && _shown.All(d => _selected.Contains(d.File.Id)));
            builder.AddAttribute(415, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAllShown));
            builder.CloseElement();
        }
        builder.CloseElement();
        AddSortTh(builder, 417, "name", "col-title", "Title");
        AddSortTh(builder, 425, "path", "col-path", "Path");
        AddSortTh(builder, 433, "type", "col-type", "Type");
        AddSortTh(builder, 441, "size", "col-size", "Size");
        AddSortTh(builder, 449, "date", "col-date", "Modified");
        builder.AddMarkupContent(456, "<th class=\"col-actions\"></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(458, "tbody");
        builder.OpenComponent<Virtualize<Row>>(459);
        // Rows is recomputed on each read, so each render passes rows in the current column order.
        builder.AddComponentParameter(460, "Items", Rows);
        builder.AddComponentParameter(461, "ItemSize", 42f);
        builder.AddComponentParameter(462, "SpacerElement", "tr");
        builder.AddComponentParameter(463, "ChildContent", (RenderFragment<Row>)(d => b => RenderRow(b, d)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws one table row: checkbox, title with type dot, favorite mark, availability badge, up to
    /// three tags, a snippet or note marker, then path, type, size, date and the action buttons.
    /// </summary>
    private void RenderRow(RenderTreeBuilder b, Row d)
    {
        var f = d.File;
        var isSelected = _selected.Contains(f.Id);
        var availability = Roots.AvailabilityOf(f);
        var unavailable = availability != Availability.Online;

        b.OpenElement(464, "tr");
        b.SetKey(f.Id);
        b.AddAttribute(465, "class", (isSelected ? "selected" : "") + " " + (unavailable ? "unavailable" : ""));

        b.OpenElement(466, "td");
        b.AddAttribute(467, "class", "col-check");
        if (Who.CanChange)
        {
            b.OpenElement(468, "input");
            b.AddAttribute(469, "type", "checkbox");
            b.AddAttribute(470, "checked", isSelected);
            b.AddAttribute(471, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => GridCheck(f, e)));
            b.AddAttribute(472, "title", "Tip: tick one, then Shift+click another to select everything between");
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(474, "td");
        b.OpenElement(475, "span");
        b.AddAttribute(476, "class", "doc-type-dot " + TypeClass(f.Extension));
        b.AddAttribute(477, "title", ExtLabel(f.Extension));
        b.CloseElement();
        b.OpenElement(479, "button");
        b.AddAttribute(480, "class", "link-btn");
        b.AddAttribute(481, "title", "Open in its app");
        b.AddAttribute(482, "disabled", unavailable);
        b.AddAttribute(483, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(f)));
        b.AddContent(484, Path.GetFileNameWithoutExtension(f.FileName));
        b.CloseElement();
        if (_favs.Contains(f.Id)) AddIcon(b, 485, "heart", 12, "filled fav-mark");
        if (unavailable)
        {
            b.OpenElement(489, "span");
            b.AddAttribute(490, "class", "badge warn");
            b.AddContent(491, availability);
            b.CloseElement();
        }
        // A document without tags has no map entry, so an empty list stands in.
        var tags = _tags.GetValueOrDefault(f.Id) ?? [];
        if (tags.Count > 0)
        {
            b.OpenElement(492, "span");
            b.AddAttribute(493, "class", "row-tags");
            foreach (var tag in tags.Take(3))
            {
                b.OpenElement(494, "span");
                b.AddAttribute(495, "class", "tag-chip mine small");
                b.AddAttribute(496, "style", "--tag:" + TagService.ColorOf(tag));
                b.AddContent(497, tag);
                b.CloseElement();
            }
            // Five tags, for example, show the first three as chips followed by "+2".
            if (tags.Count > 3)
            {
                b.OpenElement(498, "span");
                b.AddAttribute(499, "class", "muted small");
                b.AddContent(500, "+");
                b.AddContent(501, tags.Count - 3);
                b.CloseElement();
            }
            b.CloseElement();
        }
        // The snippet takes priority: the note icon appears only when the row has no snippet.
        if (!string.IsNullOrEmpty(d.Snippet))
        {
            b.OpenElement(502, "span");
            b.AddAttribute(503, "class", "doc-snippet inline");
            b.AddContent(504, Highlight(d.Snippet));
            b.CloseElement();
        }
        else if (_notes.GetValueOrDefault(f.Id) is { } note && !string.IsNullOrEmpty(note.Note))
        {
            b.OpenElement(505, "span");
            b.AddAttribute(506, "class", "row-note");
            b.AddAttribute(507, "title", note.Note);
            AddIcon(b, 508, "edit", 12);
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(512, "td");
        b.AddAttribute(513, "class", "col-path muted");
        b.AddAttribute(514, "title", Roots.FolderPath(f));
        b.AddContent(515, Roots.FolderPath(f));
        b.CloseElement();

        b.OpenElement(517, "td");
        b.AddAttribute(518, "class", "col-type muted");
        // ".docx" shows as "docx".
        b.AddContent(519, f.Extension.TrimStart('.'));
        b.CloseElement();

        b.OpenElement(521, "td");
        b.AddAttribute(522, "class", "col-size muted");
        b.AddContent(523, Format.Size(f.Size));
        b.CloseElement();

        b.OpenElement(525, "td");
        b.AddAttribute(526, "class", "col-date muted");
        b.AddContent(527, Format.Date(f.ModifiedUtc));
        b.CloseElement();

        b.OpenElement(529, "td");
        b.AddAttribute(530, "class", "col-actions");
        b.OpenElement(531, "button");
        b.AddAttribute(532, "class", "icon-btn small " + (Info.File?.Id == f.Id ? "active" : ""));
        b.AddAttribute(533, "title", "Info, text preview & notes");
        b.AddAttribute(534, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Info.Toggle(f)));
        AddIcon(b, 535, "info", 15);
        b.CloseElement();
        b.OpenElement(539, "button");
        b.AddAttribute(540, "class", "icon-btn small pc-only");
        b.AddAttribute(541, "title", "Open in its app");
        b.AddAttribute(542, "disabled", unavailable);
        b.AddAttribute(543, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenExternally(f)));
        AddIcon(b, 544, "external", 15);
        b.CloseElement();
        b.OpenElement(548, "button");
        b.AddAttribute(549, "class", "icon-btn small pc-only");
        b.AddAttribute(550, "title", "Show in Explorer");
        b.AddAttribute(551, "disabled", unavailable);
        b.AddAttribute(552, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevealInExplorer(f)));
        AddIcon(b, 553, "folder", 15);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    // ---------------- filters ----------------

    private int FilterCount => _types.Count + _roots.Count + _tagSel.Count + (_favOnly ? 1 : 0);

    /// <summary>
    /// Toggles an id: Remove returns false when the id is absent, and it is then added. Clicking
    /// PDF once adds 1; clicking again removes it.
    /// </summary>
    private void Flip(HashSet<long> set, long id)
    {
        if (!set.Remove(id)) set.Add(id);
        Regroup();
    }

    /// <summary>
    /// Clears only what the filter panel sets. Search, sort and the open folder stay, unlike
    /// ClearAll.
    /// </summary>
    private void ClearFilters()
    {
        _types.Clear(); _roots.Clear(); _tagSel.Clear(); _favOnly = false; Regroup();
    }

    /// <summary>The document types, with how many of your documents each holds.</summary>
    private IReadOnlyList<MultiSelect.Option> TypeOptions => TypeGroups
        .Select(g => new MultiSelect.Option(g.Id, g.Label,
            _all.Count(f => g.Extensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase)).ToString()))
        .Append(new MultiSelect.Option(9, "Other", null)).ToList();

    /// <summary>
    /// One chip per library holding at least one loaded document. Ids that Roots.Get cannot resolve
    /// are dropped by OfType, and a library that is not online gets the hint "offline".
    /// </summary>
    private IReadOnlyList<MultiSelect.Option> LibraryOptions =>
        _all.Select(f => f.RootId).Distinct().Select(Roots.Get).OfType<LibraryRoot>()
            .Select(r => new MultiSelect.Option(r.Id, r.Label, Roots.IsOnline(r.Id) ? null : "offline")).ToList();

    /// <summary>
    /// _shown ordered by the table's column sort. Each column key maps to the value to compare, and
    /// an unknown key gives null. It is computed anew on every read; the table, Shift-click ranges
    /// and the scrubber all use it, so they agree on the order.
    /// </summary>
    private List<Row> Rows => _cols.Apply(_shown, (r, col) => col switch
    {
        "name" => Path.GetFileNameWithoutExtension(r.File.FileName),
        "path" => Roots.FolderPath(r.File),
        "type" => r.File.Extension.TrimStart('.'),
        "size" => r.File.Size,
        "date" => r.File.ModifiedUtc,
        _ => null
    });

    /// <summary>
    /// Subscribes to the service events, restores the saved view unless a tag link is arriving,
    /// loads everything, then pokes the indexer.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Notes.Changed += OnNotesChanged;
        Favs.Changed += OnFavChanged;
        Tags.Changed += OnTagsChanged;
        Deleter.Deleted += OnDeleted;
        Collections.Changed += OnCollectionsChanged;
        Info.Changed += OnInfoChanged;
        Indexer.Changed += OnIndexerChanged;

        // A tag link's visit must show that tag alone, so the saved view is not restored.
        if (string.IsNullOrEmpty(TagParam)) RestoreView();

        await ReloadAsync();
        Indexer.Poke();
    }

    /// <summary>
    /// When the base page reports a change to the roots, everything is loaded again.
    /// </summary>
    protected override Task OnRootsChangedAsync() => ReloadAsync();

    /// <summary>
    /// Loads documents, notes, the tag map and the tag list in one ViewerScope.Run. It then
    /// rebuilds the tag chips, applies a pending tag link, refreshes the folders, forces a fresh
    /// text search and calls Regroup.
    /// </summary>
    private async Task ReloadAsync()
    {
        (var all, var annotations, var tagMap, var tagList) = await ViewerScope.Run(() =>
        {
            // Missing files are left out here, and the Where below keeps only MediaKind.Document.
            var library = Db.Catalog.QueryMedia(new CatalogDb.MediaQuery { IncludeMissing = false });
            return (library.Where(f => f.Kind == MediaKind.Document).ToList(),
                Notes.All(), Db.Catalog.GetAllMediaTags(), Tags.Mine());
        });

        _all = all;
        _hasDocs = all.Count > 0;
        _notes = annotations;
        _tags = tagMap;
        _favs = Favs.All();
        _status = Indexer.Status();

        // Counts are kept per tag name, ignoring case, over loaded documents only. "Taxes" on
        // three documents and "taxes" on a fourth count as 4.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in all)
            foreach (var tag in _tags.GetValueOrDefault(f.Id) ?? [])
                counts[tag] = counts.GetValueOrDefault(tag) + 1;

        // The Manage page decides which tags exist and may keep an empty one; the chip list shows what is
        // on something, with the count.
        _tagOptions = tagList.Where(t => counts.ContainsKey(t.Name))
            .Select(t => new MultiSelect.Option(t.Id, t.Name, counts[t.Name].ToString())).ToList();
        // Used for chip labels and for matching _tagSel against the tag names on each document.
        _tagNames = _tagOptions.ToDictionary(o => o.Id, o => o.Text);

        // /documents?tag=Taxes, a tag chip being a link. Applied here, once the tags exist to match;
        // OnParametersSet re-applies it later too, since Blazor reuses the page instead of remounting it.
        var wanted = TagParam;
        // Matched ignoring case. The parameter is cleared only on a match, so an unmatched one is
        // left for OnParametersSet.
        if (!string.IsNullOrEmpty(wanted))
        {
            var taxes = _tagOptions.FirstOrDefault(o => o.Text.Equals(wanted, StringComparison.OrdinalIgnoreCase));
            if (taxes != null) { _tagSel.Add(taxes.Id); TagParam = null; }
        }

        // A chosen or restored tag that is no longer on any document would filter out everything,
        // so it is dropped. A saved selection of [7], where tag 7 has no documents left, becomes
        // empty.
        _tagSel.RemoveWhere(id => !_tagNames.ContainsKey(id));

        LoadFolders();
        _hitsFor = "\0";  // force a fresh text search even for the same words
        _loaded = true;

        // The search runs first so that Regroup reads fresh hits.
        await SearchTextAsync();
        Regroup();
    }

    /// <summary>
    /// Reloads the folder list and, when a folder is open, its item order.
    /// </summary>
    private void LoadFolders()
    {
        _folders = Collections.DocFolders();
        // A folder that was deleted elsewhere cannot be showing.
        if (_folder != null && _folders.All(c => c.Id != _folder.Value)) _folder = null;
        // Item ids of the open folder in collection order, or an empty list.
        _folderOrder = _folder is { } id ? Collections.Items(id).Select(i => i.Media.Id).ToList() : [];
    }

    /// <summary>Runs the full-text search when the words changed. Done before <see cref="Regroup"/> so the
    /// filtering that follows reads the answer instead of waiting on it.</summary>
    private async Task SearchTextAsync()
    {
        // Only the free-text part of the parsed search goes to the full-text index.
        var query = AnnotationSearch.Parse(_search).Text;
        // Same words as last time: the existing hits still stand.
        if (query == _hitsFor) return;
        _hitsFor = query;
        // The index is queried only when some word, once its quotes are stripped, has at least
        // three characters. "ab cd" yields no hits; "\"tax\"" becomes tax and is searched.
        var hits = query.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(w => w.Trim('"').Length >= 3)
            ? await ViewerScope.Run(() => Db.Catalog.SearchDocumentText(query, 500, 40))
            : Array.Empty<DocumentHit>();
        // Keyed by media id so each row can look up its own snippet and rank.
        _hits = hits.ToDictionary(h => h.MediaId);
    }

    /// <summary>Typing searches a quarter second after the last keystroke. Words switch the default sort
    /// to best match; clearing them switches it back.</summary>
    private async Task OnSearch(ChangeEventArgs e)
    {
        // The text is stored at once, so the box keeps what was typed even if this call is later
        // cancelled.
        _search = e.Value?.ToString() ?? "";
        // Cancelling the previous source makes its pending Task.Delay throw
        // OperationCanceledException, which is caught below. Only a keystroke followed by 250 ms
        // of quiet goes on to search.
        _debounce?.Cancel();
        var local = _debounce = new CancellationTokenSource();
        try
        {
            await Task.Delay(250, local.Token);
            await SearchTextAsync();
            // Words typed under the default sort switch it to BestMatch and mark the switch as
            // automatic. Emptying the box reverts only an automatic switch.
            if (_search.Trim().Length > 0 && _sort == DocSort.Added) { _sort = DocSort.BestMatch; _autoBest = true; }
            else if (_search.Trim().Length == 0 && _autoBest) { _sort = DocSort.Added; _autoBest = false; }
            Regroup();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// With Total 100, Read 70 and Failed 5, 25 are still being read. With 12 of them shown, the
    /// line reads "12 of 100 documents · 25 still being read for search".
    /// </summary>
    private void SetSummary()
    {
        var reading = _status.Total - _status.Read - _status.Failed;
        _summary = $"{_shown.Count:N0} of {_all.Count:N0} documents" + (reading > 0 ? $" · {reading:N0} still being read for search" : "");
    }

    /// <summary>
    /// True when a file passes the favorites, library, type and tag filters; an empty set means
    /// that filter is off.
    /// </summary>
    private bool PassesFilters(MediaFile f)
    {
        if (_favOnly && !_favs.Contains(f.Id)) return false;
        if (_roots.Count > 0 && !_roots.Contains(f.RootId)) return false;
        // The type id is the first group listing the extension, ignoring case. An extension in no
        // group yields the default tuple with Id 0, which counts as 9 (Other): ".DOCX" gives 2 and
        // ".mobi" gives 9.
        if (_types.Count > 0 && !_types.Contains(TypeGroups.FirstOrDefault(g =>
                g.Extensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase)).Id is 0 ? 9 : TypeGroups.First(g =>
                g.Extensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase)).Id)) return false;
        // Tags match any-of: one selected tag present on the file is enough, compared by name
        // ignoring case. A file with no tag entry fails.
        if (_tagSel.Count > 0)
        {
            var tags = _tags.GetValueOrDefault(f.Id);
            if (tags == null || !_tagSel.Any(id => _tagNames.TryGetValue(id, out var n) &&
                    tags.Contains(n, StringComparer.OrdinalIgnoreCase))) return false;
        }
        return true;
    }

    /// <summary>Everything narrowing the list, as a row of chips above the results, each taken off with
    /// its ✕ or all at once with Clear all.</summary>
    private List<(string Label, Action Remove)> ActiveChips()
    {
        // Each chip pairs a label with an action that undoes just that part. The loops below run
        // over ToList copies, and each iteration captures its own t or r.
        var chips = new List<(string, Action)>();
        // Removing the folder chip closes the folder but stays in folder view, which lands on the
        // tiles.
        if (_folderView && _folder is { } f) chips.Add(("Folder: " + FolderName(f), () => _folder = null));
        // Also clears the hits and _hitsFor, so the next words are always searched.
        if (!string.IsNullOrWhiteSpace(_search))
            chips.Add(($"Search: “{_search.Trim()}”", () => { _search = ""; _hits.Clear(); _hitsFor = ""; }));
        // Id 9 is not in TypeGroups and is labelled here; First would throw if asked for it.
        foreach (var t in _types.ToList())
            chips.Add(("Type: " + (t == 9 ? "Other" : TypeGroups.First(g => g.Id == t).Label), () => _types.Remove(t)));
        foreach (var t in _tagSel.ToList())
            chips.Add(("Tag: " + _tagNames.GetValueOrDefault(t, "?"), () => _tagSel.Remove(t)));
        foreach (var r in _roots.ToList())
            chips.Add(("Library: " + (Roots.Get(r)?.Label ?? "?"), () => _roots.Remove(r)));
        if (_favOnly) chips.Add(("Favorites", () => _favOnly = false));
        // Any sort other than Recently added counts as narrowing and gets a chip that resets it.
        if (_sort != DocSort.Added)
            chips.Add(("Sort: " + SortLabels.First(s => s.Sort == _sort).Label, () => _sort = DocSort.Added));
        return chips;
    }

    /// <summary>A tag link hands over /documents?tag=X. Blazor reuses the page instance for a query change
    /// (it does not remount), so this is how the filter is applied then.</summary>
    protected override void OnParametersSet()
    {
        // Runs on every parameter set, both before and after loading. Before loading, ReloadAsync
        // applies the tag itself.
        if (!_loaded || string.IsNullOrEmpty(TagParam)) return;
        var wanted = TagParam;
        // Cleared before matching, so a later parameter set does not apply the same link again.
        TagParam = null;
        var taxes = _tagOptions.FirstOrDefault(o => o.Text.Equals(wanted, StringComparison.OrdinalIgnoreCase));
        if (taxes == null) return;  // nothing of yours carries that tag
        // The link replaces the whole view: search, filters, sort and open folder are cleared, and
        // then only that tag is selected.
        ClearAll();
        _tagSel.Add(taxes.Id);
        Regroup();
    }

    /// <summary>Clears the search, the filters, the sort and the open folder.</summary>
    private void ClearAll()
    {
        _search = ""; _hits.Clear(); _hitsFor = "";
        _types.Clear(); _tagSel.Clear(); _roots.Clear(); _favOnly = false;
        _sort = DocSort.Added; _folder = null;
        Regroup();
    }

    /// <summary>
    /// A recognized choice becomes a deliberate sort. The automatic flag is dropped and the
    /// column-header sort cleared, so the dropdown's order is the one in force.
    /// </summary>
    private void OnSort(ChangeEventArgs e)
    {
        if (Enum.TryParse<DocSort>(e.Value?.ToString(), out var s)) { _sort = s; _autoBest = false; _cols.Clear(); }
        Regroup();
    }

    private void ToggleFav() { _favOnly = !_favOnly; Regroup(); }

    /// <summary>
    /// Switching between list and thumbnails stores the view right away.
    /// </summary>
    private void SetGrid(bool grid)
    {
        _grid = grid;
        SaveView();
    }

    /// <summary>
    /// When every shown row is ticked, this clears the whole selection, including ids not currently
    /// shown. Otherwise it enters selection mode and adds every shown row.
    /// </summary>
    private void ToggleAllShown()
    {
        if (_shown.Count > 0 && _shown.All(d => _selected.Contains(d.File.Id))) _selected.Clear();
        else { _selecting = true; foreach (var d in _shown) _selected.Add(d.File.Id); }
    }

    /// <summary>The checkbox, Shift-click included: tick one, then Shift-click another to tick
    /// everything between, the way Explorer does.</summary>
    private void GridCheck(MediaFile f, MouseEventArgs e)
    {
        // A tick always enters selection mode, then toggles the row or extends a range.
        _selecting = true;
        ToggleRow(f, e);
    }

    // ---------------- the view you left ----------------
    // The sort, the filters, the search, what is open, and list or thumbnails, all kept between visits.
    // Off for a tag link's visit: landing on one tag must show that tag, not what you had chosen.

    private void RestoreView()
    {
        // With nothing saved, the defaults stay.
        var saved = Prefs.Load<SavedView>("documents");
        if (saved == null) return;
        _restoring = true;
        _search = saved.Search ?? "";
        _types.UnionWith(saved.Types ?? new());
        _tagSel.UnionWith(saved.Tags ?? new());
        // A library that has gone since may not come back as a filter that cannot match anything.
        _roots.UnionWith((saved.Roots ?? new()).Where(id => Roots.Get(id) != null));
        _favOnly = saved.FavOnly;
        // A saved Newest or Best match counts only if it was chosen; otherwise Recently added.
        _sort = saved.SortChosen || saved.Sort is DocSort.Oldest or DocSort.NameAsc or DocSort.Largest
            ? saved.Sort
            : DocSort.Added;
        _folderView = saved.FolderView;
        _folder = saved.Folder;
        _grid = saved.Grid;
        _restoring = false;
        // Nothing to apply here: OnInitializedAsync is about to run the search, which sorts and filters
        // the list. Applying it to a list that is still empty would look like it had done nothing.
    }

    /// <summary>
    /// Nothing is saved during a restore or before the first load. SortChosen records whether the
    /// sort differs from Recently added, which RestoreView then relies on.
    /// </summary>
    private void SaveView()
    {
        if (_restoring || !_loaded) return;
        Prefs.Save("documents", new SavedView(_search, _types.ToList(), _tagSel.ToList(), _roots.ToList(),
            _favOnly, _sort, _folderView, _folder, _grid, _sort != DocSort.Added));
    }

    // ---------------- folders ----------------

    private string FolderName(long id) => _folders.FirstOrDefault(c => c.Id == id)?.Name ?? "Folder";

    /// <summary>
    /// Switching between All and Folders always closes any open folder.
    /// </summary>
    private void SetFolderView(bool on)
    {
        _folderView = on;
        _folder = null;
        LoadFolders();
        Regroup();
    }

    /// <summary>
    /// null goes back to the tiles. The item order is reloaded for the new folder.
    /// </summary>
    private void OpenFolder(long? id)
    {
        _folder = id;
        LoadFolders();
        Regroup();
    }

    private async Task<long?> CreateFolderAsync()
    {
        // Uses the browser's prompt. Cancel or a blank name returns null, and nothing is created.
        var name = await JS.InvokeAsync<string?>("prompt", "Folder name (e.g. Taxes 2024, House, Insurance, Recipes):", "");
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Collections.Create reports a rejected name with an ArgumentException, whose message is
        // shown with alert.
        try { return Collections.Create(name, CollectionKind.DocFolder); }
        catch (ArgumentException e) { await JS.InvokeVoidAsync("alert", e.Message); return null; }
    }

    private async Task NewFolderAsync()
    {
        // A newly created folder is opened straight away in folder view.
        if (await CreateFolderAsync() is { } id) { _folderView = true; OpenFolder(id); }
    }

    /// <summary>A folder is a grouping, nothing more: the files stay where they are on disk.</summary>
    private async Task AddToFolderAsync(ChangeEventArgs e)
    {
        // The select's value is "new", a folder id, or "" for the placeholder; "" parses to null
        // and stops below.
        var v = e.Value?.ToString();
        var folder = v == "new" ? await CreateFolderAsync()
            : long.TryParse(v, out var id) ? id : (long?)null;
        if (folder == null || _selected.Count == 0) return;
        // The selection holds ids, which are looked up in _all, so only loaded documents are
        // added.
        var files = _all.Where(f => _selected.Contains(f.Id)).ToList();
        var added = Collections.Add(folder.Value, files);
        // The count is whatever Collections.Add reports, e.g. "Added 3 to “House”".
        _flash = $"Added {added} to “{FolderName(folder.Value)}”";
        _selected.Clear();
    }

    /// <summary>Removes the checked documents from the open folder; the documents themselves stay.</summary>
    private void RemoveFromFolder()
    {
        if (_folder is not { } id || _selected.Count == 0) return;
        Collections.Remove(id, _selected.ToList());
        // The message counts the selection before the next line clears it.
        _flash = $"Removed {_selected.Count} from the folder (the documents stay)";
        _selected.Clear();
    }

    private async Task RenameFolderAsync()
    {
        if (_folder is not { } id) return;
        var name = await JS.InvokeAsync<string?>("prompt", "Folder name:", FolderName(id));
        // A blank or cancelled prompt keeps the old name; a rejected name is reported with alert.
        if (string.IsNullOrWhiteSpace(name)) return;
        try { Collections.Update(id, name, CollectionKind.DocFolder); }
        catch (ArgumentException e) { await JS.InvokeVoidAsync("alert", e.Message); }
    }

    private async Task DeleteFolderAsync()
    {
        if (_folder is not { } id) return;
        // Cancel leaves everything as it was. After deleting, the page returns to the tiles.
        if (!await JS.InvokeAsync<bool>("confirm",
                $"Delete the folder “{FolderName(id)}”?\n\nOnly the folder goes. The documents stay where they are, untouched.")) return;
        Collections.Delete(id);
        _folder = null;
    }

    // ---------------- selecting ----------------

    private void ToggleSelecting()
    {
        // Leaving selection mode drops the selection; in both directions the flash message goes.
        _selecting = !_selecting;
        if (!_selecting) _selected.Clear();
        _flash = null;
    }

    /// <summary>Clicking a document while you are not selecting shows its details (and its text). While
    /// selecting, or with shift, ctrl or command, the click selects instead.</summary>
    private void RowClick(MediaFile f, MouseEventArgs e)
    {
        // A modifier click starts selecting, but only for users who may change things. A plain
        // click outside selection mode calls Info.Toggle instead.
        if (!_selecting && Who.CanChange && (e.ShiftKey || e.CtrlKey || e.MetaKey))
        {
            // Shift-, ctrl- or command-click a file to start selecting, the way
            // Explorer and Finder begin a multi-selection.
            _selecting = true;
            _flash = null;
        }
        if (_selecting) ToggleRow(f, e); else Info.Toggle(f);
    }

    private void ToggleRow(MediaFile f, MouseEventArgs e)
    {
        // Shift with an anchor selects the whole range between the two rows. When either row is
        // missing from the current order, it falls back to a plain toggle.
        if (e.ShiftKey && _anchor is { } a)
        {
            // The same order as the rows on screen, so shift-click really does select everything between.
            var ordered = _grid ? _shown : Rows;
            var from = ordered.FindIndex(r => r.File.Id == a);
            var to = ordered.FindIndex(r => r.File.Id == f.Id);
            if (from >= 0 && to >= 0)
            {
                // With the anchor at index 2 and a click at 5, indexes 2 to 5 are added, never
                // removed, and the clicked row becomes the new anchor.
                for (var i = Math.Min(from, to); i <= Math.Max(from, to); i++) _selected.Add(ordered[i].File.Id);
                _anchor = f.Id;
                return;
            }
        }
        // On a plain click, Add returns false for an id already present, which is then removed.
        if (!_selected.Add(f.Id)) _selected.Remove(f.Id);
        _anchor = f.Id;
    }

    // ---------------- actions on the selection ----------------

    private async Task TagSelectedAsync(ChangeEventArgs e)
    {
        // Same pattern as the folder select: "new" prompts for a name; any other value is looked
        // up by id among the user's tags.
        var v = e.Value?.ToString();
        var tag = v == "new"
            ? await JS.InvokeAsync<string?>("prompt", "New tag (e.g. Taxes, Warranty, Medical):", "")
            : Tags.Mine().FirstOrDefault(t => t.Id.ToString() == v)?.Name;
        // A cancelled prompt, an unknown id or an empty selection stops here.
        if (string.IsNullOrWhiteSpace(tag) || _selected.Count == 0) return;
        try
        {
            // An ArgumentException from AddToMany is shown with alert and leaves the selection in
            // place. On success, the flash counts the selection before it is cleared.
            Tags.AddToMany(_selected, tag);
            _flash = $"Tagged {_selected.Count} document(s) “{tag.Trim()}”";
            _selected.Clear();
        }
        catch (ArgumentException ex) { await JS.InvokeVoidAsync("alert", ex.Message); }
    }

    private async Task DownloadSelectedAsync()
    {
        var files = _all.Where(f => _selected.Contains(f.Id)).ToList();
        // The flash shows whatever ManyAsync returns.
        _flash = await Dl.ManyAsync(files, "Prinotor documents");
    }

    private async Task HideSelectedAsync()
    {
        var files = _all.Where(f => _selected.Contains(f.Id)).ToList();
        // Selected ids no longer in _all leave nothing to hide.
        if (files.Count == 0) return;
        // The question names a single file or counts several, e.g. "these 4 documents".
        var who = files.Count == 1 ? $"“{files[0].FileName}”" : $"these {files.Count} documents";
        if (!await JS.InvokeAsync<bool>("confirm",
                $"Hide {who}?\n\nThey disappear from everywhere in Prinotor and are never shown or opened. They're listed (by name only) in Settings › Hidden, where you can unhide them.\n\nThe files stay where they are on disk, and backups still include them."))
            return;
        // n is the count that Hide returns, and it is the number the flash reports.
        var n = Hidden.Hide(files);
        _selected.Clear();
        _flash = $"Hid {n} file(s). They're in Settings › Hidden.";
    }

    private async Task DeleteSelectedAsync()
    {
        var files = _all.Where(f => _selected.Contains(f.Id)).ToList();
        if (files.Count == 0) return;
        var who = files.Count == 1 ? $"“{files[0].FileName}”" : $"these {files.Count} documents";
        if (!await JS.InvokeAsync<bool>("confirm", $"Delete {who}?\n\nThey go to Recently deleted (in Settings), so you can restore them.")) return;
        // Delete's Summary becomes the flash message.
        _flash = Deleter.Delete(files).Summary;
        _selected.Clear();
    }

    /// <summary>Opens a document: PDFs, plain text and HTML in a new browser tab, anything else in the
    /// app it belongs to.</summary>
    private async Task OpenAsync(MediaFile f)
    {
        // A document that is not Online is not opened, matching its disabled buttons.
        if (Roots.AvailabilityOf(f) != Availability.Online) return;
        // Lowercased, so ".PDF" matches. report.pdf opens /media/{id}/file in a new tab, while
        // letter.docx goes to OpenExternally.
        var useSite = f.Extension.ToLowerInvariant() is ".pdf" or ".txt" or ".log" or ".csv"
            or ".xml" or ".htm" or ".md" or ".json" or ".html";
        if (useSite)
            await JS.InvokeVoidAsync("open", $"/media/{f.Id}/file", "_blank");
        else
            OpenExternally(f);
    }

    /// <summary>
    /// ".docx" becomes "DOCX".
    /// </summary>
    private static string ExtLabel(string ext) => ext.TrimStart('.').ToUpperInvariant();

    /// <summary>
    /// CSS class for each kind of document. Anything unlisted, including .md, .txt and unknown
    /// extensions, gets t-text.
    /// </summary>
    private static string TypeClass(string ext) => ext.ToLowerInvariant() switch
    {
        ".pdf" => "t-pdf",
        ".doc" or ".docx" or ".rtf" or ".odt" or ".pages" => "t-word",
        ".xls" or ".xlsx" or ".ods" or ".csv" or ".numbers" => "t-excel",
        ".ppt" or ".pptx" or ".odp" or ".key" => "t-ppt",
        ".htm" or ".html" or ".epub" => "t-web",
        _ => "t-text"
    };

    /// <summary>The search snippet marks its matches with [[ ]]; they are shown as marked text in place.</summary>
    private static RenderFragment Highlight(string snippet) => builder =>
    {
        // "a [[tax]] form" splits into "a " and "tax]] form", rendering "a ", then a mark holding
        // tax, then " form". A part with no closing ]] is marked whole. Sequence numbers count up
        // within the fragment because the number of parts varies.
        var i = 0;
        var parts = snippet.Split("[[");
        builder.AddContent(i++, parts[0]);
        foreach (var part in parts.Skip(1))
        {
            var end = part.IndexOf("]]", StringComparison.Ordinal);
            builder.OpenElement(i++, "mark");
            builder.AddContent(i++, end < 0 ? part : part[..end]);
            builder.CloseElement();
            if (end >= 0) builder.AddContent(i++, part[(end + 2)..]);
        }
    };

    /// <summary>
    /// On any change the notes map is reloaded whole.
    /// </summary>
    private void OnNotesChanged(long id) => InvokeAsync(() => { _notes = Notes.All(); Regroup(); StateHasChanged(); });

    private void OnFavChanged(long id, bool _) => InvokeAsync(() =>
    {
        // The bool argument is ignored; IsFavorite is asked for the current state.
        if (Favs.IsFavorite(id)) _favs.Add(id); else _favs.Remove(id);
        Regroup();
        StateHasChanged();
    });

    /// <summary>
    /// Changed tags can alter chips, names and row tags, so the whole page reloads.
    /// </summary>
    private void OnTagsChanged() => InvokeAsync(async () => { await ReloadAsync(); StateHasChanged(); });
    private void OnCollectionsChanged() => InvokeAsync(() => { LoadFolders(); Regroup(); StateHasChanged(); });
    private void OnInfoChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Drops the deleted ids from _all without querying again; the other maps keep their entries.
    /// </summary>
    private void OnDeleted(IReadOnlyCollection<long> ids) => InvokeAsync(() =>
    {
        _all = _all.Where(f => !ids.Contains(f.Id)).ToList();
        Regroup();
        StateHasChanged();
    });

    /// <summary>The indexer made progress. When there are words in the box the hits are asked for again
    /// and the list is redone; otherwise only the "being read" count moves. The recheck runs at most
    /// every three seconds, since each one runs a full-text search.</summary>
    private void OnIndexerChanged() => InvokeAsync(async () =>
    {
        _status = Indexer.Status();
        // With words typed and events at 0 s, 1 s and 3.5 s, the first and last search again while
        // the middle one only updates the summary.
        if (_search.Length > 0 && DateTime.UtcNow - _lastIndexRefresh > TimeSpan.FromSeconds(3))
        {
            _lastIndexRefresh = DateTime.UtcNow;
            _hitsFor = "\0";  // the index changed under the same words: search again
            await SearchTextAsync();
            Regroup();
        }
        else
        {
            SetSummary();
        }
        StateHasChanged();
    });

    /// <summary>
    /// After each render, sends the visible rows and a sort key to the scrubber for whichever
    /// element is in use. The grid follows the page sort; the list follows a column sort when one
    /// is set.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var grid = _grid ? _shown.Take(_gridLimit).ToList() : Rows;
        // With no rows, there is nothing to scrub.
        if (grid.Count == 0) { return; }

        var selected = _grid ? null : _cols.Key;
        // A column sort picks that column's value, with type as the fallback. Otherwise the page
        // sort decides: name, size, or the modified date for every other choice.
        Func<Row, object?> key = selected != null
            ? r => selected switch
            {
                "size" => r.File.Size,
                "date" => r.File.ModifiedUtc,
                "name" => r.File.FileName,
                "path" => Roots.FolderPath(r.File),
                _ => r.File.Extension.TrimStart('.')
            }
            : r => _sort switch
            {
                DocSort.NameAsc => r.File.FileName,
                DocSort.Largest => r.File.Size,
                _ => r.File.ModifiedUtc
            };

        // True for every column except size, or, without a column sort, for the Newest, Oldest and
        // Name sorts.
        bool labelled = selected != null
            ? selected != "size"
            : _sort is DocSort.Newest or DocSort.Oldest or DocSort.NameAsc;

        // Changes whenever the mode, row count, column or page sort, direction, or first or last
        // row changes, and is passed to SendAsync along with the rows.
        var signature = $"{_grid}:{grid.Count}:{selected}:{_cols.Desc}:{_sort}:{grid[0].File.Id}:{grid[^1].File.Id}";
        await _scrubber.SendAsync(JS, _grid ? _thumbEl : _tableEl, signature, grid, key, labelled);
    }

    /// <summary>
    /// Detaches the scrubber from both elements without awaiting, then removes the seven handlers
    /// added in OnInitializedAsync so the services stop calling into this page.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        _ = ScrubberFeed.DetachAsync(JS, _tableEl);
        _ = ScrubberFeed.DetachAsync(JS, _thumbEl);
        Notes.Changed -= OnNotesChanged;
        Favs.Changed -= OnFavChanged;
        Tags.Changed -= OnTagsChanged;
        Deleter.Deleted -= OnDeleted;
        Collections.Changed -= OnCollectionsChanged;
        Info.Changed -= OnInfoChanged;
        Indexer.Changed -= OnIndexerChanged;
    }
}
