/*
 * Shows a full-screen dialog for the file held by EditorState, and renders nothing while no file
 * is set. When EditorState raises Changed with a file id not already open, the component opens an
 * EditSession through PhotoEditor; the preview, the paint canvas and the header buttons appear
 * only once that session exists. Every tool (filters, adjust, text, frame, undo, reset, save, and
 * the AI module's edits) runs through Do. Do allows one edit at a time, owns the busy, progress
 * and cancel state, and turns failures into a message in the tools panel. Dispose removes both
 * event subscriptions and closes any open session.
 */
using Prinotor.Core.Editing;
using Prinotor.Core.Licensing;
using Prinotor.Core.Model;
using Prinotor.Web.Modules;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// The photo editor: a big preview on the left, the tools on the right — here everything is visual,
/// no typing commands. The result is saved as a new file next to the original; the original isn't
/// changed. Undo and Reset live in the bar above the preview.
/// </summary>
public class EditorView : ComponentBase, IDisposable
{
    /// <summary>
    /// The framework sets these services before OnInitialized runs; the null! only quiets the
    /// nullability warning.
    /// </summary>
    [Inject] private LicenseService License { get; set; } = null!;
    [Inject] private ProfileSession Who { get; set; } = null!;
    [Inject] private ModuleSlots Slots { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private JobService Jobs { get; set; } = null!;
    [Inject] private ViewerState Viewer { get; set; } = null!;
    /// <summary>
    /// Opens, edits, saves and closes EditSessions; every change to the picture goes through this
    /// service.
    /// </summary>
    [Inject] private PhotoEditor Edits { get; set; } = null!;
    /// <summary>
    /// Holds the file being edited and raises Changed, which drives opening and resetting here.
    /// </summary>
    [Inject] private EditorState Editor { get; set; } = null!;

    /// <summary>
    /// Swatch choices for added text; the default _textColor is the first one, so a swatch starts
    /// selected.
    /// </summary>
    private static readonly string[] TextColors = ["#ffffff", "#111111", "#facc15", "#f472b6"];

    /// <summary>
    /// The open session; null while opening, after a failed open, or when nothing is being edited,
    /// and the undo, reset and save buttons and the canvas depend on it.
    /// </summary>
    private EditSession? _s;
    /// <summary>
    /// Id of the file a session was opened (or is being opened) for; it is set before the open is
    /// awaited, so a repeated Changed for the same file doesn't start a second open.
    /// </summary>
    private long? _openFor;
    private string? _error;                              // why there's no picture on the preview side
    /// <summary>The edit in progress (background remove, an AI change…); null when idle.</summary>
    private string? _busy;
    /// <summary>
    /// Message shown at the top of the tools panel; _flashBad styles it as an error.
    /// </summary>
    private string? _flash;
    private bool _flashBad;
    /// <summary>Progress 0–1 when the job says how far along it is; null = an unknown one.</summary>
    private double? _progress;
    /// <summary>Cancels <see cref="_busy"/>'s edit when the message has a Cancel button.</summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The copy made by the last successful save; it shows the "Open it" link and lets Close skip
    /// the confirm, and Do clears it whenever another edit starts.
    /// </summary>
    private MediaFile? _saved;
    /// <summary>
    /// Filled in by the element capture after the canvas renders, then handed to the paint script
    /// and to the AI module.
    /// </summary>
    private ElementReference _paint;
    /// <summary>
    /// Set by the AI module through PaintingChanged; it only adds the "painting" class to the
    /// canvas box.
    /// </summary>
    private bool _painting;
    /// <summary>
    /// Makes sure the paint script is attached once per session; Reset clears it so the next
    /// session's canvas is attached again.
    /// </summary>
    private bool _paintAttached;
    /// <summary>
    /// Slider values from -50 to 50, turned into fractions only when Apply is pressed.
    /// </summary>
    private int _bright;
    private int _contrast;
    private bool _showModels;
    /// <summary>
    /// The text to add, capped at 80 characters by the input's maxlength.
    /// </summary>
    private string _text = "";
    private TextPlacement _place = TextPlacement.Bottom;
    private string _textColor = "#ffffff";

    /// <summary>
    /// Sequence numbers are fixed constants per source position, which the Blazor diff relies on;
    /// loops reuse the same numbers for each item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var f = Editor.File;
        if (f is not null)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "editor");
            __builder.AddAttribute(2, "role", "dialog");
            __builder.AddAttribute(3, "aria-label", "Edit photo");
            __builder.OpenElement(4, "header");
            __builder.AddAttribute(5, "class", "editor-head");
            __builder.OpenComponent<Icon>(6);
            __builder.AddComponentParameter(7, "Name", "sparkles");
            __builder.AddComponentParameter(8, "Size", 18);
            __builder.CloseComponent();
            __builder.AddMarkupContent(9, "\n            ");
            __builder.OpenElement(10, "strong");
            __builder.AddAttribute(11, "class", "ellipsis-inline");
            __builder.AddMarkupContent(12, "Edit · ");
            __builder.AddContent(13, f.FileName);
            __builder.CloseElement();
            __builder.AddMarkupContent(14, "\n            <span class=\"spacer\"></span>");
            // The session buttons exist only while a session is open; each one is also disabled
            // while an edit is running.
            if (_s is not null)
            {
                __builder.OpenElement(15, "button");
                __builder.AddAttribute(16, "class", "btn small");
                // Undo follows the session's own history, so it stays disabled until at least one
                // change can be taken back.
                __builder.AddAttribute(17, "disabled", !_s.CanUndo || _busy is not null);
                __builder.AddAttribute(18, "title", "Undo the last change");
                __builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UndoAsync));
                __builder.OpenComponent<Icon>(20);
                __builder.AddComponentParameter(21, "Name", "undo");
                __builder.AddComponentParameter(22, "Size", 14);
                __builder.CloseComponent();
                __builder.AddContent(23, " Undo");
                __builder.CloseElement();
                __builder.AddMarkupContent(24, "\n                ");
                __builder.OpenElement(25, "button");
                __builder.AddAttribute(26, "class", "btn small");
                __builder.AddAttribute(27, "disabled", !_s.Changed || _busy is not null);
                __builder.AddAttribute(28, "title", "Back to the original");
                __builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
                __builder.OpenComponent<Icon>(30);
                __builder.AddComponentParameter(31, "Name", "refresh");
                __builder.AddComponentParameter(32, "Size", 14);
                __builder.CloseComponent();
                __builder.AddContent(33, " Reset");
                __builder.CloseElement();
                __builder.AddMarkupContent(34, "\n                ");
                __builder.OpenElement(35, "button");
                __builder.AddAttribute(36, "class", "btn small primary");
                __builder.AddAttribute(37, "disabled", !_s.Changed || _busy is not null);
                __builder.AddAttribute(38, "title", "Save as a new file next to the original (the original isn't changed)");
                __builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                __builder.OpenComponent<Icon>(40);
                __builder.AddComponentParameter(41, "Name", "check");
                __builder.AddComponentParameter(42, "Size", 14);
                __builder.CloseComponent();
                __builder.AddContent(43, " Save as copy");
                __builder.CloseElement();
            }
            // The models toggle appears only when some module has registered content for the
            // "editor.models" slot.
            if (Slots.Get("editor.models").Count > 0)
            {
                __builder.OpenElement(44, "button");
                __builder.AddAttribute(45, "class", "icon-btn ask-models-toggle " + (_showModels ? "active" : ""));
                __builder.AddAttribute(46, "type", "button");
                __builder.AddAttribute(47, "title", _showModels ? "Hide the AI models" : "AI models for pictures and chat");
                __builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showModels = !_showModels));
                __builder.OpenComponent<Icon>(49);
                __builder.AddComponentParameter(50, "Name", "sliders");
                __builder.AddComponentParameter(51, "Size", 18);
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            __builder.OpenElement(52, "button");
            __builder.AddAttribute(53, "class", "icon-btn");
            __builder.AddAttribute(54, "title", "Close (your unsaved changes are dropped)");
            __builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            __builder.OpenComponent<Icon>(56);
            __builder.AddComponentParameter(57, "Name", "x");
            __builder.AddComponentParameter(58, "Size", 20);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(59, "\n\n        ");
            __builder.OpenElement(60, "div");
            __builder.AddAttribute(61, "class", "editor-body");
            __builder.OpenElement(62, "div");
            __builder.AddAttribute(63, "class", "editor-stage");
            // Until the session opens, the stage shows the open error or "Opening…".
            if (_s is null)
            {
                __builder.OpenElement(64, "div");
                __builder.AddAttribute(65, "class", "viewer-msg");
                __builder.AddContent(66, _error ?? "Opening…");
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(67, "div");
                __builder.AddAttribute(68, "class", "editor-canvas " + (_painting ? "painting" : ""));
                // Matching the box to the current picture's shape keeps the paint canvas over the
                // image; a 4000×3000 picture gives "aspect-ratio:4000 / 3000".
                __builder.AddAttribute(69, "style", "aspect-ratio:" + _s.Current.Width.ToString() + " / " + _s.Current.Height.ToString());
                __builder.OpenElement(70, "img");
                // The v= query carries the session Version, so a new Version yields a new URL and
                // the browser fetches the preview again instead of reusing the cached one.
                __builder.AddAttribute(71, "src", "/media/edit/" + _s.Id.ToString() + "/preview?v=" + _s.Version.ToString());
                __builder.AddAttribute(72, "alt", f.FileName);
                __builder.AddAttribute(73, "draggable", "false");
                __builder.CloseElement();
                __builder.AddMarkupContent(74, "\n                        ");
                __builder.OpenElement(75, "canvas");
                __builder.AddAttribute(76, "class", "editor-paint");
                // The reference is only valid after this render has been applied, which is why
                // attaching happens in OnAfterRenderAsync.
                __builder.AddElementReferenceCapture(77, value => _paint = value);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            if (_busy is not null)
            {
                __builder.OpenElement(78, "div");
                __builder.AddAttribute(79, "class", "editor-busy");
                __builder.OpenComponent<Icon>(80);
                __builder.AddComponentParameter(81, "Name", "spinner");
                __builder.AddComponentParameter(82, "Size", 22);
                __builder.AddComponentParameter(83, "Class", "spin");
                __builder.CloseComponent();
                __builder.AddMarkupContent(84, "\n                        ");
                __builder.OpenElement(85, "span");
                __builder.AddContent(86, _busy);
                __builder.CloseElement();
                // With a known progress, the bar width is the truncated percentage: 0.376 becomes
                // "width:37%".
                if (_progress is { } p)
                {
                    __builder.OpenElement(87, "span");
                    __builder.AddAttribute(88, "class", "editor-bar");
                    __builder.OpenElement(89, "span");
                    __builder.AddAttribute(90, "style", "width:" + ((int)(p * 100)).ToString() + "%");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // The lambda uses _cts? because the edit may have finished and cleared it before
                // the click arrives.
                if (_cts is not null)
                {
                    __builder.OpenElement(91, "button");
                    __builder.AddAttribute(92, "class", "btn small");
                    __builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _cts?.Cancel()));
                    __builder.AddContent(94, "Cancel");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(95, "\n\n            ");
            __builder.OpenElement(96, "aside");
            __builder.AddAttribute(97, "class", "editor-tools");
            if (_flash is not null)
            {
                __builder.OpenElement(98, "div");
                __builder.AddAttribute(99, "class", "editor-flash " + (_flashBad ? "bad" : ""));
                __builder.OpenElement(100, "span");
                __builder.AddContent(101, _flash);
                __builder.CloseElement();
                // The "Open it" link is offered only when the message belongs to a save.
                if (_saved is not null)
                {
                    __builder.OpenElement(102, "button");
                    __builder.AddAttribute(103, "class", "link-btn small");
                    __builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSaved));
                    __builder.AddContent(105, "Open it");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            if (_showModels)
            {
                __builder.OpenElement(106, "div");
                __builder.AddAttribute(107, "class", "editor-models");
                __builder.OpenComponent<ModuleSlot>(108);
                __builder.AddComponentParameter(109, "Name", "editor.models");
                // The models module gets a callback to make the editor render again after it
                // changes something.
                __builder.AddComponentParameter(110, "Parameters", new Dictionary<string, object?>
                {
                    ["Changed"] = EventCallback.Factory.Create(this, () => StateHasChanged())
                });
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            // Tools are usable only with an open session and no edit running.
            var idle = _s is not null && _busy is null;
            // Without the AI editing licence, a compact upgrade gate replaces the AI tools.
            if (License.Has(Feature.AiEditing))
            {
                __builder.OpenComponent<ModuleSlot>(111);
                __builder.AddComponentParameter(112, "Name", "editor.ai");
                // The AI module receives Do, Progress, Token and ShowFlash, so its edits share the
                // one-at-a-time gate, the bar, the Cancel button and the messages; Paint is
                // whatever _paint holds at this render, so a later render carries the captured
                // canvas.
                __builder.AddComponentParameter(113, "Parameters", new Dictionary<string, object?>
                {
                    ["Session"] = _s,
                    ["Idle"] = idle,
                    ["Paint"] = _paint,
                    ["Do"] = new Func<Func<EditSession, Task>, string?, bool, Task>(Do),
                    ["Progress"] = new Func<IProgress<double>>(Progress),
                    ["Token"] = new Func<CancellationToken>(Token),
                    ["Flash"] = new Action<string, bool>(ShowFlash),
                    ["PaintingChanged"] = new Action<bool>(painting => { _painting = painting; StateHasChanged(); })
                });
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenComponent<PremiumGate>(114);
                __builder.AddComponentParameter(115, "Feature", Feature.AiEditing);
                __builder.AddComponentParameter(116, "Compact", true);
                __builder.CloseComponent();
            }

            __builder.OpenElement(117, "section");
            __builder.AddMarkupContent(118, "<h3>Look</h3>\n                    ");
            __builder.OpenElement(119, "div");
            __builder.AddAttribute(120, "class", "filter-chips");
            // One chip per PhotoFilter value; each chip's handler keeps its own filter, because
            // the foreach variable is a new one on each pass.
            foreach (var filter in Enum.GetValues<PhotoFilter>())
            {
                __builder.OpenElement(121, "button");
                __builder.AddAttribute(122, "class", "pick-chip");
                __builder.AddAttribute(123, "disabled", !idle);
                __builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do(s => Edits.ApplyFilterAsync(s, filter), null)));
                __builder.AddContent(125, PhotoEditor.Label(filter));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(126, "\n                    ");
            __builder.OpenElement(127, "label");
            __builder.AddAttribute(128, "class", "editor-slider");
            __builder.AddContent(129, "Brightness ");
            __builder.OpenElement(130, "input");
            __builder.AddAttribute(131, "type", "range");
            __builder.AddAttribute(132, "min", "-50");
            __builder.AddAttribute(133, "max", "50");
            __builder.AddAttribute(134, "value", BindConverter.FormatValue(_bright));
            // The binder fires on change rather than on input, so the field updates when the
            // slider is released; nothing is applied until Apply.
            __builder.AddAttribute(135, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _bright = value, _bright));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(136, "\n                    ");
            __builder.OpenElement(137, "label");
            __builder.AddAttribute(138, "class", "editor-slider");
            __builder.AddContent(139, "Contrast ");
            __builder.OpenElement(140, "input");
            __builder.AddAttribute(141, "type", "range");
            __builder.AddAttribute(142, "min", "-50");
            __builder.AddAttribute(143, "max", "50");
            __builder.AddAttribute(144, "value", BindConverter.FormatValue(_contrast));
            __builder.AddAttribute(145, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _contrast = value, _contrast));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(146, "\n                    ");
            __builder.OpenElement(147, "button");
            __builder.AddAttribute(148, "class", "btn small");
            // Apply stays disabled when both sliders are at zero, since there is nothing to
            // change.
            __builder.AddAttribute(149, "disabled", !idle || (_bright == 0 && _contrast == 0));
            __builder.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyAdjust));
            __builder.AddContent(151, "Apply");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(152, "\n\n                ");

            __builder.OpenElement(153, "section");
            __builder.AddMarkupContent(154, "<h3>Text</h3>\n                    ");
            __builder.OpenElement(155, "input");
            __builder.AddAttribute(156, "class", "editor-input");
            __builder.AddAttribute(157, "placeholder", "Happy birthday!");
            __builder.AddAttribute(158, "maxlength", "80");
            __builder.AddAttribute(159, "value", BindConverter.FormatValue(_text));
            // oninput updates _text on every keystroke, so the Add text button enables as soon as
            // non-blank text is typed.
            __builder.AddAttribute(160, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _text = value, _text));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(161, "\n                    ");
            __builder.OpenElement(162, "div");
            __builder.AddAttribute(163, "class", "editor-row");
            __builder.OpenElement(164, "div");
            __builder.AddAttribute(165, "class", "segmented small");
            // Placement buttons only change the pending choice, so they are never disabled, and
            // each one shows the enum name.
            foreach (var pl in Enum.GetValues<TextPlacement>())
            {
                __builder.OpenElement(166, "button");
                __builder.AddAttribute(167, "class", _place == pl ? "active" : "");
                __builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _place = pl));
                __builder.AddContent(169, pl);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            foreach (var c in TextColors)
            {
                __builder.OpenElement(170, "button");
                __builder.AddAttribute(171, "class", "swatch small " + (_textColor == c ? "on" : ""));
                __builder.AddAttribute(172, "style", "--sw:" + c);
                __builder.AddAttribute(173, "title", c);
                __builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _textColor = c));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(175, "\n                    ");
            __builder.OpenElement(176, "button");
            __builder.AddAttribute(177, "class", "btn small");
            __builder.AddAttribute(178, "disabled", !idle || string.IsNullOrWhiteSpace(_text));
            __builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddText));
            __builder.AddContent(180, "Add text");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(181, "\n\n                ");

            __builder.OpenElement(182, "section");
            __builder.AddMarkupContent(183, "<h3>Frame</h3>\n                    ");
            __builder.OpenElement(184, "div");
            __builder.AddAttribute(185, "class", "filter-chips");
            // Only these three frame styles are offered as chips.
            foreach (var fr in new[] { FrameStyle.Thin, FrameStyle.Medium, FrameStyle.Thick })
            {
                __builder.OpenElement(186, "button");
                __builder.AddAttribute(187, "class", "pick-chip");
                __builder.AddAttribute(188, "disabled", !idle);
                __builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do(s => Edits.FrameAsync(s, fr), null)));
                __builder.AddContent(190, fr);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();

            // The list of applied changes appears only when the session has at least one step.
            if (_s is { Steps.Count: > 0 })
            {
                __builder.OpenElement(191, "section");
                __builder.AddAttribute(192, "class", "editor-steps");
                __builder.AddMarkupContent(193, "<h3>Changes</h3>\n                        ");
                __builder.OpenElement(194, "ol");
                foreach (var s in _s.Steps)
                {
                    __builder.OpenElement(195, "li");
                    __builder.AddContent(196, s);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Both subscriptions are removed in Dispose; nothing opens until EditorState raises Changed.
    /// </summary>
    protected override void OnInitialized()
    {
        Editor.Changed += OnEditorChanged;
        Jobs.Changed += OnJob;
    }

    /// <summary>
    /// Job events can arrive off the render context, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnJob() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// A different file opens a new session, and a cleared file tears the current one down; the
    /// final re-render shows either result.
    /// </summary>
    private void OnEditorChanged() => InvokeAsync(async () =>
    {
        if (Editor.File is { } f && f.Id != _openFor) await OpenAsync(f);
        if (Editor.File is null) Reset();
        StateHasChanged();
    });

    /// <summary>Back to nothing to edit; discards any session still open.</summary>
    private void Reset()
    {
        if (_s is not null) Edits.Close(_s);
        _cts?.Cancel();
        _s = null; _openFor = null; _error = null; _busy = null; _flash = null; _saved = null;
        _painting = false; _paintAttached = false;
        _text = ""; _bright = _contrast = 0;
    }

    /// <summary>
    /// Reset closes the previous session first, then "Opening…" is rendered before the awaited
    /// open; an InvalidOperationException becomes the stage message, and any other exception
    /// propagates.
    /// </summary>
    private async Task OpenAsync(MediaFile f)
    {
        Reset();
        _openFor = f.Id;
        StateHasChanged();
        try { _s = await Edits.OpenAsync(f); }
        catch (InvalidOperationException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// The paint canvas only exists once a session is open, so the first render that has it hands it
    /// to the page's paint script, once per opened session.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag is set before the JS call is awaited, so a render that happens during the call
        // doesn't attach a second time.
        if (_s is not null && !_paintAttached)
        {
            _paintAttached = true;
            await JS.InvokeVoidAsync("prinotor.paintAttach", _paint);
        }
    }

    /// <summary>The running edit's cancellation token; <see cref="CancellationToken.None"/> when none is running.</summary>
    private CancellationToken Token() => _cts?.Token ?? CancellationToken.None;

    /// <summary>Runs one edit: busy state, one re-render when it ends, a tidy message if it trips.</summary>
    /// <param name="progress">Whether the edit reports how far along it is (0–1) for a bar; others show "Working…".</param>
    private async Task Do(Func<EditSession, Task> edit, string? busy, bool progress = false)
    {
        // The session is copied to a local, so the edit runs on the session it started with even
        // if _s changes meanwhile.
        var s = _s;
        if (s is null || _busy is not null) return;        // one edit at a time
        // Any earlier message and saved link are cleared; progress starts at 0 to show a bar, or
        // null to show only the spinner.
        _flash = null; _saved = null; _flashBad = false; _busy = busy ?? "Working…"; _progress = progress ? 0 : null;
        // Each edit gets its own token source, kept in a local so the finally disposes this edit's
        // source and not a newer one.
        var cts = _cts = new CancellationTokenSource();
        // The busy state is rendered before the edit is awaited, so buttons disable and the
        // spinner shows straight away.
        StateHasChanged();
        // A cancelled edit ends with a neutral "Stopped."; an InvalidOperationException shows its
        // message as an error; other exceptions propagate after the finally runs.
        try { await edit(s); }
        catch (OperationCanceledException) { _flash = "Stopped."; }
        catch (InvalidOperationException ex) { _flash = ex.Message; _flashBad = true; }
        finally
        {
            cts.Dispose();
            // The busy state is cleared only if _cts is still this edit's: if Reset cleared _busy
            // and a new edit started, the old edit's ending must not wipe the new one's state.
            if (_cts == cts) { _busy = null; _progress = null; _cts = null; }
            StateHasChanged();
        }
    }

    /// <summary>The progress reporter handed to an edit: each step repaints the bar.</summary>
    private IProgress<double> Progress() => new Progress<double>(p => { _progress = p; InvokeAsync(StateHasChanged); });

    /// <summary>A message from an edit started elsewhere (a brush stroke drawn on the editor's canvas).</summary>
    private void ShowFlash(string message, bool bad)
    {
        // The message stays until the next edit starts or the editor resets.
        _flash = message; _flashBad = bad;
        InvokeAsync(StateHasChanged);
    }

    private async Task ApplyAdjust()
    {
        // Slider values become fractions before the edit: 25 and -50 give 0.25 and -0.5.
        var (b, c) = (_bright / 100f, _contrast / 100f);
        await Do(s => Edits.AdjustAsync(s, b, c), null);
        // Both sliders go back to zero after Do returns, whether the edit succeeded, failed, or
        // was skipped because another edit was running.
        _bright = _contrast = 0;
    }

    private Task AddText()
    {
        // The text and colour are captured when the button is pressed; a colour that Rgb.Parse
        // can't read falls back to white, and the text box isn't cleared afterwards.
        var text = _text;
        var color = Rgb.Parse(_textColor) ?? new Rgb(255, 255, 255);
        return Do(s => Edits.AddTextAsync(s, text, _place, color), null);
    }

    /// <summary>
    /// Undo and Reset go through Do so they are blocked while another edit runs and any failure
    /// shows as a message; both finish synchronously.
    /// </summary>
    private Task UndoAsync() => Do(s => { Edits.Undo(s); return Task.CompletedTask; }, null);
    private Task ResetAsync() => Do(s => { Edits.Reset(s); return Task.CompletedTask; }, null);

    private async Task SaveAsync()
    {
        MediaFile? saved = null;
        // saved is set only inside the edit, so it stays null when the save fails, is cancelled,
        // or Do skips it; the success message is set after Do's own render and shows when the
        // click's handler re-renders.
        await Do(async s => saved = await Edits.SaveAsync(s), "Saving…");
        if (saved is not null) { _saved = saved; _flash = $"Saved as “{saved.FileName}” next to the original."; }
    }

    private void OpenSaved()
    {
        // Only a file from the last save can be opened this way.
        if (_saved is not { } f) return;
        // The editor closes first, then the viewer opens on a one-item list holding the new copy.
        Editor.Close();
        Viewer.Open([f], f);
    }

    private async Task CloseAsync()
    {
        // The confirm is asked only for unsaved changes: a save followed by another edit clears
        // _saved, so the question returns.
        if (_s is { Changed: true } && _saved is null &&
            !await JS.InvokeAsync<bool>("confirm", "Close without saving? Your changes will be lost.")) return;
        Editor.Close();
    }

    /// <summary>
    /// Unsubscribing stops the services from calling back into a disposed component; the open
    /// session is closed, and any running edit is cancelled.
    /// </summary>
    public void Dispose()
    {
        Editor.Changed -= OnEditorChanged;
        Jobs.Changed -= OnJob;
        if (_s is not null) Edits.Close(_s);
        _cts?.Cancel();
    }
}
