using Prinotor.Core.Catalog;
using Prinotor.Core.Licensing;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Pages;

/// <summary>
/// Libraries page: every default library plus any the user has made, each with the folders
/// it is made of, and the never-scan list. Adding or moving a folder opens the browsable picker.
/// </summary>
[Route("/libraries")]
[Route("/settings/libraries")]
public partial class Libraries : RootAwarePage
{
    /// <summary>
    /// Bound to the typed-path box of the never-scan form; its Add button stays disabled while this
    /// is empty or whitespace, and AddReserved clears it only after a successful add.
    /// </summary>
    private string _reservedPath = "";
    /// <summary>
    /// True while the library form slot is shown; the "Add library" card at the end of the grid is
    /// hidden for as long as it is.
    /// </summary>
    private bool _libForm;
    /// <summary>
    /// Null while the form creates a new library; otherwise the id of the custom library being
    /// edited, which also picks the form's colour through PaletteColor.
    /// </summary>
    private long? _editingLib;
    /// <summary>
    /// Custom libraries as last read from the catalog; AllLibraries appends them after the built-in
    /// Kinds, so their cards always come after the defaults.
    /// </summary>
    private IReadOnlyList<CustomLibrary> _custom = Array.Empty<CustomLibrary>();
    /// <summary>
    /// Message shown in the warning callout until dismissed; AddFolder and OpenPicker clear it
    /// whenever the picker opens.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Picker state: visibility, heading and starting folder. A null start path is used when
    /// adding; when moving, the start is the folder's current path.
    /// </summary>
    private bool _pickerOpen;
    private string _pickerTitle = "";
    private string? _pickerStart;
    /// <summary>
    /// Non-null while the picker was opened to move an existing folder; OnPicked checks it before
    /// _adding, so a move wins over any add left over from an earlier picker.
    /// </summary>
    private LibraryRoot? _repointing;
    /// <summary>
    /// The library that receives the picked folder when _repointing is null; it is not reset after
    /// a pick, and AddFolder sets it again each time.
    /// </summary>
    private LibraryInfo? _adding;
    /// <summary>
    /// Per-root counts keyed by root id; GetValueOrDefault gives (0, 0, 0) for a root with no
    /// entry, so such roots add nothing to card totals.
    /// </summary>
    private IReadOnlyDictionary<long, (int Files, long Bytes, int Missing)> _stats
        = new Dictionary<long, (int, long, int)>();
    /// <summary>
    /// Per-root counts for each MediaKind, read by Breakdown to describe a folder kind by kind
    /// instead of with a single total.
    /// </summary>
    private IReadOnlyDictionary<long, IReadOnlyDictionary<MediaKind, int>> _kinds
        = new Dictionary<long, IReadOnlyDictionary<MediaKind, int>>();
    /// <summary>
    /// Null, or a list of at least one entry: ShowReady never stores an empty list, so the banner's
    /// presence and content go together.
    /// </summary>
    private List<Ready>? _ready;

    // Backup copies that can stand in until an offline folder's own drive is back
    private Dictionary<long, IReadOnlyList<BackupStandIn.Copy>> _copies = new();

