/*
 * Renders the page at /tools and /duplicates: a row of tab buttons built from Tabs, then the
 * content chosen by S.Tab. That content is a premium gate for the videos, photos and collage tabs
 * when License lacks Feature.Tools, otherwise a module slot or tool component, and for storage
 * also a Biggest files section drawn here. Clicking a tab only sets S.Tab; the re-render that
 * follows picks the content. The Biggest list is reloaded by LoadBiggest on init, on roots
 * changes, on Refresh and after a delete. Between init and Dispose the page follows Jobs.Changed
 * to redraw the busy marks on the tabs.
 */
using Prinotor.Core.Licensing;
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Prinotor.Web.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Pages;

// the Tools hub: one place for the tools that free up space, one tab each
[Route("/tools")]
[Route("/duplicates")]
public class Tools : RootAwarePage
{
    [Inject] LicenseService License { get; set; } = null!;
    [Inject] UiPrefs Prefs { get; set; } = null!;
    [Inject] ViewerState Viewer { get; set; } = null!;
    [Inject] PlayerState Player { get; set; } = null!;
    [Inject] Downloader Dl { get; set; } = null!;
    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] ToolsState S { get; set; } = null!;
    [Inject] NavigationManager Nav { get; set; } = null!;
    [Inject] DeleteService Deleter { get; set; } = null!;

    // the job titles that mark a tab as busy while they run
    static readonly string[] VideoJobs = { "Looking for videos to shrink", "Shrinking videos" };
    static readonly string[] PhotoJobs = { "Shrinking photos" };
    static readonly string[] RawJobs = { "Converting RAW photos" };
    /// <summary>
    /// Each entry gives a tab's id (the value stored in S.Tab), its button text, icon, colour and
    /// busy titles; the photos tab joins the photo and RAW titles so either job marks it, and
    /// storage has none so it never shows busy.
    /// </summary>
    static readonly (string Id, string Label, string Icon, string Color, string[] Jobs)[] Tabs =
    {
        ("videos", "Shrink videos", "film", "#f59e0b", VideoJobs),
        ("photos", "Shrink photos", "image", "#ec4899", PhotoJobs.Concat(RawJobs).ToArray()),
        ("duplicates", "Duplicates", "copy", "#10b981", new[] { "Finding duplicates", "Finding similar photos", "Deleting duplicates", "Making the duplicates PDF" }),
        ("cleanup", "Clean up", "broom", "#ef4444", new[] { "Looking for files to clean up", "Cleaning up" }),
        ("collage", "Collage", "grid", "#a855f7", new[] { "Making a collage", "Picking photos" }),
        ("storage", "Storage", "disk", "#6366f1", Array.Empty<string>()),
    };

    /// <summary>
    /// _biggest and _biggestItems are always replaced together by LoadBiggest, so the filter bar's
    /// items describe the same loaded files as the list.
    /// </summary>
    List<MediaFile> _biggest = new();
    List<FilterItem> _biggestItems = new();

    /// <summary>
    /// Each call site keeps a fixed sequence number so Blazor can diff renders; loops reuse the
    /// same numbers on every pass, and a new call needs its own fixed, increasing number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Tools · Prinotor")));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.AddMarkupContent(4, "<header class=\"page-head\"><h1>Tools</h1></header>\n");
        __builder.AddMarkupContent(5, "<p class=\"muted lead\"><strong>Free up space without losing quality.</strong> Shrink videos and photos, clear out duplicates and useless files, spot the biggest files,\n    and make collages. Anything replaced or deleted goes to Recently deleted, so you can get it back.\n</p>\n\n");

        __builder.OpenElement(6, "nav");
        __builder.AddAttribute(7, "class", "tool-tabs");
        __builder.AddAttribute(8, "role", "tablist");
        // The foreach variable is fresh on each pass, so each button's click lambda sets its own
        // tab id rather than the last one.
        foreach (var tab in Tabs)
        {
            __builder.OpenElement(9, "button");
            __builder.AddAttribute(10, "role", "tab");
            __builder.AddAttribute(11, "class", "tool-tab " + (S.Tab == tab.Id ? "active" : ""));
            __builder.AddAttribute(12, "style", "--c:" + tab.Color);
            __builder.AddAttribute(13, "aria-selected", S.Tab == tab.Id);
            __builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { S.Tab = tab.Id; }));
            __builder.OpenComponent<Icon>(15);
            __builder.AddComponentParameter(16, "Name", tab.Icon);
            __builder.AddComponentParameter(17, "Size", 16);
            __builder.CloseComponent();
            __builder.AddContent(18, " ");
            __builder.AddContent(19, tab.Label);
            // "is" binds tighter than "&&", so the lock icon appears only on the three licensed
            // tabs and only while the licence lacks Feature.Tools.
            if (tab.Id is "videos" or "photos" or "collage" && !License.Has(Feature.Tools))
            {
                __builder.OpenComponent<Icon>(20);
                __builder.AddComponentParameter(21, "Name", "lock");
                __builder.AddComponentParameter(22, "Size", 11);
                __builder.CloseComponent();
            }
            // With no job running, or a job whose title is in no tab's list, no tab gets the busy
            // dot.
            if (Jobs.IsBusy && tab.Jobs.Contains(Jobs.Title))
            {
                __builder.OpenElement(23, "span");
                __builder.AddAttribute(24, "class", "tool-tab-busy");
                __builder.AddAttribute(25, "title", Jobs.Title);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();

        // The nav is already closed here and nothing else is open, so returning early leaves the
        // render tree balanced; the duplicates, cleanup and storage tabs are not gated here.
        if (S.Tab is "videos" or "photos" or "collage" && !License.Has(Feature.Tools))
        {
            __builder.OpenComponent<PremiumGate>(26);
            __builder.AddComponentParameter(27, "Feature", Feature.Tools);
            __builder.CloseComponent();
            return;
        }

        // Only the three licensed tabs show the OutputPicker, above the tool stack.
        if (S.Tab is "videos" or "photos" or "collage")
        {
            __builder.OpenComponent<OutputPicker>(28);
            __builder.CloseComponent();
        }

        __builder.OpenElement(29, "div");
        __builder.AddAttribute(30, "class", "tool-stack");
        if (S.Tab is "videos" or "photos")
        {
            // the shrink tool lives in a module slot
            __builder.OpenComponent<ModuleSlot>(31);
            __builder.AddComponentParameter(32, "Name", "tools.shrink");
            // One slot serves both shrink tabs, and the Tab entry tells the slot's component which
            // one is showing.
            __builder.AddComponentParameter(33, "Parameters", (IDictionary<string, object>)new Dictionary<string, object> { ["Tab"] = S.Tab });
            __builder.CloseComponent();
        }
        else if (S.Tab == "duplicates")
        {
            __builder.OpenComponent<DuplicatesTool>(34);
            __builder.CloseComponent();
        }
        else if (S.Tab == "cleanup")
        {
            __builder.OpenComponent<CleanupTool>(35);
            __builder.CloseComponent();
        }
        else if (S.Tab == "collage")
        {
            // the collage tool lives in a module slot too
            __builder.OpenComponent<ModuleSlot>(36);
            __builder.AddComponentParameter(37, "Name", "tools.collage");
            __builder.CloseComponent();
        }
        else
        {
            // Storage is the fallback branch, so any S.Tab value that matches none of the ids
            // above shows the storage tool and the Biggest section.
            __builder.OpenComponent<StorageTool>(38);
            __builder.CloseComponent();

            __builder.OpenElement(39, "section");
            __builder.AddAttribute(40, "class", "lib-card tool-sec");
            __builder.AddAttribute(41, "id", "biggest");
            __builder.AddAttribute(42, "style", "--c:#38bdf8");

            __builder.OpenElement(43, "div");
            __builder.AddAttribute(44, "class", "lib-head");
            __builder.OpenElement(45, "span");
            __builder.AddAttribute(46, "class", "lib-icon");
            __builder.OpenComponent<Icon>(47);
            __builder.AddComponentParameter(48, "Name", "archive");
            __builder.AddComponentParameter(49, "Size", 22);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(50, "\n            ");
            __builder.OpenElement(51, "div");
            __builder.AddAttribute(52, "class", "lib-title");
            __builder.AddMarkupContent(53, "<h2>Biggest files</h2>\n                ");
            __builder.OpenElement(54, "span");
            __builder.AddAttribute(55, "class", "muted small");
            // This tests the unfiltered list: a filter that matches nothing still takes the else
            // branch and shows a count of 0.
            if (_biggest.Count == 0)
            {
                __builder.AddContent(56, "The files taking the most space, in all your libraries");
            }
            else
            {
                // Size and count come from BiggestShown, so with 2000 files loaded and 150
                // matching the filter, the heading sums only the 100 shown.
                __builder.AddContent(57, Format.Size(BiggestShown.Sum(f => f.Size)));
                __builder.AddContent(58, " in the ");
                __builder.AddContent(59, BiggestShown.Count);
                __builder.AddContent(60, " largest files");
                __builder.AddContent(61, S.BiggestFilter.IsOn ? " that match" : "");
                __builder.AddContent(62, ", in all your libraries");
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(63, "\n            ");
            __builder.OpenElement(64, "div");
            __builder.AddAttribute(65, "class", "head-actions");
            __builder.OpenElement(66, "button");
            __builder.AddAttribute(67, "class", "btn");
            __builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadBiggest));
            __builder.OpenComponent<Icon>(69);
            __builder.AddComponentParameter(70, "Name", "refresh");
            __builder.AddComponentParameter(71, "Size", 14);
            __builder.CloseComponent();
            __builder.AddContent(72, " Refresh");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(73, "\n        ");
            __builder.OpenElement(74, "div");
            __builder.AddAttribute(75, "class", "tool-body");
            if (_biggest.Count == 0)
            {
                __builder.AddMarkupContent(76, "<p class=\"muted small\">No files yet.</p>");
            }
            else
            {
                __builder.OpenComponent<FileFilterBar>(77);
                __builder.AddComponentParameter(78, "Filter", S.BiggestFilter);
                __builder.AddComponentParameter(79, "Items", _biggestItems);
                // The filter bar changes the filter in place; this callback re-renders so
                // BiggestShown is worked out again with the new settings.
                __builder.AddComponentParameter(80, "Changed", EventCallback.Factory.Create(this, StateHasChanged));
                __builder.CloseComponent();

                // The filter's Thumbs setting picks between a clickable thumbnail grid and a list
                // with download, reveal and delete buttons.
                if (S.BiggestFilter.Thumbs)
                {
                    __builder.OpenElement(81, "div");
                    __builder.AddAttribute(82, "class", "tool-thumbs");
                    foreach (var f in BiggestShown)
                    {
                        __builder.OpenElement(83, "div");
                        __builder.AddAttribute(84, "class", "tool-thumb");
                        __builder.AddAttribute(85, "title", Roots.Location(f));
                        __builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFile(f)));
                        // Keys by file Id keep each tile's element with its file when filtering or
                        // reloading changes the order, and Blazor throws if two siblings share a
                        // key.
                        __builder.SetKey(f.Id);
                        __builder.OpenElement(87, "div");
                        __builder.AddAttribute(88, "class", "tool-thumb-img");
                        // Photos and videos get a served thumbnail; any other kind gets an icon,
                        // music for audio and file for the rest.
                        if (f.Kind is MediaKind.Photo or MediaKind.Video)
                        {
                            __builder.OpenElement(89, "img");
                            __builder.AddAttribute(90, "loading", "lazy");
                            // The v value is the file's modified time in ticks, so the URL changes
                            // when the file does and a cached thumbnail of the old version is not
                            // reused.
                            __builder.AddAttribute(91, "src", "/media/" + f.Id + "/thumb?v=" + f.ModifiedUtc.Ticks);
                            __builder.AddAttribute(92, "alt");
                            // This is a plain HTML handler, not a Blazor event: a thumbnail that
                            // fails to load is taken out, leaving the empty tile rather than a
                            // broken image.
                            __builder.AddAttribute(93, "onerror", "this.remove()");
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.OpenElement(94, "span");
                            __builder.AddAttribute(95, "class", "tool-thumb-icon");
                            __builder.OpenComponent<Icon>(96);
                            __builder.AddComponentParameter(97, "Name", f.Kind == MediaKind.Audio ? "music" : "file");
                            __builder.AddComponentParameter(98, "Size", 30);
                            __builder.CloseComponent();
                            __builder.CloseElement();
                        }
                        if (f.Kind == MediaKind.Video)
                        {
                            __builder.OpenElement(99, "span");
                            __builder.AddAttribute(100, "class", "tool-thumb-kind");
                            __builder.OpenComponent<Icon>(101);
                            __builder.AddComponentParameter(102, "Name", "film");
                            __builder.AddComponentParameter(103, "Size", 13);
                            __builder.CloseComponent();
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.AddMarkupContent(104, "\n                            ");
                        __builder.OpenElement(105, "div");
                        __builder.AddAttribute(106, "class", "tool-thumb-text");
                        __builder.OpenElement(107, "strong");
                        __builder.AddAttribute(108, "class", "ellipsis-inline");
                        __builder.AddContent(109, f.FileName);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(110, "\n                                ");
                        __builder.OpenElement(111, "span");
                        __builder.AddAttribute(112, "class", "muted small");
                        __builder.AddContent(113, Format.Size(f.Size));
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(114, "ul");
                    __builder.AddAttribute(115, "class", "lib-folders tool-list");
                    foreach (var f in BiggestShown)
                    {
                        __builder.OpenElement(116, "li");
                        __builder.AddAttribute(117, "class", "lib-folder");
                        __builder.OpenComponent<Icon>(118);
                        // Video shows film, audio music, document file, and any other kind falls
                        // back to image.
                        __builder.AddComponentParameter(119, "Name",
                            f.Kind == MediaKind.Video ? "film" : f.Kind == MediaKind.Audio ? "music" : f.Kind == MediaKind.Document ? "file" : "image");
                        __builder.AddComponentParameter(120, "Size", 15);
                        __builder.CloseComponent();
                        __builder.AddMarkupContent(121, "\n                        ");
                        __builder.OpenElement(122, "div");
                        __builder.AddAttribute(123, "class", "lib-folder-main");
                        __builder.OpenElement(124, "div");
                        __builder.AddAttribute(125, "class", "lib-folder-name");
                        __builder.OpenElement(126, "strong");
                        __builder.AddAttribute(127, "class", "ellipsis-inline");
                        __builder.AddAttribute(128, "title", f.FileName);
                        __builder.AddContent(129, f.FileName);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(130, "\n                            ");
                        __builder.OpenElement(131, "div");
                        __builder.AddAttribute(132, "class", "muted small ellipsis-inline");
                        __builder.AddAttribute(133, "title", Roots.Location(f));
                        __builder.AddContent(134, Format.Size(f.Size));
                        __builder.AddMarkupContent(135, " · ");
                        __builder.AddContent(136, Roots.Location(f));
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(137, "\n                        ");
                        __builder.OpenElement(138, "div");
                        __builder.AddAttribute(139, "class", "lib-folder-actions");

                        __builder.OpenElement(140, "button");
                        __builder.AddAttribute(141, "class", "icon-btn small");
                        __builder.AddAttribute(142, "title", "Download: save a copy to your Downloads folder");
                        __builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Dl.FileAsync(f)));
                        __builder.OpenComponent<Icon>(144);
                        __builder.AddComponentParameter(145, "Name", "download");
                        __builder.AddComponentParameter(146, "Size", 15);
                        __builder.CloseComponent();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(147, "\n                            ");

                        __builder.OpenElement(148, "button");
                        __builder.AddAttribute(149, "class", "icon-btn small");
                        __builder.AddAttribute(150, "title", "Show in File Explorer");
                        __builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevealInExplorer(f)));
                        __builder.OpenComponent<Icon>(152);
                        __builder.AddComponentParameter(153, "Name", "folder");
                        __builder.AddComponentParameter(154, "Size", 15);
                        __builder.CloseComponent();
                        __builder.CloseElement();

                        // Deleting takes two clicks: the trash button arms this row by storing its
                        // Id, and the row then shows "Delete?" in its place. Because one Id is
                        // stored, arming another row disarms the first.
                        if (_confirmDelete == f.Id)
                        {
                            __builder.OpenElement(155, "button");
                            __builder.AddAttribute(156, "class", "btn small bk-danger");
                            __builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteFile(f)));
                            __builder.AddContent(158, "Delete?");
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.OpenElement(159, "button");
                            __builder.AddAttribute(160, "class", "icon-btn small danger-hover");
                            __builder.AddAttribute(161, "title", "Move to Recently deleted");
                            // Only the field changes here; the EventCallback re-renders the page
                            // afterwards, and that swaps the button.
                            __builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDelete = f.Id; }));
                            __builder.OpenComponent<Icon>(163);
                            __builder.AddComponentParameter(164, "Name", "trash");
                            __builder.AddComponentParameter(165, "Size", 15);
                            __builder.CloseComponent();
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Runs once per page instance, before the first render finishes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        base.OnInitialized();
        // The /duplicates route opens straight on the duplicates tab, whatever tab was stored
        // before.
        if (Nav.Uri.Contains("/duplicates", StringComparison.OrdinalIgnoreCase)) S.Tab = "duplicates";
        // "biggest" has no entry in Tabs, so a stored value of it is mapped to storage, where the
        // Biggest section is drawn.
        if (S.Tab == "biggest") S.Tab = "storage";
        // The saved value under "tools.madewith" wins, with the current S.Output as the fallback;
        // if both are null, a ToolsOutput with null and an empty string is used.
        S.Output = Prefs.Load<ToolsOutput>("tools.madewith", S.Output) ?? new ToolsOutput(null, "");
        // Paired with the removal in Dispose; without it, job changes would keep calling into a
        // disposed page.
        Jobs.Changed += OnJob;
        LoadBiggest();
        await Task.CompletedTask;
    }

    /// <summary>
    /// InvokeAsync runs the re-render on the component's dispatcher, so this works even if Changed
    /// is raised from another thread.
    /// </summary>
    void OnJob() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Other roots mean other files, so the Biggest list is loaded again.
    /// </summary>
    protected override Task OnRootsChangedAsync()
    {
        LoadBiggest();
        return Task.CompletedTask;
    }

    // the current Biggest result after its filter, the top 100
    List<MediaFile> BiggestShown =>
        _biggest.Where(S.BiggestFilter.Matches).Take(100).ToList();

    /// <summary>
    /// Storage.Biggest is called with Db.Catalog, Roots and 2000, and a FilterItem is built for
    /// every loaded file, not only for the 100 shown.
    /// </summary>
    void LoadBiggest()
    {
        _biggest = Storage.Biggest(Db.Catalog, Roots, 2000);
        _biggestItems = _biggest.Select(FilterItem.Of).ToList();
    }

    // open a file from the Biggest result: play it, show the photos together, or reveal it
    void OpenFile(MediaFile f)
    {
        if (f.Kind is MediaKind.Video or MediaKind.Audio) Player.Play(f);
        else if (f.Kind == MediaKind.Photo)
            Viewer.Open(BiggestShown.Where(x => x.Kind == MediaKind.Photo).ToList(), f);
        else RevealInExplorer(f);
    }

    // delete on the Biggest tool: the click on "Delete?" was the confirmation, so move the file
    // to Recently deleted and report it
    void DeleteFile(MediaFile f)
    {
        // The row is disarmed first, so after the reload no row still shows "Delete?".
        _confirmDelete = null;
        var outcome = Deleter.Delete([f], null);
        Jobs.Report(outcome.Summary);
        // Reloading drops the deleted file from the list and lets another file move into the top
        // 100.
        LoadBiggest();
    }

    /// <summary>
    /// The Id of the list row whose delete is armed; null means no row is armed.
    /// </summary>
    long? _confirmDelete;

    /// <summary>
    /// Removing the handler stops Jobs from holding a reference to this page and re-rendering it
    /// after disposal.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        Jobs.Changed -= OnJob;
    }
}
