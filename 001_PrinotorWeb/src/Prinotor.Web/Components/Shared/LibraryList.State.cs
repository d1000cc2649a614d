using System.Text.Json;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Prinotor.Web.Services;

namespace Prinotor.Web.Components.Shared;

/// <summary>The unified media grid — every category (Video, Music, Movies, EBooks…) is the same page. The
/// <see cref="View"/> route parameter picks the kind (or an SLR shortcut: unwatched, watching, replay, fresh,
/// finished, and the source views all-folders, watch-later, recents, yours, shared, hidden). Pin, hide, delete,
/// watch-later, qualities, repackage and bit-perfect apply to every kind; the kind-specific actions simply surface per
/// file. Library folders appear as a picker, captured posters/screenshots as the thumbnails, and dense folders regroup
/// by subfolder.</summary>
public partial class LibraryList : RootAwarePage
{
    [Inject] private ProfileSession Who { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private WatchLaterService Later { get; set; } = default!;
    [Inject] private PremiumState PremiumUi { get; set; } = default!;
    [Inject] private LicenseService License { get; set; } = default!;
    [Inject] private Notices Notices { get; set; } = default!;
    [Inject] private NoticesPanelState NoticesPanel { get; set; } = default!;
    [Inject] private MusicLookup Songs { get; set; } = default!;
    [Inject] private MovieLookup Movies { get; set; } = default!;
    [Inject] private IAskPrinotor Assistant { get; set; } = default!;
    [Inject] private MediaInfoService Details { get; set; } = default!;
    [Inject] private UiPrefs Prefs { get; set; } = default!;
    [Inject] private CollectionService Collections { get; set; } = default!;
    [Inject] private HiddenService Hidden { get; set; } = default!;
    [Inject] private DeleteService Deleter { get; set; } = default!;
    [Inject] private TagService Tags { get; set; } = default!;
    [Inject] private InfoPanelState Info { get; set; } = default!;
    [Inject] private ProgressService Progress { get; set; } = default!;
    [Inject] private AnnotationService Notes { get; set; } = default!;
    [Inject] private ViewerState Viewer { get; set; } = default!;
    [Inject] private PlayerState Player { get; set; } = default!;
    [Inject] private Downloader Dl { get; set; } = default!;

    /// <summary>The Header bar carries Time Machine on every device, paired with the page's own title — so
    /// iPad/Mac/desktop no longer need a duplicated in-page heading. The phone still keeps its page-top title,
    /// since its single-line header stays out of the address bar's way.</summary>
    [Parameter] public bool ShowHeader { get; set; } = true;

    /// <summary>
    /// Everything that was loaded, before any filter. _shown is cut from this list.
    /// </summary>
    private List<MediaFile> _items = new();
    /// <summary>
    /// Holds file ids rather than items, so a selection survives re-sorting, refiltering or
    /// reloading _items.
    /// </summary>
    private readonly HashSet<long> _selected = new();
    private string _search = "";
    private string _summary = "";
    private bool HideMissing { get; set; } = true;   // hide files that are gone from disk — the default, restorable
    private Dictionary<long, MediaAnnotation> _notes = new();              // your notes + ratings
    private Dictionary<long, PlaybackProgress> _progress = new();          // where you left off
    private Dictionary<long, List<string>> _fileTags = new();              // your own tags, per file
    private readonly HashSet<long> _rootSel = new();                       // the Folders popover's checked roots
    /// <summary>
    /// Starts as empty arrays, never null, so the first render can enumerate before anything has
    /// loaded.
    /// </summary>
    private IReadOnlyList<UserTag> _userTags = Array.Empty<UserTag>();
    private IReadOnlyList<MultiSelect.Option> _tagOptions = Array.Empty<MultiSelect.Option>();
    private readonly HashSet<long> _tagSel = new();                        // active tag filter — files matching ANY
    private Dictionary<long, List<string>> _collections = new();           // file id -> the user collections holding it

    /// <summary>The media kind to show, or an SLR shortcut (watch / fresh / watching) that picks one.</summary>
    [Parameter] public string View { get; set; } = "all";
    /// <summary>
    /// Until a load finishes this still holds the previous view, so for a moment it can differ from
    /// the View parameter.
    /// </summary>
    private string _shownView = "all";   // the view the grid is showing — set to `View` at the end of each load
    private string _fPath = "";                                            // the Filter popover's edited path prefix

    private string _openTitle = "";                            // current folder title — "Open…" names what it doesn't have

    private List<MediaFile> _shown = new();   // the full filter+sort+lens cut, pre-cap
    private List<Card> _cards = new();        // folder/category covers
    /// <summary>
    /// Starts as an empty map so DetailsOf-style lookups need no null check before the details
    /// load.
    /// </summary>
    private IReadOnlyDictionary<long, MediaInfo> _details = new Dictionary<long, MediaInfo>();

    /// <summary>What one folder / narrowed group shows on its cover — the same picture for a grid tile and a
    /// list card.</summary>
    private sealed record Card(string Key, string Name, int Count, MediaFile Cover, string Hint, Action Open);

    /// <summary>A regroup of the covers: one of the loaded folders split into its subfolders (<see cref="Key"/> = the
    /// folder id), or all of the loaded media of one kind split by folder (Key = the kind's name). <see cref="Files"/>
    /// keeps the loaded order, so a non-default sort still ranks each subfolder's contents.</summary>
    private sealed record Group(string Key, string Title, string Hint, List<MediaFile> Files);

    /// <summary>
    /// Every field after Tags has a default, so a value given only the first four still builds.
    /// Folders stays null rather than empty when it isn't given.
    /// </summary>
    private sealed record SavedFilters(string Search, string Folder, bool HideMissing, List<long> Tags,
        bool Grid = false, bool Watching = false, List<long>? Folders = null, int Sort = 0, bool SortChosen = false);

    // client-side sorting, files and in-library folders alike; clicking a column header ranks by it
    private readonly TableSort _cols = new("size", "date");
    private (DateTime At, int Number) _toLookUp;

    private HashSet<long> _later = new();

    /// <summary>
    /// Starts on Added, which matches the first entry of SortLabels.
    /// </summary>
    private ListSort _sort = ListSort.Added;       // the active ordering

    /// <summary>Shows the sort as a plain word rather than an arrow — the arrow read as up/down = more/less,
    /// which for "Newest first" sent people hunting for an option that didn't exist.</summary>
    private static readonly (ListSort Sort, string Label)[] SortLabels =
    [
        (ListSort.Added, "Recently added"), (ListSort.Name, "Name A–Z"),
        (ListSort.Newest, "Newest first"), (ListSort.Largest, "Largest first"),
    ];

    /// <summary>
    /// Missing details count as not inferred. Only a known genre that came from the AI returns
    /// true.
    /// </summary>
    private bool GenreIsInferred(MediaFile f)
    {
        MediaInfo? d = DetailsOf(f);
        return d is not null && d.GenreFrom == GenreSource.Ai;
    }
    private IReadOnlyList<long> _dialogIds = Array.Empty<long>();          // ids the open Delete/Hide dialog covers
    private string _dialogSubject = "";                                    // what the open Hide dialog is about

    private readonly ScrubberFeed _scrubber = new();     // the per-card hover filmstrip — one shared clock

    // the layout the wheel should page by — kept in lock-step with [data-cols] / .list-cards' --row-height on the
    // grid. A card that needs NO scroll to reach (the flipper parked on a card) pages by these numbers alone, so a
    // card sitting unused at the page bottom can't trap the wheel in a local scroll.
    private int _gridCols = 5;
    private int _cardRowHeight = 230;   // CSS --row-height: 175px poster + a 55px caption, sized at 1600px
}
