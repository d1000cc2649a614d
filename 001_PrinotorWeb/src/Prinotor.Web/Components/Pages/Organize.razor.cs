/*
 * Implements the organize page as a hand-built Blazor render tree. A folder tree sits on the left
 * and up to five panes of tiles sit on the right, so files can be moved between folders by drag
 * and drop. Start-up and every refresh follow the same path: BuildSections picks the library kinds
 * that exist, LoadLibraries keeps the online roots of the chosen section plus Downloads, and
 * ReloadAsync queries the catalog off the UI thread, precomputes per-folder counts and folder
 * lists, then refills every pane. Moves, deletes, renames and the years plan all go through the
 * injected MoveService and DeleteService and end in ReloadAsync. Pane layout and tree expansion
 * are saved in UiPrefs under a per-section key, and the Moved, Deleted and job events keep the
 * page in step until Dispose.
 */
using Prinotor.Core.Ai;
using Prinotor.Core.Catalog;
using Prinotor.Core.Licensing;
using Prinotor.Core.Model;
using Prinotor.Core.Organize;
using Prinotor.Core.Profiles;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Pages;

/// <summary>
/// The organize view: a pane per open folder, a photo grid per folder, and
/// drag and drop between them. The file move is exactly what Browse uses, so
/// tags, albums and undo behave the same from either place.
/// </summary>
[Route("/organize")]
public class Organize : RootAwarePage
{
    /// <summary>
    /// An organization library (photos, movies, music, documents, or one the user
    /// made) and what a "folder" means for it. The move itself is identical for
    /// every kind, they all sit in a library root: sections only filter which
    /// roots are offered and which media shows.
    /// </summary>
    private sealed record Section(string Key, string Name, string Icon,
        string Noun, Func<LibraryRoot, bool> Holds, Func<MediaKind, bool> Shows);

    /// <summary>
    /// Set in OnInitializedAsync from FirstOrDefault, so it can still be null when no section
    /// exists. That is why most reads use ?. here, and why ReloadAsync may read it directly only
    /// after LoadLibraries has produced at least one library.
    /// </summary>
    private Section _section = null!;

    /// <summary>
    /// One folder open in one pane. Every pane holds its own page of photos and
    /// its own selection, so you can work on two folders at once and drag a
    /// photo from one onto the other.
    /// </summary>
    private sealed class Pane(int key, long rootId, string folder)
    {
        /// <summary>
        /// Stable identity for the pane's lifetime: render keys and drop keys are built from it, so
        /// it stays fixed while RootId and Folder change as the pane navigates.
        /// </summary>
        public int Key { get; } = key;
        public long RootId { get; set; } = rootId;
        public string Folder { get; set; } = folder;
        /// <summary>
        /// Files directly in Folder, not in its subfolders, in display order; Fill rebuilds it
        /// together with Days.
        /// </summary>
        public List<MediaFile> Here { get; set; } = [];
        /// <summary>The folder's days, built once per load rather than on every render while dragging.</summary>
        public List<Day> Days { get; set; } = [];
        /// <summary>
        /// Media ids ticked in this pane; Fill trims it to ids still present in Here after every
        /// reload.
        /// </summary>
        public HashSet<long> Selected { get; } = [];
        /// <summary>
        /// Id of the last clicked tile, the fixed end of a shift+click range; cleared when the pane
        /// navigates elsewhere.
        /// </summary>
        public long? Anchor { get; set; }
        /// <summary>Days shown in this pane, so a folder with years of photos stays responsive.</summary>
        public int VisibleDays { get; set; } = 30;
    }

    /// <summary>
    /// Date is default (DateTime.MinValue) for the single unnamed group of undated libraries, and
    /// the render tree hides the day header in that case.
    /// </summary>
    private sealed record Day(DateTime Date, List<MediaFile> Files);

    /// <summary>
    /// What UiPrefs stores per pane: only the location, since selection and loaded files are
    /// rebuilt on load.
    /// </summary>
    private sealed record SavedPane(long Root, string Folder);

    /// <summary>
    /// The persisted page layout: panes in order, the index of the highlighted pane, and the
    /// expanded tree keys in "rootId|relative" form.
    /// </summary>
    private sealed record Saved(List<SavedPane> Panes, int Active, List<string> Expanded);

    /// <summary>
    /// A computed years move waiting in the preview dialog. Keep is the "keep folders together"
    /// choice, and a non-null Only means just those selected files take part, which also hides the
    /// mode radio buttons.
    /// </summary>
    private sealed record YearsPlan(long RootId, string Folder, string Name, bool Keep,
        IReadOnlyList<(MediaFile File, string Target)> Plan, IReadOnlyList<MediaFile>? Only = null);

    /// <summary>
    /// Online roots of the current section plus Downloads, with Downloads sorted last; RootOf,
    /// LabelOf and KindOf only look here, so offline roots read as missing.
    /// </summary>
    private List<LibraryRoot> _libraries = [];
    private List<Pane> _panes = [];
    private int _nextKey = 1;
    private const int MaxPanes = 5;       // five columns are plenty on a very wide screen
    private int _active;                  // the pane the tree navigates for
    /// <summary>
    /// Set by DragStart and cleared by DragEnd. A drop with no source pane, such as files dragged
    /// in from outside the page, is ignored.
    /// </summary>
    private Pane? _dragFrom;              // where a drag-and-drop move began
    /// <summary>
    /// The key of the drop target under the pointer, prefixed "t:", "p:" or "c:" so one string can
    /// highlight exactly one tree row, pane or chip.
    /// </summary>
    private string? _dropOn;
    /// <summary>
    /// One-line result message shown above the panes after an action; null hides the callout.
    /// </summary>
    private string? _flash;

    // The whole library(s) in view, with folders and counts precomputed per
    // library: recounting them on every drag hover is what made this sluggish.
    private List<MediaFile> _files = [];
    /// <summary>
    /// Per root, every relative folder known from disk or from catalog files, including all
    /// ancestors, sorted by name; the library root itself ("") is not in the list.
    /// </summary>
    private Dictionary<long, List<string>> _folders = [];
    /// <summary>
    /// Number of files directly in each folder, keyed by Loc, not including subfolders; folders
    /// with no entry count as zero and show no badge.
    /// </summary>
    private Dictionary<string, int> _counts = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _expanded = new(StringComparer.OrdinalIgnoreCase); // "rootId|relative"
    /// <summary>
    /// Date taken per media id from the AI service, used by DateOf before falling back to the
    /// file's modified time.
    /// </summary>
    private IReadOnlyDictionary<long, DateTime> _taken = new Dictionary<long, DateTime>();
    private List<(MediaFile File, SimilarMatch Match)> _suggestions = [];
    /// <summary>
    /// Media ids ticked among the suggestions; cleared whenever a new search starts or after a
    /// move.
    /// </summary>
    private readonly HashSet<long> _picked = [];
    /// <summary>
    /// How many suggestions are rendered; starts at 48 and "Show more" adds 48 at a time.
    /// </summary>
    private int _visibleSuggestions = 48;
    private bool _suggesting;
    /// <summary>
    /// Photos still waiting for analysis, shown in the "nothing found" text; stays 0 when the AI is
    /// not installed.
    /// </summary>
    private int _pending;
    private int _suggestVersion;      // so a slow search can't overwrite a newer one
    private string? _suggestFor;      // which folder the suggestions are for

    /// <summary>
    /// Folders picked in the tree for a bulk delete, in the same "rootId|relative" form as the tree
    /// keys.
    /// </summary>
    private readonly HashSet<string> _folderSel = new(StringComparer.OrdinalIgnoreCase);        // "rootId|relative"
    private string? _folderAnchor;                 // for shift-clicking a range of folders
    [Inject] private LicenseService License { get; set; } = null!;
    [Inject] private AskContext Ask { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private UiPrefs Prefs { get; set; } = null!;
    [Inject] private ViewerState Viewer { get; set; } = null!;
    [Inject] private PlayerState Player { get; set; } = null!;
    [Inject] private DeleteService Deleter { get; set; } = null!;
    [Inject] private ISmartSearch Ai { get; set; } = null!;
    [Inject] private MoveService Moves { get; set; } = null!;
    [Inject] private Downloader Dl { get; set; } = null!;
    /// <summary>
    /// True while a years plan is being built or applied; it disables the years buttons and
    /// switches their icons to a spinner.
    /// </summary>
    private bool _sorting;
    /// <summary>
    /// Query parameters: root and folder open a given location in the first pane, and section picks
    /// a library kind by key.
    /// </summary>
    [SupplyParameterFromQuery(Name = "root")] public long? RootParam { get; set; }
    [SupplyParameterFromQuery(Name = "folder")] public string? FolderParam { get; set; }
    [SupplyParameterFromQuery(Name = "section")] public string? SectionParam { get; set; }

    /// <summary>
    /// Photo-style sections get dated day groups and time captions; the others get name-sorted
    /// tiles with file names. With no section yet it falls back to photo style.
    /// </summary>
    private bool ShowsPhotos => _section?.Shows(MediaKind.Photo) ?? true;

    /// <summary>
    /// Placeholder icon under each tile, shown when there is no thumbnail or when a thumbnail fails
    /// to load.
    /// </summary>
    private static string KindIcon(MediaKind k) => k switch
    {
        MediaKind.Video => "film",
        MediaKind.Audio => "music",
        MediaKind.Document => "file",
        _ => "image",
    };

    /// <summary>
    /// Every sequence number is a fixed literal, because Blazor diffs the tree by sequence. AddIcon
    /// takes four consecutive numbers, seq to seq+3, one for the component and up to three for its
    /// parameters. So AddIcon(21, ...) reserves 21 to 24 and the next call uses 25. Any new element
    /// needs its own unused numbers, not ones shifted by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Shortcut for building the event callbacks; passing this as the receiver makes each
        // handler re-render the page when it completes.
        var on = EventCallback.Factory;

        // Optional parameters are only added when given, so Icon keeps its own defaults for size
        // and class.
        void AddIcon(int seq, string name, int? size = null, string? css = null)
        {
            builder.OpenComponent<Icon>(seq);
            builder.AddComponentParameter(seq + 1, "Name", name);
            if (size is { } s) builder.AddComponentParameter(seq + 2, "Size", s);
            if (css is not null) builder.AddComponentParameter(seq + 3, "Class", css);
            builder.CloseComponent();
        }

        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Organize · Prinotor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<header class=\"page-head\"><h1>Organize</h1></header>\r\n");

        builder.OpenElement(5, "p");
        builder.AddAttribute(6, "class", "muted lead");
        // The lead text is worded for the section: photo libraries get the occasion example,
        // others use the section's noun.
        if (ShowsPhotos)
        {
            builder.AddContent(7, "Make folders for your occasions (like ");
            builder.AddMarkupContent(8, "<em>2026 › Birthday Party</em>) and drag photos into them.");
        }
        else
        {
            builder.AddContent(9, "Make folders and drag your ");
            builder.AddContent(10, _section?.Noun);
            builder.AddContent(11, " into them.");
        }
        builder.AddContent(12, "    Your Downloads are on the left in every library: drag downloads straight into a folder. Open up to ");
        builder.AddContent(13, MaxPanes);
        builder.AddContent(14, " folders side by side and drag between any of them. Files really move on disk. Tags, notes and albums go with them, and ");
        builder.AddMarkupContent(15, "<strong>Undo</strong> puts them back.\r\n");
        builder.CloseElement();

