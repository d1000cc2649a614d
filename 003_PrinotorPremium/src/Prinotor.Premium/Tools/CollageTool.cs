/*
 * Renders the collage tool and turns clicks, drags and sliders into changes on the injected
 * collage state `C`. That state sits beside this component's own picker list, paging limit, drag
 * tracking and flash message. `CollageService` does the real work: it loads photos and prepares
 * items with their aspect, lays out cells, picks photos, encodes and saves. Picking, saving and
 * downloading run as jobs on `JobService`, and each hops back onto the component's dispatcher with
 * `InvokeAsync` before it touches `C` or re-renders. After the first render a script is attached
 * with a .NET reference, so that panning a selected photo comes back through `SetFocus`. `Dispose`
 * undoes the two event subscriptions made in `OnInitialized` and releases that reference.
 */
using System.Globalization;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PhotoFilter = Prinotor.Core.Editing.PhotoFilter;

namespace Prinotor.Premium.Tools;

/// <summary>
/// A Blazor component that builds its markup by hand in `BuildRenderTree`, and implements
/// `IDisposable` so that `Dispose` can drop its service subscriptions when the component goes away.
/// </summary>
public class CollageTool : ComponentBase, IDisposable
{
    /// <summary>
    /// Job title shared by both `SaveAsync` and `DownloadCollage`, so a save and a download can't
    /// run under different titles at once.
    /// </summary>
    public const string SaveJob = "Making a collage";
    public const string PickJob = "Picking photos";
    /// <summary>
    /// How many picker thumbnails each "Show more" click adds. It is also the starting value of
    /// `_pickerLimit`.
    /// </summary>
    private const int PageSize = 240;
    /// <summary>
    /// Titles that the `JobProgress` component is told to follow. The first entry has the same text
    /// as `SaveJob`, so progress for save, download and AI picking all shows up in this panel.
    /// </summary>
    private static readonly string[] CollageJobs = ["Making a collage", PickJob];
    /// <summary>
    /// Every photo that `CollageService.Photos()` returned at start-up, plus edited copies put at
    /// the front by `OnEditSaved`. The picker filters this list and never reloads it.
    /// </summary>
    private List<MediaFile> _photos = [];
    private List<FilterItem> _pickerItems = [];
    /// <summary>
    /// Number of filtered thumbnails drawn right now. It grows by `PageSize` per "Show more" click
    /// and never shrinks.
    /// </summary>
    private int _pickerLimit = PageSize;
    /// <summary>
    /// Photo count handed to the AI picker. It starts at 9, one of the values offered in the
    /// select, and falls back to 9 when the selected value won't parse.
    /// </summary>
    private int _pickCount = 9;
    /// <summary>
    /// Index of the collage cell being dragged, set on dragstart and cleared on dragend or after a
    /// swap. `DropOn` treats it as the source of a swap.
    /// </summary>
    private int? _dragFrom;
    /// <summary>
    /// Index of the cell under the pointer during a drag. It only drives the "drop-on" highlight
    /// class.
    /// </summary>
    private int? _dropOn;
    /// <summary>
    /// Thumbnail being dragged up from the picker. When set, a drop replaces the target cell rather
    /// than swapping two cells.
    /// </summary>
    private MediaFile? _dragNew;
    /// <summary>
    /// Status message shown under the header, or null for none. `_flashBad` picks the warning style
    /// and icon instead of the success ones.
    /// </summary>
    private string? _flash;
    private bool _flashBad;
    /// <summary>
    /// Handle that lets the attached script call back into this instance. It is created once after
    /// the first render and released in `Dispose`.
    /// </summary>
    private DotNetObjectReference<CollageTool>? _ref;

    /// <summary>
    /// The four layout choices shown as chips, in display order, each with its label and its
    /// tooltip text.
    /// </summary>
    private static readonly (CollageLayout Layout, string Label, string Hint)[] Layouts =
    [
        (CollageLayout.Mosaic, "Mosaic", "Rows that follow each photo's shape: the least gets cut off"),
        (CollageLayout.Grid, "Grid", "Equal squares-ish cells in rows and columns"),
        (CollageLayout.Hero, "One big", "The first photo big, the rest beside it"),
        (CollageLayout.Columns, "Columns", "Columns that follow each photo's shape, like a pinboard"),
    ];