    [Inject] private PremiumState PremiumUi { get; set; } = null!;
    [Inject] private LicenseService License { get; set; } = null!;
    [Inject] private BackupStandIn StandIn { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private Ffmpeg Ffmpeg { get; set; } = null!;
    [Inject] private AppDataPaths Paths { get; set; } = null!;
    /// <summary>
    /// With ?find=1 in the address the media finder card starts on its own (AutoStart); any other
    /// value, or none, leaves it idle.
    /// </summary>
    [SupplyParameterFromQuery(Name = "find")] public string? Find { get; set; }

    /// <summary>
    /// AllLibraries labels each custom library by calling First on this table with its Content, so
    /// every LibraryContent a custom library can carry must have a row here or First throws.
    /// </summary>
    internal static readonly (LibraryContent Value, string Label, string Icon, string Hint)[] ContentChoices =
    [
        (LibraryContent.Photos, "Photos & videos", "image", "photos and home videos together"),
        (LibraryContent.PhotosOnly, "Photos only", "image", "just pictures"),
        (LibraryContent.Videos, "Movies & videos", "film", "films, shows, clips"),
        (LibraryContent.Music, "Music", "music", "songs, audiobooks, music videos"),
        (LibraryContent.Documents, "Documents", "file", "PDFs, Word, scans"),
        (LibraryContent.Everything, "Anything", "folder", "a mix of everything"),
    ];

    // Each one links to the page that browses it, and says what it's for.
    private static readonly LibraryInfo[] Kinds =
    [
        new(LibraryKind.PersonalMedia, "Photos & videos", "image", "#ec4899",
            "Your photos, home videos and scanned documents",
            "e.g. D:\\Photos or your phone's camera backup", "files", ""),
        new(LibraryKind.Movies, "Movies", "film", "#f97316",
            "Films and TV shows", "e.g. E:\\Movies", "videos", "movies"),
        new(LibraryKind.Music, "Music", "music", "#10b981",
            "Songs, albums and music videos for playlists", "e.g. E:\\Music", "tracks", "music"),
        new(LibraryKind.Documents, "Documents", "file", "#3b82f6",
            "PDFs, Word, Excel, PowerPoint and text, searchable by what they say",
            "e.g. D:\\Documents or C:\\Users\\you\\Documents", "documents", "documents"),
        new(LibraryKind.Downloads, "Downloads", "download", "#14b8a6",
            "Where the Downloads page saves files", "e.g. C:\\Users\\you\\Downloads\\Prinotor", "files", "downloads?view=files"),
    ];

    /// <summary>
    /// Sequence numbers are fixed per call site, not counted at run time; AddIcon uses its number
    /// plus the next two, which is why gaps of three follow each icon.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title through the PageTitle component.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Libraries · Prinotor")));
        builder.CloseComponent();

        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "page-head");
        builder.AddMarkupContent(6, "<h1>Libraries</h1>");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "head-actions");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn");
        // Disabled while any job is running, or when every known root is on the never-scan list,
        // since then there is nothing to check.
        builder.AddAttribute(11, "disabled", Jobs.IsBusy || !Roots.Roots.Values.Any(r => r.Kind != LibraryKind.Reserved));
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScanAll));
        builder.AddAttribute(13, "title", "Look for new, changed and removed files in every folder");
        AddIcon(builder, 14, "refresh", 14);
        builder.AddContent(17, " ");
        builder.AddContent(18, Jobs.IsBusy ? "Checking…" : "Check for changes");
        builder.CloseElement();
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "btn primary");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartNew));
        builder.AddAttribute(23, "title", "Make your own library, e.g. Kids' videos or Concerts");
        AddIcon(builder, 24, "plus", 14);
        builder.AddContent(27, " Add library");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(29, "<p class=\"muted lead\">Tell Prinotor <strong>where your files are</strong>. Add the folders that hold your photos, movies and music. " +
            "Each library can use several folders, even on different drives. Your files stay where they are: nothing is moved or copied.</p>");

        // The media finder and the premium gate for watched folders are only rendered when no
        // private vault is set on Roots.
        if (Roots.PrivateVault == null)
        {
            builder.OpenComponent<MediaFinderCard>(30);
            // Passed as a function, so the card reads the guarded roots when it uses them rather
            // than a list fixed at render time.
            builder.AddComponentParameter(31, "Guarded", new Func<List<LibraryRoot>>(GuardedRoots));
            // Folders the finder adds are scanned at once with announce set, so the "ready" banner
            // appears when that scan ends.
            builder.AddComponentParameter(32, "OnAdded", EventCallback.Factory.Create<IReadOnlyList<LibraryRoot>>(this, added => Scan(added, announce: true)));
            builder.AddComponentParameter(33, "AutoStart", Find == "1");
            builder.CloseComponent();
            builder.OpenComponent<PremiumGate>(35);
            builder.AddComponentParameter(36, "Feature", Feature.WatchedFolders);
            builder.AddComponentParameter(37, "Compact", true);
            builder.CloseComponent();
        }

        // The pattern both checks for a non-empty list and binds it, so the loop below never runs
        // on null.
        if (_ready is { Count: > 0 } ready)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "callout ok lib-ready");
            builder.AddAttribute(40, "role", "status");
            AddIcon(builder, 41, "check", 16);
            builder.OpenElement(45, "div");
            builder.AddMarkupContent(46, "<strong>Your files are in Prinotor.</strong> Open them from the sidebar, or go straight there: ");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "lib-ready-links");
            foreach (var item in ready)
            {
                builder.OpenElement(49, "a");
                builder.AddAttribute(50, "class", "btn small primary");
                // Each link goes to the page of one library, tinted with that library's colour
                // through the --c custom property.
                builder.AddAttribute(51, "href", item.Page);
                builder.AddAttribute(52, "style", "--c:" + item.Color);
                AddIcon(builder, 53, item.Icon, 14);
                builder.AddContent(56, " ");
                builder.AddContent(57, item.Files.ToString("N0"));
                builder.AddContent(58, " ");
                builder.AddContent(59, item.Unit);
                builder.AddContent(60, " in ");
                builder.AddContent(61, item.Name);
                builder.AddContent(62, " ");
                AddIcon(builder, 63, "right", 13);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "class", "link-btn small");
            // Hiding only clears the list; the next announced scan can bring the banner back.
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _ready = null; }));
            builder.AddContent(70, "Hide");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_error != null)
        {
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "callout warn lib-error");
            AddIcon(builder, 73, "alert", 14);
            builder.AddContent(76, " ");
            builder.AddContent(77, _error);
            builder.AddContent(78, " ");
            builder.OpenElement(79, "button");
            builder.AddAttribute(80, "class", "link-btn small");
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _error = null; }));
            builder.AddContent(82, "Dismiss");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The form is a named module slot; its parameters travel as a dictionary, so keys must
        // match what the module reads.
        if (_libForm)
        {
            builder.OpenComponent<ModuleSlot>(83);
            builder.AddComponentParameter(84, "Name", "libraries.form");
            // A new library gets #8b5cf6, the same colour PaletteColor gives any id that is a
            // multiple of eight (palette index 0).
            builder.AddComponentParameter(85, "Parameters", new Dictionary<string, object?>
            {
                ["EditingId"] = _editingLib,
                ["Color"] = _editingLib is { } editing ? PaletteColor(editing) : "#8b5cf6",
                ["Done"] = EventCallback.Factory.Create<long?>(this, LibraryFormDone),
                ["Cancel"] = EventCallback.Factory.Create(this, () => { _libForm = false; }),
            });
            builder.CloseComponent();
        }

        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "lib-grid");
        // Built-in kinds first, then custom libraries, each rendered as one card.
        foreach (var lib in AllLibraries())
        {
            // Built-in libraries take every root of their kind; all custom libraries share
            // LibraryKind.Custom, so for them the LibraryId must also match, or each custom card
            // would list every custom folder.
            var folders = Roots.Roots.Values
                .Where(r => r.Kind == lib.Kind && (lib.CustomId == null || r.LibraryId == lib.CustomId))
                .OrderBy(r => r.Label, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Totals add the per-folder stats; a folder with no stats entry counts as zero files
            // and zero bytes.
            var totalFiles = folders.Sum(f => _stats.GetValueOrDefault(f.Id).Files);
            var totalBytes = folders.Sum(f => _stats.GetValueOrDefault(f.Id).Bytes);

            builder.OpenElement(88, "section");
            builder.AddAttribute(89, "class", "lib-card");
            builder.AddAttribute(90, "style", "--c:" + lib.Color);
            // Keyed by LibraryInfo.Key, so Blazor keeps each card's elements attached to the same
            // library when custom libraries are added or removed.
            builder.SetKey(lib.Key);
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "lib-head");
            builder.OpenElement(93, "span");
            builder.AddAttribute(94, "class", "lib-icon");
            AddIcon(builder, 95, lib.Icon, 22);
            builder.CloseElement();
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "lib-title");
            builder.OpenElement(101, "h2");
            builder.AddContent(102, lib.Name);
            builder.CloseElement();
            builder.OpenElement(104, "span");
            builder.AddAttribute(105, "class", "muted small");
            builder.AddContent(106, lib.Blurb);
            builder.CloseElement();
            builder.CloseElement();
            // Only custom libraries can be renamed or deleted here; built-in ones have a null
            // CustomId and get neither button.
            if (lib.CustomId is { } customId)
            {
                builder.OpenElement(107, "button");
                builder.AddAttribute(108, "class", "icon-btn small");
                builder.AddAttribute(109, "title", "Rename / change what it's for");
                builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEdit(customId)));
                AddIcon(builder, 111, "edit", 15);
                builder.CloseElement();
                builder.OpenElement(115, "button");
                builder.AddAttribute(116, "class", "icon-btn small danger-hover");
                builder.AddAttribute(117, "title", "Delete this library (the files stay on disk)");
                // The card's name is captured with the id so the confirm dialog can name the
                // library.
                builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteLibraryAsync(customId, lib.Name)));
                AddIcon(builder, 119, "trash", 15);
                builder.CloseElement();
            }
            // The "Open" link is offered only once the library has at least one folder.
            if (folders.Count > 0)
            {
                builder.OpenElement(122, "a");
                builder.AddAttribute(123, "class", "btn small");
                builder.AddAttribute(124, "href", lib.Page);
                builder.AddContent(125, "Open ");
                AddIcon(builder, 126, "right", 13);
                builder.CloseElement();
            }
            builder.CloseElement();

            // An empty library shows one large button that opens the picker, with the kind's
            // example path as a hint.
            if (folders.Count == 0)
            {
                builder.OpenElement(129, "button");
                builder.AddAttribute(130, "class", "lib-empty");
                builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddFolder(lib)));
                AddIcon(builder, 132, "plus", 22);
                builder.AddMarkupContent(136, "<strong>Add a folder</strong>");
                builder.OpenElement(137, "span");
                builder.AddAttribute(138, "class", "muted small");
                builder.AddContent(139, lib.Example);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(140, "div");
                builder.AddAttribute(141, "class", "lib-total");
                builder.OpenElement(142, "strong");
                builder.AddContent(143, totalFiles.ToString("N0"));
                builder.CloseElement();
                builder.AddContent(144, " ");
                builder.AddContent(145, lib.Unit);
                builder.AddMarkupContent(146, " · ");
                // Byte total rendered through Format.Size.
                builder.AddContent(147, Format.Size(totalBytes));
                builder.CloseElement();
                builder.OpenElement(149, "ul");
                builder.AddAttribute(150, "class", "lib-folders");
                // Each folder renders through RenderFolder, whose sequence numbers run from 151 to
                // 280, so the next element here starts at 284.
                foreach (var r in folders)
                    RenderFolder(builder, lib, r);
                builder.CloseElement();
                builder.OpenElement(284, "button");
                builder.AddAttribute(285, "class", "btn small lib-add");
                builder.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddFolder(lib)));
                AddIcon(builder, 287, "plus", 14);
                builder.AddContent(290, " Add another folder");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The never-scan card is always rendered after the library cards, whether or not it has
        // entries.
        builder.OpenElement(291, "section");
        builder.AddAttribute(292, "class", "lib-card lib-reserved");
        builder.AddAttribute(293, "style", "--c:#94a3b8");
        builder.OpenElement(294, "div");
        builder.AddAttribute(295, "class", "lib-head");
        builder.OpenElement(296, "span");
        builder.AddAttribute(297, "class", "lib-icon");
        AddIcon(builder, 298, "lock", 22);
        builder.CloseElement();
        builder.AddMarkupContent(302, "<div class=\"lib-title\"><h2>Never scan</h2> " +
            "<span class=\"muted small\">Places Prinotor must never look in, e.g. your VeraCrypt container and the drive it mounts as</span></div>");
        builder.CloseElement();
        // Never-scan entries are roots of kind Reserved; they never appear on a library card
        // because no LibraryInfo in the grid has that kind.
        var reserved = Roots.Roots.Values.Where(r => r.Kind == LibraryKind.Reserved).OrderBy(r => r.Label).ToList();
        if (reserved.Count > 0)
        {
            builder.OpenElement(303, "ul");
            builder.AddAttribute(304, "class", "lib-folders");
            foreach (var r in reserved)
            {
                builder.OpenElement(305, "li");
                builder.AddAttribute(306, "class", "lib-folder");
                builder.SetKey(r.Id);
                AddIcon(builder, 307, "lock", 15);
                builder.OpenElement(311, "div");
                builder.AddAttribute(312, "class", "lib-folder-main");
                builder.OpenElement(313, "strong");
                builder.AddContent(314, r.Label);
                builder.CloseElement();
                builder.OpenElement(316, "div");
                builder.AddAttribute(317, "class", "muted small ellipsis-inline");
                builder.AddAttribute(318, "title", r.Path);
                builder.AddContent(319, r.Path);
                builder.AddMarkupContent(320, " · ");
                // For these entries online only means whether the path is there now, so the text
                // says mounted rather than connected.
                builder.AddContent(321, Roots.IsOnline(r.Id) ? "present" : "not mounted right now");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(323, "button");
                builder.AddAttribute(324, "class", "icon-btn small danger-hover");
                builder.AddAttribute(325, "title", "Remove from this list");
                // Removing goes through RemoveAsync, which asks a shorter question for Reserved
                // roots than for library folders.
                builder.AddAttribute(326, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(r)));
                AddIcon(builder, 327, "x", 15);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.OpenElement(330, "div");
        builder.AddAttribute(331, "class", "lib-reserved-add");
        builder.OpenElement(332, "button");
        builder.AddAttribute(333, "class", "btn small");
        // Opens the picker in never-scan mode through AddReservedFolder; the typed-path form below
        // is the other way in.
        builder.AddAttribute(334, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddReservedFolder));
        AddIcon(builder, 335, "plus", 14);
        builder.AddContent(338, " Add a folder or drive");
        builder.CloseElement();
        builder.OpenElement(340, "form");
        builder.AddAttribute(341, "class", "form-row grow");
        // Submitting runs AddReserved; preventDefault keeps the browser from posting the form and
        // reloading the page.
        builder.AddAttribute(342, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, AddReserved));
        builder.AddEventPreventDefaultAttribute(343, "onsubmit", true);
        builder.OpenElement(344, "input");
        builder.AddAttribute(345, "class", "grow");
        builder.AddAttribute(346, "placeholder", "or type a path, e.g. D:\\Private\\vault.hc");
        builder.AddAttribute(347, "value", BindConverter.FormatValue(_reservedPath));
        // Updates _reservedPath on every keystroke, so the Add button's disabled state follows
        // what is typed.
        builder.AddAttribute(348, "oninput", EventCallback.Factory.CreateBinder(this, value => _reservedPath = value!, _reservedPath));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(350, "button");
        builder.AddAttribute(351, "class", "btn small");
        builder.AddAttribute(352, "type", "submit");
        builder.AddAttribute(353, "disabled", string.IsNullOrWhiteSpace(_reservedPath));
        builder.AddContent(354, "Add");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Hidden while the form is open so two ways of adding a library are not shown at once.
        if (!_libForm)
        {
            builder.OpenElement(355, "button");
            builder.AddAttribute(356, "class", "lib-card lib-new");
            builder.AddAttribute(357, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartNew));
            builder.OpenElement(358, "span");
            builder.AddAttribute(359, "class", "lib-icon");
            AddIcon(builder, 360, "plus", 22);
            builder.CloseElement();
            builder.AddMarkupContent(364, "<strong>Add library</strong>");
            builder.AddMarkupContent(365, "<span class=\"muted small\">Make your own, e.g. Kids' videos, Concerts or Work documents. It gets its own page in the sidebar.</span>");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(367, "ul");
        builder.AddAttribute(368, "class", "muted small lib-facts");
        builder.OpenElement(369, "li");
        builder.AddContent(370, "FFmpeg: ");
        // Reports whether FFmpeg was found, which decides whether every video format plays inside
        // the app.
        builder.AddContent(371, Ffmpeg.IsAvailable ? "found. Videos in any format play, and get thumbnails." : "not found. Some video formats open in your system player instead (see the README).");
        builder.CloseElement();
        builder.OpenElement(373, "li");
        builder.AddContent(374, "Folders are only read. Shortcuts and links inside them (junctions) are skipped. Catalog: ");
        builder.OpenElement(375, "span");
        builder.AddAttribute(376, "class", "mono");
        // Shows where the catalog database file lives.
        builder.AddContent(377, Db.Catalog.DatabasePath);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(379, "li");
        builder.OpenElement(380, "button");
        builder.AddAttribute(381, "class", "link-btn small");
        // Re-polls which drives are present and reloads the counts.
        builder.AddAttribute(382, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshStatusAsync));
        builder.AddContent(383, "Re-check which drives are connected");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // One picker serves every add and move; OnClose passes the chosen path, or null when the
        // user cancels.
        builder.OpenComponent<FolderPicker>(385);
        builder.AddComponentParameter(386, "Visible", _pickerOpen);
        builder.AddComponentParameter(387, "Title", _pickerTitle);
        builder.AddComponentParameter(388, "StartPath", _pickerStart);
        builder.AddComponentParameter(389, "OnClose", EventCallback.Factory.Create<string?>(this, OnPicked));
        builder.CloseComponent();
    }

    /// <summary>One folder of a library: its drive state, counts, backup stand-in and actions.</summary>
    private void RenderFolder(RenderTreeBuilder builder, LibraryInfo lib, LibraryRoot r)
    {
        // A non-null HomeOf is read as "this folder is currently shown from a backup copy", and
        // the string is shown as the folder's own location.
        var online = Roots.IsOnline(r.Id);
        var stat = _stats.GetValueOrDefault(r.Id);
        var home = StandIn.HomeOf(r.Id);

        builder.OpenElement(151, "li");
        // Offline folders get an extra class so the whole row can be styled as unavailable.
        builder.AddAttribute(152, "class", "lib-folder " + (online ? "" : "offline"));
        builder.SetKey(r.Id);
        builder.OpenElement(153, "span");
        builder.AddAttribute(154, "class", "dot " + (online ? "on" : "off"));
        builder.AddAttribute(155, "title", online ? "Connected" : "Not connected");
        builder.CloseElement();
        builder.OpenElement(157, "div");
        builder.AddAttribute(158, "class", "lib-folder-main");
        builder.OpenElement(159, "div");
        builder.AddAttribute(160, "class", "lib-folder-name");
        builder.OpenElement(161, "strong");
        builder.AddAttribute(162, "title", r.Path);
        builder.AddContent(163, r.Label);
        builder.CloseElement();
        if (!online)
            builder.AddMarkupContent(164, "<span class=\"badge warn\">Not connected</span>");
        if (home != null)
            builder.AddMarkupContent(165, "<span class=\"badge standin-badge\" title=\"Shown from a backup copy until its own drive is back\">From backup</span>");
        builder.CloseElement();
        builder.OpenElement(167, "div");
        builder.AddAttribute(168, "class", "muted small ellipsis-inline");
        builder.AddAttribute(169, "title", r.Path);
        builder.AddContent(170, r.Path);
        builder.CloseElement();

        if (home != null)
        {
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "standin-panel on");
            // Both panels use the same element id, and at most one of them renders for a folder.
            builder.AddAttribute(173, "id", "standin");
            AddIcon(builder, 174, "archive", 15);
            builder.OpenElement(178, "div");
            builder.AddMarkupContent(179, "<strong>Showing the backup copy.</strong> Its own folder, ");
            builder.OpenElement(180, "span");
            builder.AddAttribute(181, "class", "mono");
            builder.AddContent(182, home);
            builder.CloseElement();
            builder.AddContent(183, ", ");
            builder.AddContent(184, StandIn.HomeIsBack(r.Id) ? "is back." : "isn't connected.");
            builder.AddMarkupContent(185, " Anything you delete, move or edit now changes the backup copy, and backups leave this library alone until it's home again. ");
            builder.OpenElement(186, "div");
            builder.AddAttribute(187, "class", "standin-actions");
            // Switching back is offered only once the folder's own drive has returned.
            if (StandIn.HomeIsBack(r.Id))
            {
                builder.OpenElement(188, "button");
                builder.AddAttribute(189, "class", "btn small primary");
                builder.AddAttribute(190, "disabled", Jobs.IsBusy);
                builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchBackAsync(r)));
                AddIcon(builder, 192, "check", 14);
                builder.AddContent(195, " Switch back to ");
                builder.AddContent(196, home);
                builder.CloseElement();
            }
            builder.OpenElement(197, "button");
            builder.AddAttribute(198, "class", "btn small");
            // Opening the picker here moves the folder; OnPicked then calls StandIn.Forget, so the
            // new place counts as its own drive and no longer as a backup.
            builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPicker(r)));
            builder.AddAttribute(200, "title", "Copied the files to a new drive? Point the library there");
            AddIcon(builder, 201, "folder", 14);
            builder.AddMarkupContent(204, " It has a new home…");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!online && _copies.GetValueOrDefault(r.Id) is { Count: > 0 } copies)
        {
            builder.OpenElement(205, "div");
            builder.AddAttribute(206, "class", "standin-panel");
            builder.AddAttribute(207, "id", "standin");
            AddIcon(builder, 208, "archive", 15);
            builder.OpenElement(212, "div");
            builder.AddMarkupContent(213, "<strong>Drive gone or broken?</strong> Your backup has a copy of these files. Show them from it until the drive is back; " +
                "tags, people, notes and playlists stay as they are. ");
            builder.OpenElement(214, "ul");
            builder.AddAttribute(215, "class", "standin-copies");
            foreach (var c in copies.Take(4))
            {
                builder.OpenElement(216, "li");
                builder.OpenElement(217, "span");
                builder.OpenElement(218, "strong");
                builder.AddContent(219, c.Where);
                builder.CloseElement();
                builder.AddMarkupContent(220, " · ");
                builder.AddContent(221, c.Files.ToString("N0"));
                builder.AddContent(222, " files");
                // A copy that does not hold every file shows its share, e.g. "300 files of 1,200".
                builder.AddContent(223, c.Complete ? "" : $" of {c.AllFiles:N0} (the rest are on another disk of this set)");
                builder.CloseElement();
                // Only a connected disk can be used; a complete copy gets the primary style, a
                // partial one a plain button.
                if (c.Connected)
                {
                    builder.OpenElement(224, "button");
                    builder.AddAttribute(225, "class", "btn small " + (c.Complete ? "primary" : ""));
                    builder.AddAttribute(226, "disabled", Jobs.IsBusy);
                    builder.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UseBackupAsync(r, c)));
                    builder.AddContent(228, "Use this copy");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(229, "<span class=\"muted small\">plug this disk in to use it</span>");
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(230, "div");
        builder.AddAttribute(231, "class", "muted small");
        // An offline folder shows no counts, only a reassurance; an online folder shows its
        // breakdown and last check time.
        if (!online)
        {
            builder.AddMarkupContent(232, "<span>Plug in the drive to see these files. Nothing is lost while it's away.</span>");
        }
        else
        {
            builder.OpenElement(233, "span");
            builder.AddContent(234, Breakdown(r.Id, stat.Files, lib.Unit));
            builder.AddMarkupContent(235, " · ");
            // LastScanUtc is null until the folder has been scanned once.
            builder.AddContent(236, r.LastScanUtc is { } lastScan ? "checked " + Ago(lastScan) : "not checked yet");
            builder.CloseElement();
            // Missing files stay in the catalog until the user forgets them here.
            if (stat.Missing > 0)
            {
                builder.OpenElement(237, "span");
                builder.AddAttribute(238, "class", "warn-text");
                builder.AddMarkupContent(239, " · ");
                builder.AddContent(240, stat.Missing.ToString("N0"));
                builder.AddContent(241, " no longer found ");
                builder.CloseElement();
                builder.OpenElement(243, "button");
                builder.AddAttribute(244, "class", "link-btn small");
                builder.AddAttribute(245, "title", "These files were deleted or moved outside Prinotor. Remove them from the app.");
                builder.AddAttribute(246, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ForgetMissingAsync(r)));
                builder.AddContent(247, "Forget them");
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(249, "div");
        builder.AddAttribute(250, "class", "lib-folder-actions");
        builder.OpenElement(251, "button");
        builder.AddAttribute(252, "class", "icon-btn small");
        builder.AddAttribute(253, "title", "Check this folder for new and removed files");
        // Scanning one folder needs its drive and an idle job queue.
        builder.AddAttribute(254, "disabled", Jobs.IsBusy || !online);
        // A single-folder scan runs without announce, so no banner follows it.
        builder.AddAttribute(255, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Scan([r])));
        AddIcon(builder, 256, "refresh", 15);
        builder.CloseElement();
        builder.OpenElement(260, "button");
        builder.AddAttribute(261, "class", "icon-btn small");
        builder.AddAttribute(262, "title", "Moved it? Point to its new location (keeps playlists, tags and notes)");
        // Same picker as "It has a new home…": the chosen folder becomes this root's new path.
        builder.AddAttribute(263, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPicker(r)));
        AddIcon(builder, 264, "folder", 15);
        builder.CloseElement();
        builder.OpenElement(268, "button");
        builder.AddAttribute(269, "class", "icon-btn small");
        builder.AddAttribute(270, "title", "Rename");
        builder.AddAttribute(271, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RenameAsync(r)));
        AddIcon(builder, 272, "edit", 15);
        builder.CloseElement();
        builder.OpenElement(276, "button");
        builder.AddAttribute(277, "class", "icon-btn small danger-hover");
        builder.AddAttribute(278, "title", "Stop using this folder (the files stay on disk)");
        builder.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(r)));
        AddIcon(builder, 280, "x", 15);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Takes three sequence numbers: sequence for the component, then sequence + 1 and sequence + 2
    /// for its two parameters.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>
    /// One page for every library and every folder it is made of: the default libraries on top,
    /// then anything the user has made, each with its own folders.
    /// </summary>
    private IEnumerable<LibraryInfo> AllLibraries() =>
        Kinds.Concat(_custom.Select(c =>
            new LibraryInfo(LibraryKind.Custom, c.Name, ContentIcon(c.Content),
                PaletteColor(c.Id), "Your library · " + ContentChoices.First(x => x.Value == c.Content).Label.ToLowerInvariant(),
                "any folder, e.g. D:\\Kids", c.Content == LibraryContent.Music ? "tracks"
                : c.Content == LibraryContent.Videos ? "videos"
                : c.Content == LibraryContent.PhotosOnly ? "photos" : "files",
                $"library/{c.Id}", c.Id)));

    /// <summary>One colour per library, picked from a fixed palette by its id.</summary>
    private static string PaletteColor(long id)
    {
        // Same id, same colour, on every render; e.g. id 10 gives 10 % 8 = 2, "#f43f5e", and id 18
        // gives the same.
        string[] palette = ["#8b5cf6", "#0ea5e9", "#f43f5e", "#84cc16", "#eab308", "#6366f1", "#d946ef", "#06b6d4"];
        return palette[(int)(id % palette.Length)];
    }

    /// <summary>
    /// Everything, and any value not listed, falls back to the folder icon.
    /// </summary>
    private static string ContentIcon(LibraryContent c) => c switch
    {
        LibraryContent.Music => "music", LibraryContent.Videos => "film", LibraryContent.Documents => "file",
        LibraryContent.PhotosOnly or LibraryContent.Photos => "image", _ => "folder",
    };

    /// <summary>What a folder holds, kind by kind ("120 photos · 4 videos"), or its file count in the library's own word.</summary>
    private string Breakdown(long rootId, int files, string unit) =>
        _kinds.GetValueOrDefault(rootId) is { Count: > 0 } kinds
            ? string.Join(" · ", kinds.Where(k => k.Value > 0).OrderByDescending(k => k.Value).Select(k => $"{k.Value:N0} {KindNoun(k.Key, k.Value)}"))
            : $"{files:N0} {unit}";

    /// <summary>
    /// Photo, Video and Audio have their own nouns and every other kind reads as documents; only n
    /// == 1 is singular, so zero reads "0 photos".
    /// </summary>
    internal static string KindNoun(MediaKind kind, int n) => kind switch
    {
        MediaKind.Photo => n == 1 ? "photo" : "photos",
        MediaKind.Video => n == 1 ? "video" : "videos",
        MediaKind.Audio => n == 1 ? "song" : "songs",
        _ => n == 1 ? "document" : "documents",
    };

    /// <summary>
    /// Without the OwnLibraries licence feature the premium dialog opens instead and the form stays
    /// closed.
    /// </summary>
    private void StartNew()
    {
        if (!License.Has(Feature.OwnLibraries)) { PremiumUi.Open(Feature.OwnLibraries); return; }
        _libForm = true;
        _editingLib = null;
    }

    /// <summary>
    /// Edits only ids found among custom libraries; any other id leaves the form as it is.
    /// </summary>
    private void StartEdit(long id)
    {
        if (_custom.All(c => c.Id != id)) return; // default libraries are not edited this way
        _libForm = true;
        _editingLib = id;
    }

    /// <summary>After saving a library's details: start adding its first folder right away.</summary>
    private void LibraryFormDone(long? newId)
    {
        // Closes the form and reloads roots and custom libraries first, so the new library is in
        // AllLibraries before it is searched for.
        _libForm = false;
        Roots.Reload();
        _custom = Db.Catalog.GetCustomLibraries();
        // When the form reports an id that matches a custom library, the picker opens at once to
        // add a folder to it.
        if (newId is { } id && AllLibraries().FirstOrDefault(l => l.CustomId == id) is { } lib)
            AddFolder(lib);
    }

    /// <summary>Removes a library but never its files: they stay on disk and the user can make a new library out of them.</summary>
    private async Task DeleteLibraryAsync(long id, string name)
    {
        // The confirm text counts this library's folders and their files from the stats already
        // loaded, e.g. "Its 2 folder(s) and 1,340 files".
        var folders = Roots.Roots.Values.Where(r => r.LibraryId == id).ToList();
        var files = folders.Sum(f => _stats.GetValueOrDefault(f.Id).Files);
        // Cancelling the browser confirm leaves everything as it was.
        if (!await JS.InvokeAsync<bool>("confirm",
            $"Delete the library “{name}”?\n\n" +
            $"{(folders.Count == 0 ? "It has no folders yet." : $"Its {folders.Count} folder(s) and {files:N0} files disappear from Prinotor, with their notes and tags. ")}" +
            "The files themselves stay on disk, untouched."))
            return;
        // The library is deleted from the catalog, then roots are reloaded so its folders leave
        // the page.
        Db.Catalog.DeleteCustomLibrary(id);
        Roots.Reload();
    }

    private void LoadStats()
    {
        // Both dictionaries are replaced whole rather than edited, so a render never sees one
        // updated and the other half-built.
        _stats = Db.Catalog.GetRootStats();
        _kinds = Db.Catalog.GetRootKindCounts();
    }

    protected override void OnInitialized()
    {
        // Subscribed here and removed in Dispose, so the handler only runs while the page is
        // alive.
        base.OnInitialized();
        // A scan changes the folders' counts, so the list must show them while it runs,
        // not only after it has finished.
        Jobs.Changed += OnJobChanged;
        LoadStats();
        // Custom libraries are read before the first render so their cards show straight away.
        _custom = Db.Catalog.GetCustomLibraries();
    }

    /// <summary>
    /// The event can come from outside the component's dispatcher, so the reload and re-render are
    /// marshalled onto it through InvokeAsync.
    /// </summary>
    private void OnJobChanged() => InvokeAsync(() => { LoadStats(); StateHasChanged(); });

    /// <summary>
    /// Backup copies are looked up after the first synchronous render, so the page shows before
    /// that lookup finishes.
    /// </summary>
    protected override async Task OnInitializedAsync() => await FindCopiesAsync();

    /// <summary>
    /// Roots changed: counts, custom libraries and backup copies are all read again, since any of
    /// them may now differ.
    /// </summary>
    protected override async Task OnRootsChangedAsync()
    {
        LoadStats();
        _custom = Db.Catalog.GetCustomLibraries();
        await FindCopiesAsync();
    }

    /// <summary>
    /// For every folder whose drive is gone (and that isn't already being shown from a backup copy),
    /// looks up which known backups hold those files, and remembers them.
    /// Once per refresh, not once per render: a backup can be many gigabytes.
    /// </summary>
    private async Task FindCopiesAsync()
    {
        // Only library folders whose drive is away and that are not already on a backup copy are
        // looked up; never-scan entries are skipped.
        var offline = Roots.Roots.Values.Where(r => r.Kind != LibraryKind.Reserved
            && !Roots.IsOnline(r.Id) && !StandIn.IsOnBackup(r.Id)).ToList();
        // With no such folder the dictionary is simply emptied; otherwise the lookup runs on a
        // pool thread so the page stays responsive while backups are read.
        _copies = offline.Count == 0 ? []
            : await Task.Run(() => offline.ToDictionary(r => r.Id, StandIn.CopiesOf));
    }

    /// <summary>
    /// Shows a library from one of its backup copies while the drive it lives on is away (or after a new
    /// drive was set up from the backup). Asks first: from then on the library IS the copy, and deleting,
    /// moving or editing a file changes the copy, not the drive it was backed up from.
    /// </summary>
    private async Task UseBackupAsync(LibraryRoot r, BackupStandIn.Copy c)
    {
        // Only a partial copy adds a note, naming how many of the files this disk holds.
        var send = c.Complete ? "" : $"\n\nThis disk holds {c.Files:N0} of the {c.AllFiles:N0} files; the others show as not found until you use the disk that has them or the drive is back.";
        if (!await JS.InvokeAsync<bool>("confirm",
            $"Show “{r.Label}” from {c.Where}?\n\n" +
            $"Everything shows again with its tags, people, notes and playlists. " +
            // What isn't on the copy being used can't be "forgotten" either: it comes back when the drive does.
            $"Photos added after the last backup show as not found for now (don't “Forget them”: they come back with the drive)." +
            $"{send}\n\n" +
            $"While you use the backup copy, deleting, moving or editing changes that copy, and backups leave this library alone. When the drive is back (or you copied everything to a new one), switch back here."))
            return;
        try
        {
            // Switches the folder to the copy, then drops it from _copies so the "available
            // copies" panel does not render again for it.
            StandIn.Use(r, c);
            _copies.Remove(r.Id);
            // Its files start showing as soon as that copy is being scanned, not one drive visit later
            if (Roots.Get(r.Id) is { } root && Roots.IsOnline(root.Id))
                Scan([root]);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { _error = ex.Message; }
    }

    /// <summary>Shows a library from its own drive again. Asks first: what was changed while it was on the backup copy stays on that copy until the next backup.</summary>
    private async Task SwitchBackAsync(LibraryRoot r)
    {
        if (!await JS.InvokeAsync<bool>("confirm",
            $"Show “{r.Label}” from {StandIn.HomeOf(r.Id)} again?\n\n" +
            "Anything you changed while it was on the backup copy changed there only. The next backup makes the backup match this folder again."))
            return;
        // After switching back, the root is read again and scanned if its own drive is online, so
        // the catalog reflects that drive.
        StandIn.SwitchBack(r);
        if (Roots.Get(r.Id) is { } root && Roots.IsOnline(root.Id))
            Scan([root]);
    }

    /// <summary>
    /// Turns a UTC time into a short relative phrase; e.g. 90 minutes gives "1 h ago", 36 hours
    /// "yesterday", 45 days a local date such as "on 3 Mar 2024".
    /// </summary>
    private static string Ago(DateTime utc)
    {
        var age = DateTime.UtcNow - utc;
        if (age < TimeSpan.FromMinutes(1)) return "just now";
        if (age < TimeSpan.FromHours(1)) return $"{(int)age.TotalMinutes} min ago";
        if (age < TimeSpan.FromDays(1)) return $"{(int)age.TotalHours} h ago";
        if (age < TimeSpan.FromDays(2)) return "yesterday";
        if (age < TimeSpan.FromDays(30)) return $"{(int)age.TotalDays} days ago";
        return "on " + utc.ToLocalTime().ToString("d MMM yyyy");
    }

    /// <summary>Every button to add a folder comes through here: straight to the browsable picker, no path typed.</summary>
    private void AddFolder(LibraryInfo lib)
    {
        // Clearing _repointing makes the next picker result an add, never a move.
        _repointing = null;
        _adding = lib;
        _pickerTitle = "Add a folder to " + lib.Name;
        // A null start path opens the picker at its own default starting place.
        _pickerStart = null;
        _pickerOpen = true;
        _error = null;
    }

    /// <summary>
    /// Leaves _adding as it was; OnPicked checks _repointing first, so the stale value is ignored.
    /// </summary>
    private void OpenPicker(LibraryRoot repoint)
    {
        _repointing = repoint;
        _pickerTitle = "Where is “" + repoint.Label + "” now?";
        _pickerStart = repoint.Path;
        _pickerOpen = true;
        _error = null;
    }

    private async Task OnPicked(string? path)
    {
        // The picker is closed in every case; a null path means the user cancelled and nothing
        // else changes.
        _pickerOpen = false;
        if (path is null) return;

        // Move branch: _repointing is cleared before validation, so a rejected path does not leave
        // the page in move mode.
        if (_repointing is { } r)
        {
            _repointing = null;
            // The private-mode check runs first and Validate runs only when it returns null;
            // exceptRootId keeps the folder's own record from counting as an overlap.
            var moveProblem = Roots.PrivateModeProblem(path)
                ?? RootPolicy.Validate(path, GuardedRoots(), Paths.DataFolder, exceptRootId: r.Id, true);
            if (moveProblem is not null) { _error = moveProblem; return; }

            // The path is stored in StoredPath form, so a drive root keeps its trailing backslash.
            Db.Catalog.UpdateRootPath(r.Id, StoredPath(path));
            // The new home is the library's own drive, not a backup copy
            StandIn.Forget(r.Id);
            Roots.Reload();
            // Moved folder: scan right away so it's catalogued at its new place.
            if (Roots.IsOnline(r.Id)) Scan([Roots.Get(r.Id)!]);
            return;
        }

        // Add branch: the final flag passed to Validate is false only when adding to the
        // never-scan list.
        var problem = Roots.PrivateModeProblem(path)
            ?? RootPolicy.Validate(path, GuardedRoots(), Paths.DataFolder,
                exceptRootId: null, _adding?.Kind != LibraryKind.Reserved);
        if (problem is not null) { _error = problem; return; }

        var full = path;
        // The display name is the last folder of the path, e.g. "E:\Movies\" gives "Movies"; when
        // that is empty the full path is used.
        var leaf = System.IO.Path.GetFileName(full.TrimEnd('\\', '/'));
        var name = string.IsNullOrEmpty(leaf) ? full : leaf;
        // Without a target library nothing is added, even though the path passed validation.
        if (_adding is null) return;
        // The folder joins the target library's kind, and its custom library when CustomId is set.
        var root = Db.Catalog.AddRoot(_adding.Kind, StoredPath(path), name, _adding.CustomId);
        Roots.Reload();
        // A new folder is scanned right away (never-scan folders are not), and says where its files went.
        if (root.Kind != LibraryKind.Reserved && Roots.IsOnline(root.Id)) Scan([Roots.Get(root.Id)!], announce: true);
        // The method has no other await; this line only lets it end as an awaited Task.
        await Task.CompletedTask;
    }

    /// <summary>Opens the picker to add a folder or drive to the never-scan list.</summary>
    private void AddReservedFolder() => AddFolder(new LibraryInfo(LibraryKind.Reserved,
        "the never-scan list", "lock", "#94a3b8", "", "", "", ""));

    /// <summary>
    /// Adds a typed path to the never-scan list without the picker.
    /// </summary>
    private void AddReserved()
    {
        // Trims spaces and surrounding quotes, e.g. "\"D:\\Private\\vault.hc\"" becomes
        // D:\Private\vault.hc; the label is the path as typed, not its leaf.
        var path = _reservedPath.Trim().Trim('"');
        var problem = RootPolicy.Validate(path, GuardedRoots(), Paths.DataFolder);
        if (problem != null) { _error = problem; return; }
        Db.Catalog.AddRoot(LibraryKind.Reserved, StoredPath(path), path, null);
        _reservedPath = "";
        Roots.Reload();
    }

    /// <summary>
    /// Files that were deleted or moved outside Prinotor are kept as "missing" (so drive
    /// reconnects are safe), which means they can never leave the library on their own.
    /// </summary>
    private async Task ForgetMissingAsync(LibraryRoot r)
    {
        // The query must include missing files, which are then filtered down to only those marked
        // missing.
        var missing = Db.Catalog.QueryMedia(new CatalogDb.MediaQuery { RootId = r.Id, IncludeMissing = true })
            .Where(m => m.IsMissing).ToList();
        if (missing.Count == 0) return;
        // The dialog lists at most eight paths; e.g. eleven missing files give eight lines and
        // "…and 3 more".
        var list = string.Join("\n", missing.Take(8).Select(m => "• " + m.RelativePath))
            + (missing.Count > 8 ? $"\n…and {missing.Count - 8} more" : "");
        if (!await JS.InvokeAsync<bool>("confirm",
            $"These {missing.Count} file(s) were deleted or moved outside Prinotor:\n\n{list}\n\n" +
            "Forget them? Their notes, tags and playlist entries are removed from the app. Nothing on disk changes."))
            return;
        // Only catalog entries are removed; files on disk are not touched.
        Db.Catalog.RemoveMedia(missing.Select(m => m.Id));
        Roots.Reload();
    }

    private async Task RenameAsync(LibraryRoot r)
    {
        // The browser prompt returns null on cancel; that and a blank name both leave the label as
        // it was.
        var name = await JS.InvokeAsync<string?>("prompt",
            "Name for this folder (only shown in Prinotor):", r.Label);
        if (string.IsNullOrWhiteSpace(name)) return;
        Db.Catalog.RenameRoot(r.Id, name.Trim());
        Roots.Reload();
    }

    private async Task RemoveAsync(LibraryRoot r)
    {
        // Only the file count is used, and a root without stats asks about 0 files.
        var (files, _, _) = _stats.GetValueOrDefault(r.Id);
        var ask = r.Kind == LibraryKind.Reserved
            ? $"Remove “{r.Label}” from the never-scan list?"
            : $"Stop using “{r.Label}”?\n\nIts {files:N0} files disappear from Prinotor, with their notes, tags and playlist entries. " +
              "The files themselves stay on disk, untouched.\n\n" +
              "If you only moved the folder or the drive letter changed, use “Moved it?” (the folder button) instead to keep everything.";
        if (!await JS.InvokeAsync<bool>("confirm", ask)) return;
        // The root is removed from the catalog and Reload drops it from the page.
        Db.Catalog.RemoveRoot(r.Id);
        Roots.Reload();
    }

    /// <summary>Only scannable library folders (not the never-scan list) are picked up.</summary>
    private void ScanAll() => Scan(Roots.Roots.Values
        .Where(r => MediaTypes.IsScannable(r.Kind)).ToList());

    /// <summary>
    /// The callback is passed only when announce is set, and it captures the same target list for
    /// ShowReady.
    /// </summary>
    private void Scan(IReadOnlyList<LibraryRoot> targets, bool announce = false)
    {
        LibraryScanJob.Start(Jobs, Db.Catalog, Roots, targets, announce ? () => ShowReady(targets) : null);
    }

    /// <summary>
    /// After a scan has finished, names where its files went instead of leaving the page as
    /// it was.
    /// </summary>
    private void ShowReady(IReadOnlyList<LibraryRoot> scanned)
    {
        // Reads fresh stats from the catalog, not _stats, since this runs once the scan has
        // finished.
        var stats = Db.Catalog.GetRootStats();
        var libs = AllLibraries().ToList();
        // Maps each scanned root to its library: a built-in kind matches by kind alone, a custom
        // library by its id as well; never-scan and Downloads roots give no line.
        var ready = scanned
            .Select(r => (Lib: libs.FirstOrDefault(l => l.Kind == r.Kind && (l.CustomId == null || l.CustomId == r.LibraryId)), Root: r))
            .Where(x => x.Lib is not null && x.Lib.Kind is not (LibraryKind.Reserved or LibraryKind.Downloads))
            .GroupBy(x => x.Lib!.Key)
            .Select(g =>
            {
                var lib = g.First().Lib!;
                // Counts every folder of the library, not just the scanned ones, using the first
                // element of each stats tuple, the file count.
                var files = Roots.Roots.Values
                    .Where(r => r.Kind == lib.Kind && (lib.CustomId == null || r.LibraryId == lib.CustomId))
                    .Sum(r => stats.GetValueOrDefault(r.Id).Count);
                return new Ready(lib.Name, lib.Page, lib.Icon, lib.Color, lib.Unit, files);
            })
            // A library without files gets no line; with no lines there is no banner.
            .Where(x => x.Files > 0)
            .ToList();
        // The result is applied through InvokeAsync so the field is set and the page re-rendered
        // on the component's dispatcher.
        InvokeAsync(() => { _ready = ready.Count > 0 ? ready : null; StateHasChanged(); });
    }

    private async Task RefreshStatusAsync()
    {
        // Re-polls drive presence before reloading counts; the page re-renders after this handler
        // completes.
        await Roots.PollAsync();
        LoadStats();
    }

    /// <summary>
    /// Everything a folder must not overlap: the roots the app guards, the backup folder
    /// and every backup disk.
    /// </summary>
    private List<LibraryRoot> GuardedRoots()
    {
        // Starts from the roots Roots guards and adds the backup target folder and every disk of
        // every backup set as Reserved entries with id -1, so none of them can be added as a
        // library folder.
        var guarded = Roots.Guarded();
        var backup = Db.Catalog.GetSetting("backup.target");
        if (!string.IsNullOrEmpty(backup))
            guarded.Add(new LibraryRoot(-1, LibraryKind.Reserved, backup, "Backup folder", DateTime.UtcNow));
        foreach (var set in Db.Catalog.GetBackupSets())
            foreach (var disk in set.Disks)
                guarded.Add(new LibraryRoot(-1, LibraryKind.Reserved, disk.Path, set.Name + " · " + disk.Label, DateTime.UtcNow));
        return guarded;
    }

    /// <summary>
    /// A real drive root must keep its trailing slash ("D:\"): as "D:" Windows keeps treating it
    /// as the drive's current folder. Everything else is stored as its full path without a
    /// trailing slash.
    /// </summary>
    private static string StoredPath(string path)
    {
        // Examples: "D:\Photos\" is stored as "D:\Photos"; "D:\" trims to "D:", has length 2 with
        // a colon second, and gets its backslash back.
        var full = Path.GetFullPath(path.Trim()).TrimEnd('\\');
        return full.Length == 2 && full[1] == ':' ? full + "\\" : full;
    }

    public override void Dispose()
    {
        // Unsubscribing stops Jobs.Changed from reloading stats for a page that has left.
        base.Dispose();
        Jobs.Changed -= OnJobChanged;
    }

    /// <summary>
    /// Describes one card: kind, name, icon, colour, blurb, example path, unit word, page link and,
    /// for custom libraries only, the custom id.
    /// </summary>
    private sealed record LibraryInfo(LibraryKind Kind, string Name, string Icon, string Color, string Blurb,
        string Example, string Unit, string Page, long? CustomId = null)
    {
        /// <summary>
        /// "c7" for custom library 7, else the kind's name such as "Movies"; used as the card's
        /// render key and to group ShowReady lines.
        /// </summary>
        public string Key => CustomId is { } id ? $"c{id}" : Kind.ToString();
    }

    /// <summary>
    /// One banner link: a library's name, page, icon, colour, unit word and total file count after
    /// a scan.
    /// </summary>
    private sealed record Ready(string Name, string Page, string Icon, string Color, string Unit, int Files);
}