        // The library picker, only when there is more than one to choose from.
        if (_sections.Count > 1)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "org-sections");
            builder.OpenElement(18, "label");
            builder.AddAttribute(19, "for", "org-section");
            builder.AddAttribute(20, "class", "org-section-label");
            AddIcon(21, SectionIcon, 16, "accent");
            builder.AddContent(25, " Library");
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n        ");
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "sort-pick");
            builder.OpenElement(29, "select");
            builder.AddAttribute(30, "id", "org-section");
            builder.AddAttribute(31, "value", _section?.Key);
            builder.AddAttribute(32, "onchange", on.Create<ChangeEventArgs>(this, OnSectionPicked));
            builder.OpenElement(33, "optgroup");
            builder.AddAttribute(34, "label", "Prinotor's libraries");
            // Built-in sections are those whose key lacks the "lib:" prefix, kept in BuildSections
            // order; user libraries follow in their own group, sorted by name.
            foreach (var builtIn in _sections.Where(s => !s.Key.StartsWith("lib:")))
            {
                builder.OpenElement(35, "option");
                builder.AddAttribute(36, "value", builtIn.Key);
                builder.AddContent(37, builtIn.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            if (_sections.Any(s => s.Key.StartsWith("lib:")))
            {
                builder.OpenElement(38, "optgroup");
                builder.AddAttribute(39, "label", "Your libraries");
                foreach (var own in _sections.Where(s => s.Key.StartsWith("lib:")).OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    builder.OpenElement(40, "option");
                    builder.AddAttribute(41, "value", own.Key);
                    builder.AddContent(42, own.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n            ");
            AddIcon(44, "down", 14);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Either no library kind exists at all, so there is nothing to pick, or sections exist but
        // LoadLibraries found none of their roots online. Both cases stop rendering here, before
        // any pane is drawn.
        if (_libraries.Count == 0)
        {
            if (_sections.Count == 0)
            {
                builder.AddMarkupContent(47, "<div class=\"callout\">No libraries yet. <a href=\"libraries\">Add one in Libraries</a>, then come back.</div>");
                return;
            }
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "callout warn");
            AddIcon(50, "alert", 14);
            builder.AddContent(53, " Your libraries' drives are offline. Connect them to organize.");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "org");

        // ---- The folder tree ----
        builder.OpenElement(56, "aside");
        builder.AddAttribute(57, "class", "org-tree card");
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "org-tree-head");
        builder.AddMarkupContent(60, "<strong>Folders</strong>\r\n                ");
        builder.OpenElement(61, "button");
        builder.AddAttribute(62, "class", "btn small");
        builder.AddAttribute(63, "onclick", on.Create<MouseEventArgs>(this, NewFolderAsync));
        builder.AddAttribute(64, "title", "Make a folder inside the highlighted pane's folder");
        AddIcon(65, "plus", 14);
        builder.AddContent(68, " New folder");
        builder.CloseElement();
        builder.CloseElement();

        // The bulk-delete bar appears only while tree folders are selected; DeleteFoldersAsync
        // acts on that selection.
        if (_folderSel.Count > 0)
        {
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "org-folder-bar");
            builder.OpenElement(71, "span");
            builder.OpenElement(72, "strong");
            builder.AddContent(73, _folderSel.Count);
            builder.CloseElement();
            builder.AddContent(74, " folder(s) selected");
            builder.CloseElement();
            builder.AddMarkupContent(75, "\r\n                    <span class=\"spacer\"></span>\r\n                    ");
            builder.OpenElement(76, "button");
            builder.AddAttribute(77, "class", "btn small danger owner-only");
            builder.AddAttribute(78, "onclick", on.Create<MouseEventArgs>(this, DeleteFoldersAsync));
            builder.AddAttribute(79, "title", "Move the selected folders, with everything in them, to Recently deleted");
            AddIcon(80, "trash", 13);
            builder.AddContent(83, " Delete");
            builder.CloseElement();
            builder.AddMarkupContent(84, "\r\n                    ");
            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "class", "icon-btn small");
            builder.AddAttribute(87, "title", "Clear the selection");
            builder.AddAttribute(88, "onclick", on.Create<MouseEventArgs>(this, () => _folderSel.Clear()));
            AddIcon(89, "x", 14);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "org-tree-list");
        // One row per visible tree node. The row class marks the active pane's folder, any other
        // open pane's folder, the current drop target, and folders selected for deletion.
        foreach (var node in VisibleNodes())
        {
            var key = Loc(node.RootId, node.Path);
            // Folder paths are compared case-insensitively here and in most of the page, so
            // "Trips" and "trips" name the same node.
            var isActive = Active.RootId == node.RootId && Active.Folder.Equals(node.Path, StringComparison.OrdinalIgnoreCase);
            var isOpen = _panes.Any(p => p.RootId == node.RootId && p.Folder.Equals(node.Path, StringComparison.OrdinalIgnoreCase));

            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "org-node " + (isActive ? "active" : isOpen ? "open" : "") + " "
                + (_dropOn == "t:" + key ? "drop" : "") + " " + (_folderSel.Contains(key) ? "picked" : "") + " "
                + (node.Path.Length == 0 ? "org-lib" : ""));
            builder.AddAttribute(96, "style", "--depth:" + node.Depth);
            builder.AddAttribute(97, "title", "Click to open. Shift+click to select several folders, Ctrl+click to add one. The ⧉ button opens it side by side.");
            builder.AddAttribute(98, "onclick", on.Create<MouseEventArgs>(this, (MouseEventArgs e) => TreeClick(node, e)));
            // Entering a row only records the drop target. Preventing the default of dragover is
            // what lets the browser accept the drop at all.
            builder.AddAttribute(99, "ondragenter", on.Create<DragEventArgs>(this, () => _dropOn = TreeKey(node)));
            builder.AddEventPreventDefaultAttribute(100, "ondragover", true);
            builder.AddAttribute(101, "data-drop");
            builder.AddAttribute(102, "ondrop", on.Create<DragEventArgs>(this, () => DropAsync(node.RootId, node.Path)));
            // Keyed by location so expanding or collapsing a branch does not make the diff reuse
            // rows for other folders.
            builder.SetKey(key);

            // The twist arrow stops click propagation, so expanding a branch does not also
            // navigate the active pane.
            if (node.HasChildren)
            {
                builder.OpenElement(103, "span");
                builder.AddAttribute(104, "class", "org-twist");
                builder.AddAttribute(105, "role", "button");
                builder.AddAttribute(106, "onclick", on.Create<MouseEventArgs>(this, () => Toggle(key)));
                builder.AddEventStopPropagationAttribute(107, "onclick", true);
                AddIcon(108, _expanded.Contains(key) ? "down" : "right", 13);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(111, "<span class=\"org-twist\"></span>");
            }

            // Subfolders get a folder icon; library root rows show a download icon for the
            // Downloads root and a drive icon for others.
            AddIcon(112, node.Path.Length != 0 ? "folder" : KindOf(node.RootId) == LibraryKind.Downloads ? "download" : "drive", 15, "accent");
            builder.AddMarkupContent(116, "\r\n                        ");
            builder.OpenElement(117, "span");
            builder.AddAttribute(118, "class", "org-name");
            builder.AddContent(119, node.Name);
            builder.CloseElement();

            // Only files directly in that folder are counted, and zero shows no badge.
            var count = _counts.GetValueOrDefault(key);
            if (count > 0)
            {
                builder.OpenElement(120, "span");
                builder.AddAttribute(121, "class", "org-count");
                builder.AddContent(122, count);
                builder.CloseElement();
            }

            // The side-by-side button disappears once MaxPanes panes are open, matching the guard
            // in OpenBeside.
            if (_panes.Count < MaxPanes)
            {
                builder.OpenElement(123, "span");
                builder.AddAttribute(124, "class", "org-beside");
                builder.AddAttribute(125, "role", "button");
                builder.AddAttribute(126, "title", "Open side by side");
                builder.AddAttribute(127, "onclick", on.Create<MouseEventArgs>(this, () => OpenBeside(node.RootId, node.Path)));
                builder.AddEventStopPropagationAttribute(128, "onclick", true);
                AddIcon(129, "grid", 13);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(132, "\r\n            ");
        builder.OpenElement(133, "p");
        builder.AddAttribute(134, "class", "muted small org-hint");
        builder.AddContent(135, "Drag ");
        builder.AddContent(136, _section?.Noun);
        builder.AddContent(137, " onto a folder here, or into another pane, to move them. Shift+click folders to select several.");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(138, "\r\n\r\n        ");

        // ---- The panes ----
        builder.OpenElement(139, "section");
        builder.AddAttribute(140, "class", "org-main");

        builder.OpenElement(141, "div");
        builder.AddAttribute(142, "class", "toolbar org-toolbar");
        builder.OpenElement(143, "span");
        builder.AddAttribute(144, "class", "muted small");
        // The toolbar text has three states: a count of selected files, the highlighted pane's
        // name when several panes are open, or a hint.
        if (Active.Selected.Count > 0)
        {
            builder.OpenElement(145, "strong");
            builder.AddContent(146, Active.Selected.Count);
            builder.AddContent(147, " selected");
            builder.CloseElement();
            builder.AddContent(148, " ");
            builder.OpenElement(149, "span");
            builder.AddContent(150, "in ");
            builder.AddContent(151, PaneName(Active));
            builder.AddMarkupContent(152, " · drag them onto a folder");
            builder.CloseElement();
        }
        else if (_panes.Count > 1)
        {
            builder.OpenElement(153, "span");
            builder.AddContent(154, "Highlighted: ");
            builder.OpenElement(155, "strong");
            builder.AddContent(156, PaneName(Active));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(157, "span");
            builder.AddContent(158, "Select ");
            builder.AddContent(159, _section?.Noun);
            builder.AddContent(160, ", then drag them onto a folder on the left.");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(161, "\r\n                <span class=\"spacer\"></span>");

        if (Active.Selected.Count > 0)
        {
            builder.OpenElement(162, "button");
            builder.AddAttribute(163, "class", "btn small");
            builder.AddAttribute(164, "onclick", on.Create<MouseEventArgs>(this, DownloadSelectedAsync));
            builder.AddAttribute(165, "title", "Save a copy of the selected files to your Downloads folder (several come as one zip)");
            AddIcon(166, "download", 14);
            builder.AddContent(169, " Download");
            builder.CloseElement();
            builder.AddMarkupContent(170, "\r\n                    ");
            builder.OpenElement(171, "button");
            builder.AddAttribute(172, "class", "btn small danger owner-only");
            builder.AddAttribute(173, "onclick", on.Create<MouseEventArgs>(this, DeleteSelectedAsync));
            builder.AddAttribute(174, "title", "Move the selected files to Recently deleted");
            AddIcon(175, "trash", 14);
            builder.AddContent(178, " Delete ");
            builder.AddContent(179, Active.Selected.Count);
            builder.CloseElement();
        }

        // The years button is hidden for non-photo sections and when the active folder's own name
        // is already four digits.
        if (ShowsPhotos && !IsYearFolder(Active.Folder))
        {
            builder.OpenElement(180, "button");
            builder.AddAttribute(181, "class", "btn small");
            builder.AddAttribute(182, "disabled", _sorting);
            builder.AddAttribute(183, "onclick", on.Create<MouseEventArgs>(this, OpenYearsAsync));
            builder.AddAttribute(184, "title", Active.Selected.Count > 0
                ? $"Put just the {Active.Selected.Count} selected file(s) into year folders inside {PaneName(Active)}, by the date each was taken. Nothing else moves. You see a preview first."
                : "Tidy " + PaneName(Active) + " and everything in it into year folders (2023, 2024…), by the date each photo was taken. You see a preview first.");
            AddIcon(185, _sorting ? "spinner" : "run", 14, _sorting ? "spin" : "");
            builder.AddContent(189, " ");
            builder.AddContent(190, _sorting ? "Reading dates…"
                : Active.Selected.Count > 0 ? $"Organize {Active.Selected.Count} by years" : "Organize by years");
            builder.CloseElement();
        }

        if (_panes.Count < MaxPanes)
        {
            builder.OpenElement(191, "button");
            builder.AddAttribute(192, "class", "btn small");
            builder.AddAttribute(193, "onclick", on.Create<MouseEventArgs>(this, () => OpenBeside(Active.RootId, Active.Folder)));
            builder.AddAttribute(194, "title", "Open another folder next to this one (up to " + MaxPanes + "), then drag between them");
            AddIcon(195, "grid", 14);
            builder.AddContent(198, " Side by side");
            builder.CloseElement();
        }

        // Shown only while the move service reports something to undo.
        if (Moves.CanUndo)
        {
            builder.OpenElement(199, "button");
            builder.AddAttribute(200, "class", "btn small");
            builder.AddAttribute(201, "onclick", on.Create<MouseEventArgs>(this, Undo));
            builder.AddAttribute(202, "title", "Put the last moved files back where they were");
            AddIcon(203, "undo", 14);
            builder.AddContent(206, " Undo");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_flash != null)
        {
            builder.OpenElement(207, "div");
            builder.AddAttribute(208, "class", "callout org-flash");
            AddIcon(209, "check", 14);
            builder.AddContent(212, " ");
            builder.AddContent(213, _flash);
            builder.CloseElement();
        }

        builder.OpenElement(214, "div");
        builder.AddAttribute(215, "class", "org-panes");
        // The tile size goes to CSS as a variable and shrinks as more panes share the width.
        builder.AddAttribute(216, "style", "--tile:" + TileSize);
        for (var i = 0; i < _panes.Count; i++)
        {
            var pane = _panes[i];
            // A copy of the loop index for the lambdas. They would otherwise all capture i, which
            // equals _panes.Count by the time a click arrives.
            var index = i;
            var children = Children(pane.RootId, pane.Folder);

            builder.OpenElement(217, "div");
            // "active" marks the highlighted pane that the tree navigates; "drop" marks the pane
            // body under the dragged files.
            builder.AddAttribute(218, "class", "org-pane card " + (index == _active ? "active" : "") + " " + (_dropOn == PaneKey(pane) ? "drop" : ""));
            builder.AddAttribute(219, "onclick", on.Create<MouseEventArgs>(this, () => Activate(index)));
            builder.AddAttribute(220, "ondragenter", on.Create<DragEventArgs>(this, () => _dropOn = PaneKey(pane)));
            builder.AddEventPreventDefaultAttribute(221, "ondragover", true);
            builder.AddAttribute(222, "data-drop");
            // Dropping on the pane body moves into the folder that pane is showing, through
            // DropOnPaneAsync.
            builder.AddAttribute(223, "ondrop", on.Create<DragEventArgs>(this, () => DropOnPaneAsync(pane)));
            builder.SetKey(pane.Key);

            // Head: where this pane is, and what can be done with its folder.
            builder.OpenElement(224, "div");
            builder.AddAttribute(225, "class", "org-pane-head");
            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "class", "crumbs org-crumbs");
            builder.OpenElement(228, "button");
            builder.AddAttribute(229, "class", "link-btn");
            builder.AddAttribute(230, "title", LabelOf(pane.RootId));
            builder.AddAttribute(231, "onclick", on.Create<MouseEventArgs>(this, () => Navigate(pane, pane.RootId, string.Empty)));
            AddIcon(232, KindOf(pane.RootId) == LibraryKind.Downloads ? "download" : "drive", 13);
            // To save width, the library name is shown only at the library root or when fewer than
            // three panes are open.
            if (pane.Folder.Length == 0 || _panes.Count < 3)
            {
                builder.OpenElement(235, "span");
                builder.AddAttribute(236, "class", "org-crumb-lib");
                builder.AddContent(237, LabelOf(pane.RootId));
                builder.CloseElement();
            }
            builder.CloseElement();

            // With three or more panes and at least two crumbs, the trail shortens to an ellipsis
            // plus the last crumb. For "A\B\C" it shows "… › C", and the ellipsis opens
            // crumbs[^2], the parent "A\B".
            var crumbs = Crumbs(pane.Folder).ToList();
            var shortened = _panes.Count > 2 && crumbs.Count > 1;
            if (shortened)
            {
                AddIcon(238, "right", 12);
                builder.AddMarkupContent(241, "\r\n                                    ");
                builder.OpenElement(242, "button");
                builder.AddAttribute(243, "class", "link-btn");
                builder.AddAttribute(244, "title", pane.Folder);
                builder.AddAttribute(245, "onclick", on.Create<MouseEventArgs>(this, () => Navigate(pane, pane.RootId, crumbs[^2].UpTo)));
                builder.AddMarkupContent(246, "…");
                builder.CloseElement();
            }
            foreach (var (text, upTo) in shortened ? crumbs.TakeLast(1) : crumbs)
            {
                AddIcon(247, "right", 12);
                builder.AddMarkupContent(250, "\r\n                                    ");
                builder.OpenElement(251, "button");
                builder.AddAttribute(252, "class", "link-btn");
                builder.AddAttribute(253, "onclick", on.Create<MouseEventArgs>(this, () => Navigate(pane, pane.RootId, upTo)));
                builder.AddContent(254, text);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(255, "\r\n                            <span class=\"spacer\"></span>");

            // Rename and delete apply to real folders only, never to the library root.
            if (pane.Folder.Length > 0)
            {
                builder.OpenElement(256, "button");
                builder.AddAttribute(257, "class", "icon-btn small");
                builder.AddAttribute(258, "title", "Rename this folder");
                builder.AddAttribute(259, "onclick", on.Create<MouseEventArgs>(this, () => RenameAsync(pane)));
                AddIcon(260, "edit", 13);
                builder.CloseElement();
                builder.AddMarkupContent(263, "\r\n                                ");
                builder.OpenElement(264, "button");
                builder.AddAttribute(265, "class", "icon-btn small danger-hover owner-only");
                builder.AddAttribute(266, "title", "Delete this folder (to Recently deleted, with everything in it)");
                builder.AddAttribute(267, "onclick", on.Create<MouseEventArgs>(this, () => DeleteFolderAsync(pane)));
                AddIcon(268, "trash", 13);
                builder.CloseElement();
            }

            // Only offered while more than one pane is open. Stopping propagation keeps the pane's
            // own click handler from trying to activate the pane being closed.
            if (_panes.Count > 1)
            {
                builder.OpenElement(271, "button");
                builder.AddAttribute(272, "class", "icon-btn small");
                builder.AddAttribute(273, "title", "Close this pane (nothing is moved)");
                builder.AddAttribute(274, "onclick", on.Create<MouseEventArgs>(this, () => ClosePane(index)));
                builder.AddEventStopPropagationAttribute(275, "onclick", true);
                AddIcon(276, "x", 14);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(279, "\r\n                        ");
            builder.OpenElement(280, "div");
            builder.AddAttribute(281, "class", "org-pane-sub");
            builder.OpenElement(282, "span");
            builder.AddAttribute(283, "class", "muted small");
            builder.AddContent(284, pane.Selected.Count > 0
                ? $"{pane.Selected.Count} of {pane.Here.Count:N0} selected"
                : $"{pane.Here.Count:N0} here");
            builder.CloseElement();
            if (pane.Here.Count > 0)
            {
                builder.OpenElement(285, "button");
                builder.AddAttribute(286, "class", "link-btn small");
                builder.AddAttribute(287, "onclick", on.Create<MouseEventArgs>(this, () => ToggleAll(pane)));
                // The toggle label is chosen by comparing counts, matching the logic of ToggleAll.
                builder.AddContent(288, pane.Selected.Count == pane.Here.Count ? "Select none" : "Select all");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Subfolders as chips: open them, or drop files straight onto them.
            if (children.Count > 0)
            {
                // Each chip is a direct child of the pane's folder, from Children.
                builder.OpenElement(289, "div");
                builder.AddAttribute(290, "class", "org-chips");
                foreach (var target in children)
                {
                    builder.OpenElement(291, "button");
                    builder.AddAttribute(292, "class", "org-chip " + (_dropOn == ChipKey(pane, target) ? "drop" : ""));
                    builder.AddAttribute(293, "title", "Open, or drop files here");
                    builder.AddAttribute(294, "onclick", on.Create<MouseEventArgs>(this, () => Navigate(pane, pane.RootId, target)));
                    builder.AddEventStopPropagationAttribute(295, "onclick", true);
                    builder.AddAttribute(296, "ondragenter", on.Create<DragEventArgs>(this, () => _dropOn = ChipKey(pane, target)));
                    // Stopping dragenter propagation keeps the pane body from overwriting _dropOn
                    // with its own key while the pointer is over a chip.
                    builder.AddEventStopPropagationAttribute(297, "ondragenter", true);
                    builder.AddEventPreventDefaultAttribute(298, "ondragover", true);
                    builder.AddAttribute(299, "data-drop");
                    builder.AddAttribute(300, "ondrop", on.Create<DragEventArgs>(this, () => DropAsync(pane.RootId, target)));
                    // Stopping drop propagation prevents the pane body's handler from also running
                    // and moving the files into the pane's own folder instead of the chip's.
                    builder.AddEventStopPropagationAttribute(301, "ondrop", true);
                    AddIcon(302, "folder", 13);
                    builder.AddContent(305, " ");
                    builder.AddContent(306, Path.GetFileName(target));
                    var chipCount = _counts.GetValueOrDefault(Loc(pane.RootId, target));
                    if (chipCount > 0)
                    {
                        builder.OpenElement(307, "span");
                        builder.AddAttribute(308, "class", "org-count");
                        builder.AddContent(309, chipCount);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(310, "div");
            builder.AddAttribute(311, "class", "org-pane-body");
            // The empty text has three cases: subfolders exist, an empty subfolder, or a library
            // root with nothing loose at the top.
            if (pane.Here.Count == 0)
            {
                builder.OpenElement(312, "div");
                builder.AddAttribute(313, "class", "org-pane-empty muted small");
                if (children.Count > 0)
                {
                    builder.OpenElement(314, "span");
                    builder.AddContent(315, "No ");
                    builder.AddContent(316, _section?.Noun);
                    builder.AddContent(317, " directly here. Open a folder above.");
                    builder.CloseElement();
                }
                else if (pane.Folder.Length > 0)
                {
                    builder.OpenElement(318, "span");
                    builder.AddContent(319, "Empty. Drag ");
                    builder.AddContent(320, _section?.Noun);
                    builder.AddContent(321, " here from another pane.");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(322, "span");
                    builder.AddContent(323, "No ");
                    builder.AddContent(324, _section?.Noun);
                    builder.AddContent(325, " at the top of this library. Pick a folder on the left.");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Only the first VisibleDays groups are rendered, so very large folders stay
            // responsive.
            foreach (var day in pane.Days.Take(pane.VisibleDays))
            {
                // Worked out per render and used both for the button label and for the value
                // passed to SelectDay, so one click selects a partly selected day fully.
                var allIn = day.Files.All(f => pane.Selected.Contains(f.Id));
                builder.OpenElement(326, "div");
                builder.AddAttribute(327, "class", "org-day");
                // A day is keyed by its date, and each day occurs once in Days because Fill groups
                // by calendar date.
                builder.SetKey(day.Date);
                // The undated group of non-photo sections carries DateTime.MinValue and gets no
                // header.
                if (day.Date != DateTime.MinValue)
                {
                    builder.OpenElement(328, "div");
                    builder.AddAttribute(329, "class", "org-day-head");
                    builder.OpenElement(330, "strong");
                    // A shorter date format without the weekday is used when more than two panes
                    // share the width.
                    builder.AddContent(331, day.Date.ToString(_panes.Count > 2 ? "d MMM yyyy" : "ddd d MMM yyyy"));
                    builder.CloseElement();
                    builder.AddMarkupContent(332, "\r\n                                            ");
                    builder.OpenElement(333, "span");
                    builder.AddAttribute(334, "class", "muted small");
                    builder.AddContent(335, day.Files.Count);
                    builder.CloseElement();
                    builder.AddMarkupContent(336, "\r\n                                            ");
                    builder.OpenElement(337, "button");
                    builder.AddAttribute(338, "class", "link-btn small");
                    builder.AddAttribute(339, "onclick", on.Create<MouseEventArgs>(this, () => SelectDay(pane, day, !allIn)));
                    builder.AddContent(340, allIn ? "Unselect" : "Select day");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(341, "div");
                builder.AddAttribute(342, "class", "org-grid");
                foreach (var f in day.Files)
                {
                    var selected = pane.Selected.Contains(f.Id);
                    builder.OpenElement(343, "div");
                    builder.AddAttribute(344, "class", "org-tile " + (selected ? "selected" : "") + " " + (ShowsPhotos ? "" : "named"));
                    builder.AddAttribute(345, "draggable", "true");
                    builder.AddAttribute(346, "title", f.FileName + " · double-click to open");
                    builder.AddAttribute(347, "onclick", on.Create<MouseEventArgs>(this, (MouseEventArgs e) => Click(pane, f, e)));
                    // The pane's Here list goes to the viewer, so it can step through this
                    // folder's files in the same order.
                    builder.AddAttribute(348, "ondblclick", on.Create<MouseEventArgs>(this, () => OpenFile(f, pane.Here)));
                    // DragStart decides what is being dragged; DragEnd clears the drag state even
                    // when the drop lands nowhere.
                    builder.AddAttribute(349, "ondragstart", on.Create<DragEventArgs>(this, () => DragStart(pane, f)));
                    builder.AddAttribute(350, "ondragend", on.Create<DragEventArgs>(this, DragEnd));
                    builder.SetKey(f.Id);
                    // The placeholder icon stays under the image. If the thumbnail fails, onerror
                    // removes the img and the icon shows through.
                    AddIcon(351, KindIcon(f.Kind), 24, "placeholder");
                    if (f.Kind is MediaKind.Photo or MediaKind.Video)
                    {
                        builder.OpenElement(355, "img");
                        builder.AddAttribute(356, "loading", "lazy");
                        // The image is not draggable on its own, so a drag always starts from the
                        // tile and goes through DragStart.
                        builder.AddAttribute(357, "draggable", "false");
                        // The modified time in ticks is part of the URL, so a changed file gets a
                        // new thumbnail address instead of a cached one.
                        builder.AddAttribute(358, "src", $"/media/{f.Id}/thumb?v={f.ModifiedUtc.Ticks}");
                        builder.AddAttribute(359, "alt");
                        builder.AddAttribute(360, "onerror", "this.remove()");
                        builder.CloseElement();
                    }
                    if (f.Kind == MediaKind.Video && ShowsPhotos)
                    {
                        builder.OpenElement(361, "span");
                        builder.AddAttribute(362, "class", "video-badge");
                        AddIcon(363, "play", 11);
                        builder.CloseElement();
                    }
                    builder.OpenElement(366, "span");
                    builder.AddAttribute(367, "class", "select-mark");
                    if (selected) AddIcon(368, "check", 13);
                    builder.CloseElement();
                    // Non-photo tiles show the file name. Photo tiles show the time taken only
                    // while fewer than four panes are open.
                    if (!ShowsPhotos)
                    {
                        builder.OpenElement(371, "span");
                        builder.AddAttribute(372, "class", "org-cap");
                        builder.AddContent(373, f.FileName);
                        builder.CloseElement();
                    }
                    else if (_panes.Count < 4)
                    {
                        builder.OpenElement(374, "span");
                        builder.AddAttribute(375, "class", "org-time");
                        builder.AddContent(376, DateOf(f).ToString("t"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // The button shows how many day groups are still hidden and reveals 30 more per click.
            if (pane.Days.Count > pane.VisibleDays)
            {
                builder.OpenElement(377, "button");
                builder.AddAttribute(378, "class", "btn small");
                builder.AddAttribute(379, "onclick", on.Create<MouseEventArgs>(this, () => pane.VisibleDays += 30));
                builder.AddContent(380, "Show more days (");
                builder.AddContent(381, pane.Days.Count - pane.VisibleDays);
                builder.AddContent(382, " left)");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // ---- Suggestions for the highlighted folder ----
        if (ShowsPhotos && Active.Folder.Length > 0 && Active.Here.Count > 0 && License.Has(Feature.SmartSearch))
        {
            // Suggestions need a photo section, a real folder with files in it, and the
            // SmartSearch licence feature, which matches the guards in SuggestAsync.
            builder.OpenElement(383, "section");
            builder.AddAttribute(384, "class", "card org-suggest");
            builder.OpenElement(385, "div");
            builder.AddAttribute(386, "class", "card-head");
            builder.OpenElement(387, "h2");
            AddIcon(388, "sparkles", 16);
            builder.AddContent(391, " Might belong in ");
            builder.AddContent(392, PaneName(Active));
            builder.CloseElement();
            if (_suggestions.Count > 0)
                builder.AddMarkupContent(393, "<span class=\"muted small\">Photos that look like the ones in this folder, or were taken at the same time. Tick the right ones.</span>");
            builder.CloseElement();

            // Checked in order: the AI is not installed, a search is running, nothing was found,
            // or results exist.
            if (!Ai.IsInstalledCurrent)
            {
                builder.AddMarkupContent(394, "<p class=\"muted small\">Turn on the AI in <a href=\"settings/ai\">Settings › AI models</a> (one download), and Prinotor will suggest other photos from the same occasion.</p>");
            }
            else if (_suggesting)
            {
                builder.AddMarkupContent(395, "<p class=\"muted small\">Looking…</p>");
            }
            else if (_suggestions.Count == 0)
            {
                builder.OpenElement(396, "p");
                builder.AddAttribute(397, "class", "muted small");
                builder.AddContent(398, "Nothing else looks like this occasion.");
                // The hint about unanalysed photos is added only when the pending count from the
                // last reload is above zero.
                builder.AddContent(399, _pending > 0
                    ? $" {_pending:N0} photo(s) haven't been analysed yet: press Analyse in Settings › AI models."
                    : "");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(400, "div");
                builder.AddAttribute(401, "class", "org-grid small");
                foreach (var (f, match) in _suggestions.Take(_visibleSuggestions))
                {
                    var picked = _picked.Contains(f.Id);
                    builder.OpenElement(402, "div");
                    builder.AddAttribute(403, "class", "org-tile " + (picked ? "selected" : ""));
                    // The tooltip shows where the suggested photo lives now, with folder
                    // separators shown as " › ", plus its date and time.
                    builder.AddAttribute(404, "title",
                        $"{f.FileName}\nIn: {LabelOf(f.RootId)}{(f.RelativeFolder.Length == 0 ? "" : " › " + f.RelativeFolder.Replace("\\", " › "))}\n{DateOf(f):d MMM yyyy}, {DateOf(f):t}");
                    builder.AddAttribute(405, "onclick", on.Create<MouseEventArgs>(this, () => TogglePick(f)));
                    // The viewer gets the whole suggestion list, so it can page through
                    // suggestions rather than the pane's files.
                    builder.AddAttribute(406, "ondblclick", on.Create<MouseEventArgs>(this, () => OpenFile(f, _suggestions.Select(s => s.File).ToList())));
                    builder.SetKey(f.Id);
                    AddIcon(407, f.Kind == MediaKind.Video ? "film" : "image", 28, "placeholder");
                    builder.AddMarkupContent(411, "\r\n                                    ");
                    builder.OpenElement(412, "img");
                    builder.AddAttribute(413, "loading", "lazy");
                    builder.AddAttribute(414, "draggable", "false");
                    builder.AddAttribute(415, "src", $"/media/{f.Id}/thumb?v={f.ModifiedUtc.Ticks}");
                    builder.AddAttribute(416, "alt");
                    builder.AddAttribute(417, "onerror", "this.remove()");
                    builder.CloseElement();
                    builder.AddMarkupContent(418, "\r\n                                    ");
                    builder.OpenElement(419, "span");
                    builder.AddAttribute(420, "class", "select-mark");
                    if (picked) AddIcon(421, "check", 13);
                    builder.CloseElement();
                    // "same day" wins over the library badge; the library name shows only for
                    // matches from a different root.
                    if (match.SameTime)
                    {
                        builder.AddMarkupContent(424, "<span class=\"org-badge\">same day</span>");
                    }
                    else if (f.RootId != Active.RootId)
                    {
                        builder.OpenElement(425, "span");
                        builder.AddAttribute(426, "class", "org-badge");
                        builder.AddContent(427, LabelOf(f.RootId));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.AddMarkupContent(428, "\r\n                        ");
                builder.OpenElement(429, "div");
                builder.AddAttribute(430, "class", "toolbar");
                builder.AddAttribute(431, "style", "margin-top:10px");
                builder.OpenElement(432, "button");
                builder.AddAttribute(433, "class", "btn primary small");
                builder.AddAttribute(434, "disabled", _picked.Count == 0);
                builder.AddAttribute(435, "onclick", on.Create<MouseEventArgs>(this, MovePickedAsync));
                AddIcon(436, "move", 14);
                builder.AddContent(439, " Move ");
                builder.AddContent(440, _picked.Count > 0 ? _picked.Count.ToString() : "");
                builder.AddContent(441, " here");
                builder.CloseElement();
                builder.AddMarkupContent(442, "\r\n                            ");
                builder.OpenElement(443, "button");
                builder.AddAttribute(444, "class", "btn small");
                builder.AddAttribute(445, "onclick", on.Create<MouseEventArgs>(this, PickAll));
                // Compared with the number of suggestions on screen, not all of them, because
                // PickAll only ticks the shown ones.
                builder.AddContent(446, _picked.Count == Math.Min(_suggestions.Count, _visibleSuggestions) ? "Untick all" : "Tick all");
                builder.CloseElement();
                if (_suggestions.Count > _visibleSuggestions)
                {
                    builder.OpenElement(447, "button");
                    builder.AddAttribute(448, "class", "btn ghost small");
                    builder.AddAttribute(449, "onclick", on.Create<MouseEventArgs>(this, () => _visibleSuggestions += 48));
                    builder.AddContent(450, "Show more");
                    builder.CloseElement();
                }
                builder.AddMarkupContent(451, "<span class=\"muted small\">Double-click to look closer.</span>");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // ---- Organize by years: the preview before anything moves ----
        if (_years is { } y)
        {
            // Clicking the backdrop closes the dialog. The dialog itself stops click propagation,
            // so clicks inside it do not reach the backdrop.
            builder.OpenElement(452, "div");
            builder.AddAttribute(453, "class", "modal-backdrop");
            builder.AddAttribute(454, "onclick", on.Create<MouseEventArgs>(this, () => _years = null));
            builder.OpenElement(455, "div");
            builder.AddAttribute(456, "class", "modal years-modal");
            builder.AddEventStopPropagationAttribute(457, "onclick", true);

            builder.OpenElement(458, "div");
            builder.AddAttribute(459, "class", "modal-head");
            builder.OpenElement(460, "span");
            builder.AddAttribute(461, "class", "ai-finder-badge");
            AddIcon(462, "run", 16);
            builder.CloseElement();
            builder.AddMarkupContent(465, "\r\n                    ");
            builder.OpenElement(466, "div");
            // Selected-files mode explains that nothing else moves; whole-folder mode says
            // subfolders go too.
            if (y.Only is { } only)
            {
                builder.OpenElement(467, "strong");
                builder.AddContent(468, "Organize ");
                builder.AddContent(469, only.Count);
                builder.AddContent(470, " selected file(s) by years");
                builder.CloseElement();
                builder.AddMarkupContent(471, "\r\n                            ");
                builder.OpenElement(472, "div");
                builder.AddAttribute(473, "class", "muted small");
                builder.AddMarkupContent(474, "Only these go into year folders inside “");
                builder.AddContent(475, y.Name);
                builder.AddMarkupContent(476, "”, by the date each was taken (or the file's date when it has none). Nothing else in the folder, and none of its folders, moves.");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(477, "strong");
                builder.AddMarkupContent(478, "Organize “");
                builder.AddContent(479, y.Name);
                builder.AddMarkupContent(480, "” by years");
                builder.CloseElement();
                builder.AddMarkupContent(481, "\r\n                            ");
                builder.AddMarkupContent(482, "<div class=\"muted small\">Everything in it, including its folders, goes into year folders by the date each photo was taken (or the file's date when it has none).</div>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(483, "\r\n                    <span class=\"spacer\"></span>\r\n                    ");
            builder.OpenElement(484, "button");
            builder.AddAttribute(485, "class", "icon-btn");
            builder.AddAttribute(486, "title", "Close");
            builder.AddAttribute(487, "onclick", on.Create<MouseEventArgs>(this, () => _years = null));
            AddIcon(488, "x");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(490, "\r\n                ");
            builder.OpenElement(491, "div");
            builder.AddAttribute(492, "class", "years-body");
            // The mode choice is offered only for a whole folder. A plan limited to selected files
            // keeps the mode it was built with.
            if (y.Only == null)
            {
                builder.OpenElement(493, "label");
                builder.AddAttribute(494, "class", "years-mode " + (!y.Keep ? "active" : ""));
                builder.OpenElement(495, "input");
                builder.AddAttribute(496, "type", "radio");
                builder.AddAttribute(497, "name", "yearsmode");
                builder.AddAttribute(498, "checked", !y.Keep);
                builder.AddAttribute(499, "onchange", on.Create<ChangeEventArgs>(this, () => SetYearsMode(false)));
                builder.CloseElement();
                builder.AddMarkupContent(500, "\r\n                        ");
                builder.AddMarkupContent(501, "<span><strong>Split folders by year</strong><br><span class=\"muted small\">Every photo goes to its own year, keeping its folder name. E.g. <em>Beach trip</em> (Dec 2025 – Jan 2026) → <em>2025 › Beach trip</em> and <em>2026 › Beach trip</em>.</span></span>");
                builder.CloseElement();
                builder.AddMarkupContent(502, "\r\n                    ");
                builder.OpenElement(503, "label");
                builder.AddAttribute(504, "class", "years-mode " + (y.Keep ? "active" : ""));
                builder.OpenElement(505, "input");
                builder.AddAttribute(506, "type", "radio");
                builder.AddAttribute(507, "name", "yearsmode");
                builder.AddAttribute(508, "checked", y.Keep);
                builder.AddAttribute(509, "onchange", on.Create<ChangeEventArgs>(this, () => SetYearsMode(true)));
                builder.CloseElement();
                builder.AddMarkupContent(510, "\r\n                        ");
                builder.AddMarkupContent(511, "<span><strong>Keep folders together</strong><br><span class=\"muted small\">Each folder stays in one piece, in the year it started. E.g. <em>Beach trip</em> (Dec 2025 – Jan 2026) → <em>2025 › Beach trip</em>. Loose photos go to their own year.</span></span>");
                builder.CloseElement();
            }

            // An empty plan disables the move button below and shows this text instead of a
            // preview.
            if (y.Plan.Count == 0)
            {
                builder.AddMarkupContent(512, "<p class=\"muted\">Nothing to move: everything here is already in year folders.</p>");
            }
            else
            {
                // Destinations are grouped per folder and capped at 14 lines, with a count of the
                // rest.
                var preview = YearPreview(y);
                builder.AddMarkupContent(513, "<div class=\"slide-label\">Preview</div>\r\n                        ");
                builder.OpenElement(514, "ul");
                builder.AddAttribute(515, "class", "years-preview");
                foreach (var line in preview.Take(14))
                {
                    builder.OpenElement(516, "li");
                    builder.AddContent(517, line);
                    builder.CloseElement();
                }
                if (preview.Count > 14)
                {
                    builder.OpenElement(518, "li");
                    builder.AddAttribute(519, "class", "muted");
                    builder.AddMarkupContent(520, "…and ");
                    builder.AddContent(521, preview.Count - 14);
                    builder.AddContent(522, " more");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(523, "\r\n                        ");
                builder.AddMarkupContent(524, "<p class=\"muted small\">Folders that are already years (like 2024) stay as they are. Folders left empty are removed. Nothing is overwritten, and <strong>Undo</strong> puts everything back.</p>");
            }
            builder.CloseElement();

            builder.AddMarkupContent(525, "\r\n                ");
            builder.OpenElement(526, "div");
            builder.AddAttribute(527, "class", "modal-foot");
            builder.AddMarkupContent(528, "<span class=\"spacer\"></span>\r\n                    ");
            builder.OpenElement(529, "button");
            builder.AddAttribute(530, "class", "btn ghost");
            builder.AddAttribute(531, "onclick", on.Create<MouseEventArgs>(this, () => _years = null));
            builder.AddContent(532, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(533, "\r\n                    ");
            builder.OpenElement(534, "button");
            builder.AddAttribute(535, "class", "btn primary");
            // Disabled when there is nothing to move or while a plan is being built or applied.
            builder.AddAttribute(536, "disabled", y.Plan.Count == 0 || _sorting);
            builder.AddAttribute(537, "onclick", on.Create<MouseEventArgs>(this, ApplyYearsAsync));
            AddIcon(538, _sorting ? "spinner" : "run", 14, _sorting ? "spin" : "");
            builder.AddContent(542, " ");
            builder.AddContent(543, _sorting ? "Moving…" : $"Move {y.Plan.Count:N0} file(s)");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Rebuilt on every LoadLibraries call, so libraries added or removed elsewhere show up on the
    /// next reload.
    /// </summary>
    private List<Section> _sections = [];

    /// <summary>
    /// A section is listed only if at least one library root matches its Holds test. Order: photos,
    /// movies, music, documents, then user libraries. Downloads becomes a section only when nothing
    /// else exists, so a Downloads-only setup still gets a page.
    /// </summary>
    private List<Section> BuildSections()
    {
        var all = Moves.Libraries.ToList();
        var list = new List<Section>();

        // The only gate a candidate passes, so an empty library kind never appears in the picker.
        void add(Section s) { if (all.Any(s.Holds)) list.Add(s); }

        add(new("photos", "Photos & videos", "image", "photos", r => r.Kind == LibraryKind.PersonalMedia,
            k => k is MediaKind.Photo or MediaKind.Video));
        add(new("movies", "Movies", "film", "movies", r => r.Kind == LibraryKind.Movies,
            k => k == MediaKind.Video));
        // The music section shows video files as well as audio files.
        add(new("music", "Music", "music", "songs", r => r.Kind == LibraryKind.Music,
            k => k is MediaKind.Video or MediaKind.Audio));
        add(new("documents", "Documents", "file", "documents", r => r.Kind == LibraryKind.Documents,
            k => k == MediaKind.Document));
        // User libraries: mixed at whatever their setup is.
        foreach (var lib in Db.Catalog.GetCustomLibraries())
        {
            var id = lib.Id;
            var icon = lib.Content switch
            {
                LibraryContent.Videos => "film",
                LibraryContent.Music => "music",
                LibraryContent.Documents => "file",
                LibraryContent.Photos or LibraryContent.PhotosOnly => "image",
                _ => "folder",
            };
            var noun = lib.Content switch
            {
                LibraryContent.Videos => "videos",
                LibraryContent.Music => "songs",
                LibraryContent.Photos or LibraryContent.PhotosOnly => "photos",
                LibraryContent.Documents => "documents",
                _ => "files",
            };
            // User library keys take the form "lib:" plus the library id. Holds matches custom
            // roots belonging to that library, and which media show comes from the library's own
            // setting.
            add(new($"lib:{id}", lib.Name, icon, noun, r => r.Kind == LibraryKind.Custom && r.LibraryId == id, lib.Shows));
        }
        // Downloads matches every media kind, because a Downloads folder can hold anything.
        if (list.Count == 0) add(new("downloads", "Downloads", "download", "files", r => r.Kind == LibraryKind.Downloads, _ => true));
        return list;
    }

    /// <summary>
    /// Photos keeps the unsuffixed key while every other section appends its key, for example
    /// "lib:7" gives "organize.v2.lib:7". Each section thus remembers its own panes.
    /// </summary>
    private string PrefsKey => _section?.Key is null or "photos" ? "organize.v2" : $"organize.v2.{_section.Key}";

    /// <summary>
    /// Needs _libraries loaded first, because saved panes whose root is not among them are dropped.
    /// Tree expansion and folder selection are reset before the saved state is applied.
    /// </summary>
    private void LoadPanes()
    {
        _expanded.Clear();
        _folderSel.Clear();
        var saved = Prefs.Load<Saved?>(PrefsKey, null);
        // Surviving panes get fresh keys from _nextKey, so render keys never collide with panes
        // closed earlier, and at most MaxPanes come back.
        _panes = (saved?.Panes ?? [])
            .Where(p => RootOf(p.Root) != null)
            .Take(MaxPanes)
            .Select(p => new Pane(_nextKey++, p.Root, p.Folder ?? ""))
            .ToList();
        // The saved index is clamped to the surviving panes. A saved index of 4 with only two
        // panes left becomes 1.
        _active = saved is null ? 0 : Math.Clamp(saved.Active, 0, Math.Max(0, _panes.Count - 1));
        // With nothing saved, every library root except Downloads starts expanded.
        _expanded.UnionWith(saved?.Expanded ?? _libraries.Where(r => r.Kind != LibraryKind.Downloads).Select(r => Loc(r.Id, "")));
        // The page always has at least one pane, opened at the first library's root.
        if (_panes.Count == 0 && _libraries.Count > 0) _panes.Add(new Pane(_nextKey++, _libraries[0].Id, ""));
    }

    private string SectionIcon => _section?.Icon ?? "folder";

    private Task OnSectionPicked(ChangeEventArgs e) => SwitchSectionAsync(e.Value?.ToString() ?? "");

    private async Task SwitchSectionAsync(string key)
    {
        // SaveOnly must run before _section changes, because PrefsKey is derived from _section and
        // would otherwise store the old layout under the new section's key.
        if (_section?.Key == key) return;
        SaveOnly();                                        // remember what this section had open
        // An unknown key leaves the current section in place, while the requested key is still
        // saved as the preference below.
        _section = _sections.FirstOrDefault(s => s.Key == key) ?? _section;
        Prefs.Save("organize.section", key);               // reopening lands here, not back on Photos
        _flash = null;
        _suggestions = [];
        _suggestFor = null;                                // so a return to this folder looks for suggestions again
        LoadLibraries();
        LoadPanes();
        await ReloadAsync();
    }

    /// <summary>
    /// With no panes, a throwaway pane is returned so rendering and handlers can read Active
    /// without null checks. Changes made to it are not kept. Otherwise the index is clamped into
    /// range.
    /// </summary>
    private Pane Active => _panes.Count == 0 ? new Pane(0, 0, "") : _panes[Math.Clamp(_active, 0, _panes.Count - 1)];

    private string TileSize => _panes.Count switch { 1 => "132px", 2 => "112px", 3 => "96px", _ => "84px" };

    // Keys are "rootId|relative", with the library's own id, so tree nodes,
    // pane heads and chips can each carry one.
    private static string Loc(long rootId, string path) => $"{rootId}|{path}";
    /// <summary>
    /// These prefixes keep tree, pane and chip targets apart in _dropOn. Loc itself joins root and
    /// path, so Loc(3, "Trips\Beach") is "3|Trips\Beach" and a library root row is "3|".
    /// </summary>
    private static string TreeKey(Node n) => "t:" + Loc(n.RootId, n.Path);
    private static string PaneKey(Pane p) => "p:" + p.Key;
    private static string ChipKey(Pane p, string path) => $"c:{p.Key}:{path}";

    /// <summary>
    /// Searches only the current section's online roots, so a root that is offline or in another
    /// section gives null.
    /// </summary>
    private LibraryRoot? RootOf(long id) => _libraries.FirstOrDefault(r => r.Id == id);
    private string LabelOf(long id) => RootOf(id)?.Label ?? "";
    private LibraryKind? KindOf(long id) => RootOf(id)?.Kind;

    /// <summary>
    /// Subscribes to move, delete and job events (undone in Dispose), picks the section, loads
    /// libraries and panes, applies any requested location, then does the first full reload.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The handlers marshal onto the renderer with InvokeAsync before touching page state.
        Moves.Moved += OnMoved;
        Deleter.Deleted += OnDeleted;
        Jobs.Changed += OnJobChanged;

        _sections = BuildSections();
        // Section choice falls through in order: the section holding a root named in the link
        // (unless it is the Downloads root, which sits beside every section), the section query
        // parameter, the last saved section, then the first one.
        var rootAsked = RootParam is { } r ? Roots.Get(r) : null;
        // Which library are we organizing? Whatever the link or sidebar asked
        // for, otherwise the one that was open last time, otherwise photos.
        _section = (rootAsked is not null && rootAsked.Kind != LibraryKind.Downloads
                ? _sections.FirstOrDefault(s => s.Holds(rootAsked)) : null)
            ?? _sections.FirstOrDefault(s => s.Key == SectionParam)
            ?? _sections.FirstOrDefault(s => s.Key == Prefs.Load<string?>("organize.section", null))
            ?? _sections.FirstOrDefault()!;

        LoadLibraries();
        LoadPanes();

        // "Organize this" from View opens that root as the first pane.
        if (RootParam is { } requested && RootOf(requested) is not null)
        {
            // A requested root that is online overrides the active pane's location; with no folder
            // parameter it opens the library root.
            if (_panes.Count == 0) _panes.Add(new Pane(_nextKey++, requested, ""));
            Active.RootId = requested;
            Active.Folder = FolderParam ?? "";
        }

        await ReloadAsync();
    }

    /// <summary>
    /// Rebuilds the sections first, so a section that disappeared falls back to the first remaining
    /// one. Then it keeps only online roots that the section holds, plus Downloads. Ordering by the
    /// Downloads test puts false first, so Downloads comes last and the rest sort by label.
    /// </summary>
    private void LoadLibraries()
    {
        _sections = BuildSections();
        if (_section is { } cur) _section = _sections.FirstOrDefault(s => s.Key == cur.Key) ?? _sections.FirstOrDefault()!;

        // Only this section's libraries, plus Downloads.
        _libraries = _section is null ? [] : Moves.Libraries
            .Where(r => Roots.IsOnline(r.Id) && (_section.Holds(r) || r.Kind == LibraryKind.Downloads))
            .OrderBy(r => r.Kind == LibraryKind.Downloads).ThenBy(r => r.Label, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// A change in which roots are available triggers a full reload, so offline roots drop out of
    /// the tree and panes.
    /// </summary>
    protected override Task OnRootsChangedAsync() => ReloadAsync();

    /// <summary>
    /// Full refresh in a fixed order: libraries, catalog files and disk folders off the UI thread,
    /// counts, the folder tree, pane repair and refill, tree expansion, assistant context, then a
    /// fresh suggestion search.
    /// </summary>
    private async Task ReloadAsync()
    {
        LoadLibraries();
        // With no online library nothing is queried. The previous files and panes stay, and the
        // render tree shows the offline callout.
        if (_libraries.Count == 0) return;

        var ids = _libraries.Select(r => r.Id).ToList();
        // Shows is copied to a local, so the background work reads a fixed predicate rather than
        // _section.
        var shows = _section.Shows;
        (_files, var disk, _taken, _pending) = await ViewerScope.Run(() =>
        {
            // Off the UI thread, and only this section's files.
            var all = Db.Catalog.QueryMedia(new CatalogDb.MediaQuery { IncludeMissing = false });
            // Missing files are excluded, and only files of the section's roots and media kinds
            // are kept.
            var files = all.Where(f => ids.Contains(f.RootId) && shows(f.Kind)).ToList();
            // The folder listing from MoveService supplies folders that hold no files, which the
            // catalog alone could not show.
            return (files, ids.ToDictionary(id => id, id => Moves.Folders(id)),
                Ai.TakenDates(), Ai.IsInstalledCurrent ? Ai.PendingAnalysisCount() : 0);
        });
        // Files are grouped by their exact folder key, so a count covers only files directly in
        // that folder.
        _counts = _files.GroupBy(f => Loc(f.RootId, f.RelativeFolder), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        // Disk folders and file folders are merged, and every ancestor is added. A single file in
        // "A\B\C" yields "A", "A\B" and "A\B\C" even if the disk listing missed one. The root ""
        // is removed, and duplicates differing only in case collapse.
        _folders = ids.ToDictionary(id => id,
            id => disk[id].Concat(_files.Where(f => f.RootId == id && f.RelativeFolder.Length > 0)
                .Select(f => f.RelativeFolder)).Distinct(StringComparer.OrdinalIgnoreCase)
                .SelectMany(Ancestors).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase).ToList());

        // Panes whose library is no longer available are closed; if none remain, one opens at the
        // first library root.
        _panes.RemoveAll(p => RootOf(p.RootId) == null);
        if (_panes.Count == 0) _panes.Add(new Pane(_nextKey++, _libraries[0].Id, ""));
        _active = Math.Clamp(_active, 0, _panes.Count - 1);
        foreach (var p in _panes)
        {
            // A pane whose folder no longer exists in the fresh list falls back to its library
            // root instead of showing nothing.
            if (p.Folder.Length > 0 && !FoldersOf(p.RootId).Contains(p.Folder, StringComparer.OrdinalIgnoreCase)) p.Folder = "";
            Fill(p);
        }
        // The tree is opened down to the active pane's folder so it stays visible after the
        // reload.
        ExpandTo(Active.RootId, Active.Folder);
        ShareWithPrinotor();
        _suggestFor = null;                                // content may have changed: look again
        // Not awaited. ReloadAsync finishes before the search does, and SuggestAsync re-renders on
        // its own when results arrive.
        SuggestAsync();
    }

    private List<string> FoldersOf(long rootId) => _folders.GetValueOrDefault(rootId) ?? [];

    /// <summary>
    /// Yields the path and then each parent, stopping before the empty root: "A\B\C" gives "A\B\C",
    /// "A\B", "A". An empty path yields just "".
    /// </summary>
    private static IEnumerable<string> Ancestors(string path)
    {
        for (var p = path; p.Length > 0; p = Path.GetDirectoryName(p) ?? "") yield return p;
        if (path.Length == 0) yield return "";
    }

    /// <summary>
    /// Expands the library root and every proper ancestor, but not the folder itself. For "A\B\C"
    /// that is the root, "A" and "A\B", which is exactly what makes "A\B\C" visible.
    /// </summary>
    private void ExpandTo(long rootId, string path)
    {
        _expanded.Add(Loc(rootId, ""));
        foreach (var ancestor in Ancestors(path).Skip(1)) _expanded.Add(Loc(rootId, ancestor));
    }

    /// <summary>
    /// A known date taken wins. Otherwise the file's modified time, stored in UTC, is shown in
    /// local time.
    /// </summary>
    private DateTime DateOf(MediaFile f) => _taken.TryGetValue(f.Id, out var t) ? t : f.ModifiedUtc.ToLocalTime();

    /// <summary>
    /// Photo sections order files by DateOf and split them into calendar days. Because grouping
    /// keeps first-seen order, days come out oldest first. Other sections sort by name into one
    /// undated group.
    /// </summary>
    private void Fill(Pane pane)
    {
        // Only files directly in the folder, compared case-insensitively; files in subfolders
        // appear as chip counts instead.
        var here = _files.Where(f => f.RootId == pane.RootId && string.Equals(f.RelativeFolder, pane.Folder, StringComparison.OrdinalIgnoreCase));
        if (ShowsPhotos)
        {
            pane.Here = here.OrderBy(DateOf).ToList();
            pane.Days = pane.Here.GroupBy(f => DateOf(f).Date).Select(g => new Day(g.Key, g.ToList())).ToList();
        }
        else
        {
            pane.Here = here.OrderBy(f => f.FileName, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Documents and music aren't dated, so a folder-only library makes one
            // unnamed day and the grid fills from the top instead of asking for a date.
            pane.Days = pane.Here.Count == 0 ? [] : [new Day(default, pane.Here)];
        }
        // Moved or deleted files drop out of the selection, so later actions never act on ids that
        // are no longer shown.
        pane.Selected.IntersectWith(pane.Here.Select(f => f.Id));
    }

    /// <summary>
    /// Direct children only. For "A" the prefix is "A\", so "A\B" qualifies, "A\B\C" does not
    /// because a separator follows, and "AB" does not because the prefix needs the separator. At
    /// the root every folder without a separator qualifies.
    /// </summary>
    private List<string> Children(long rootId, string folder)
    {
        var prefix = folder.Length == 0 ? "" : folder + "\\";
        return FoldersOf(rootId).Where(p => p.Length > prefix.Length && p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && !p[prefix.Length..].Contains('\\')).ToList();
    }

    /// <summary>
    /// Panes at a library root are named after the library, otherwise after the last path segment.
    /// </summary>
    private string PaneName(Pane p) => p.Folder.Length == 0 ? LabelOf(p.RootId) : Path.GetFileName(p.Folder);

    /// <summary>
    /// Checks only the last segment: it must be exactly four digit characters. The library root,
    /// with an empty name, never counts.
    /// </summary>
    private static bool IsYearFolder(string folder)
    {
        var name = Path.GetFileName(folder);
        return name is { Length: 4 } && name.All(char.IsDigit);
    }

    /// <summary>
    /// Runs at most once per location, because _suggestFor is recorded before any other check. The
    /// previous results, ticks and paging are cleared even when the new folder does not qualify, so
    /// stale suggestions never linger.
    /// </summary>
    private async Task SuggestAsync()
    {
        var active = Active;
        var where = Loc(active.RootId, active.Folder);
        if (_suggestFor == where) return;
        _suggestFor = where;
        // Each search takes a new version number, which later tells the search whether a newer one
        // has started.
        var version = ++_suggestVersion;
        _picked.Clear();
        _visibleSuggestions = 48;
        _suggestions = [];
        if (!ShowsPhotos || active.Folder.Length == 0 || active.Here.Count == 0 || !Ai.IsInstalledCurrent) return;

        _suggesting = true;
        var folder = active.Folder;
        var rootId = active.RootId;
        var here = active.Here;
        // The candidates are every file outside the active folder and its subfolders, including
        // all files in other roots.
        var others = _files.Where(f => f.RootId != rootId || (!string.Equals(f.RelativeFolder, folder, StringComparison.OrdinalIgnoreCase)
            && !f.RelativeFolder.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))).ToList();
        try
        {
            // The comparison against the whole library is the blocking part:
            // run on the UI thread it froze the page while the results were
            // being worked out.
            var result = await ViewerScope.Run(() => Ai.SimilarTo(here, others));
            // A newer search has started since this one began, so these results are dropped.
            // Returning here also skips the re-render.
            if (version != _suggestVersion) return;      // superseded by another look
            // The search returns ids; matches whose id is not among the candidates are dropped.
            var byId = others.ToDictionary(f => f.Id);
            _suggestions = result
                .Where(m => byId.ContainsKey(m.MediaId))
                .Select(m => (byId[m.MediaId], m)).ToList();
        }
        catch (Exception ex) { Log.Error(ex, "Organize suggestions"); }
        finally { if (version == _suggestVersion) _suggesting = false; }
        StateHasChanged();
    }

    /// <summary>The folder tree in display order: each library, then its visible folders.</summary>
    private IEnumerable<Node> VisibleNodes()
    {
        // A library's own row comes first at depth 0 and is marked as having children when the
        // library has any folder. Nothing under it is listed while it is collapsed.
        foreach (var lib in _libraries)
        {
            var folders = FoldersOf(lib.Id);
            yield return new Node(lib.Id, "", lib.Label, 0, folders.Count > 0);
            if (!_expanded.Contains(Loc(lib.Id, ""))) continue;
            foreach (var p in folders)
            {
                // A folder shows only when its parent and every ancestor above it are expanded.
                // For a top-level folder that is just the library's "" key. This relies on
                // _folders being sorted so children follow their parents.
                if (!Ancestors(Path.GetDirectoryName(p) ?? "").All(a => _expanded.Contains(Loc(lib.Id, a)))) continue;
                // Depth is the separator count plus one, so "A\B" sits at depth 2, and it has
                // children when any known folder starts with "A\B\".
                yield return new Node(lib.Id, p, Path.GetFileName(p),
                    p.Count(c => c == '\\') + 1,
                    folders.Any(o => o.Length > p.Length && o.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase)));
            }
        }
    }
    /// <summary>
    /// Path is relative to the library, empty for the library's own row.
    /// </summary>
    private sealed record Node(long RootId, string Path, string Name, int Depth, bool HasChildren);

    /// <summary>Each crumb's text and the folder it leads to.</summary>
    private static IEnumerable<(string Text, string UpTo)> Crumbs(string folder)
    {
        // The library root has no crumbs. For "A\B" the crumbs are ("A", "A") and ("B", "A\B"),
        // each leading to the folder up to that part.
        if (folder.Length == 0) yield break;
        var parts = folder.Split('\\');
        for (var i = 0; i < parts.Length; i++)
            yield return (parts[i], string.Join('\\', parts[..(i + 1)]));
    }

    /// <summary>
    /// Tells the assistant which folder is in view (null at a library root). The file and selection
    /// callbacks read Active at call time, so they follow later pane switches without being set
    /// again.
    /// </summary>
    private void ShareWithPrinotor()
    {
        var active = Active;
        Ask.Set("Organize", active.Folder.Length == 0 ? null : "the folder " + active.Folder.Replace("\\", " › "),
            () => Active.Here, () => SelectedIn(Active));
    }

    /// <summary>
    /// Save also refreshes the assistant context; SaveOnly just persists the layout.
    /// </summary>
    private void Save() { ShareWithPrinotor(); SaveOnly(); }

    /// <summary>
    /// Writes pane locations, the active index and the expanded keys under the current section's
    /// key.
    /// </summary>
    private void SaveOnly()
        => Prefs.Save(PrefsKey, new Saved([.. _panes.Select(p => new SavedPane(p.RootId, p.Folder))], _active, [.. _expanded]));

    private void Activate(int index)
    {
        // Clicks on the already active pane, or on an index past the end, do nothing, so plain
        // clicks inside a pane cause no save.
        if (index == _active || index >= _panes.Count) return;
        _active = index;
        Save();
        SuggestAsync();
    }

    // ---- Folders ---------------------------------------------------------

    private void TreeClick(Node node, MouseEventArgs e)
    {
        // Shift selects a range, Ctrl or Meta toggles one folder, and a plain click clears the
        // folder selection and opens the folder in the active pane.
        var key = Loc(node.RootId, node.Path);
        if (e.ShiftKey)
        {
            var visible = VisibleNodes().ToList();
            // The range starts at the last clicked tree node, or at the active pane's folder when
            // none was clicked yet.
            var anchor = visible.FindIndex(n => Loc(n.RootId, n.Path).Equals(_folderAnchor ?? Loc(Active.RootId, Active.Folder), StringComparison.OrdinalIgnoreCase));
            var here = visible.FindIndex(n => Loc(n.RootId, n.Path).Equals(key, StringComparison.OrdinalIgnoreCase));
            // If the anchor is not visible, for example because its branch is collapsed, the range
            // shrinks to the clicked node.
            if (anchor < 0) anchor = here;
            // Runs over visible order and adds to the existing selection, skipping library rows.
            // With visible rows [library, A, A\B, C], anchor A and a click on C, it adds A, A\B
            // and C.
            for (var i = Math.Min(anchor, here); i <= Math.Max(anchor, here); i++)
                if (visible[i].Path.Length > 0) _folderSel.Add(Loc(visible[i].RootId, visible[i].Path));
            _folderAnchor = key;
            return;
        }
        if (e.CtrlKey || e.MetaKey)
        {
            // Library rows cannot be selected, but they still move the anchor.
            if (node.Path.Length > 0 && !_folderSel.Add(key)) _folderSel.Remove(key);
            _folderAnchor = key;
            return;
        }
        _folderSel.Clear();
        _folderAnchor = key;
        Navigate(Active, node.RootId, node.Path);
    }

    /// <summary>
    /// Splits at the first '|', so everything after it is the relative path; the part before must
    /// be the numeric root id that Loc wrote.
    /// </summary>
    private static (long Root, string Rel) Unloc(string key)
    {
        var bar = key.IndexOf('|');
        return (long.Parse(key[..bar]), key[(bar + 1)..]);
    }

    /// <summary>
    /// True for the folder itself and anything below it. The separator in the prefix keeps "AB"
    /// from counting as under "A".
    /// </summary>
    private static bool Under(MediaFile f, long rootId, string folder)
        => f.RootId == rootId && (f.RelativeFolder.Equals(folder, StringComparison.OrdinalIgnoreCase)
            || f.RelativeFolder.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase));

    private async Task DeleteFoldersAsync()
    {
        // A folder nested inside another selected folder of the same root is dropped, because
        // deleting the parent already covers it: {A, A\B} becomes {A}.
        var chosen = _folderSel.Select(Unloc)
            .Where(f => !_folderSel.Select(Unloc).Any(o => o.Root == f.Root && f.Rel.StartsWith(o.Rel + "\\", StringComparison.OrdinalIgnoreCase)))
            .OrderBy(f => f.Rel, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (chosen.Count == 0) return;

        // Files counted only for the confirmation and the result message; this comes from the
        // loaded catalog, not from disk.
        var files = _files.Count(f => chosen.Any(c => Under(f, c.Root, c.Rel)));
        // At most six names are listed, then "and N more".
        var names = string.Join(", ", chosen.Take(6).Select(c => Path.GetFileName(c.Rel))) + (chosen.Count > 6 ? $" and {chosen.Count - 6} more" : "");
        if (!await JS.InvokeAsync<bool>("confirm", $"Delete {chosen.Count} folder(s): {names}?\n\n" + (files > 0 ? $"They hold {files:N0} file(s). Everything in them goes to Recently deleted (in Settings), so you can restore it." : "They're empty.")))
            return;

        // Each folder is deleted on its own. An ArgumentException skips just that folder, and the
        // rest continue.
        var problems = new List<string>();
        var done = 0;
        foreach (var (rootId, folder) in chosen)
        {
            try
            {
                // An empty folder isn't a media record, so the record delete leaves
                // it behind: remove the folder itself when it holds no files.
                if (!_files.Any(f => Under(f, rootId, folder)) && !HasOtherFiles(rootId, folder)) Moves.DeleteFolder(rootId, folder);
                else await ViewerScope.Run(() => Deleter.DeleteFolder(rootId, folder));
                done++;
                // Any pane showing the deleted folder or something inside it moves up to the
                // folder's parent.
                var parent = Path.GetDirectoryName(folder) ?? "";
                foreach (var p in _panes.Where(p => p.RootId == rootId && (p.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase)
                        || p.Folder.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))))
                    p.Folder = parent;
            }
            catch (ArgumentException ex) { problems.Add(Path.GetFileName(folder) + ": " + ex.Message); }
        }
        // Reload runs before saving, so the stored layout holds the corrected pane folders.
        _folderSel.Clear();
        _flash = $"Deleted {done} folder(s){(files > 0 ? $" with {files:N0} file(s), to Recently deleted." : ".")}"
            + (problems.Count > 0 ? $" {problems.Count} not deleted: {string.Join("; ", problems.Take(2))}" : "");
        await ReloadAsync();
        Save();
    }

    private void Navigate(Pane pane, long rootId, string path)
    {
        // Navigating also highlights the pane; a pane not in the list falls back to index 0.
        _active = Math.Max(0, _panes.IndexOf(pane));
        // Ordinal comparison, so a change only in letter case still counts as a new location and
        // refills the pane. Selection, anchor and day paging reset only when the location really
        // changes.
        if (pane.RootId != rootId || !pane.Folder.Equals(path, StringComparison.Ordinal))
        {
            pane.RootId = rootId;
            pane.Folder = path;
            pane.Selected.Clear();
            pane.Anchor = null;
            pane.VisibleDays = 30;
            Fill(pane);
        }
        ExpandTo(rootId, path);
        Save();
        SuggestAsync();
    }

    /// <summary>Open the rest of a folder in its own pane, next to this one.</summary>
    private void OpenBeside(long rootId, string path)
    {
        // The new pane goes right after the highlighted one and becomes highlighted. Its files are
        // filled before insertion, so it renders complete at once.
        if (_panes.Count >= MaxPanes) return;
        var pane = new Pane(_nextKey++, rootId, path);
        Fill(pane);
        _panes.Insert(_active + 1, pane);
        _active++;
        ExpandTo(rootId, path);
        // The hint appears only when the second pane opens; opening more panes clears the message.
        _flash = _panes.Count == 2
            ? $"Opened side by side. Pick a folder on the left for the highlighted pane, then drag {_section?.Noun} between the panes." : null;
        Save();
        SuggestAsync();
    }

    private void ClosePane(int index)
    {
        // The last pane cannot be closed.
        if (_panes.Count <= 1) return;
        _panes.RemoveAt(index);
        // Closing the active pane or one to its left shifts the index down, never below zero.
        // Active 2 with pane 1 closed gives 1, still the same pane. Closing pane 0 while it is
        // active keeps 0, which is now the former second pane.
        if (_active >= index && _active > 0) _active--;
        Save();
        SuggestAsync();
    }

    private void Toggle(string key)
    {
        // Add fails when the key is present, so one call flips the state either way.
        if (!_expanded.Add(key)) _expanded.Remove(key);
        Save();
    }

    // ---- Selection -------------------------------------------------------

    /// <summary>Click, ctrl+click to add one, shift+click for a range.</summary>
    private void Click(Pane pane, MediaFile f, MouseEventArgs e)
    {
        // Shift+click adds the whole range from the anchor to the clicked tile, inclusive, in Here
        // order, and moves the anchor. If the anchor is no longer in the folder, it falls through
        // to a single toggle.
        if (e.ShiftKey && pane.Anchor is { } anchor)
        {
            var from = pane.Here.FindIndex(x => x.Id == anchor);
            var to = pane.Here.FindIndex(x => x.Id == f.Id);
            if (from >= 0 && to >= 0)
            {
                for (var i = Math.Min(from, to); i <= Math.Max(from, to); i++) pane.Selected.Add(pane.Here[i].Id);
                pane.Anchor = f.Id;
                return;
            }
        }
        // Any other click, with or without Ctrl, toggles just this tile.
        if (!pane.Selected.Add(f.Id)) pane.Selected.Remove(f.Id);
        pane.Anchor = f.Id;
    }

    private static void ToggleAll(Pane pane)
    {
        // Compares counts: only a fully selected folder clears; anything less selects all.
        if (pane.Selected.Count == pane.Here.Count) pane.Selected.Clear();
        else pane.Selected.UnionWith(pane.Here.Select(f => f.Id));
    }

    private static void SelectDay(Pane pane, Day day, bool on)
    {
        foreach (var f in day.Files)
        {
            if (on) pane.Selected.Add(f.Id);
            else pane.Selected.Remove(f.Id);
        }
    }

    /// <summary>Untick a suggestion without dropping the rest of the page.</summary>
    private void TogglePick(MediaFile f) { if (!_picked.Add(f.Id)) _picked.Remove(f.Id); }

    private void PickAll()
    {
        var shown = _suggestions.Take(_visibleSuggestions).Select(s => s.File.Id).ToList();
        // Compared with the suggestions on screen, so when all shown ones are ticked, one click
        // clears them all.
        if (_picked.Count == shown.Count) _picked.Clear();
        else _picked.UnionWith(shown);
    }

    private void OpenFile(MediaFile f, List<MediaFile> list)
    {
        // Video and audio go to the player, documents open outside the page, and photos open in
        // the viewer over the given list.
        if (f.Kind is MediaKind.Video or MediaKind.Audio) Player.Play(f);
        else if (f.Kind == MediaKind.Document) OpenExternally(f);
        else Viewer.Open(list, f, Player.Play);
    }

    // ---- Dragging --------------------------------------------------------

    private void DragStart(Pane pane, MediaFile f)
    {
        // Dragging a tile that isn't selected picks up just that one, the way
        // a file manager does; dragging a selected one moves the whole group.
        if (!pane.Selected.Contains(f.Id))
        {
            pane.Selected.Clear();
            pane.Selected.Add(f.Id);
            pane.Anchor = f.Id;
        }
        // Remembers the source pane, so the drop knows whose selection to move.
        _dragFrom = pane;
    }

    private void DragEnd()
    {
        // Also called at the start of every drop, so the highlight clears even if the browser
        // sends no dragend.
        _dropOn = null;
        _dragFrom = null;
    }

    /// <summary>
    /// Keeps the pane's display order, not the order in which files were ticked.
    /// </summary>
    private static List<MediaFile> SelectedIn(Pane pane) => [.. pane.Here.Where(f => pane.Selected.Contains(f.Id))];

    /// <summary>Move what is being dragged into this folder.</summary>
    private async Task DropAsync(long rootId, string path)
    {
        // The source pane is read before DragEnd clears it.
        var from = _dragFrom;
        DragEnd();
        // Nothing is moved when the drag did not start on a tile of this page, or when the source
        // has no selection.
        if (from is null || from.Selected.Count == 0) return;
        // Dropping into the folder the files already come from is a no-op.
        if (from.RootId == rootId && path.Equals(from.Folder, StringComparison.OrdinalIgnoreCase)) return;
        await MoveAsync(SelectedIn(from), rootId, path);
    }

    /// <summary>
    /// Dropping onto the body of a pane means "into the folder you are
    /// looking at there", which matches how people read two open folders.
    /// </summary>
    private Task DropOnPaneAsync(Pane pane) => DropAsync(pane.RootId, pane.Folder);

    /// <summary>
    /// Ticked suggestions move into the highlighted pane's folder, the one the suggestions were
    /// found for.
    /// </summary>
    private Task MovePickedAsync() => MoveAsync([.. _suggestions.Where(s => _picked.Contains(s.File.Id)).Select(s => s.File)], Active.RootId, Active.Folder);

    private async Task MoveAsync(List<MediaFile> files, long rootId, string target)
    {
        // An empty list returns before anything is moved or reloaded.
        if (files.Count == 0) return;
        var moved = 0;
        var problems = new List<string>();
        var already = 0;
        // The move service takes one source root per call, so the files are grouped by their
        // current root. Counts and problems from every group are summed into one message.
        foreach (var group in files.GroupBy(f => f.RootId))
        {
            var fromRoot = group.Key;
            var c = await ViewerScope.Run(() => Moves.Move(rootId, [.. group], target, fromRoot));
            moved += c.Moved.Count;
            already += c.AlreadyThere;
            problems.AddRange(c.Problems);
        }
        var where = target.Length == 0 ? LabelOf(rootId) : Path.GetFileName(target);
        // For example, three moved with one already there and no problems reads "Moved 3 to Beach.
        // 1 already there." Only the first three problem texts are listed.
        _flash = (moved > 0 ? $"Moved {moved:N0} to {where}." : "Nothing moved.")
            + (already > 0 ? $" {already} already there." : "")
            + (problems.Count > 0 ? $" {problems.Count} not moved: {string.Join("; ", problems.Take(3))}" : "");

        // Moved ids are removed from every pane's selection, since they may have come from a pane
        // other than the target.
        foreach (var p in _panes) p.Selected.ExceptWith(files.Select(f => f.Id));
        _picked.Clear();
        // The tree opens down to the target before the reload, so the destination is visible
        // afterwards.
        ExpandTo(rootId, target);
        await ReloadAsync();
    }

    /// <summary>
    /// The service's undo message becomes the flash, then everything reloads to show the files back
    /// in place.
    /// </summary>
    private async Task Undo() { _flash = await ViewerScope.Run(Moves.Undo); await ReloadAsync(); }

    // ---- Organize by years (keep folders together) ------------------------

    private YearsPlan? _years;

    private async Task OpenYearsAsync()
    {
        // Only the selected files when there are some, otherwise the whole folder.
        _sorting = true;
        // Forces a render before the plan is built, so the spinner shows while the dates are read.
        StateHasChanged();
        var selected = Active.Selected.Count > 0 ? SelectedIn(Active) : null;
        // The dialog opens in "split by year" mode. The finally block clears the busy flag even if
        // planning throws.
        try { _years = await BuildYearsAsync(Active.RootId, Active.Folder, keep: false, only: selected); }
        finally { _sorting = false; }
    }

    /// <summary>
    /// Only rebuilds when the mode really changes, keeping the same folder and selected files.
    /// </summary>
    private async Task SetYearsMode(bool keep)
    {
        // Changing the choice rebuilds the plan, so it can't stay synchronous
        // on the UI thread.
        if (_years is { } y && y.Keep != keep) _years = await BuildYearsAsync(y.RootId, y.Folder, keep, y.Only);
    }

    private async Task<YearsPlan> BuildYearsAsync(long rootId, string folder, bool keep, IReadOnlyList<MediaFile>? only = null)
    {
        // The dates are copied to a local, so the background planning reads a fixed dictionary.
        var known = _taken;
        // Without a selection, every file of the root is passed along with the folder; the move
        // service decides what falls inside it.
        var files = only?.ToList() ?? _files.Where(f => f.RootId == rootId).ToList();
        var plan = await ViewerScope.Run(() => Moves.PlanByYears(rootId, folder, files, known, keep));
        // The dialog title uses the library label at the root, otherwise the folder's own name.
        return new YearsPlan(rootId, folder, folder.Length == 0 ? LabelOf(rootId) : Path.GetFileName(folder), keep, plan, only);
    }

    private static List<string> YearPreview(YearsPlan y)
    {
        // What the destinations look like, grouped, so the result is checkable.
        var baseLen = y.Folder.Length == 0 ? 0 : y.Folder.Length + 1;
        // Each target is cut after the folder and its separator, then targets are grouped
        // case-insensitively and counted. With Folder "Trips", a target "Trips\Y\Beach" becomes
        // the key "Y\Beach", shown as "Y › Beach: N file(s)". At the library root nothing is cut.
        return y.Plan.GroupBy(p => p.Target[baseLen..], StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => $"{g.Key.Replace("\\", " › ")}: {g.Count():N0} file(s)")
            .ToList();
    }

    private async Task ApplyYearsAsync()
    {
        var y = _years;
        // Nothing happens if the dialog was closed before the click arrived.
        if (y is null) return;
        _sorting = true;
        try
        {
            var result = await ViewerScope.Run(() => Moves.ApplyYears(y.RootId, y.Folder, y.Plan));
            // The year count is the number of distinct first segments of the targets below the
            // folder.
            var years = y.Plan.Select(p => p.Target[(y.Folder.Length == 0 ? 0 : y.Folder.Length + 1)..]
                .Split('\\')[0]).Distinct().Count();
            // When nothing moved, the service's own summary is shown instead of a count.
            _flash = result.Moved.Count > 0
                ? $"Organized {result.Moved.Count:N0} file(s) into {years} year folder(s)."
                  + (result.Problems.Count > 0 ? $" {result.Problems.Count} not moved: {string.Join("; ", result.Problems.Take(2))}" : "")
                : result.Summary;
            // Every selection is cleared, since files have moved under every pane in that folder.
            foreach (var p in _panes) p.Selected.Clear();
            // The organized folder is expanded so the new year folders show in the tree after the
            // reload.
            _expanded.Add(Loc(y.RootId, y.Folder));
            _years = null;
            await ReloadAsync();
            Save();
        }
        finally { _sorting = false; }
    }

    // ---- New folders and rename ------------------------------------------

    private async Task NewFolderAsync()
    {
        // In the pane that is being worked on, and opened beside it, because
        // that is what someone making an album from year folders wants next.
        var pane = Active;
        // The prompt example mentions a nested path, and the name goes to the move service as
        // typed. It returns the new folder's path relative to the library.
        var name = await JS.InvokeAsync<string?>("prompt", $"New folder inside “{PaneName(pane)}”.\nE.g. Birthday Party, or 2026/Birthday Party", "");
        // A cancelled or blank prompt makes no folder.
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            var rootId = pane.RootId;
            var rel = Moves.CreateFolder(rootId, pane.Folder, name);
            _expanded.Add(Loc(rootId, pane.Folder));
            // The reload runs first, so the new folder is in the tree and in _folders before a
            // pane opens it.
            await ReloadAsync();
            // With room for another pane, the new folder opens beside the current one. Otherwise
            // the active pane navigates into it. The flash is set after OpenBeside, which
            // otherwise overwrites it.
            if (_panes.Count < MaxPanes)
            {
                OpenBeside(rootId, rel);
                _flash = $"Made {Path.GetFileName(rel)} and opened it next to {PaneName(pane)}. Drag {_section?.Noun} into it.";
            }
            else
            {
                Navigate(Active, rootId, rel);
                _flash = $"Made the folder {Path.GetFileName(rel)}.";
            }
        }
        catch (ArgumentException ex) { await JS.InvokeVoidAsync("alert", ex.Message); }
    }

    private async Task RenameAsync(Pane pane)
    {
        // The prompt is prefilled with the current last segment. A blank or cancelled answer
        // renames nothing.
        var name = await JS.InvokeAsync<string?>("prompt", "Rename the folder:", Path.GetFileName(pane.Folder));
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            var old = pane.Folder;
            var rootId = pane.RootId;
            // The service returns the folder's new relative path, which is then used to rewrite
            // every stored path.
            var renamed = await ViewerScope.Run(() => Moves.RenameFolder(rootId, old, name));
            var prefix = rootId + "|";
            // Expanded keys of this root are rewritten with Renumber, so the renamed branch and
            // everything below it stay open.
            foreach (var e in _expanded.Where(e => e.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            {
                _expanded.Remove(e);
                _expanded.Add(prefix + Renumber(e[prefix.Length..], old, renamed));
            }
            // Every pane of the same root showing the folder or something inside it follows the
            // rename.
            foreach (var p in _panes.Where(p => p.RootId == rootId)) p.Folder = Renumber(p.Folder, old, renamed);
            _flash = "Renamed.";
            await ReloadAsync();
            Save();
        }
        catch (ArgumentException ex) { await JS.InvokeVoidAsync("alert", ex.Message); }
    }

    // ---- Actions on the whole selection ----------------------------------

    private async Task DownloadSelectedAsync()
        => _flash = await Dl.ManyAsync(SelectedIn(Active), "Prinotor " + PaneName(Active));

    private async Task DeleteSelectedAsync()
    {
        var pane = Active;
        var files = SelectedIn(pane);
        // Nothing happens without a selection, so no empty confirmation appears.
        if (files.Count == 0) return;
        var names = files.Count == 1 ? $"“{files[0].FileName}”" : $"these {files.Count} files";
        if (!await JS.InvokeAsync<bool>("confirm", $"Delete {names}?\n\nThey go to Recently deleted (in Settings), so you can restore them. Their tags, notes and other details in Prinotor are removed."))
            return;
        // The deletion runs off the UI thread, and its summary becomes the flash.
        var result = await ViewerScope.Run(() => Deleter.Delete(files));
        _flash = result.Summary;
        pane.Selected.Clear();
        await ReloadAsync();
    }

    /// <summary>
    /// Counts every file under the folder, including subfolders, for the warning. The folder count
    /// covers every level below, not just direct children.
    /// </summary>
    private async Task DeleteFolderAsync(Pane pane)
    {
        // Empty folders delete just as well, so no guard on having files here.
        var gone = pane.Folder;
        var rootId = pane.RootId;
        var name = PaneName(pane);
        var prefix = gone + "\\";
        var files = _files.Count(f => Under(f, rootId, gone));
        var subfolders = FoldersOf(rootId).Count(f => f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        // No warning text is added for an empty folder, so the confirmation stays one line.
        var warn = files == 0 && subfolders == 0 ? "" : $"\n\nIt holds {files:N0} file(s)" + (subfolders > 0 ? $" in {subfolders} folder(s)" : "") + ". Everything in it goes to Recently deleted (in Settings), so you can restore it.";
        if (!await JS.InvokeAsync<bool>("confirm", $"Delete the folder “{name}”?" + warn)) return;
        try
        {
            // An empty folder isn't a record in the catalog, so the record delete
            // leaves it behind: remove the folder itself when it holds no files.
            if (files == 0 && subfolders == 0 && !HasOtherFiles(rootId, gone)) Moves.DeleteFolder(rootId, gone);
            else await ViewerScope.Run(() => Deleter.DeleteFolder(rootId, gone));
            // Any pane showing the deleted folder or something below it moves up to the parent.
            var parent = Path.GetDirectoryName(gone) ?? "";
            foreach (var p in _panes.Where(p => p.RootId == rootId && (p.Folder.Equals(gone, StringComparison.OrdinalIgnoreCase)
                    || p.Folder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))))
                p.Folder = parent;
            // The message names the moved file count only when the folder held files in the
            // catalog.
            _flash = files == 0 ? $"Deleted the folder {name}." : $"Moved the folder {name} and its {files:N0} file(s) to Recently deleted.";
            await ReloadAsync();
            Save();
        }
        catch (ArgumentException ex) { await JS.InvokeVoidAsync("alert", ex.Message); }
    }

    /// <summary>
    /// Looks on disk, through every subfolder, for a file the catalog might not list. The system
    /// metadata files desktop.ini, Thumbs.db and .DS_Store are ignored.
    /// </summary>
    private bool HasOtherFiles(long rootId, string folder)
    {
        try
        {
            // A root missing from _libraries throws when its path is read, which lands in the
            // catch below.
            var lib = RootOf(rootId)!;
            var dir = FileMover.ResolveFolder(lib.Path, folder);
            // Any stops at the first real file, so large folders are not fully listed.
            return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                .Any(f => Path.GetFileName(f) is not ("desktop.ini" or "Thumbs.db" or ".DS_Store"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NullReferenceException) { return true; }
    }

    // ---- Keeping in step -------------------------------------------------

    private void OnMoved(IReadOnlyCollection<long> ids) => InvokeAsync(async () => { await ReloadAsync(); StateHasChanged(); });

    /// <summary>
    /// Deleted files are filtered from the loaded list and panes are refilled without a catalog
    /// query. Counts and folder lists keep their previous values until the next full reload.
    /// </summary>
    private void OnDeleted(IReadOnlyCollection<long> ids) => InvokeAsync(() =>
    {
        _files = _files.Where(f => !ids.Contains(f.Id)).ToList();
        foreach (var p in _panes) Fill(p);
        StateHasChanged();
    });

    /// <summary>
    /// Whether jobs were busy at the previous change, so a reload happens only when work finishes.
    /// </summary>
    private bool _wasBusy;

    /// <summary>Watching turns a file up; the page should follow without a reload.</summary>
    private void OnJobChanged() => InvokeAsync(async () =>
    {
        // Reloads only on the busy to idle edge, not on every progress change while a job runs.
        if (_wasBusy && !Jobs.IsBusy) { await ReloadAsync(); StateHasChanged(); }
        _wasBusy = Jobs.IsBusy;
    });

    /// <summary>
    /// Rewrites a path equal to old, or below it, onto the new path; anything else is returned
    /// unchanged. With old "Trips\Beach" and rel "Trips\Shore", "Trips\Beach\Day1" becomes
    /// "Trips\Shore\Day1", while "Trips\Beaches" stays as is because of the separator in the
    /// prefix.
    /// </summary>
    internal static string Renumber(string path, string old, string rel) =>
        path.Equals(old, StringComparison.OrdinalIgnoreCase) || path.StartsWith(old + "\\", StringComparison.OrdinalIgnoreCase)
            ? rel + path[old.Length..] : path;

    /// <summary>
    /// The three handlers added in OnInitializedAsync are removed, so the services stop calling
    /// into a page that is gone and no longer hold a reference to it.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        Moves.Moved -= OnMoved;
        Deleter.Deleted -= OnDeleted;
        Jobs.Changed -= OnJobChanged;
    }
}