    [Inject] private UiPrefs Prefs { get; set; } = default!;
    [Inject] private Downloader Dl { get; set; } = default!;
    [Inject] private CatalogDb Catalog { get; set; } = default!;
    [Inject] private RootRegistry Roots { get; set; } = default!;
    [Inject] private ToolsState S { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private JobService Jobs { get; set; } = default!;
    [Inject] private ViewerState Viewer { get; set; } = default!;
    [Inject] private PhotoEditor Edits { get; set; } = default!;
    [Inject] private EditorState Editor { get; set; } = default!;
    [Inject] private CollageState C { get; set; } = default!;
    [Inject] private CollageService Collages { get; set; } = default!;

    /// <summary>
    /// The integer passed with every builder call marks a fixed position in this markup, so the
    /// renderer can diff one render against the next. Each number must stay unique and constant for
    /// its position, even inside loops. The output runs in this order: a header with action
    /// buttons, the job progress, an optional flash callout, the canvas or an empty placeholder, a
    /// side panel of photo and collage options, and the photo picker.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "lib-card tool-sec collage-sec");
        __builder.AddAttribute(2, "id", "collage");
        __builder.AddAttribute(3, "style", "--c:#a855f7");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "lib-head");
        __builder.OpenElement(6, "span");
        __builder.AddAttribute(7, "class", "lib-icon");
        __builder.OpenComponent<Icon>(8);
        __builder.AddComponentParameter(9, "Name", "grid");
        __builder.AddComponentParameter(10, "Size", 22);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\n        ");
        __builder.AddMarkupContent(12, "<div class=\"lib-title\"><h2>Collage</h2>\n            <span class=\"muted small\">Put your favourite photos together on one picture. Faces stay in view; the AI can pick and edit for you.</span></div>\n        ");
        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "head-actions");
        // The three save and download buttons appear only when the collage holds at least one
        // photo. All of them are disabled while any job is running, so a second save can't start
        // on top of a pick.
        if (C.Items.Count > 0)
        {
            __builder.OpenElement(15, "button");
            __builder.AddAttribute(16, "class", "btn");
            __builder.AddAttribute(17, "disabled", Jobs.IsBusy);
            __builder.AddAttribute(18, "title", "Save, then open it in the photo editor: new background, add things, describe a change, looks, text, frames");
            __builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveAsync(true)));
            __builder.OpenComponent<Icon>(20);
            __builder.AddComponentParameter(21, "Name", "sparkles");
            __builder.AddComponentParameter(22, "Size", 14);
            __builder.CloseComponent();
            __builder.AddContent(23, " Save & edit with AI");
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\n                ");
            __builder.OpenElement(25, "button");
            __builder.AddAttribute(26, "class", "btn");
            __builder.AddAttribute(27, "disabled", Jobs.IsBusy);
            __builder.AddAttribute(28, "title", "Save it straight to your Downloads folder as a JPEG (it isn\'t added to your library)");
            __builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadCollage));
            __builder.OpenComponent<Icon>(30);
            __builder.AddComponentParameter(31, "Name", "download");
            __builder.AddComponentParameter(32, "Size", 14);
            __builder.CloseComponent();
            __builder.AddContent(33, " Download");
            __builder.CloseElement();
            __builder.AddMarkupContent(34, "\n                ");
            __builder.OpenElement(35, "button");
            __builder.AddAttribute(36, "class", "btn primary");
            __builder.AddAttribute(37, "disabled", Jobs.IsBusy);
            __builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveAsync(false)));
            __builder.OpenComponent<Icon>(39);
            __builder.AddComponentParameter(40, "Name", "check");
            __builder.AddComponentParameter(41, "Size", 14);
            __builder.CloseComponent();
            __builder.AddContent(42, " Save collage");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(43, "\n    ");
        __builder.OpenComponent<JobProgress>(44);
        __builder.AddComponentParameter(45, "Titles", CollageJobs);
        __builder.CloseComponent();
        // The callout reads `_flash` as it stands at render time. Handlers clear it or set it, and
        // the next render shows or hides it.
        if (_flash is not null)
        {
            __builder.OpenElement(46, "div");
            __builder.AddAttribute(47, "class", "callout " + (_flashBad ? "warn" : "ok") + " collage-flash");
            __builder.AddAttribute(48, "role", "status");
            __builder.OpenComponent<Icon>(49);
            __builder.AddComponentParameter(50, "Name", _flashBad ? "alert" : "check");
            __builder.AddComponentParameter(51, "Size", 15);
            __builder.CloseComponent();
            __builder.AddMarkupContent(52, "\n            ");
            __builder.OpenElement(53, "span");
            __builder.AddContent(54, _flash);
            __builder.CloseElement();
            // "Open it" and "Edit with AI" show only after a successful save that left a file in
            // `C.Saved`. `DownloadCollage` nulls `C.Saved`, so a download offers no such links.
            if (!_flashBad && C.Saved is { } saved)
            {
                __builder.OpenElement(55, "button");
                __builder.AddAttribute(56, "class", "link-btn small");
                __builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Viewer.Open([saved], saved)));
                __builder.AddContent(58, "Open it");
                __builder.CloseElement();
                __builder.AddMarkupContent(59, "\n                ");
                __builder.OpenElement(60, "button");
                __builder.AddAttribute(61, "class", "link-btn small");
                __builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Editor.Open(saved)));
                __builder.AddContent(63, "Edit with AI");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.OpenElement(64, "div");
        __builder.AddAttribute(65, "class", "tool-body");
        __builder.OpenElement(66, "div");
        __builder.AddAttribute(67, "class", "collage-work");
        __builder.OpenElement(68, "div");
        __builder.AddAttribute(69, "class", "collage-stage");
        if (C.Items.Count == 0)
        {
            __builder.OpenElement(70, "div");
            __builder.AddAttribute(71, "class", "collage-empty");
            // The width is capped so the height never goes past 70% of the viewport, since height
            // = width / aspect. With an aspect of 1.5, for example, the width is limited to 105vh,
            // which is 70vh tall.
            __builder.AddAttribute(72, "style", "aspect-ratio:" + Css(C.Aspect) + "; width:min(100%, 560px, calc(70vh * " + Css(C.Aspect) + "))");
            __builder.OpenComponent<Icon>(73);
            __builder.AddComponentParameter(74, "Name", "grid");
            __builder.AddComponentParameter(75, "Size", 34);
            __builder.CloseComponent();
            __builder.AddMarkupContent(76, "\n                        ");
            __builder.AddMarkupContent(77, "<p><strong>Pick photos below</strong>, or press <strong>Pick for me</strong> and the AI chooses varied ones (favourites and people first) from the photos shown.</p>");
            __builder.CloseElement();
        }
        else
        {
            // The cells give each slot's position and size as fractions of the canvas. `Pct` turns
            // them into percentages.
            IReadOnlyList<CollageCell> cells = CollageService.Cells(C);
            __builder.OpenElement(78, "div");
            __builder.AddAttribute(79, "class", "collage-canvas");
            // The `--r` custom property gets the corner radius times 100, so the slider range
            // 0–0.08 becomes 0–8. The canvas width is capped the same way as the empty
            // placeholder, but at 72vh of height.
            __builder.AddAttribute(80, "style", "aspect-ratio:" + Css(C.Aspect) + "; width:min(100%, 760px, calc(72vh * " + Css(C.Aspect) + ")); background:" + C.Background + "; --r:" + Css(C.Radius * 100f));
            // The loop stops at the shorter of the two lists, so items without a cell are not
            // drawn.
            for (int i = 0; i < C.Items.Count && i < cells.Count; i++)
            {
                // A `for` loop has a single `i` shared by every lambda made inside it. This
                // per-iteration copy makes each cell's drag, drop and click handlers keep their
                // own index rather than the value `i` has after the loop ends.
                int index = i;
                CollageItem item = C.Items[i];
                CollageCell cell = cells[i];
                // The cell's shape in real pixels comes from its fractional size times the canvas
                // aspect. For example, W 0.5 and H 0.25 on a 1.5 canvas give 0.5 × 1.5 / 0.25 = 3,
                // a wide strip, and `CropFor` fits the photo to that ratio around its focus point
                // and zoom.
                CollageCrop crop = Collage.CropFor(item.Aspect, cell.W * C.Aspect / cell.H, item.FocusX, item.FocusY, item.Zoom);
                bool sel = C.Selected == i;
                __builder.OpenElement(81, "div");
                __builder.AddAttribute(82, "class", "collage-cell " + (sel ? "selected" : "") + " " + (_dropOn == i ? "drop-on" : ""));
                __builder.AddAttribute(83, "style", "left:" + Pct(cell.X) + "; top:" + Pct(cell.Y) + "; width:" + Pct(cell.W) + "; height:" + Pct(cell.H));
                // The selected cell can't be dragged, so that dragging inside it pans the photo
                // through the script instead of starting a swap.
                __builder.AddAttribute(84, "draggable", sel ? "false" : "true");
                __builder.AddAttribute(85, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragFrom = index; }));
                __builder.AddAttribute(86, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragFrom = null; _dropOn = null; }));
                __builder.AddAttribute(87, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dropOn = index; }));
                // Under HTML drag and drop, the browser only allows a drop on an element whose
                // dragover default is cancelled. Without this, `ondrop` would never fire.
                WebRenderTreeBuilderExtensions.AddEventPreventDefaultAttribute(__builder, 88, "ondragover", true);
                __builder.AddAttribute(89, "data-drop");
                __builder.AddAttribute(90, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropOn(index)));
                // Only the selected cell carries `data-pan`, with its index. The `data-ap`, zoom
                // and focus attributes give the script the current values to pan from, and the
                // result returns through `SetFocus` with the same index.
                __builder.AddAttribute(91, "data-pan", sel ? index.ToString() : null);
                __builder.AddAttribute(92, "data-ap", Css(item.Aspect));
                __builder.AddAttribute(93, "data-zoom", Css(item.Zoom));
                __builder.AddAttribute(94, "data-fx", Css(item.FocusX));
                __builder.AddAttribute(95, "data-fy", Css(item.FocusY));
                __builder.AddAttribute(96, "title", sel
                    ? "Drag to move the photo in its frame"
                    : item.File.FileName + ": click to adjust, drag onto another to swap");
                // Clicking the selected cell deselects it. Clicking any other cell selects that
                // cell.
                __builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { C.Selected = sel ? null : index; }));
                // Keying by the item instance lets the renderer move existing cell elements when
                // items are swapped, moved or shuffled, rather than rebuilding them.
                __builder.SetKey(item);
                __builder.OpenElement(98, "img");
                // The `v` query value changes whenever the file's modified time does, so an edited
                // photo gets a fresh URL and isn't served from the browser cache.
                __builder.AddAttribute(99, "src", "/media/" + item.File.Id + "/preview?v=" + item.File.ModifiedUtc.Ticks);
                __builder.AddAttribute(100, "alt");
                __builder.AddAttribute(101, "draggable", "false");
                // The image is scaled and shifted so that only the crop shows inside the cell.
                // With crop W 0.5 and X 0.25, for example, the image is 200% of the cell wide and
                // starts at −50%, so the visible part begins a quarter of the way across the
                // photo.
                __builder.AddAttribute(102, "style", "width:" + Css(100f / crop.W) + "%; height:" + Css(100f / crop.H) + "%; left:" + Css(-crop.X / crop.W * 100f) + "%; top:" + Css(-crop.Y / crop.H * 100f) + "%; filter:" + CollageService.CssFilter(C.Look));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // The title overlay is drawn only when the text has something besides whitespace.
            if (!string.IsNullOrWhiteSpace(C.Title))
            {
                __builder.OpenElement(103, "div");
                __builder.AddAttribute(104, "class", "collage-title");
                __builder.AddAttribute(105, "style", "color:" + C.TitleColor);
                __builder.AddContent(106, C.Title);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(107, "\n                    ");
            __builder.AddMarkupContent(108, "<p class=\"muted small collage-hint\">Click a photo to zoom or move it in its frame (drag it). Drag one photo onto another to swap them, or drag a photo from below onto one to replace it.</p>");
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(109, "\n\n            ");
        __builder.OpenElement(110, "aside");
        __builder.AddAttribute(111, "class", "collage-side");
        // The range check keeps the panel from indexing past the end if `C.Selected` still holds
        // an index after the item list has shrunk.
        if (C.Selected is { } si && si < C.Items.Count)
        {
            CollageItem item = C.Items[si];
            __builder.OpenElement(112, "div");
            __builder.AddAttribute(113, "class", "collage-photo");
            __builder.OpenElement(114, "div");
            __builder.AddAttribute(115, "class", "collage-photo-head");
            __builder.OpenElement(116, "img");
            __builder.AddAttribute(117, "src", "/media/" + item.File.Id + "/thumb?v=" + item.File.ModifiedUtc.Ticks);
            __builder.AddAttribute(118, "alt");
            __builder.CloseElement();
            __builder.AddMarkupContent(119, "\n                            ");
            __builder.OpenElement(120, "div");
            __builder.OpenElement(121, "strong");
            __builder.AddAttribute(122, "class", "ellipsis-inline");
            __builder.AddAttribute(123, "title", item.File.FileName);
            __builder.AddContent(124, item.File.FileName);
            __builder.CloseElement();
            __builder.AddMarkupContent(125, "\n                                ");
            __builder.OpenElement(126, "span");
            __builder.AddAttribute(127, "class", "muted small");
            __builder.AddContent(128, "Photo ");
            __builder.AddContent(129, si + 1);
            __builder.AddContent(130, " of ");
            __builder.AddContent(131, C.Items.Count);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(132, "\n                            ");
            __builder.OpenElement(133, "button");
            __builder.AddAttribute(134, "class", "icon-btn small");
            __builder.AddAttribute(135, "title", "Done");
            __builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { C.Selected = null; }));
            __builder.OpenComponent<Icon>(137);
            __builder.AddComponentParameter(138, "Name", "x");
            __builder.AddComponentParameter(139, "Size", 15);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(140, "\n                        ");
            __builder.OpenElement(141, "label");
            __builder.AddAttribute(142, "class", "collage-range");
            __builder.AddMarkupContent(143, "<span>Zoom</span>");
            __builder.OpenElement(144, "input");
            __builder.AddAttribute(145, "type", "range");
            __builder.AddAttribute(146, "min", "1");
            __builder.AddAttribute(147, "max", "3");
            __builder.AddAttribute(148, "step", "0.05");
            __builder.AddAttribute(149, "value", Css(item.Zoom));
            // The slider sends text on every move. `F` parses it with invariant culture and falls
            // back to zoom 1 if parsing fails.
            __builder.AddAttribute(150, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { item.Zoom = F(e, 1); }));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(151, "\n                        ");
            __builder.OpenElement(152, "div");
            __builder.AddAttribute(153, "class", "collage-row");
            __builder.OpenElement(154, "button");
            __builder.AddAttribute(155, "class", "btn small");
            __builder.AddAttribute(156, "title", "Earlier");
            __builder.AddAttribute(157, "disabled", si == 0);
            // `Move` clamps its target, and the Earlier and Later buttons are also disabled at the
            // two ends of the list.
            __builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(si, -1)));
            __builder.OpenComponent<Icon>(159);
            __builder.AddComponentParameter(160, "Name", "left");
            __builder.AddComponentParameter(161, "Size", 13);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(162, "\n                            ");
            __builder.OpenElement(163, "button");
            __builder.AddAttribute(164, "class", "btn small");
            __builder.AddAttribute(165, "title", "Later");
            __builder.AddAttribute(166, "disabled", si == C.Items.Count - 1);
            __builder.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(si, 1)));
            __builder.OpenComponent<Icon>(168);
            __builder.AddComponentParameter(169, "Name", "right");
            __builder.AddComponentParameter(170, "Size", 13);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(171, "\n                            ");
            __builder.OpenElement(172, "button");
            __builder.AddAttribute(173, "class", "btn small");
            __builder.AddAttribute(174, "title", "Make it the first (the big one in “One big”)");
            __builder.AddAttribute(175, "disabled", si == 0);
            // Moving by `-si` always targets index 0. In the "One big" layout that makes this
            // photo the large one.
            __builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(si, -si)));
            __builder.AddContent(177, "First");
            __builder.CloseElement();
            __builder.AddMarkupContent(178, "\n                            ");
            __builder.OpenElement(179, "button");
            __builder.AddAttribute(180, "class", "btn small");
            __builder.AddAttribute(181, "title", "Centre on the faces again");
            // Restores the stored automatic focus from `AutoFocus` and resets the zoom to 1,
            // undoing any panning and zooming.
            __builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { (item.FocusX, item.FocusY) = item.AutoFocus; item.Zoom = 1; }));
            __builder.OpenComponent<Icon>(183);
            __builder.AddComponentParameter(184, "Name", "user");
            __builder.AddComponentParameter(185, "Size", 13);
            __builder.CloseComponent();
            __builder.AddContent(186, " Faces");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(187, "\n                        ");
            __builder.OpenElement(188, "div");
            __builder.AddAttribute(189, "class", "collage-row");
            __builder.OpenElement(190, "button");
            __builder.AddAttribute(191, "class", "btn small primary");
            __builder.AddAttribute(192, "title", "Open it in the photo editor (remove or replace the background, add things, describe a change, looks, text, frames). When you save a copy there, it takes this photo\'s place.");
            // `EditPhoto` records which item is being edited, so that a copy saved in the editor
            // can replace it in `OnEditSaved`.
            __builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditPhoto(item)));
            __builder.OpenComponent<Icon>(194);
            __builder.AddComponentParameter(195, "Name", "sparkles");
            __builder.AddComponentParameter(196, "Size", 13);
            __builder.CloseComponent();
            __builder.AddContent(197, " Edit with AI");
            __builder.CloseElement();
            __builder.AddMarkupContent(198, "\n                            ");
            __builder.OpenElement(199, "button");
            __builder.AddAttribute(200, "class", "btn small danger-hover");
            __builder.AddAttribute(201, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(si)));
            __builder.OpenComponent<Icon>(202);
            __builder.AddComponentParameter(203, "Name", "trash");
            __builder.AddComponentParameter(204, "Size", 13);
            __builder.CloseComponent();
            __builder.AddContent(205, " Remove");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(206, "div");
        __builder.AddAttribute(207, "class", "collage-opt");
        __builder.AddMarkupContent(208, "<h3>Layout</h3>\n                    ");
        __builder.OpenElement(209, "div");
        __builder.AddAttribute(210, "class", "filter-chips");
        (CollageLayout Layout, string Label, string Hint)[] array = Layouts;
        for (int i = 0; i < array.Length; i++)
        {
            (CollageLayout layout, string label, string hint) = array[i];
            __builder.OpenElement(211, "button");
            __builder.AddAttribute(212, "type", "button");
            __builder.AddAttribute(213, "class", "pick-chip " + (C.Layout == layout ? "on" : ""));
            __builder.AddAttribute(214, "title", hint);
            __builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { C.Layout = layout; }));
            __builder.AddContent(216, label);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(217, "\n                ");
        __builder.OpenElement(218, "div");
        __builder.AddAttribute(219, "class", "collage-opt");
        __builder.AddMarkupContent(220, "<h3>Shape</h3>\n                    ");
        __builder.OpenElement(221, "div");
        __builder.AddAttribute(222, "class", "filter-chips");
        // The key is a per-iteration variable of the `foreach`, so each shape chip sets its own
        // value.
        foreach (var (key, label, _) in CollageService.Shapes)
        {
            __builder.OpenElement(223, "button");
            __builder.AddAttribute(224, "type", "button");
            __builder.AddAttribute(225, "class", "pick-chip " + (C.Shape == key ? "on" : ""));
            __builder.AddAttribute(226, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { C.Shape = key; }));
            __builder.AddContent(227, label);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(228, "\n                ");
        __builder.OpenElement(229, "div");
        __builder.AddAttribute(230, "class", "collage-opt");
        __builder.OpenElement(231, "label");
        __builder.AddAttribute(232, "class", "collage-range");
        __builder.AddMarkupContent(233, "<span>Spacing</span>");
        __builder.OpenElement(234, "input");
        __builder.AddAttribute(235, "type", "range");
        __builder.AddAttribute(236, "min", "0");
        __builder.AddAttribute(237, "max", "0.05");
        __builder.AddAttribute(238, "step", "0.0025");
        __builder.AddAttribute(239, "value", Css(C.Gap));
        __builder.AddAttribute(240, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { C.Gap = F(e, 0); }));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(241, "\n                    ");
        __builder.OpenElement(242, "label");
        __builder.AddAttribute(243, "class", "collage-range");
        __builder.AddMarkupContent(244, "<span>Corners</span>");
        __builder.OpenElement(245, "input");
        __builder.AddAttribute(246, "type", "range");
        __builder.AddAttribute(247, "min", "0");
        __builder.AddAttribute(248, "max", "0.08");
        __builder.AddAttribute(249, "step", "0.004");
        __builder.AddAttribute(250, "value", Css(C.Radius));
        __builder.AddAttribute(251, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { C.Radius = F(e, 0); }));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(252, "\n                ");
        __builder.OpenElement(253, "div");
        __builder.AddAttribute(254, "class", "collage-opt");
        __builder.AddMarkupContent(255, "<h3>Background</h3>\n                    ");
        __builder.OpenElement(256, "div");
        __builder.AddAttribute(257, "class", "collage-swatches");
        // `bg` is copied per iteration for the same reason as `index` in the cell loop: the click
        // handler must keep its own colour.
        string[] backgrounds = CollageService.Backgrounds;
        for (int i = 0; i < backgrounds.Length; i++)
        {
            string bg = backgrounds[i];
            __builder.OpenElement(258, "button");
            __builder.AddAttribute(259, "type", "button");
            __builder.AddAttribute(260, "class", "collage-swatch " + (C.Background == bg ? "on" : ""));
            __builder.AddAttribute(261, "style", "background:" + bg);
            __builder.AddAttribute(262, "title", bg);
            __builder.AddAttribute(263, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { C.Background = bg; }));
            __builder.CloseElement();
        }
        __builder.OpenElement(264, "input");
        __builder.AddAttribute(265, "type", "color");
        __builder.AddAttribute(266, "value", C.Background);
        __builder.AddAttribute(267, "title", "Any colour");
        // A colour change with no value keeps the current background rather than setting it to an
        // empty string.
        __builder.AddAttribute(268, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { C.Background = e.Value?.ToString() ?? C.Background; }));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(269, "\n                ");
        __builder.OpenElement(270, "div");
        __builder.AddAttribute(271, "class", "collage-opt");
        __builder.AddMarkupContent(272, "<h3>Title</h3>\n                    ");
        __builder.OpenElement(273, "div");
        __builder.AddAttribute(274, "class", "collage-row");
        __builder.OpenElement(275, "input");
        __builder.AddAttribute(276, "class", "grow");
        __builder.AddAttribute(277, "placeholder", "e.g. Summer 2024 (optional)");
        __builder.AddAttribute(278, "maxlength", "80");
        __builder.AddAttribute(279, "value", C.Title);
        __builder.AddAttribute(280, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SetTitle));
        __builder.CloseElement();
        __builder.AddMarkupContent(281, "\n                        ");
        __builder.OpenElement(282, "input");
        __builder.AddAttribute(283, "type", "color");
        __builder.AddAttribute(284, "value", C.TitleColor);
        __builder.AddAttribute(285, "title", "Title colour");
        __builder.AddAttribute(286, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { C.TitleColor = e.Value?.ToString() ?? C.TitleColor; }));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(287, "\n                ");
        __builder.OpenElement(288, "div");
        __builder.AddAttribute(289, "class", "collage-opt");
        __builder.AddMarkupContent(290, "<h3>Look</h3>\n                    ");
        __builder.OpenElement(291, "div");
        __builder.AddAttribute(292, "class", "filter-chips");
        __builder.OpenElement(293, "button");
        __builder.AddAttribute(294, "type", "button");
        // "Natural" stands for no look, a null `C.Look`. Every value of the `PhotoFilter` enum
        // then gets a chip of its own.
        __builder.AddAttribute(295, "class", "pick-chip " + (C.Look is null ? "on" : ""));
        __builder.AddAttribute(296, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { C.Look = null; }));
        __builder.AddContent(297, "Natural");
        __builder.CloseElement();
        foreach (PhotoFilter look in Enum.GetValues<PhotoFilter>())
        {
            __builder.OpenElement(298, "button");
            __builder.AddAttribute(299, "type", "button");
            __builder.AddAttribute(300, "class", "pick-chip " + (C.Look == look ? "on" : ""));
            __builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { C.Look = look; }));
            __builder.AddContent(302, PhotoEditor.Label(look));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(303, "\n                ");
        __builder.OpenElement(304, "div");
        __builder.AddAttribute(305, "class", "collage-opt");
        __builder.AddMarkupContent(306, "<h3>Saved to</h3>\n                    ");
        __builder.OpenElement(307, "p");
        __builder.AddAttribute(308, "class", "muted small mono-wrap");
        // When `FullPath` yields null, a hint is shown instead of a path. Otherwise the path is
        // that folder's `Collages` subfolder.
        __builder.AddContent(309, S.Output.FullPath(Roots, Catalog) is { } folder ? Path.Combine(folder, "Collages") : "Add a Photos & videos library first.");
        __builder.CloseElement();
        __builder.AddMarkupContent(310, "\n                    ");
        __builder.AddMarkupContent(311, "<p class=\"muted small\">Change it with “New files go to” at the top of Tools.</p>");
        __builder.CloseElement();
        // Shuffle and Start over appear only with two or more photos. With one photo there is
        // nothing to shuffle.
        if (C.Items.Count > 1)
        {
            __builder.OpenElement(312, "div");
            __builder.AddAttribute(313, "class", "collage-row");
            __builder.OpenElement(314, "button");
            __builder.AddAttribute(315, "class", "btn small");
            __builder.AddAttribute(316, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Shuffle));
            __builder.OpenComponent<Icon>(317);
            __builder.AddComponentParameter(318, "Name", "shuffle");
            __builder.AddComponentParameter(319, "Size", 13);
            __builder.CloseComponent();
            __builder.AddContent(320, " Shuffle");
            __builder.CloseElement();
            __builder.AddMarkupContent(321, "\n                        ");
            __builder.OpenElement(322, "button");
            __builder.AddAttribute(323, "class", "btn small");
            __builder.AddAttribute(324, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAll));
            __builder.OpenComponent<Icon>(325);
            __builder.AddComponentParameter(326, "Name", "x");
            __builder.AddComponentParameter(327, "Size", 13);
            __builder.CloseComponent();
            __builder.AddContent(328, " Start over");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(329, "\n\n        ");
        __builder.OpenElement(330, "div");
        __builder.AddAttribute(331, "class", "collage-picker");
        __builder.OpenElement(332, "div");
        __builder.AddAttribute(333, "class", "collage-picker-head");
        __builder.OpenElement(334, "h3");
        __builder.AddContent(335, "Photos ");
        __builder.OpenElement(336, "span");
        __builder.AddAttribute(337, "class", "muted small");
        __builder.AddMarkupContent(338, "· ");
        __builder.AddContent(339, C.Items.Count);
        __builder.AddContent(340, " of up to ");
        __builder.AddContent(341, 30);
        __builder.AddContent(342, " on the collage");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(343, "\n                <span class=\"spacer\"></span>\n                ");
        __builder.OpenElement(344, "label");
        __builder.AddAttribute(345, "class", "collage-count");
        __builder.AddAttribute(346, "title", "How many photos the AI picks");
        __builder.OpenElement(347, "select");
        __builder.AddAttribute(348, "value", _pickCount);
        // Any value that won't parse as an integer resets the pick count to 9.
        __builder.AddAttribute(349, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { _pickCount = int.TryParse(e.Value?.ToString(), out var n) ? n : 9; }));
        foreach (int n in (int[])[4, 6, 9, 12, 16, 20, 25])
        {
            __builder.OpenElement(350, "option");
            __builder.AddAttribute(351, "value", n);
            __builder.AddContent(352, n);
            __builder.AddContent(353, " photos");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(354, "\n                ");
        __builder.OpenElement(355, "button");
        __builder.AddAttribute(356, "class", "btn primary small");
        // "Pick for me" picks from the filtered photos only, so it is disabled when the filters
        // leave none, as well as while a job runs.
        __builder.AddAttribute(357, "disabled", Jobs.IsBusy || PickerShown.Count == 0);
        __builder.AddAttribute(358, "title", "The AI chooses varied photos (not five of the same moment), favourites and people first, from the photos shown below (use the filters: a person, a year, a folder…)");
        __builder.AddAttribute(359, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickForMe));
        __builder.OpenComponent<Icon>(360);
        __builder.AddComponentParameter(361, "Name", "sparkles");
        __builder.AddComponentParameter(362, "Size", 13);
        __builder.CloseComponent();
        __builder.AddContent(363, " Pick for me");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(364, "\n            ");
        __builder.OpenComponent<FileFilterBar>(365);
        __builder.AddComponentParameter(366, "Filter", C.PickerFilter);
        __builder.AddComponentParameter(367, "Items", _pickerItems);
        // The filter bar changes `C.PickerFilter` in place and then signals. Re-rendering is
        // enough, because `PickerShown` re-filters on every read.
        __builder.AddComponentParameter(368, "Changed", EventCallback.Factory.Create(this, StateHasChanged));
        __builder.AddComponentParameter(369, "AllowThumbs", false);
        __builder.CloseComponent();
        // The message tells an empty library apart from filters that match nothing.
        if (PickerShown.Count == 0)
        {
            __builder.OpenElement(370, "p");
            __builder.AddAttribute(371, "class", "muted small");
            __builder.AddContent(372, _photos.Count == 0 ? "No photos yet: add a Photos & videos library first." : "No photos match the filters.");
            __builder.CloseElement();
        }
        else
        {
            // The ids are gathered once per render, so marking each of up to hundreds of
            // thumbnails as on or off is a set lookup rather than a scan of the items.
            HashSet<long> onCollage = C.Items.Select(i => i.File.Id).ToHashSet();
            __builder.OpenElement(373, "div");
            __builder.AddAttribute(374, "class", "tool-thumbs collage-thumbs");
            // Only the first `_pickerLimit` filtered photos are drawn. The rest wait behind the
            // "Show more" button.
            foreach (MediaFile file in PickerShown.Take(_pickerLimit))
            {
                bool on = onCollage.Contains(file.Id);
                __builder.OpenElement(375, "div");
                __builder.AddAttribute(376, "class", "tool-thumb " + (on ? "on" : ""));
                __builder.AddAttribute(377, "title", on ? "On the collage: click to take it off" : "Click to add; or drag onto a photo in the collage to replace it");
                __builder.AddAttribute(378, "draggable", "true");
                __builder.AddAttribute(379, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragNew = file; }));
                __builder.AddAttribute(380, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragNew = null; _dropOn = null; }));
                __builder.AddAttribute(381, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePhoto(file)));
                __builder.SetKey(file.Id);
                __builder.OpenElement(382, "div");
                __builder.AddAttribute(383, "class", "tool-thumb-img");
                __builder.OpenElement(384, "img");
                __builder.AddAttribute(385, "loading", "lazy");
                __builder.AddAttribute(386, "src", "/media/" + file.Id + "/thumb?v=" + file.ModifiedUtc.Ticks);
                __builder.AddAttribute(387, "alt");
                __builder.AddAttribute(388, "draggable", "false");
                // A thumbnail whose image fails to load is removed from the page, leaving the
                // empty tile behind.
                __builder.AddAttribute(389, "onerror", "this.remove()");
                __builder.CloseElement();
                if (on)
                {
                    __builder.OpenElement(390, "span");
                    __builder.AddAttribute(391, "class", "collage-on");
                    __builder.OpenComponent<Icon>(392);
                    __builder.AddComponentParameter(393, "Name", "check");
                    __builder.AddComponentParameter(394, "Size", 14);
                    __builder.CloseComponent();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // Worked example: with 600 matches the button reads "360 left". After one click the
            // limit is 480 and it reads "120 left". After another the limit is 720 and the button
            // disappears.
            if (PickerShown.Count > _pickerLimit)
            {
                __builder.OpenElement(395, "div");
                __builder.AddAttribute(396, "class", "more-row");
                __builder.OpenElement(397, "button");
                __builder.AddAttribute(398, "class", "btn small");
                __builder.AddAttribute(399, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _pickerLimit += PageSize; }));
                __builder.AddContent(400, "Show more (");
                __builder.AddContent(401, (PickerShown.Count - _pickerLimit).ToString("N0"));
                __builder.AddContent(402, " left)");
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Builds a new filtered list each time it is read, and the render reads it several times. It
    /// always reflects the filter as it is now, and `PickForMe` takes its own snapshot from it.
    /// </summary>
    private List<MediaFile> PickerShown => [.. _photos.Where(C.PickerFilter.Matches)];

    /// <summary>
    /// Runs once before the first render. It loads the photo list and its filter items and
    /// subscribes to job and edit events. `Dispose` undoes both subscriptions.
    /// </summary>
    protected override void OnInitialized()
    {
        // Points the collage's output at the current "New files go to" choice. `SaveAsync` copies
        // it again just before saving, in case it changed meanwhile.
        C.Output = S.Output;
        _photos = Collages.Photos();
        _pickerItems = [.. _photos.Select(FilterItem.Of)];
        Jobs.Changed += OnJob;
        Edits.Saved += OnEditSaved;
    }

    /// <summary>
    /// JS interop isn't available before the first render, so the script is attached only then, and
    /// only once.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (!first) { return; }
        _ref = DotNetObjectReference.Create(this);
        // If the connection to the browser is gone, attaching fails with
        // `JSDisconnectedException`. That failure is ignored, and panning simply won't call back.
        try { await JS.InvokeVoidAsync("prinotorCollage.attach", _ref); }
        catch (JSDisconnectedException) { }
    }

    /// <summary>
    /// Job changes can be raised from a background job. `InvokeAsync` moves the re-render onto the
    /// component's dispatcher.
    /// </summary>
    private void OnJob() => InvokeAsync(StateHasChanged);

    private void OnEditSaved(MediaFile saved) => InvokeAsync(async () =>
    {
        // An AI edit of a photo already on the collage takes its place.
        if (C.EditingItem is not { } item || !C.Items.Contains(item) || saved.Id == item.File.Id) { return; }
        // If the editor now holds some other file, the saved copy belongs to another edit and the
        // collage is left alone. A null editor file does not block the swap.
        if (Editor.File is { } current && current.Id != item.File.Id) { return; }
        // The saved copy is prepared again to get its aspect, because an edit can change the
        // photo's shape. If preparing gives nothing, the old aspect stays.
        var prepared = (await Collages.PrepareAsync([saved])).FirstOrDefault();
        item.File = saved;
        if (prepared is not null) { item.Aspect = prepared.Aspect; }
        C.EditingItem = null;
        // The edited copy goes to the front of the picker list, and the filter items are rebuilt
        // from the whole list so the filter bar knows about it.
        _photos.Insert(0, saved);
        _pickerItems = [.. _photos.Select(FilterItem.Of)];
        Flash("The edited copy of the photo is now on the collage.");
        StateHasChanged();
    });

    /// <summary>Called from the script when a photo is dragged within its frame.</summary>
    [JSInvokable]
    public Task SetFocus(int index, float fx, float fy) => InvokeAsync(() =>
    {
        // The index comes from the page and may be stale after a move or removal, so out-of-range
        // indices are ignored. The focus is clamped to 0–1, the range the crop works in.
        if (index < 0 || index >= C.Items.Count) { return; }
        var item = C.Items[index];
        item.FocusX = Math.Clamp(fx, 0, 1);
        item.FocusY = Math.Clamp(fy, 0, 1);
        StateHasChanged();
    });

    /// <summary>
    /// Clicking a thumbnail adds or removes that photo. Photos are matched by file id, so the same
    /// file can't be on the collage twice.
    /// </summary>
    private async Task TogglePhoto(MediaFile f)
    {
        var existing = C.Items.FindIndex(i => i.File.Id == f.Id);
        if (existing >= 0) { Remove(existing); return; }
        // At `MaxPhotos` a warning is flashed and nothing is added. Removing stays possible,
        // because that case returns earlier.
        if (C.Items.Count >= CollageService.MaxPhotos) { Flash($"A collage takes up to {CollageService.MaxPhotos} photos.", bad: true); return; }
        // Adds whatever `PrepareAsync` returns for the one file. That may be nothing, and then the
        // click has no visible effect.
        C.Items.AddRange(await Collages.PrepareAsync([f]));
        // A successful add clears any earlier warning, such as the limit message.
        _flash = null;
    }

    private void PickForMe()
    {
        // The filtered list and the count are captured before the job starts, so filter or count
        // changes made while the job runs don't alter this pick.
        var from = PickerShown;
        var count = _pickCount;
        Jobs.TryStart(PickJob, async ct =>
        {
            Jobs.Report($"Choosing {count} varied photos from {from.Count:N0}…");
            var picked = await ViewerScope.Run(() => Collages.PickForMe(from, count));
            var items = await Collages.PrepareAsync(picked, ct);
            // The item list is replaced in one dispatcher step. Selection, the last saved file and
            // the flash are cleared, because they referred to the old set.
            await InvokeAsync(() =>
            {
                C.Items.Clear();
                C.Items.AddRange(items);
                C.Selected = null;
                C.Saved = null;
                _flash = null;
                StateHasChanged();
            });
            // `done: true` marks the job as finished in the progress display.
            Jobs.Report($"Picked {items.Count} photo(s). Rearrange, swap or replace any of them.", done: true);
        });
    }

    /// <summary>Drop onto a frame: a photo dragged from below takes its place, a photo dragged from
    /// another frame swaps with it.</summary>
    private void DropOn(int index)
    {
        // The highlight is cleared first, whatever kind of drop this turns out to be.
        _dropOn = null;
        // A thumbnail drag from the picker takes priority over a cell drag. The replace is started
        // without waiting, and `ReplaceAsync` re-renders on its own when it finishes.
        if (_dragNew is { } f) { _dragNew = null; _ = ReplaceAsync(index, f); return; }
        // A drop with no cell drag recorded, or a drop onto the cell it started from, does
        // nothing.
        if (_dragFrom is not { } from || from == index) { return; }
        (C.Items[from], C.Items[index]) = (C.Items[index], C.Items[from]);
        // After a swap the selection is cleared, because the selected index would now point at the
        // other photo.
        _dragFrom = null;
        C.Selected = null;
    }

    private async Task ReplaceAsync(int index, MediaFile f)
    {
        // Stops when the index is out of range, or when the dragged photo is already on the
        // collage, so a drop can't create a duplicate.
        if (index >= C.Items.Count || C.Items.Any(i => i.File.Id == f.Id)) { return; }
        var item = (await Collages.PrepareAsync([f])).FirstOrDefault();
        if (item is null) { return; }
        C.Items[index] = item;
        // The drop handler didn't wait for this method, so its automatic re-render ran before the
        // new item was in place. This call shows it.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Moves by removing the item and inserting it at the clamped target. For example, `Move(0, 1)`
    /// on [A, B, C] removes A to get [B, C] and inserts it at 1 to get [B, A, C]. On a list of
    /// five, `Move(4, 1)` clamps to index 4 and changes nothing. The selection follows the moved
    /// photo.
    /// </summary>
    private void Move(int i, int by)
    {
        var to = Math.Clamp(i + by, 0, C.Items.Count - 1);
        var item = C.Items[i];
        C.Items.RemoveAt(i);
        C.Items.Insert(to, item);
        C.Selected = to;
    }

    private void Remove(int i)
    {
        C.Items.RemoveAt(i);
        // The selection is cleared, because after removal the same index would select a different
        // photo.
        C.Selected = null;
    }

    private void Shuffle()
    {
        // Each item gets one random sort key. `ToList` is needed before `Clear`, because `OrderBy`
        // is lazy and would otherwise read a list that had already been emptied.
        var shuffled = C.Items.OrderBy(_ => Random.Shared.Next()).ToList();
        C.Items.Clear();
        C.Items.AddRange(shuffled);
        C.Selected = null;
    }

    private async Task ClearAll()
    {
        // Uses the browser's `confirm` dialog. If the user cancels, nothing is cleared.
        if (!await JS.InvokeAsync<bool>("confirm", "Take all the photos off the collage and start over?")) { return; }
        C.Items.Clear();
        C.Selected = null;
        C.Saved = null;
        _flash = null;
    }

    private void EditPhoto(CollageItem item)
    {
        // This must be set before the editor opens, because `OnEditSaved` uses it to find which
        // item an edited copy should replace.
        C.EditingItem = item;
        Editor.Open(item.File);
    }

    /// <summary>Save the collage to the library, then open it in the editor if asked.</summary>
    private void SaveAsync(bool thenEdit)
    {
        // Returns at once, after handing a job to `JobService`, so the old message is cleared now
        // and a new one is flashed when the job ends.
        _flash = null;
        C.Output = S.Output;
        Jobs.TryStart(SaveJob, async ct =>
        {
            Jobs.Report($"Putting {C.Items.Count} photo(s) together…");
            try
            {
                // Only an `InvalidOperationException` is turned into a warning flash below. Any
                // other exception leaves this handler.
                var saved = await Collages.SaveAsync(C, ct);
                await InvokeAsync(() =>
                {
                    C.Saved = saved;
                    Flash($"Saved “{saved.FileName}” in {Path.GetDirectoryName(saved.RelativePath)}.");
                    // For "Save & edit with AI", the new collage file opens in the photo editor
                    // straight after saving.
                    if (thenEdit) { Editor.Open(saved); }
                    StateHasChanged();
                });
                Jobs.Report($"Saved the collage “{saved.FileName}”.", done: true);
            }
            catch (InvalidOperationException e)
            {
                // The error message is shown both as a warning flash and as the job's final
                // report.
                await InvokeAsync(() => { Flash(e.Message, bad: true); StateHasChanged(); });
                Jobs.Report(e.Message, done: true);
            }
        });
    }

    /// <summary>Save it straight as a JPEG download, without giving it a library spot.</summary>
    private void DownloadCollage()
    {
        _flash = null;
        Jobs.TryStart(SaveJob, async ct =>
        {
            Jobs.Report($"Putting {C.Items.Count} photo(s) together…");
            try
            {
                // The collage is encoded to JPEG bytes in memory and never written to the library.
                var bytes = await Collages.EncodeAsync(C, ct);
                var name = CollageService.FileStem(C) + ".jpg";
                await InvokeAsync(async () =>
                {
                    await Dl.BytesAsync(bytes, name, "image/jpeg");
                    // The download is sent through `Dl.BytesAsync` on the dispatcher. `C.Saved` is
                    // then cleared, so the success flash doesn't offer "Open it" links for an
                    // earlier saved file.
                    C.Saved = null;
                    Flash($"Downloading “{name}” ({Format.Size(bytes.Length)}).");
                    StateHasChanged();
                });
                Jobs.Report($"Collage ready: “{name}”.", done: true);
            }
            catch (InvalidOperationException e)
            {
                await InvokeAsync(() => { Flash(e.Message, bad: true); StateHasChanged(); });
                Jobs.Report(e.Message, done: true);
            }
        });
    }

    /// <summary>
    /// Clearing the title box stores an empty string, never null, and an empty title draws no
    /// overlay.
    /// </summary>
    private void SetTitle(ChangeEventArgs e) => C.Title = e.Value?.ToString() ?? "";

    /// <summary>
    /// Only sets the message and its style. Each caller either re-renders itself or runs inside an
    /// event handler that re-renders anyway.
    /// </summary>
    private void Flash(string text, bool bad = false)
    {
        _flash = text;
        _flashBad = bad;
    }

    /// <summary>
    /// Parses slider values with invariant culture, matching the dot that `Css` writes. Without
    /// this, a comma-decimal culture would misread "1.5".
    /// </summary>
    private static float F(ChangeEventArgs e, float fallback) =>
        float.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>Numbers for inline styles, in invariant culture.</summary>
    private static string Css(float v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// `Css` writes up to four decimals with a dot in every culture, for example 1.33333 → "1.3333"
    /// and 2 → "2". `Pct` turns a canvas fraction into a percentage, so 0.25 → "25%".
    /// </summary>
    private static string Pct(float v) => Css(v * 100) + "%";

    /// <summary>
    /// Without unsubscribing, the job and editor services would keep this component alive and call
    /// `StateHasChanged` on it after it is gone.
    /// </summary>
    public void Dispose()
    {
        Jobs.Changed -= OnJob;
        Edits.Saved -= OnEditSaved;
        // The reference is null if the component went away before its first render, and the
        // null-conditional handles that case.
        _ref?.Dispose();
    }
}
