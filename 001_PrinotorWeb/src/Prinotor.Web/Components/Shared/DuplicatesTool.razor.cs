/*
 * Renders a Blazor tool, built by hand through a RenderTreeBuilder, that finds and acts on
 * duplicate media in the personal libraries. It has two tabs: byte-identical groups and lookalike
 * photo groups. Find and FindSimilar start background jobs through Jobs, and those jobs write into
 * the injected DuplicateResults, which outlives this component. Each render reads the results back
 * through AllGroups, narrows them with the side-panel filter in CurrentGroups, and shows them
 * PageSize groups at a time. The component itself holds only the tab's selection of file ids, the
 * paging count and a flash message. Delete and PDF export also run as jobs, and the subscriptions
 * made in OnInitialized let worker threads trigger repaints until Dispose removes them.
 */
using Prinotor.Core.Duplicates;
using Prinotor.Core.Licensing;
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// Duplicates over the personal libraries. Two tabs: exact copies (full
/// content hash) and similar photos (perceptual hashes, bursts, retakes,
/// resized or edited copies). Found results stay while you browse other tools.
/// </summary>
public partial class DuplicatesTool : RootAwarePage
{
    /// <summary>
    /// Hands the finished PDF bytes to the browser as a download; ExportPdf calls it from the
    /// Blazor thread inside InvokeAsync.
    /// </summary>
    [Inject]
    private Downloader Download { get; set; } = null!;

    /// <summary>
    /// Supplies the cached thumbnails and the re-decoded JPEGs that ExportPdf puts into the PDF.
    /// </summary>
    [Inject]
    private ImageService Images { get; set; } = null!;

    /// <summary>
    /// Decides on the similar tab whether the level picker shows; without Feature.SimilarPhotos a
    /// PremiumGate takes its place.
    /// </summary>
    [Inject]
    private LicenseService License { get; set; } = null!;

    /// <summary>
    /// Holds DuplicateFilter, the side-panel filter. Its IsOn and Matches decide which groups and
    /// rows show or dim, and Thumbs picks tile view over list view.
    /// </summary>
    [Inject]
    private ToolsState S { get; set; } = null!;

    /// <summary>
    /// Used here only to call the browser's confirm dialog before deleting.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Performs the deletes, and raises Deleted, which OnDeleted handles so that deleted ids leave
    /// the results and the selection.
    /// </summary>
    [Inject]
    private DeleteService Deleter { get; set; } = null!;

    /// <summary>
    /// The local AI. It reports whether its models are current and which photos it has analysed,
    /// along with taken dates and the pending count, and it does the similarity grouping itself.
    /// </summary>
    [Inject]
    private ISmartSearch Ai { get; set; } = null!;

    /// <summary>
    /// Shared result store that outlives the component, so found groups survive browsing elsewhere;
    /// it also carries the active tab and the chosen similarity level.
    /// </summary>
    [Inject]
    private DuplicateResults Results { get; set; } = null!;

    /// <summary>
    /// Photo viewer, opened on the photos of one group.
    /// </summary>
    [Inject]
    private ViewerState Viewer { get; set; } = null!;

    /// <summary>
    /// Video player, used instead of the viewer when the clicked file is a video.
    /// </summary>
    [Inject]
    private PlayerState Player { get; set; } = null!;

    /// <summary>
    /// Groups rendered per page and the step Show more adds. ExportPdf reuses it as its progress
    /// interval, reporting once every 20 pictures.
    /// </summary>
    private const int PageSize = 20;
    /// <summary>
    /// Job titles handed to Jobs.TryStart. Together with the two find titles they make DupJobs, the
    /// list given to the JobProgress component under the header.
    /// </summary>
    public const string DeleteJob = "Deleting duplicates";
    public const string ExportJob = "Making the duplicates PDF";
    private static readonly string[] DupJobs = ["Finding duplicates", "Finding similar photos", DeleteJob, ExportJob];

    /// <summary>
    /// Ids of ticked files. Tab switches, new searches and Select extras in all groups clear it,
    /// and deletions trim it. SelectedFiles returns only the ticked files that are still in
    /// CurrentGroups.
    /// </summary>
    private readonly HashSet<long> _selected = [];
    /// <summary>
    /// Number of CurrentGroups that are rendered. It starts at one page, grows by PageSize per Show
    /// more click, and goes back to PageSize on a tab switch or a new search.
    /// </summary>
    private int _visible = PageSize;
    /// <summary>
    /// When _flashBad is true the callout is styled as a warning with an alert icon; otherwise it
    /// is styled as ok with a check. A null _flash hides the callout entirely.
    /// </summary>
    private bool _flashBad;
    private string? _flash;

    /// <summary>
    /// Cached filter items, together with the result list they were built from. AllItems compares
    /// that list by reference to decide whether to rebuild.
    /// </summary>
    private List<FilterItem> _allItems = [];
    private object? _itemsFor;

