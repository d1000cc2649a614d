/*
 * Copies files into an existing library folder, either uploaded from the browser through a
 * JavaScript upload script or taken from a folder the server can read. When Visible turns true,
 * Open resets the state and lists the online roots for this library. The user then picks a root
 * and an optional subfolder, and DestinationText previews where the files will go. On the device
 * tab, the script reports chosen files through Picked, and Add asks it to send them under an inbox
 * ticket while Sending updates the progress. On the folder tab, LookInFolder fills _found
 * beforehand, and both paths then end in ImportAsync, which runs the copy as a job, rescans the
 * root if anything was added and stores the report that switches the dialog to its done view.
 */
using System.Globalization;
using Prinotor.Core.Catalog;
using Prinotor.Core.IO;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// Adds photos, videos or music to a library and does nothing else. The
/// destination is always a folder you already have: there is no "create a
/// library" here, because a library is a meaning you give a folder and a
/// folder already exists for that.
///
/// Two ways in. From this device: you drop something or choose from a
/// dialog, the browser sends the files to the server and they are copied
/// from there. From a folder the server can see, for a drive that is
/// plugged into it or a share, where browsers will not reach.
/// </summary>
public class AddContentDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// Nothing renders while this is false. The change from false to true is what makes
    /// OnParametersSet call Open, so a parent reopens and resets the dialog by toggling it.
    /// </summary>
    [Parameter] public bool Visible { get; set; }
    /// <summary>
    /// Compared with each root's Kind in Open to choose destinations. Also passed to
    /// ContentImporter to decide which file names are accepted, both in the folder scan and in the
    /// import.
    /// </summary>
    [Parameter] [EditorRequired] public LibraryKind Library { get; set; }
    /// <summary>
    /// When set, Open keeps only roots whose LibraryId equals this Id. When null, every online root
    /// of the kind is offered.
    /// </summary>
    [Parameter] public CustomLibrary? Custom { get; set; }
    /// <summary>
    /// Invoked by Close. TryClose skips it while _busy, so the backdrop and the X can't dismiss the
    /// dialog during a send or an import.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Used in the heading, the aria label, the job name and the job's final status line.
    /// </summary>
    [Parameter] public string Title { get; set; } = "library";

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private UploadInbox Inbox { get; set; } = null!;
    [Inject] private CatalogDb Catalog { get; set; } = null!;
    [Inject] private JobService Jobs { get; set; } = null!;
    [Inject] private RootRegistry Roots { get; set; } = null!;

    /// <summary>
    /// The previous Visible value, so Open runs only on the opening edge and not on every parameter
    /// update while the dialog is shown.
    /// </summary>
    private bool _wasVisible;
    /// <summary>
    /// Online roots for this library, sorted by label. When empty, the body shows only the
    /// no-folders message and the footer shows only Done.
    /// </summary>
    private List<LibraryRoot> _folders = new();
    /// <summary>
    /// Id of the chosen entry in _folders, or 0 when there are none. Root looks the object up from
    /// this each time it is read.
    /// </summary>
    private long _rootId;
    /// <summary>
    /// Typed subfolder below the root. ContentImporter.Destination joins it to the root for both
    /// the preview and Add, so both always agree.
    /// </summary>
    private string _sub = "";
    /// <summary>
    /// Either "pc" for browser uploads or "folder" for a server folder. Every check compares
    /// against these exact strings.
    /// </summary>
    private string _tab = "pc";

    // From here: a folder the server can read
    private string _folder = "";
    /// <summary>
    /// These only matter through LookInFolder, which copies them when it starts. Each checkbox
    /// change reruns the scan, so _found always matches the options shown.
    /// </summary>
    private bool _includeSub = true;
    private bool _keepStructure;
    /// <summary>
    /// Shows the FolderPicker while true. OnPicked sets it back to false whether or not a folder
    /// was chosen.
    /// </summary>
    private bool _picker;
    /// <summary>
    /// Suggestions for the subfolder datalist, rebuilt by LoadSubfolders whenever the root changes
    /// or the dialog opens.
    /// </summary>
    private List<string> _subfolders = new();

    // From this computer: what the user dropped on the page
    private ElementReference _fileInput;
    /// <summary>
    /// Created on the first render that needs it and reused after that, so the script's callbacks
    /// reach this instance. Dispose releases it.
    /// </summary>
    private DotNetObjectReference<AddContentDialog>? _self;
    /// <summary>
    /// Everything the browser last reported, including files this library won't take. UploadOk
    /// filters those out on each read.
    /// </summary>
    private List<PickedFile> _uploads = new();

    /// <summary>
    /// One file the user handed over. <paramref name="Index"/> is what
    /// the browser uses to find it again when it's sending, because the
    /// component can't hold the data itself.
    /// </summary>
    public sealed record PickedFile(int Index, string Name, long Size);

    /// <summary>What the browser reports once sending is over.</summary>
    private sealed record SendResult(bool Stopped, List<string> Failed);

    /// <summary>
    /// _busy spans the whole of Add, through sending and the import job, and disables the inputs
    /// and closing. _sending is true only while the browser is transferring, and it swaps in the
    /// upload progress and the Stop button.
    /// </summary>
    private bool _busy, _sending;
    /// <summary>
    /// File number the browser is on, and how many files are being sent.
    /// </summary>
    private int _sendNo, _sendCount;
    /// <summary>
    /// Bytes sent so far and in all. The bar width is done×100/total, capped at 100.
    /// </summary>
    private long _sendDone, _sendTotal;
    /// <summary>
    /// Restarted when sending begins. SendText derives the rate and the time left from it.
    /// </summary>
    private System.Diagnostics.Stopwatch _sendClock = new();

    /// <summary>
    /// Set by the import job. While it is non-null, the body shows the summary and the footer shows
    /// Done, until the next Open clears it.
    /// </summary>
    private ImportReport? _report;
    // Found from a folder, held until "Add" is pressed
    private (List<ImportItem> Items, int Other)? _found;
    /// <summary>
    /// One message at a time. It shows as a callout under the form, or under the summary in the
    /// done view.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Builds the markup by hand. Each element position has its own constant sequence number so the
    /// renderer can match elements between renders, and icons are nested in regions through
    /// AddIcon.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When hidden, nothing is rendered at all, including the FolderPicker.
        if (!Visible) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        // A backdrop click tries to close. The inner dialog stops click propagation, so clicks
        // inside it never reach this handler.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TryClose));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal add-dialog");
        builder.AddEventStopPropagationAttribute(5, "onclick", true);
        builder.AddAttribute(6, "role", "dialog");
        builder.AddAttribute(7, "aria-label", "Add to " + Title);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-head");
        builder.OpenElement(10, "div");
        builder.AddMarkupContent(11, "<div class=\"sheet-kicker\">Add to</div>");
        builder.OpenElement(12, "strong");
        builder.AddAttribute(13, "class", "sheet-title");
        builder.AddContent(14, Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "<span class=\"spacer\"></span>");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "icon-btn");
        builder.AddAttribute(18, "disabled", _busy);
        builder.AddAttribute(19, "title", "Close");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TryClose));
        AddIcon(builder, 21, "x");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "add-body");
        // Three body states, checked in order: no roots to copy into, a finished report, or the
        // form itself.
        if (_folders.Count == 0)
        {
            builder.AddMarkupContent(26, "<p class=\"muted\">This library has no folders yet, so there's nowhere to put new files. <a href=\"libraries\">Add a folder in Libraries.</a></p>");
        }
        else if (_report is { } report)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "add-done");
            AddIcon(builder, 29, "check", 28);
            builder.OpenElement(33, "strong");
            builder.AddContent(34, report.Summary);
            builder.CloseElement();
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "muted small mono");
            builder.AddContent(38, report.Destination);
            builder.CloseElement();
            foreach (string problem in report.Problems)
            {
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "class", "small warn-text");
                builder.AddContent(41, problem);
                builder.CloseElement();
            }
            if (_error is not null)
            {
                builder.OpenElement(42, "span");
                builder.AddAttribute(43, "class", "small warn-text");
                builder.AddContent(44, _error);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            // Where the files go
            builder.OpenElement(45, "section");
            builder.AddMarkupContent(46, "<h3>Where</h3>");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "form-row");
            // With a single root there is nothing to choose, so its label is shown in place of a
            // select.
            if (_folders.Count > 1)
            {
                builder.OpenElement(49, "select");
                builder.AddAttribute(50, "value", _rootId);
                builder.AddAttribute(51, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PickRoot));
                builder.AddAttribute(52, "aria-label", "Library folder");
                builder.AddAttribute(53, "disabled", _busy);
                foreach (LibraryRoot folder in _folders)
                {
                    builder.OpenElement(54, "option");
                    builder.AddAttribute(55, "value", folder.Id);
                    builder.AddContent(56, folder.Label);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(57, "span");
                builder.AddAttribute(58, "class", "add-root");
                AddIcon(builder, 59, "folder", 14);
                builder.AddContent(62, " ");
                builder.AddContent(63, _folders[0].Label);
                builder.CloseElement();
            }
            builder.AddMarkupContent(64, $"<span class=\"muted\">{Path.DirectorySeparatorChar}</span>");
            builder.OpenElement(65, "input");
            builder.AddAttribute(66, "class", "grow");
            builder.AddAttribute(67, "list", "add-subfolders");
            builder.AddAttribute(68, "placeholder", "Subfolder (optional), e.g. 2026\\Birthday Party");
            builder.AddAttribute(69, "disabled", _busy);
            builder.AddAttribute(70, "aria-label", "Subfolder");
            builder.AddAttribute(71, "value", BindConverter.FormatValue(_sub));
            // Bound on every keystroke, so the destination line below refreshes as the user types.
            builder.AddAttribute(72, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _sub = value, _sub));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(74, "datalist");
            builder.AddAttribute(75, "id", "add-subfolders");
            foreach (string sub in _subfolders)
            {
                builder.OpenElement(76, "option");
                builder.AddAttribute(77, "value", sub);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "muted small mono add-dest");
            builder.AddAttribute(81, "title", "Files are copied here");
            builder.AddContent(82, DestinationText);
            builder.CloseElement();
            builder.CloseElement();

            // Where they come from
            builder.OpenElement(83, "section");
            builder.AddMarkupContent(84, "<h3>From</h3>");
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "segmented");
            builder.OpenElement(87, "button");
            builder.AddAttribute(88, "class", _tab == "pc" ? "active" : "");
            builder.AddAttribute(89, "disabled", _busy);
            // Switching tabs keeps both the uploads and _found. ItemCount and Add read whichever
            // tab is active at that moment.
            builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = "pc"; }));
            AddIcon(builder, 91, "download", 14);
            builder.AddContent(94, " ");
            builder.AddMarkupContent(95, "<span class=\"on-pc\">This computer</span><span class=\"on-phone\">Your phone</span><span class=\"on-tablet\">Your tablet</span>");
            builder.CloseElement();
            builder.OpenElement(99, "button");
            builder.AddAttribute(100, "class", _tab == "folder" ? "active" : "");
            builder.AddAttribute(101, "disabled", _busy);
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = "folder"; }));
            AddIcon(builder, 103, "folder", 14);
            builder.AddContent(106, " A folder or drive");
            builder.CloseElement();
            builder.CloseElement();

            if (_tab == "pc")
            {
                // The file input sits inside the label, so a click anywhere on the drop area opens
                // the file chooser.
                builder.OpenElement(107, "label");
                builder.AddAttribute(108, "class", "add-drop " + (_uploads.Count > 0 ? "has" : ""));
                builder.OpenElement(109, "input");
                builder.AddAttribute(110, "type", "file");
                builder.AddAttribute(111, "multiple");
                builder.AddAttribute(112, "disabled", _busy);
                builder.AddAttribute(113, "aria-label", "Choose files");
                builder.AddElementReferenceCapture(114, reference => _fileInput = reference);
                builder.CloseElement();
                AddIcon(builder, 116, "plus", 22);
                if (_uploads.Count == 0)
                {
                    builder.AddMarkupContent(119, "<strong class=\"on-pc\">Drop files here, or click to choose</strong>");
                    builder.OpenElement(120, "strong");
                    builder.AddAttribute(121, "class", "on-phone");
                    builder.AddContent(122, "Tap to upload ");
                    builder.AddContent(123, Things);
                    builder.AddContent(124, " from your phone");
                    builder.CloseElement();
                    builder.OpenElement(125, "strong");
                    builder.AddAttribute(126, "class", "on-tablet");
                    builder.AddContent(127, "Tap to upload ");
                    builder.AddContent(128, Things);
                    builder.AddContent(129, " from your tablet");
                    builder.CloseElement();
                    builder.OpenElement(131, "span");
                    builder.AddAttribute(132, "class", "muted small");
                    builder.AddContent(133, KindsText);
                    builder.CloseElement();
                }
                else
                {
                    // Worked out once here, because UploadOk filters the whole list again on every
                    // read.
                    var ok = UploadOk;
                    builder.OpenElement(134, "strong");
                    builder.AddContent(135, ok.Count);
                    builder.AddContent(136, " file(s) · ");
                    builder.AddContent(137, Format.Size(ok.Sum(f => f.Size)));
                    builder.CloseElement();
                    // The difference is the number of picked files that ContentImporter.Accepts
                    // rejects for this library. They stay in _uploads but are never sent.
                    if (_uploads.Count > ok.Count)
                    {
                        builder.OpenElement(138, "span");
                        builder.AddAttribute(139, "class", "small warn-text");
                        builder.AddContent(140, _uploads.Count - ok.Count);
                        builder.AddContent(141, " not the right kind for this library, left out");
                        builder.CloseElement();
                    }
                    builder.AddMarkupContent(142, "<span class=\"muted small\">Drop or choose again to change</span>");
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(143, "div");
                builder.AddAttribute(144, "class", "form-row");
                builder.OpenElement(145, "input");
                builder.AddAttribute(146, "class", "grow");
                builder.AddAttribute(147, "placeholder", "e.g. E:\\DCIM or D:\\Old photos");
                builder.AddAttribute(148, "disabled", _busy);
                builder.AddAttribute(149, "aria-label", "Folder to copy from");
                builder.AddAttribute(150, "value", BindConverter.FormatValue(_folder));
                builder.AddAttribute(151, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _folder = value, _folder));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.OpenElement(153, "button");
                builder.AddAttribute(154, "class", "btn");
                builder.AddAttribute(155, "disabled", _busy);
                builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _picker = true; }));
                AddIcon(builder, 157, "folder", 14);
                builder.AddContent(160, " Browse…");
                builder.CloseElement();
                builder.OpenElement(162, "button");
                builder.AddAttribute(163, "class", "btn");
                builder.AddAttribute(164, "disabled", _busy);
                builder.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LookInFolder));
                AddIcon(builder, 166, "search", 14);
                builder.AddContent(169, " Look");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(171, "div");
                builder.AddAttribute(172, "class", "add-options");
                builder.OpenElement(173, "label");
                builder.AddAttribute(174, "class", "check");
                builder.OpenElement(175, "input");
                builder.AddAttribute(176, "type", "checkbox");
                builder.AddAttribute(177, "checked", _includeSub);
                builder.AddAttribute(178, "disabled", _busy);
                builder.AddAttribute(179, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async (ChangeEventArgs e) =>
                {
                    // A checkbox change arrives as a boolean, and any other value counts as
                    // unchecked.
                    _includeSub = e.Value is true;
                    await LookInFolder();
                }));
                builder.CloseElement();
                builder.AddContent(180, " Include its subfolders");
                builder.CloseElement();
                builder.OpenElement(182, "label");
                builder.AddAttribute(183, "class", "check");
                builder.OpenElement(184, "input");
                builder.AddAttribute(185, "type", "checkbox");
                builder.AddAttribute(186, "checked", _keepStructure);
                builder.AddAttribute(187, "disabled", _busy);
                builder.AddAttribute(188, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async (ChangeEventArgs e) =>
                {
                    _keepStructure = e.Value is true;
                    await LookInFolder();
                }));
                builder.CloseElement();
                builder.AddContent(189, " Keep its folder layout");
                builder.CloseElement();
                builder.CloseElement();

                if (_found is { } found)
                {
                    builder.OpenElement(190, "div");
                    builder.AddAttribute(191, "class", "add-found");
                    builder.OpenElement(192, "strong");
                    builder.AddContent(193, found.Items.Count.ToString("N0"));
                    builder.AddContent(194, " file(s) · ");
                    builder.AddContent(195, Format.Size(found.Items.Sum(i => i.Size)));
                    builder.CloseElement();
                    if (found.Other > 0)
                    {
                        builder.OpenElement(196, "span");
                        builder.AddAttribute(197, "class", "muted small");
                        builder.AddContent(198, " · ");
                        builder.AddContent(199, found.Other.ToString("N0"));
                        builder.AddContent(200, " other files left out");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            if (_sending)
            {
                // For example, 30 MB sent of 120 MB gives 25. A total of zero gives 0 instead of
                // dividing by zero.
                double percent = _sendTotal > 0 ? Math.Min(100d, _sendDone * 100d / _sendTotal) : 0d;
                builder.OpenElement(201, "div");
                builder.AddAttribute(202, "class", "bk-running upload-running");
                builder.OpenElement(203, "div");
                builder.AddAttribute(204, "class", "upload-line");
                builder.OpenElement(205, "strong");
                builder.AddContent(206, "Sending ");
                builder.AddContent(207, _sendNo);
                builder.AddContent(208, " of ");
                builder.AddContent(209, _sendCount);
                builder.CloseElement();
                builder.OpenElement(210, "span");
                builder.AddAttribute(211, "class", "muted small");
                builder.AddContent(212, SendText);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(214, "div");
                builder.AddAttribute(215, "class", "progress");
                builder.OpenElement(216, "div");
                builder.AddAttribute(217, "style", "width:" + percent.ToString(CultureInfo.InvariantCulture) + "%");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(219, "<span class=\"muted small\">Keep this page open until it says Adding. Prinotor keeps the screen on meanwhile.</span>");
                builder.CloseElement();
            }
            else if (_busy)
            {
                // A null progress means the amount is unknown. It is drawn as an indeterminate bar
                // at a fixed 30% width.
                double? progress = Jobs.Progress;
                builder.OpenElement(220, "div");
                builder.AddAttribute(221, "class", "bk-running");
                builder.OpenElement(222, "div");
                builder.AddAttribute(223, "class", "muted small");
                builder.AddContent(224, Jobs.Status);
                builder.CloseElement();
                builder.OpenElement(226, "div");
                builder.AddAttribute(227, "class", "progress " + (progress is null ? "indeterminate" : ""));
                builder.OpenElement(228, "div");
                builder.AddAttribute(229, "style", "width:" + (progress.GetValueOrDefault(0.3) * 100d).ToString(CultureInfo.InvariantCulture) + "%");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            if (_error is not null)
            {
                builder.OpenElement(230, "div");
                builder.AddAttribute(231, "class", "callout warn");
                builder.AddAttribute(232, "style", "display:block");
                builder.AddContent(233, _error);
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.OpenElement(235, "div");
        builder.AddAttribute(236, "class", "modal-foot");
        // Once the import is finished, or when there is no folder to copy into, the only action
        // left is Done.
        if (_report is not null || _folders.Count == 0)
        {
            builder.AddMarkupContent(237, "<span class=\"spacer\"></span>");
            builder.OpenElement(238, "button");
            builder.AddAttribute(239, "class", "btn primary");
            builder.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            AddIcon(builder, 241, "check", 14);
            builder.AddContent(244, " Done");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(245, "<span class=\"muted small\">Copies are checked byte for byte. The originals aren't changed.</span><span class=\"spacer\"></span>");
            if (_sending)
            {
                builder.OpenElement(246, "button");
                builder.AddAttribute(247, "class", "btn");
                builder.AddAttribute(248, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopSendingAsync));
                builder.AddContent(249, "Stop");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(250, "button");
                builder.AddAttribute(251, "class", "btn");
                builder.AddAttribute(252, "disabled", _busy);
                builder.AddAttribute(253, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                builder.AddContent(254, "Cancel");
                builder.CloseElement();
            }
            builder.OpenElement(255, "button");
            builder.AddAttribute(256, "class", "btn primary");
            // Disabled while this dialog is busy, while any other job is running, or when the
            // active tab has nothing acceptable to add.
            builder.AddAttribute(257, "disabled", _busy || Jobs.IsBusy || ItemCount == 0);
            builder.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
            AddIcon(builder, 259, "plus", 14);
            builder.AddContent(262, " ");
            builder.AddContent(263, ItemCount == 0 ? "Add" : $"Add {ItemCount:N0} file(s)");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Rendered outside the modal markup. Its visibility comes from _picker, and the chosen
        // path, or null, returns through OnPicked.
        builder.OpenComponent<FolderPicker>(264);
        builder.AddComponentParameter(265, "Visible", _picker);
        builder.AddComponentParameter(266, "Title", "Copy files from");
        builder.AddComponentParameter(267, "StartPath", _folder);
        builder.AddComponentParameter(268, "OnClose", EventCallback.Factory.Create<string>(this, OnPicked));
        builder.CloseComponent();
    }

    /// <summary>An icon in its own region, so its place in the tree stays stable wherever it's used.</summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int? size = null)
    {
        // The region gives the icon's own sequence numbers a separate scope. Size is passed only
        // when given, so Icon keeps its default otherwise.
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        if (size is int s) builder.AddComponentParameter(2, "Size", s);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Subscribes so the job's status and progress trigger rerenders. Dispose removes the handler.
    /// </summary>
    protected override void OnInitialized() => Jobs.Changed += OnJob;
    public void Dispose()
    {
        Jobs.Changed -= OnJob;
        // Releases the reference the browser script holds for its callbacks.
        _self?.Dispose();
    }

    /// <summary>
    /// Hands the file input to the browser script after each render while
    /// the upload tab is showing, because the element can be a new one each
    /// time the dialog opens or the tab switches.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only the upload form has a file input, so in every other state there is nothing to
        // watch.
        if (!Visible || _tab != "pc" || _report is not null || _folders.Count == 0) return;

        // Created lazily on the first qualifying render and then kept, so repeated watch calls
        // pass the same reference.
        _self ??= DotNetObjectReference.Create(this);
        // Runs after every qualifying render, not only the first one, because the input element
        // may have been replaced.
        try { await JS.InvokeVoidAsync("prinotor.upload.watch", _fileInput, _self); }
        // The page went away. Nothing to do, and "the element isn't there" is
        // the normal way this lands during a reconnect.
        catch (JSException) { }
        catch (JSDisconnectedException) { }
    }

    /// <summary>
    /// Called from the browser when the user drops or chooses files.
    /// </summary>
    [JSInvokable]
    public Task Picked(List<PickedFile> files) => InvokeAsync(() =>
    {
        // Replaces the earlier list instead of adding to it, which is why choosing again changes
        // the selection.
        _error = null;
        _uploads = files;
        StateHasChanged();
    });

    /// <summary>
    /// Called from the browser while it is sending the files: which file it
    /// is on and how many bytes have gone so far.
    /// </summary>
    [JSInvokable]
    public Task Sending(int n, long done) => InvokeAsync(() =>
    {
        // Called often during a send. Each call updates the counters and asks for a render.
        _sendNo = n;
        _sendDone = done;
        StateHasChanged();
    });

    /// <summary>What changes while the files are on their way: how much of them there is.</summary>
    private string SendText
    {
        get
        {
            // Within the first two seconds, or before any bytes have gone, only "sent of total" is
            // shown, because the rate would be noise.
            string of = Format.Size(_sendDone) + " of " + Format.Size(_sendTotal);
            double seconds = _sendClock.Elapsed.TotalSeconds;
            if (seconds < 2 || _sendDone <= 0) return of;

            // Rate is bytes per elapsed second, and the time left is the remaining bytes divided
            // by that rate. For example, 40 MB sent in 10 s is 4 MB/s, and 80 MB still to go gives
            // 20 s.
            double rate = _sendDone / seconds;
            double left = (_sendTotal - _sendDone) / rate;
            of += " · " + Format.Size((long)rate) + "/s";
            // Under a second, no time is shown. Under a minute, it rounds up to 5 s steps, so 12 s
            // reads "about 15 s". From a minute up, it rounds up to whole minutes, so 130 s reads
            // "about 3 min".
            if (left >= 1)
                of += left < 60 ? $" · about {Math.Ceiling(left / 5) * 5:0} s left"
                                : $" · about {Math.Ceiling(left / 60):0} min left";
            return of;
        }
    }

    private async Task StopSendingAsync()
    {
        // Only asks the script to stop. Add learns the outcome from SendResult.Stopped when the
        // send call returns.
        try { await JS.InvokeVoidAsync("prinotor.upload.stop"); }
        catch (JSException) { }
        catch (JSDisconnectedException) { }
    }

    /// <summary>
    /// Changed may be raised off the renderer's context, so the rerender is queued through
    /// InvokeAsync.
    /// </summary>
    private void OnJob() => InvokeAsync(StateHasChanged);

    protected override void OnParametersSet()
    {
        // Resets only on the opening edge, so parameter updates while the dialog is open keep what
        // the user has entered.
        if (Visible && !_wasVisible) Open();
        _wasVisible = Visible;
    }

    private void Open()
    {
        // Only roots this library could live in, and only ones that are here
        // right now. A folder that's unplugged has nothing to add.
        _folders = Roots.Roots.Values
            .Where(r => r.Kind == Library && (Custom is null || r.LibraryId == Custom.Id) && Roots.IsOnline(r.Id))
            .OrderBy(r => r.Label).ToList();

        // The first root by label becomes the default, or 0 when the list is empty.
        _rootId = _folders.FirstOrDefault()?.Id ?? 0;
        // Reset on every opening, since the component stays alive between them
        _sub = "";
        _folder = "";
        _uploads = new();
        _found = null;
        _report = null;
        _error = null;
        _busy = false;
        // Loads suggestions for the default root once the rest of the state is reset.
        LoadSubfolders();
    }

    private LibraryRoot? Root => _folders.FirstOrDefault(r => r.Id == _rootId);

    private void PickRoot(ChangeEventArgs e)
    {
        // A value that doesn't parse keeps the current root. The suggestions are reloaded either
        // way.
        if (long.TryParse(e.Value?.ToString(), out long id)) _rootId = id;
        LoadSubfolders();
    }

    /// <summary>
    /// Existing subfolders, two levels deep, offered as suggestions. Read
    /// from the disk each time, so a folder made a moment ago is offered too.
    /// </summary>
    private void LoadSubfolders()
    {
        // Cleared first, so a missing root or a read error leaves no stale suggestions from
        // another root.
        _subfolders = new();
        var root = Root;
        if (root is null) return;
        try
        {
            // Skips hidden, system and reparse-point directories, and ignores unreadable ones
            // instead of failing on them.
            var options = new EnumerationOptions
            {
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
                IgnoreInaccessible = true,
            };
            // At most 200 top-level folders, each with up to 50 below it, so up to 200 + 200×50 =
            // 10,200 suggestions. Second-level entries are "Parent" and "Child" joined with the
            // platform separator.
            foreach (string d in Directory.EnumerateDirectories(root.Path, "*", options).Take(200))
            {
                _subfolders.Add(Path.GetFileName(d));
                foreach (string sub in Directory.EnumerateDirectories(d, "*", options).Take(50))
                    _subfolders.Add(Path.Combine(Path.GetFileName(d), Path.GetFileName(sub)));
            }
            // Sorted case-insensitively, so folders differing only in case sit together in the
            // list.
            _subfolders.Sort(StringComparer.CurrentCultureIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Where the files go, so nobody has to do the string themselves.</summary>
    private string DestinationText
    {
        get
        {
            var root = Root;
            if (root is null) return "";
            // An invalid subfolder shows the exception's message in place of a path. Add calls the
            // same method and stops with the same message.
            try { return ContentImporter.Destination(root, _sub); }
            catch (Exception ex) when (ex is IOException or ArgumentException) { return ex.Message; }
        }
    }

    /// <summary>The word for what this library holds, for the prompt.</summary>
    private string Things => Library switch
    {
        LibraryKind.PersonalMedia => "photos and videos",
        LibraryKind.Movies => "videos",
        LibraryKind.Music => "music",
        LibraryKind.Documents => "documents",
        _ => "files",
    };

    /// <summary>The kinds a library takes, in words rather than in the value.</summary>
    private string KindsText => Library switch
    {
        LibraryKind.PersonalMedia => "Photos, videos and documents",
        LibraryKind.Movies => "Video files",
        LibraryKind.Music => "Music files",
        LibraryKind.Documents => "PDFs, Word, Excel, PowerPoint and text",
        _ => "Photos, videos, music and documents",
    };

    /// <summary>
    /// Files from the last pick that this library accepts, judged by name only.
    /// </summary>
    private List<PickedFile> UploadOk =>
        _uploads.Where(f => ContentImporter.Accepts(Library, f.Name)).ToList();

    /// <summary>
    /// Counts items on the active tab only. Zero disables Add and leaves its label as plain "Add".
    /// </summary>
    private int ItemCount => _tab == "pc" ? UploadOk.Count : _found?.Items.Count ?? 0;

    private async Task OnPicked(string? path)
    {
        // The picker closes first. A null path means nothing was chosen, and the current folder
        // and results are kept.
        _picker = false;
        if (path is null) return;
        _folder = path;
        await LookInFolder();
    }

    private async Task LookInFolder()
    {
        _error = null;
        _found = null;
        // Trims spaces and then surrounding quotes, so a pasted quoted path works. An empty result
        // just leaves the results cleared.
        string folder = _folder.Trim().Trim('"');
        if (folder.Length == 0) return;

        // The options are copied before the await, so the scan uses the values from when it
        // started.
        bool include = _includeSub;
        bool keep = _keepStructure;

        // Every library's folder, so files already in a library aren't
        // picked up again
        var guarded = Roots.Roots.Values.Where(r => r.Kind != LibraryKind.Downloads).ToList();
        var reserved = Roots.ReservedPaths();

        try
        {
            // The scan is awaited through ViewerScope.Run, and _found is replaced only if it
            // succeeds.
            var found = await ViewerScope.Run(() =>
                ContentImporter.FromFolder(folder, include, Library, guarded, reserved, keep));
            _found = found;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            // These exception kinds become the shown message. Any other kind is not caught here.
            _error = ex.Message;
        }
    }

    private async Task Add()
    {
        var root = Root;
        if (root is null) return;

        string dest;
        // The destination is resolved before anything else, so an invalid subfolder stops Add
        // before any file is sent.
        try { dest = ContentImporter.Destination(root, _sub); }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            _error = ex.Message;
            return;
        }

        _busy = true;
        _error = null;

        string? ticket = null;
        List<ImportItem> items;
        try
        {
            if (_tab == "pc")
            {
                var pc = UploadOk;
                // Nothing acceptable was picked, so busy is undone and nothing is sent.
                if (pc.Count == 0) { _busy = false; return; }

                // Reserved before anything is sent, so these files arrive in
                // their own place
                ticket = Inbox.Open();
                SendResult done;
                int files = pc.Count;
                long total = pc.Sum(f => f.Size);
                _sending = true;
                _sendNo = 0;
                _sendCount = files;
                _sendDone = 0;
                _sendTotal = total;
                // State is set and rendered before the long call, so the progress view appears
                // right away.
                _sendClock = System.Diagnostics.Stopwatch.StartNew();
                StateHasChanged();
                try
                {
                    // Up to 24 hours, because sending a large photo library
                    // takes long. The browser ends it sooner when everything
                    // has gone or the user presses Stop.
                    done = await JS.InvokeAsync<SendResult>("prinotor.upload.send", TimeSpan.FromHours(24),
                        _fileInput, ticket, pc.Select(f => f.Index).ToArray(), _self);
                }
                catch (Exception ex) when (ex is JSException or JSDisconnectedException or OperationCanceledException)
                {
                    // A failed or cancelled send clears busy and shows the message. The outer
                    // finally still closes the ticket and clears the input.
                    _busy = false;
                    _error = ex.Message;
                    return;
                }
                finally
                {
                    // Runs on success and failure alike, so the Stop button never outlives the
                    // send.
                    _sending = false;
                }

                // What actually arrived under this ticket is what gets imported, not what was
                // picked.
                items = Inbox.Items(ticket);
                // Stopped with nothing arrived ends quietly. Stopped after some files arrived goes
                // on to import those.
                if (done.Stopped && items.Count == 0) { _busy = false; return; }

                if (done.Failed.Count > 0)
                    _error = $"{done.Failed.Count} file(s) didn't arrive (the connection dropped): " +
                             $"{string.Join(", ", done.Failed.Take(5))}. Add them again.";
            }
            else
            {
                // Uses the last scan, which the checkbox handlers rerun whenever an option
                // changes.
                items = _found?.Items ?? new();
            }

            // Nothing to import, whether from an empty inbox or an empty scan, so busy is undone
            // here.
            if (items.Count == 0) { _busy = false; return; }

            await ImportAsync(root, dest, items);
        }
        finally
        {
            // The browser keeps the chosen files in the input until it is
            // cleared, so clear it once they have been handled
            if (ticket is not null) Inbox.Close(ticket);
            if (_tab == "pc")
            {
                // On the device tab the selection is dropped after every attempt, including failed
                // ones, so the user chooses again.
                _uploads = new();
                try { await JS.InvokeVoidAsync("prinotor.upload.clear", _fileInput); }
                catch (JSException) { }
                catch (JSDisconnectedException) { }
            }
        }
    }

    private async Task ImportAsync(LibraryRoot root, string dest, List<ImportItem> items)
    {
        // Completed by the job body, so ImportAsync can wait for the work itself and not just for
        // TryStart.
        var done = new TaskCompletionSource();
        // Read before the job starts and reused for the rescan inside it.
        var reserved = Roots.ReservedPaths();

        Func<CancellationToken, Task> work = async ct =>
        {
            try
            {
                var report = await ContentImporter.ImportAsync(items, dest, Library,
                    (n, total, bytes, all, name) =>
                        Jobs.Report($"Adding {n:N0} of {total:N0} · {Format.Size(bytes)} of {Format.Size(all)}",
                            all > 0 ? (double)bytes / all : null),
                    ct);

                // Only if something actually arrived: an all-duplicates import
                // copied nothing and there is nothing new to look at
                if (report.Added > 0)
                {
                    Jobs.Report("Adding them to the library…");
                    // A quick scan of the root the files went into, followed by a registry reload.
                    new Prinotor.Core.Scanning.LibraryScanner(Catalog).Scan(root, null, ct, reserved,
                        Prinotor.Core.Scanning.ScanMode.Quick);
                    Roots.Reload();
                }

                // Set before the final report, so the done view has a summary when it is next
                // rendered.
                _report = report;
                Jobs.Report($"{Title}: {report.Summary}", null, done: true);
            }
            finally
            {
                // Completes on success and on exceptions alike, so the await on done never hangs.
                done.TrySetResult();
            }
        };

        bool started = Jobs.TryStart("Adding to " + Title, work);
        // Retries once a second, up to 1800 times, so about 30 minutes, before giving up with a
        // message.
        for (int wait = 0; !started && wait < 1800; wait++)
        {
            await Task.Delay(1000);
            started = Jobs.TryStart("Adding to " + Title, work);
        }
        if (!started)
        {
            _busy = false;
            _error = "Something else is running. Try again when it finishes.";
            return;
        }

        // Waits for the job body to end, which includes the copy, the rescan and the reload.
        await done.Task;
        _busy = false;
        // If no report was stored and the last job failed, its status text becomes the shown
        // error.
        if (_report is null && Jobs.LastFailed) _error = Jobs.Status;
    }

    /// <summary>
    /// Used by the backdrop and the X, which do nothing while busy. Cancel and Done call Close
    /// directly.
    /// </summary>
    private Task TryClose() => _busy ? Task.CompletedTask : Close();
    private Task Close() => OnClose.InvokeAsync();
}