    /// <summary>
    /// Sequence numbers are fixed per source position, not per loop pass, which Blazor's diffing
    /// relies on. The SetKey calls on groups and files keep each element matched to the same item
    /// when groups shrink after deletes or filter changes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "lib-card tool-sec");
        builder.AddAttribute(2, "id", "duplicates");
        builder.AddAttribute(3, "style", "--c:#10b981");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "lib-head");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "lib-icon");
        builder.OpenComponent<Icon>(8);
        builder.AddComponentParameter(9, "Name", "copy");
        builder.AddComponentParameter(10, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n    ");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "lib-title");
        builder.AddMarkupContent(14, "<h2>Duplicates</h2>\n        ");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "muted small");
        builder.AddContent(17, HeadSummary);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n    ");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "head-actions");
        // The header button follows the tab. The similar search needs an idle job queue and
        // current AI models; the exact search needs only an idle queue.
        if (Results.ShowSimilar)
        {
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "class", "btn primary");
            builder.AddAttribute(23, "disabled", Jobs.IsBusy || !Ai.IsInstalledCurrent);
            builder.AddAttribute<MouseEventArgs>(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FindSimilar));
            builder.OpenComponent<Icon>(25);
            builder.AddComponentParameter(26, "Name", "sparkles");
            builder.AddComponentParameter(27, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(28, " Find similar photos");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "btn primary");
            builder.AddAttribute(31, "disabled", Jobs.IsBusy);
            builder.AddAttribute<MouseEventArgs>(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Find));
            builder.OpenComponent<Icon>(33);
            builder.AddComponentParameter(34, "Name", "copy");
            builder.AddComponentParameter(35, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(36, " Find exact copies");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n");
        // Progress for any of the four jobs in DupJobs appears under the header.
        builder.OpenComponent<JobProgress>(38);
        builder.AddComponentParameter(39, "Titles", DupJobs);
        builder.CloseComponent();
        builder.AddMarkupContent(40, "\n\n");

        // Tabs, similarity level and whole-list actions.
        builder.OpenElement(41, "div");
        // The tab buttons add their group count only when that tab has non-empty results; for
        // example, three exact groups give the label "Exact copies (3)".
        builder.AddAttribute(42, "class", "toolbar");
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "segmented");
        builder.AddAttribute(45, "role", "tablist");
        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "class", Results.ShowSimilar ? "" : "active");
        builder.AddAttribute(48, "title", "Files whose contents match byte for byte (same size alone is never enough)");
        builder.AddAttribute<MouseEventArgs>(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowTab(false)));
        builder.AddContent(50, "Exact copies");
        List<DuplicateGroup>? exact = Results.Groups;
        builder.AddContent(51, exact != null && exact.Count > 0 ? $" ({exact.Count})" : "");
        builder.CloseElement();
        builder.AddMarkupContent(52, "\n        ");
        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "class", Results.ShowSimilar ? "active" : "");
        builder.AddAttribute(55, "title", "Photos that look alike: bursts, retakes, resized or edited copies");
        builder.AddAttribute<MouseEventArgs>(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowTab(true)));
        builder.AddContent(57, "Similar photos");
        List<List<MediaFile>>? similar = Results.Similar;
        builder.AddContent(58, similar != null && similar.Count > 0 ? $" ({similar.Count})" : "");
        builder.CloseElement();
        builder.CloseElement();
        // On the similar tab, a missing license shows the premium gate where the similarity level
        // select would be.
        if (Results.ShowSimilar && !License.Has(Feature.SimilarPhotos))
        {
            builder.OpenComponent<PremiumGate>(59);
            builder.AddComponentParameter(60, "Feature", Feature.SimilarPhotos);
            builder.CloseComponent();
        }
        else if (Results.ShowSimilar)
        {
            builder.OpenElement(61, "label");
            builder.AddAttribute(62, "class", "sort-pick");
            builder.AddAttribute(63, "title", "How alike photos must look to be grouped");
            builder.OpenComponent<Icon>(64);
            builder.AddComponentParameter(65, "Name", "down");
            builder.AddComponentParameter(66, "Size", 14);
            builder.CloseComponent();
            builder.AddMarkupContent(67, "\n            ");
            builder.OpenElement(68, "select");
            // The select's value and each option come from SimilarLevel, and OnLevel parses the
            // chosen value back with Enum.TryParse.
            builder.AddAttribute(69, "value", Results.SimilarLevel);
            builder.AddAttribute<ChangeEventArgs>(70, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLevel));
            builder.OpenElement(71, "option");
            builder.AddAttribute(72, "value", SimilarLevel.NearlyIdentical);
            builder.AddContent(73, "Nearly identical");
            builder.CloseElement();
            builder.AddMarkupContent(74, "\n                ");
            builder.OpenElement(75, "option");
            builder.AddAttribute(76, "value", SimilarLevel.VerySimilar);
            builder.AddContent(77, "Very similar");
            builder.CloseElement();
            builder.AddMarkupContent(78, "\n                ");
            builder.OpenElement(79, "option");
            builder.AddAttribute(80, "value", SimilarLevel.Similar);
            builder.AddContent(81, "Similar");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(82, "<span class=\"spacer\"></span>");
        // The export and bulk-select buttons appear only while at least one group passes the
        // filter.
        if (CurrentGroups.Count > 0)
        {
            builder.OpenElement(83, "button");
            builder.AddAttribute(84, "class", "btn");
            builder.AddAttribute(85, "disabled", Jobs.IsBusy);
            builder.AddAttribute(86, "title", "Save every group as a PDF with pictures: name, folder, size and date, and which one to keep");
            builder.AddAttribute<MouseEventArgs>(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportPdf));
            builder.OpenComponent<Icon>(88);
            builder.AddComponentParameter(89, "Name", "download");
            builder.AddComponentParameter(90, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(91, " Export list");
            builder.CloseElement();
            builder.AddMarkupContent(92, "\n        ");
            builder.OpenElement(93, "button");
            builder.AddAttribute(94, "class", "btn");
            builder.AddAttribute(95, "title", "In every group, tick everything except the one marked Keep");
            builder.AddAttribute<MouseEventArgs>(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectExtrasEverywhere));
            builder.OpenComponent<Icon>(97);
            builder.AddComponentParameter(98, "Name", "check");
            builder.AddComponentParameter(99, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(100, " Select extras in all groups");
            builder.CloseElement();
        }

        builder.CloseElement();

        // Selection bar.
        if (_selected.Count > 0)
        {
            // The count shows every ticked id, while the size sums SelectedFiles, which counts
            // only ticked files still inside CurrentGroups.
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "toolbar sub select-bar");
            builder.OpenElement(103, "span");
            builder.AddAttribute(104, "class", "muted small");
            builder.AddContent(105, _selected.Count);
            builder.AddMarkupContent(106, " selected · ");
            builder.AddContent(107, Format.Size(SelectedFiles().Sum(f => f.Size)));
            builder.CloseElement();
            builder.AddMarkupContent(108, "\n        ");
            builder.OpenElement(109, "button");
            builder.AddAttribute(110, "class", "btn small");
            // Clear empties the selection only; results and paging stay as they are.
            builder.AddAttribute<MouseEventArgs>(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selected.Clear()));
            builder.AddContent(112, "Clear");
            builder.CloseElement();
            builder.AddMarkupContent(113, "\n        <span class=\"spacer\"></span>\n        ");
            builder.OpenElement(114, "button");
            builder.AddAttribute(115, "class", "btn small danger");
            builder.AddAttribute(116, "disabled", Jobs.IsBusy);
            builder.AddAttribute<MouseEventArgs>(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSelectedAsync));
            builder.AddAttribute(118, "title", "Move the selected files to Recently deleted");
            builder.OpenComponent<Icon>(119);
            builder.AddComponentParameter(120, "Name", "trash");
            builder.AddComponentParameter(121, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(122, " Delete");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_flash != null)
        {
            builder.OpenElement(123, "div");
            // The callout has role status so a screen reader announces the message when it
            // appears.
            builder.AddAttribute(124, "class", "callout dup-flash " + (_flashBad ? "warn" : "ok"));
            builder.AddAttribute(125, "role", "status");
            builder.OpenComponent<Icon>(126);
            builder.AddComponentParameter(127, "Name", _flashBad ? "alert" : "check");
            builder.AddComponentParameter(128, "Size", 15);
            builder.CloseComponent();
            builder.AddContent(129, " ");
            builder.OpenElement(130, "span");
            builder.AddContent(131, _flash);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "tool-body");
        // The filter bar shows whenever the tab has any results, even when the filter hides every
        // group, so the filter can be loosened again.
        if (AllGroups.Count > 0)
        {
            builder.OpenComponent<FileFilterBar>(134);
            builder.AddComponentParameter(135, "Filter", S.DuplicateFilter);
            builder.AddComponentParameter(136, "Items", AllItems);
            builder.AddComponentParameter(137, "Changed", EventCallback.Factory.Create(this, StateHasChanged));
            builder.CloseComponent();
        }

        // Empty states are checked in order: the missing AI on the similar tab, then a filter that
        // hides every group, then no results at all. Only when none of these applies are the
        // groups drawn.
        if (Results.ShowSimilar && !Ai.IsInstalledCurrent)
        {
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "empty-state");
            builder.OpenComponent<Icon>(140);
            builder.AddComponentParameter(141, "Name", "sparkles");
            builder.AddComponentParameter(142, "Size", 28);
            builder.CloseComponent();
            builder.AddMarkupContent(143, "\n        ");
            builder.AddMarkupContent(144, "<p>Similar photos uses Prinotor's local AI. Turn it on in <a href=\"settings/ai\">Settings › AI models</a> (one download, runs offline), press Analyse there, then come back.</p>");
            builder.CloseElement();
        }
        else if (CurrentGroups.Count == 0 && AllGroups.Count > 0)
        {
            builder.AddMarkupContent(145, "<p class=\"muted small\">No groups have files that match the filters.</p>");
        }
        else if (CurrentGroups.Count == 0)
        {
            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "empty-state");
            builder.OpenComponent<Icon>(148);
            builder.AddComponentParameter(149, "Name", Results.ShowSimilar ? "sparkles" : "copy");
            builder.AddComponentParameter(150, "Size", 28);
            builder.CloseComponent();
            builder.AddMarkupContent(151, "\n        ");
            builder.OpenElement(152, "p");
            builder.AddContent(153, Results.ShowSimilar
                ? "Finds photos that look alike (burst shots, retakes, resized or edited copies) and groups them, so you can keep the best one."
                : "Finds files in your photos & videos libraries whose contents are identical, and groups the copies together. Files that are only the same size are never counted: Prinotor reads each one and compares a fingerprint of every byte.");
            builder.AddMarkupContent(154, "\n           Nothing is changed until you choose to delete.");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // At most _visible groups are drawn. Each group section is keyed by its first file's
            // id.
            foreach (IReadOnlyList<MediaFile> g in CurrentGroups.Take(_visible))
            {
                // The keeper is worked out once per group per render and compared by id to place
                // the Keep badge.
                MediaFile keeper = KeeperFor(g);
                builder.OpenElement(155, "section");
                builder.AddAttribute(156, "class", "dup-group");
                builder.SetKey(g[0].Id);
                builder.OpenElement(157, "div");
                builder.AddAttribute(158, "class", "dup-head");
                builder.OpenElement(159, "div");
                builder.AddAttribute(160, "class", "dup-title");
                builder.OpenElement(161, "strong");
                builder.AddContent(162, GroupTitle(g));
                builder.CloseElement();
                builder.AddMarkupContent(163, "\n                    ");
                builder.OpenElement(164, "span");
                builder.AddAttribute(165, "class", "muted small");
                builder.AddContent(166, GroupDetail(g));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(167, "\n                ");
                builder.OpenElement(168, "div");
                builder.AddAttribute(169, "class", "dup-head-actions");
                builder.OpenElement(170, "button");
                builder.AddAttribute(171, "class", "btn small");
                builder.AddAttribute(172, "title", "Tick every file in this group except the one marked Keep");
                builder.AddAttribute<MouseEventArgs>(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectExtras(g)));
                builder.OpenComponent<Icon>(174);
                builder.AddComponentParameter(175, "Name", "check");
                builder.AddComponentParameter(176, "Size", 13);
                builder.CloseComponent();
                builder.AddContent(177, " Keep one, select the rest");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // The filter's Thumbs flag chooses between list rows and thumbnail tiles for every
                // group.
                if (!S.DuplicateFilter.Thumbs)
                {
                    // List view: one row per copy.
                    builder.OpenElement(178, "ul");
                    builder.AddAttribute(179, "class", "lib-folders tool-list");
                    foreach (MediaFile file in g)
                    {
                        // Availability of the file's library root is read once per row and decides
                        // whether View and Show-in-folder are enabled.
                        Availability availability = Roots.AvailabilityOf(file);
                        builder.OpenElement(180, "li");
                        // Files that fail the filter still render, dimmed, because CurrentGroups
                        // keeps a whole group when any one of its files matches.
                        builder.AddAttribute(181, "class", "lib-folder " + (S.DuplicateFilter.Matches(file) ? "" : "dim"));
                        builder.SetKey(file.Id);
                        builder.OpenElement(182, "input");
                        builder.AddAttribute(183, "type", "checkbox");
                        builder.AddAttribute(184, "checked", _selected.Contains(file.Id));
                        // The checkbox uses onclick with Toggle rather than a binding; its checked
                        // state is re-rendered from _selected.
                        builder.AddAttribute<MouseEventArgs>(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(file)));
                        builder.AddAttribute(186, "aria-label", file.FileName);
                        builder.CloseElement();
                        builder.AddMarkupContent(187, "\n                            ");
                        builder.OpenElement(188, "div");
                        builder.AddAttribute(189, "class", "lib-folder-main");
                        builder.OpenElement(190, "div");
                        builder.AddAttribute(191, "class", "lib-folder-name");
                        builder.OpenElement(192, "strong");
                        builder.AddAttribute(193, "class", "ellipsis-inline");
                        builder.AddAttribute(194, "title", file.FileName);
                        builder.AddContent(195, file.FileName);
                        builder.CloseElement();
                        if (file.Id == keeper.Id)
                        {
                            builder.OpenElement(196, "span");
                            builder.AddAttribute(197, "class", "badge keep-badge inline");
                            builder.AddAttribute(198, "title", KeepReason);
                            builder.AddContent(199, "Keep");
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                        builder.AddMarkupContent(200, "\n                                ");
                        builder.OpenElement(201, "div");
                        builder.AddAttribute(202, "class", "muted small");
                        builder.AddContent(203, Format.Size(file.Size));
                        builder.AddMarkupContent(204, " · ");
                        // On the similar tab the AI's taken date is shown when one is known,
                        // falling back to the modified time. The exact tab always shows the
                        // modified time.
                        builder.AddContent(205, Format.Date(Results.ShowSimilar && Results.Taken.TryGetValue(file.Id, out DateTime listTaken) ? listTaken : file.ModifiedUtc));
                        builder.CloseElement();
                        builder.AddMarkupContent(206, "\n                                ");
                        builder.OpenElement(207, "div");
                        builder.AddAttribute(208, "class", "dup-path");
                        builder.AddAttribute(209, "title", Roots.FolderPath(file));
                        builder.OpenComponent<Icon>(210);
                        builder.AddComponentParameter(211, "Name", "folder");
                        builder.AddComponentParameter(212, "Size", 12);
                        builder.CloseComponent();
                        builder.AddContent(213, " ");
                        builder.AddContent(214, Roots.FolderPath(file));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(215, "\n                            ");
                        builder.OpenElement(216, "div");
                        builder.AddAttribute(217, "class", "lib-folder-actions");
                        builder.OpenElement(218, "button");
                        builder.AddAttribute(219, "class", "icon-btn small");
                        builder.AddAttribute(220, "title", file.Kind == MediaKind.Video ? "Play" : "View");
                        // View and reveal are disabled unless the root holding the file is online.
                        builder.AddAttribute(221, "disabled", availability != Availability.Online);
                        builder.AddAttribute<MouseEventArgs>(222, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(g, file)));
                        builder.OpenComponent<Icon>(223);
                        builder.AddComponentParameter(224, "Name", "expand");
                        builder.AddComponentParameter(225, "Size", 15);
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.AddMarkupContent(226, "\n                                ");
                        builder.OpenElement(227, "button");
                        builder.AddAttribute(228, "class", "icon-btn small pc-only");
                        builder.AddAttribute(229, "title", "Show in Explorer");
                        builder.AddAttribute(230, "disabled", availability != Availability.Online);
                        builder.AddAttribute<MouseEventArgs>(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevealInExplorer(file)));
                        builder.OpenComponent<Icon>(232);
                        builder.AddComponentParameter(233, "Name", "folder");
                        builder.AddComponentParameter(234, "Size", 15);
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
                else
                {
                    // Tile view: a thumbnail card per copy.
                    builder.OpenElement(235, "div");
                    builder.AddAttribute(236, "class", "dup-tiles");
                    foreach (MediaFile f in g)
                    {
                        Availability availability = Roots.AvailabilityOf(f);
                        bool isSelected = _selected.Contains(f.Id);
                        builder.OpenElement(237, "div");
                        builder.AddAttribute(238, "class", "thumb-card " + (isSelected ? "selected" : "") + " " + (availability != Availability.Online ? "unavailable" : ""));
                        builder.SetKey(f.Id);
                        builder.OpenElement(239, "button");
                        builder.AddAttribute(240, "class", "thumb-art");
                        builder.AddAttribute(241, "title", f.Kind == MediaKind.Video ? "Play" : "View");
                        builder.AddAttribute(242, "disabled", availability != Availability.Online);
                        builder.AddAttribute<MouseEventArgs>(243, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(g, f)));
                        builder.OpenComponent<Icon>(244);
                        builder.AddComponentParameter(245, "Name", f.Kind == MediaKind.Video ? "film" : "image");
                        builder.AddComponentParameter(246, "Size", 30);
                        builder.AddComponentParameter(247, "Class", "placeholder");
                        builder.CloseComponent();
                        if (availability == Availability.Online)
                        {
                            builder.OpenElement(248, "img");
                            builder.AddAttribute(249, "loading", "lazy");
                            // The modified ticks in the query give an edited file a new URL, so a
                            // stale cached thumbnail is not reused. On error the img removes
                            // itself, leaving the placeholder icon.
                            builder.AddAttribute(250, "src", $"/media/{f.Id}/thumb?v={f.ModifiedUtc.Ticks}");
                            builder.AddAttribute(251, "alt");
                            builder.AddAttribute(252, "onerror", "this.remove()");
                            builder.CloseElement();
                        }

                        if (f.Id == keeper.Id)
                        {
                            builder.OpenElement(253, "span");
                            builder.AddAttribute(254, "class", "badge keep-badge");
                            builder.AddAttribute(255, "title", KeepReason);
                            builder.AddContent(256, "Keep");
                            builder.CloseElement();
                        }

                        if (availability != Availability.Online)
                        {
                            builder.OpenElement(257, "span");
                            builder.AddAttribute(258, "class", "badge warn corner");
                            // For a root that is not online, the badge text is the Availability
                            // value itself.
                            builder.AddContent(259, availability);
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                        builder.AddMarkupContent(260, "\n                        ");
                        builder.OpenElement(261, "input");
                        builder.AddAttribute(262, "type", "checkbox");
                        builder.AddAttribute(263, "class", "thumb-check");
                        builder.AddAttribute(264, "checked", isSelected);
                        builder.AddAttribute(265, "title", "Select");
                        builder.AddAttribute<MouseEventArgs>(266, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(f)));
                        builder.CloseElement();
                        builder.AddMarkupContent(267, "\n                        ");
                        builder.OpenElement(268, "div");
                        builder.AddAttribute(269, "class", "dup-cap");
                        builder.OpenElement(270, "div");
                        builder.AddAttribute(271, "class", "ellipsis dup-name");
                        builder.AddAttribute(272, "title", f.FileName);
                        builder.AddContent(273, f.FileName);
                        builder.CloseElement();
                        builder.AddMarkupContent(274, "\n                            ");
                        builder.OpenElement(275, "div");
                        builder.AddAttribute(276, "class", "dup-path");
                        builder.AddAttribute(277, "title", Roots.FolderPath(f));
                        builder.OpenComponent<Icon>(278);
                        builder.AddComponentParameter(279, "Name", "folder");
                        builder.AddComponentParameter(280, "Size", 12);
                        builder.CloseComponent();
                        builder.AddContent(281, " ");
                        builder.AddContent(282, Roots.FolderPath(f));
                        builder.CloseElement();
                        builder.AddMarkupContent(283, "\n                            ");
                        builder.OpenElement(284, "div");
                        builder.AddAttribute(285, "class", "muted small dup-meta");
                        builder.OpenElement(286, "span");
                        builder.AddContent(287, Format.Size(f.Size));
                        builder.AddMarkupContent(288, " · ");
                        builder.AddContent(289, Format.Date(Results.ShowSimilar && Results.Taken.TryGetValue(f.Id, out DateTime tileTaken) ? tileTaken : f.ModifiedUtc));
                        builder.CloseElement();
                        builder.AddMarkupContent(290, "\n                                ");
                        builder.OpenElement(291, "button");
                        builder.AddAttribute(292, "class", "icon-btn small pc-only");
                        builder.AddAttribute(293, "title", "Show in Explorer");
                        builder.AddAttribute(294, "disabled", availability != Availability.Online);
                        builder.AddAttribute<MouseEventArgs>(295, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevealInExplorer(f)));
                        builder.OpenComponent<Icon>(296);
                        builder.AddComponentParameter(297, "Name", "folder");
                        builder.AddComponentParameter(298, "Size", 13);
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            // Show more adds another PageSize groups. With 45 groups and 20 visible, the label
            // reads 25 left.
            if (CurrentGroups.Count > _visible)
            {
                builder.OpenElement(299, "div");
                builder.AddAttribute(300, "class", "more-row");
                builder.OpenElement(301, "button");
                builder.AddAttribute(302, "class", "btn");
                builder.AddAttribute<MouseEventArgs>(303, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _visible += PageSize));
                builder.AddContent(304, "Show more groups (");
                builder.AddContent(305, CurrentGroups.Count - _visible);
                builder.AddContent(306, " left)");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Exact groups are projected to their Files on each access, building a new list every time;
    /// similar groups are used as stored. When either tab has no results yet, the result is an
    /// empty list.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<MediaFile>> AllGroups => Results.ShowSimilar
        ? (IReadOnlyList<IReadOnlyList<MediaFile>>?)Results.Similar ?? Array.Empty<IReadOnlyList<MediaFile>>()
        : Results.Groups?.Select(g => g.Files).ToList() ?? new List<IReadOnlyList<MediaFile>>();

    /// <summary>
    /// The groups that pass the side panel. A group survives while at least
    /// one of its copies matches; the page shows all of its copies so you can
    /// still see what you are keeping.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<MediaFile>> CurrentGroups =>
        S.DuplicateFilter.IsOn
            ? AllGroups.Where(g => g.Any(S.DuplicateFilter.Matches)).ToList()
            : AllGroups;

    /// <summary>
    /// Filter choices live in memory, not the catalog, so they rebuild into a
    /// list that is cached for as long as the results on screen stay the same.
    /// </summary>
    private List<FilterItem> AllItems
    {
        get
        {
            // The key is the current tab's result list, compared by reference. Re-rendering the
            // same list reuses the cached items, while a new search or a tab switch changes the
            // key and rebuilds them.
            object? key = Results.ShowSimilar ? Results.Similar : Results.Groups;
            if (!ReferenceEquals(key, _itemsFor))
            {
                _itemsFor = key;
                // Files are flattened across all groups and deduplicated by id before each becomes
                // one filter item, so the filter sees every file once.
                _allItems = AllGroups.SelectMany(g => g).DistinctBy(f => f.Id).Select(FilterItem.Of).ToList();
            }

            return _allItems;
        }
    }

    /// <summary>
    /// Until a search on this tab has stored a summary, a fixed description is shown instead.
    /// </summary>
    private string HeadSummary => Results.ShowSimilar
        ? Results.SimilarSummary ?? "Photos that look alike, grouped together"
        : Results.Summary ?? "Files with exactly the same contents, grouped together";

    /// <summary>
    /// Tooltip text for the Keep badge, matching the rule KeeperFor applies on each tab.
    /// </summary>
    private string KeepReason => Results.ShowSimilar
        ? "Suggested keeper: the biggest file, usually the best quality. Pick another by ticking the ones you want gone."
        : "Suggested keeper: the oldest copy. All copies are identical, so any one will do.";

    /// <summary>
    /// These subscriptions are paired with the removals in Dispose. Without those removals the
    /// shared services would keep calling into a component that has left the page.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        Jobs.Changed += OnJobChanged;
        Deleter.Deleted += OnDeleted;
    }

    // Progress is reported from worker threads; repaint on the Blazor one.
    private void OnJobChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Deleted may be raised from a job thread, so the results and selection are changed inside
    /// InvokeAsync before repainting.
    /// </summary>
    private void OnDeleted(System.Collections.Generic.IReadOnlyCollection<long> ids) =>
        _ = InvokeAsync(() => { RemoveMoved(ids, null); StateHasChanged(); });

    /// <summary>Files that are no longer where the results saw them leave the results and the selection.
    /// <paramref name="movedTo"/> is where they went; null when they were deleted.</summary>
    private void RemoveMoved(IReadOnlyCollection<long> ids, string? movedTo)
    {
        // Forget drops the ids from the shared results, and ExceptWith unticks them; ids that were
        // never ticked are simply ignored.
        Results.Forget(ids);
        _selected.ExceptWith(ids);
    }

    /// <summary>
    /// Switching tab keeps the last results of both kinds, so flipping back is
    /// instant. The selection belongs to the tab it was made on.
    /// </summary>
    private void ShowTab(bool similar)
    {
        // Only the tab flag changes in Results, so both tabs' stored groups stay intact.
        Results.ShowSimilar = similar;
        _selected.Clear();
        _visible = PageSize;
        _flash = null;
    }

    private void OnLevel(ChangeEventArgs e)
    {
        // An empty or unknown value leaves the level unchanged and starts nothing.
        if (!Enum.TryParse(e.Value?.ToString(), out SimilarLevel level))
        {
            return;
        }

        // The level must be stored before FindSimilar runs, because FindSimilar reads it from
        // Results.
        Results.SimilarLevel = level;

        // Regrouping a search that already ran is quick, so just redo it.
        if (Results.Similar != null)
        {
            // The search reruns only when the similar tab already has results. Before the first
            // search, the new level simply waits for the next press of the button.
            FindSimilar();
        }
    }

    /// <summary>
    /// Exact copies are identical, so the oldest goes anywhere and shorter
    /// path as a tie-break. For lookalikes oldest makes no sense (a burst
    /// keeper is the large one), so the biggest file keeps.
    /// </summary>
    private static MediaFile Keeper(IReadOnlyList<MediaFile> g) => g.OrderByDescending(f => f.Size).ThenBy(f => f.ModifiedUtc).ThenBy(f => f.RelativePath.Length).First();

    private void ExportPdf()
    {
        // Tab, groups, title and summary are captured here, so the background job does not read
        // page state while it runs.
        bool sim = Results.ShowSimilar;

        // Groups as shown, in the same order as the list. Titles and keepers
        // are worked out up front because the background job has no page state.
        List<(string Title, IReadOnlyList<MediaFile> Files, long Keeper)> groups = CurrentGroups
            .Select(g => (GroupTitle(g), g, KeeperFor(g).Id)).ToList();
        // The download name combines the lower-cased title with today's local date in
        // year-month-day form.
        string title = sim ? "Similar photos" : "Exact copies";
        string summary = HeadSummary;
        string name = $"Prinotor {title.ToLowerInvariant()} {DateTime.Now:yyyy-MM-dd}.pdf";

        _flash = null;
        // The job closure works only with the captured locals, Roots, Images and Jobs, plus
        // InvokeAsync for the final handoff.
        Jobs.TryStart(ExportJob, async ct =>
        {
            // Progress counts pictures, not groups: total is every file in every group, and done
            // goes up once per file whether or not it got a picture.
            int total = groups.Sum(s => s.Files.Count);
            int done = 0;
            List<(string Title, IReadOnlyList<DuplicatePdf.Item> Items, long Keeper)> pdfGroups = [];
            foreach (var group in groups)
            {
                var items = new List<DuplicatePdf.Item>();
                foreach (MediaFile file in group.Files)
                {
                    ct.ThrowIfCancellationRequested();
                    // If a file's root is no longer registered, the file is listed under its
                    // relative path alone, with no picture.
                    LibraryRoot? root = Roots.Roots.TryGetValue(file.RootId, out LibraryRoot? r) ? r : null;

                    // A drive that has gone away still lists the file by name;
                    // only the picture is missing.
                    string full = root == null ? file.RelativePath : Path.Combine(root.Path, file.RelativePath);
                    byte[]? jpeg = null;
                    // A thumbnail is attempted only for a registered root that is online; offline
                    // drives go straight to a picture-less item.
                    if (root != null && Roots.IsOnline(root.Id))
                    {
                        try
                        {
                            // A null thumbnail also leaves the item without a picture.
                            byte[]? thumb = await Images.ThumbnailAsync(file, root, ct);
                            if (thumb != null)
                            {
                                // PDF picture readers ignore an alpha channel, so a cached PNG
                                // would lose its transparency; hand over a flattened JPEG.
                                jpeg = await Images.DecodeUncachedAsync(() => new MemoryStream(thumb), 160, false) ?? thumb;
                            }
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            // Undecodable shows as no picture, not a stopped export.
                        }
                    }

                    items.Add(new DuplicatePdf.Item(file, full, jpeg));
                    // Reports every PageSize pictures. With 45 files, reports come at 20 and 40,
                    // and the final status follows after the loop.
                    if (++done % PageSize == 0)
                    {
                        Jobs.Report($"Making the PDF: picture {done:N0} of {total:N0}…", (double)done / total);
                    }
                }

                pdfGroups.Add((group.Title, items, group.Keeper));
            }

            Jobs.Report("Making the PDF…");

            // Building a big PDF is synchronous; keep it off the UI thread.
            byte[] bytes = await Task.Run(() => DuplicatePdf.Build(title, summary, pdfGroups), ct);

            try
            {
                // The download call and the flash both need the Blazor thread. The flash gives the
                // group count and the PDF's size.
                await InvokeAsync(async () =>
                {
                    await Download.BytesAsync(bytes, name, "application/pdf");
                    _flash = $"Saved “{name}” ({groups.Count:N0} groups, {Format.Size(bytes.Length)}). Look in your Downloads folder.";
                    _flashBad = false;
                    StateHasChanged();
                });
            }
            catch (Exception)
            {
                // The handoff reports it; finish with the PDF done.
            }

            // The job reports done whether or not the browser handoff threw, since the catch above
            // swallows any error from it.
            Jobs.Report($"Saved “{name}”.", done: true);
        });
    }

    /// <summary>
    /// The file a group suggests keeping: the oldest for exact copies, the
    /// biggest for lookalikes.
    /// </summary>
    private MediaFile KeeperFor(IReadOnlyList<MediaFile> g) => Results.ShowSimilar
        ? Keeper(g)
        : g.OrderBy(f => f.ModifiedUtc).ThenBy(f => f.RelativePath.Length).First();

    /// <summary>
    /// For exact copies, the space freed is one file's size times the extra copies: 3 copies of 4
    /// MB free 8 MB. Similar groups show only a count, since their sizes differ.
    /// </summary>
    private string GroupTitle(IReadOnlyList<MediaFile> g) => Results.ShowSimilar
        ? $"{g.Count} similar photos"
        : $"{g.Count} identical copies · {Format.Size(g[0].Size * (g.Count - 1))} to free";

    /// <summary>
    /// What is common to the group, so you know why it was grouped: the same
    /// size for exact copies; for lookalikes how they were taken and where.
    /// </summary>
    private string GroupDetail(IReadOnlyList<MediaFile> g)
    {
        // The parts are joined with middle dots, and the result starts with one, so it reads on
        // after the title.
        var parts = new List<string>();
        if (Results.ShowSimilar)
        {
            // Only files with a known taken date count. They are sorted so that the first and last
            // entries give the group's time span.
            List<DateTime> taken = g.Select<MediaFile, DateTime?>(f => Results.Taken.TryGetValue(f.Id, out DateTime d) ? d : null)
                .OfType<DateTime>().OrderBy(d => d).ToList();
            if (taken.Count > 0)
            {
                // A span of up to five minutes reads as moments apart. Otherwise the first date is
                // shown, plus the last when it falls on another day; shots at 10:00 and 10:03 read
                // as moments apart, while Monday and Wednesday give a range.
                parts.Add(taken[^1] - taken[0] <= TimeSpan.FromMinutes(5)
                    ? $"taken {Format.Date(taken[0])}, moments apart"
                    : $"taken {Format.Date(taken[0])}" + (taken[^1].Date != taken[0].Date ? $" – {Format.Date(taken[^1])}" : ""));
            }
        }
        else
        {
            // Exact copies share a size, so the first file's size stands for all of them.
            parts.Add(Format.Size(g[0].Size) + " each, same contents");
        }

        // Folders are counted by root plus relative folder, so the same folder name in two
        // libraries counts as two folders.
        int folders = g.Select(f => (f.RootId, f.RelativeFolder)).Distinct().Count();
        parts.Add(folders == 1 ? "same folder" : $"in {folders} folders");
        return "· " + string.Join(" · ", parts);
    }

    private void Toggle(MediaFile f)
    {
        // Remove returns false when the id was not ticked, so one call unticks a ticked file or
        // ticks an unticked one.
        if (!_selected.Remove(f.Id))
        {
            _selected.Add(f.Id);
        }

        // Any selection change clears the flash, so an old result message does not linger beside a
        // new selection.
        _flash = null;
    }

    /// <summary>
    /// Select every copy except the one marked Keep. The keeper stays unticked
    /// even if it was ticked before, so one click clears any earlier picking.
    /// </summary>
    private void SelectExtras(IReadOnlyList<MediaFile> g)
    {
        // The keeper comes from KeeperFor, so the rule follows the active tab.
        MediaFile keep = KeeperFor(g);
        _selected.Remove(keep.Id);
        foreach (MediaFile f in g)
        {
            if (f.Id != keep.Id)
            {
                _selected.Add(f.Id);
            }
        }

        _flash = null;
    }

    private void SelectExtrasEverywhere()
    {
        // Starting from an empty selection drops ticks in groups the filter now hides. Every group
        // passing the filter is then handled, not only the rendered page.
        _selected.Clear();
        foreach (IReadOnlyList<MediaFile> g in CurrentGroups)
        {
            SelectExtras(g);
        }
    }

    /// <summary>
    /// Deduplicates by id in case a file sits in more than one group. Ticked files outside
    /// CurrentGroups are not returned.
    /// </summary>
    private List<MediaFile> SelectedFiles() =>
        CurrentGroups.SelectMany(g => g).Where(f => _selected.Contains(f.Id)).DistinctBy(f => f.Id).ToList();

    private async Task DeleteSelectedAsync()
    {
        // The list is fixed before the confirm dialog, so the job deletes exactly the files named
        // in the prompt.
        List<MediaFile> files = SelectedFiles();
        if (files.Count == 0)
        {
            return;
        }

        // A group with every file ticked would be gone, so say so.
        int gone = CurrentGroups.Count(g => g.All(f => _selected.Contains(f.Id)));
        // One file is named by its file name; more files are given as a count plus their total
        // size.
        string what = files.Count == 1 ? $"“{files[0].FileName}”" : $"these {files.Count} files ({Format.Size(files.Sum(f => f.Size))})";
        string caution = gone > 0 ? $"\n\nCareful: in {gone} group(s) you ticked every file, so no copy of those will be left." : "";

        // Nothing is started if the user cancels; the browser's confirm returns false in that
        // case.
        if (!await JS.InvokeAsync<bool>("confirm", $"Delete {what}?{caution}\n\nThey go to Recently deleted (in Settings), so you can restore them. Their notes, tags and other details in Prinotor are removed."))
        {
            return;
        }

        _flash = null;
        // TryStart returns false while another job holds the queue, and a warning flash then takes
        // the place of the delete.
        if (!Jobs.TryStart(DeleteJob, ct =>
        {
            // The fraction uses the zero-based i, while the text shows i + 1; when n is zero or
            // less, no fraction is reported.
            DeleteOutcome outcome = Deleter.Delete(files, (i, n, name) =>
                Jobs.Report($"Moving to Recently deleted: {i + 1:N0} of {n:N0} · {name}", n <= 0 ? null : (double)i / n), ct);
            // At most three problem texts are listed, with an ellipsis when there are more. For
            // example, a run stopped after 3 deletes with 1 failure reads "Stopped. Deleted 3
            // file(s) …", followed by the one problem.
            string message = (outcome.Cancelled ? "Stopped. " : "")
                + (outcome.Deleted <= 0 ? "Nothing was deleted." : $"Deleted {outcome.Deleted:N0} file(s) ({Format.Size(outcome.Freed)}). They're in Settings › Recently deleted if you need them back; empty it there to get the space back now.")
                + (outcome.Problems.Count <= 0 ? "" : $" {outcome.Problems.Count:N0} not deleted: {string.Join("; ", outcome.Problems.Take(3))}{(outcome.Problems.Count > 3 ? "…" : "")}");
            // The flash is marked bad when any file failed or nothing was deleted at all.
            _ = InvokeAsync(() => { _flash = message; _flashBad = outcome.Problems.Count > 0 || outcome.Deleted == 0; StateHasChanged(); });
            Jobs.Report(message, done: true);
            return Task.CompletedTask;
        }))
        {
            _flash = "Another job is running. Wait for it to finish, then press Delete again.";
            _flashBad = true;
        }
    }

    // Previous and next walk the group so you can compare copies as you go.
    private void Open(IReadOnlyList<MediaFile> g, MediaFile f)
    {
        // Videos go to the player on their own. Photos open in the viewer with only the group's
        // photos, so stepping skips any videos in the group.
        if (f.Kind == MediaKind.Video)
        {
            Player.Play(f);
        }
        else
        {
            Viewer.Open(g.Where(x => x.Kind == MediaKind.Photo).ToList(), f);
        }
    }

    /// <summary>
    /// The personal libraries, or null with a hint to add one first.
    /// </summary>
    private Dictionary<long, LibraryRoot>? PersonalRoots()
    {
        // Only PersonalMedia roots are searched. When there are none, the flash is set and callers
        // return before clearing the selection or starting a job.
        Dictionary<long, LibraryRoot> rootMap = Roots.Roots.Values
            .Where(r => r.Kind == LibraryKind.PersonalMedia).ToDictionary(r => r.Id);
        if (rootMap.Count == 0)
        {
            _flash = "Add a personal photos & videos library in Libraries first.";
            return null;
        }

        return rootMap;
    }

    // ----- exact copies -----

    private void Find()
    {
        Dictionary<long, LibraryRoot>? rootMap = PersonalRoots();
        if (rootMap == null)
        {
            return;
        }

        // The selection, paging and flash are reset before the job starts, because the old groups
        // are about to be replaced.
        _selected.Clear();
        _visible = PageSize;
        _flash = null;

        // The job runs synchronously inside the delegate and returns a completed task once the
        // results are stored.
        Jobs.TryStart("Finding duplicates", ct =>
        {
            // Which personal roots are reachable, probed here because the
            // check does I/O against the file system.
            Dictionary<long, bool> online = rootMap.Values.ToDictionary(r => r.Id, r => Roots.IsOnline(r.Id));
            // The quick phase measures progress by file count, the full phase by bytes; a full
            // phase with nothing to hash means every hash came from the cache. With 30 of 120 MB
            // hashed, for instance, the fraction is 0.25.
            var progress = new SyncProgress<HashProgress>(p =>
                Jobs.Report(p.Quick
                    ? $"Checking {p.Hashed:N0}/{p.ToHash:N0} big files that share a size…"
                    : p.ToHash == 0
                        ? "Comparing cached hashes…"
                        : $"Hashing {p.Hashed:N0}/{p.ToHash:N0} · {Format.Size(p.BytesHashed)} of {Format.Size(p.BytesToHash)}",
                    p.Quick && p.ToHash > 0 ? (double)p.Hashed / p.ToHash : p.BytesToHash > 0 ? (double)p.BytesHashed / p.BytesToHash : null));

            // The finder works from the catalog and the personal roots, skipping roots that the
            // online map marks offline.
            DuplicateReport report = new DuplicateFinder(Db.Catalog)
                .Find(rootMap, r => online[r.Id], progress, ct, LibraryKind.PersonalMedia);

            // The summary starts with the group count and the space to free, then adds counts of
            // skipped and unreadable files only when there are any.
            var built = new List<string>
            {
                report.Groups.Count == 0
                    ? "No exact copies found"
                    : $"{report.Groups.Count:N0} group(s) · {Format.Size(report.Groups.Sum(g => g.WastedBytes))} to free",
            };
            if (report.SkippedOffline > 0)
            {
                built.Add($"{report.SkippedOffline:N0} skipped (drive offline)");
            }

            if (report.Failures.Count > 0)
            {
                built.Add($"{report.Failures.Count:N0} could not be read");
            }

            // Set stores the groups and the summary in the shared results, where both tabs and
            // later renders find them.
            Results.Set(report.Groups, string.Join(" · ", built));

            // This is a background task with no page to answer on, so the
            // reasons for unreadable files go to the log.
            foreach ((MediaFile file, string reason) in report.Failures.Take(50))
            {
                Log.Info($"Duplicate check could not read media #{file.Id}: {reason}");
            }

            Jobs.Report("Duplicate check finished.", done: true);
            return Task.CompletedTask;
        });
    }

    // ----- similar photos -----

    private void FindSimilar()
    {
        Dictionary<long, LibraryRoot>? rootMap = PersonalRoots();
        if (rootMap == null)
        {
            return;
        }

        _selected.Clear();
        _visible = PageSize;
        _flash = null;
        // The level is copied before the job starts, so changing the select mid-run does not
        // affect this search.
        SimilarLevel level = Results.SimilarLevel;

        Jobs.TryStart("Finding similar photos", ct =>
        {
            Jobs.Report("Reading photo analyses…");
            // Only photos the AI has analysed take part, and only those that are not missing and
            // belong to a personal root.
            var photos = Db.Catalog
                .GetMediaByIds(Ai.AnalysedIds().ToList())
                .Where(f => !f.IsMissing && f.Kind == MediaKind.Photo && rootMap.ContainsKey(f.RootId))
                .ToDictionary(f => f.Id);

            Jobs.Report($"Comparing {photos.Count:N0} photos…", 0);

            // The similarity grouping reports its own fraction, which is passed on under the same
            // "Comparing" text.
            IReadOnlyList<SimilarGroup> groups = Ai.SimilarGroups(photos.Values, level, ct,
                f => Jobs.Report($"Comparing {photos.Count:N0} photos…", f));

            // Taken dates are limited to the photos in this run, for use in the dates shown on
            // rows and in GroupDetail.
            Results.Taken = Ai.TakenDates().Where(kv => photos.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
            // Each group's ids are mapped back to the photos' MediaFile records, keeping the order
            // the AI returned.
            Results.Similar = groups.Select(g => g.Ids.Select(id => photos[id]).ToList()).ToList();

            int copies = groups.Sum(g => g.Ids.Count);
            int pending = Ai.PendingAnalysisCount();
            // The summary adds a hint when photos are still waiting for analysis, since those
            // could not be grouped yet.
            Results.SimilarSummary = (groups.Count == 0
                ? $"No lookalikes among {photos.Count:N0} photos"
                : $"{groups.Count:N0} group(s) · {copies:N0} of {photos.Count:N0} photos")
                + (pending > 0 ? $" · {pending:N0} not analysed yet (Analyse in Settings › AI models)" : "");

            Jobs.Report("Similar photos found.", done: true);
            return Task.CompletedTask;
        });
    }

    public override void Dispose()
    {
        // Removing both handlers stops the shared services from calling back into this component
        // after it is gone.
        base.Dispose();
        Jobs.Changed -= OnJobChanged;
        Deleter.Deleted -= OnDeleted;
    }

    /// <summary>
    /// Progress callbacks run on background threads that hold no Blazor
    /// synchroniser, so <see cref="Progress{T}"/> (which captures one) would
    /// drop them on the floor. This raises them inline instead.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Calls the delegate on whichever thread reports. Here the delegate only passes text and a
        /// fraction to Jobs.Report.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
