/*
 * Renders three cards of AI photo tools (describe a change, background, add something where
 * painted) by writing the render tree by hand, and picks each card's form from what Edits reports
 * as installed: a download offer or the working controls. Every whole-picture edit goes through
 * Run into the page's Do delegate as a function of the session, a busy message and whether a
 * progress bar is shown. Prompt-driven actions first pass their text through PromptGuard.Check and
 * flash its message instead of running when it returns one. Model downloads go to
 * JobService.TryStart as background jobs reporting byte progress. Paint state lives both here and
 * in the page script, reached through the Paint element by JS interop; GenerateFill reads the
 * strokes back before running and clears them afterwards.
 */
using Prinotor.Core.Editing;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Premium.Ask;

// The AI tools of the photo editor: describe a change, remove, blur or replace the background, and add something
// where it is painted. A tool whose model isn't there yet offers its one-time download instead, run as a background job.
//
// The whole-picture tools run as one job through Do and are greyed out unless Idle. The Add card's paint tools draw
// in the page script.
public class AiEditTools : ComponentBase
{
    // Idle is "no job is running", and Session is the open picture (null before one is).
    [Parameter] public EditSession? Session { get; set; }
    [Parameter] public bool Idle { get; set; }

    // The "Add with AI" paint layer on the picture, drawn by the page script.
    [Parameter] public ElementReference Paint { get; set; }

    // The page's tools. Do(edit, busyMessage, progress) runs one whole-picture job; Progress() is the progress bar a
    // generating job fills; Token() is that job's cancel button; Flash(message, isError) prints a line;
    // PaintingChanged(bool) tells the page whether painting is on.
    [Parameter] public Func<Func<EditSession, Task>, string, bool, Task> Do { get; set; } = null!;
    /// <summary>
    /// Progress and Token are called inside the edit lambdas handed to Run, so each call happens
    /// when Do invokes the edit, not when the button is drawn or clicked.
    /// </summary>
    [Parameter] public Func<IProgress<double>> Progress { get; set; } = null!;
    [Parameter] public Func<CancellationToken> Token { get; set; } = null!;
    [Parameter] public Action<string, bool> Flash { get; set; } = null!;
    [Parameter] public Action<bool> PaintingChanged { get; set; } = null!;

    /// <summary>
    /// Used only for the paint layer calls under the "prinotor" script namespace, each passing the
    /// Paint element so the script knows which layer to act on.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Holds the download jobs; its IsBusy gates the download buttons, separately from Idle, which
    /// gates the edit buttons.
    /// </summary>
    [Inject] private JobService Jobs { get; set; } = null!;
    /// <summary>
    /// Supplies the installed-model status, the preferred picture model, download sizes, the
    /// install calls and every edit operation run here.
    /// </summary>
    [Inject] private AiPhotoEdits Edits { get; set; } = null!;

    // The type-a-change prompts for the new background, the painted addition and the instruct box.
    private string _bgPrompt = "";
    /// <summary>
    /// Each prompt field keeps its text across renders and is read by its submit handler; none of
    /// the handlers shown clears it after a run.
    /// </summary>
    private string _fillPrompt = "";
    private string _instruction = "";
    /// <summary>
    /// Brush size from the 1 to 10 slider; it is sent to the script divided by 100, so the starting
    /// 4 becomes 0.04.
    /// </summary>
    private int _brush = 4;
    /// <summary>
    /// Whether the paint layer takes strokes; each change is passed to the page through
    /// PaintingChanged and to the script through paintSet.
    /// </summary>
    private bool _painting;
    // The strength picked for a model that repaints the picture; null uses that model's default.
    private float? _strength;

    /// <summary>
    /// Reads the status and the preferred model once, so all three cards draw from the same
    /// snapshot. The cards use fixed, separate sequence ranges (0 to 88, 90 to 158, 160 to 239)
    /// with 89 and 159 as separators; the renderer diffs by sequence number, so a number must stay
    /// unique and stay with the same source position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var status = Edits.AiStatus;
        var model = Edits.Ai.Preferred;
        RenderDescribe(builder, model);
        // Fixed whitespace between cards, matching what markup would produce.
        builder.AddMarkupContent(89, "\n\n");
        RenderBackground(builder, status);
        builder.AddMarkupContent(159, "\n\n");
        RenderAdd(builder, status);
    }

    /// <summary>
    /// Uses three sequence numbers, seq to seq + 2, so a caller skips three after it: AddIcon at 3
    /// puts the following text at 6.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    // The "Describe a change" card: the download for the picked model when it isn't there, the instruct box when it is.
    private void RenderDescribe(RenderTreeBuilder b, ImageModel model)
    {
        // OpenAI runs in the cloud; every other model is labelled local in the heading.
        var openai = model == ImageModel.OpenAI;
        // True for the two models that follow written instructions; any other model repaints the
        // whole picture and gets the strength picker instead.
        var instructs = openai || model == ImageModel.Klein;

        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "editor-describe");
        b.OpenElement(2, "h3");
        AddIcon(b, 3, "sparkles", 14);
        b.AddContent(6, " Describe a change ");
        b.OpenElement(7, "span");
        b.AddAttribute(8, "class", "muted small");
        b.AddMarkupContent(9, "· ");
        b.AddContent(10, PhotoAi.Name(model));
        b.AddContent(11, ", ");
        b.AddContent(12, openai ? "cloud" : "local");
        b.CloseElement();
        b.CloseElement();

        // When the model isn't ready, the card shows only a per-model setup hint and no prompt,
        // which is why Instruct never has to check readiness itself.
        if (!Edits.Ai.IsReady(model))
        {
            if (openai)
            {
                // For OpenAI, not ready means no API key is saved; there is nothing to download,
                // so no button is drawn.
                b.AddMarkupContent(13, "<p class=\"muted small\">Pictures are set to OpenAI, but no OpenAI API key is saved. Add one in Settings › AI models › Cloud AI, or pick a picture model on this PC with the sliders button above.</p>");
            }
            else if (instructs)
            {
                b.OpenElement(14, "p");
                b.AddAttribute(15, "class", "muted small");
                b.AddMarkupContent(16, "Say what to change and the AI does it: “make it winter”, “add a party hat to the dog”, “turn it into a watercolor”. One-time download of FLUX.2 klein (");
                // The download size comes from Edits and is formatted for display, so the text
                // follows whatever size Edits reports.
                b.AddContent(17, Format.Size(Edits.Ai.KleinDownloadBytes));
                b.AddContent(18, "); about 25 seconds a picture on your graphics card.");
                b.CloseElement();
                b.AddMarkupContent(19, "\n            ");
                b.OpenElement(20, "button");
                b.AddAttribute(21, "class", "btn small");
                // Gated by Jobs.IsBusy rather than Idle, so a running download disables the other
                // download buttons while edits stay governed by the page.
                b.AddAttribute(22, "disabled", Jobs.IsBusy);
                b.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallKlein));
                AddIcon(b, 24, "download", 14);
                b.AddContent(27, " Download FLUX.2 klein");
                b.CloseElement();
            }
            else if (model == ImageModel.Sd15)
            {
                b.OpenElement(28, "p");
                b.AddAttribute(29, "class", "muted small");
                b.AddContent(30, "SD 1.5 isn't downloaded yet (");
                // SD 1.5 shows the image generator's size and runs InstallGenerator, the same
                // download the Add card offers, so installing either readies both.
                b.AddContent(31, Format.Size(Edits.Ai.GeneratorDownloadBytes));
                b.AddContent(32, ", one time).");
                b.CloseElement();
                b.AddMarkupContent(33, "\n            ");
                b.OpenElement(34, "button");
                b.AddAttribute(35, "class", "btn small");
                b.AddAttribute(36, "disabled", Jobs.IsBusy);
                b.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallGenerator));
                AddIcon(b, 38, "download", 14);
                b.AddContent(41, " Download SD 1.5");
                b.CloseElement();
            }
            else
            {
                // Reached for any model that is neither OpenAI, Klein nor Sd15; it only tells the
                // user which files are expected, with no download.
                b.AddMarkupContent(42, "<p class=\"muted small\">DreamShaper 8 isn't set up on this PC: it needs <span class=\"mono\">models\\dreamshaper8\\DreamShaper_8_pruned.safetensors</span> and the CUDA generator in <span class=\"mono\">tools\\sdcpp-cuda</span>. Pick another model with the sliders button above.</p>");
            }
        }
        else
        {
            b.OpenElement(43, "form");
            b.AddAttribute(44, "class", "editor-prompt");
            // Submitting the form, by button or by Enter in the field, runs Instruct.
            b.AddAttribute(45, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Instruct));
            b.OpenElement(46, "input");
            b.AddAttribute(47, "placeholder", instructs
                ? "e.g. make it winter, add a party hat to the dog"
                : "Describe the result, e.g. snowy winter scene, oil painting");
            b.AddAttribute(48, "disabled", !Idle);
            // A value attribute plus an oninput binder gives two-way binding that updates on every
            // keystroke rather than on change.
            b.AddAttribute(49, "value", BindConverter.FormatValue(_instruction));
            b.AddAttribute(50, "oninput", EventCallback.Factory.CreateBinder(this, v => _instruction = v, _instruction));
            // Tells the renderer the browser changes this input's value attribute, so diffing
            // compares against what the user typed.
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.AddMarkupContent(51, "\n            ");
            b.OpenElement(52, "button");
            b.AddAttribute(53, "class", "btn small primary");
            b.AddAttribute(54, "type", "submit");
            // The Change button also needs non-blank text, so whitespace alone cannot be submitted
            // with it.
            b.AddAttribute(55, "disabled", !Idle || string.IsNullOrWhiteSpace(_instruction));
            AddIcon(b, 56, "sparkles", 13);
            b.AddContent(59, " Change");
            b.CloseElement();
            b.CloseElement();

            // The cloud model gets a note that the photo leaves the PC and what a change costs.
            if (openai)
            {
                b.OpenElement(60, "p");
                b.AddAttribute(61, "class", "muted small");
                AddIcon(b, 62, "cloud", 12);
                b.AddContent(65, " This photo is sent to OpenAI to make the change (");
                b.AddContent(66, "about 4 to 8 cents a picture");
                b.AddContent(67, ", billed to your OpenAI account). The new copy is saved here; the original isn't touched.");
                b.CloseElement();
            }
            else if (instructs)
            {
                // Instruction models redraw the whole frame, so this note points local single-spot
                // changes to the Add card.
                b.AddMarkupContent(68, "<p class=\"muted small\">It redraws the picture, so small details can shift. To change only one spot, paint it under “Add with AI”.</p>");
            }
            else
            {
                // Example: with nothing picked, current is DefaultStrength(model), and the button
                // whose value equals it is marked active. _strength is one field for all models,
                // so a pick carries over when the preferred model changes; if the default matches
                // none of the Strengths values, no button is active.
                var current = _strength ?? AiPhotoEdits.DefaultStrength(model);
                b.OpenElement(69, "div");
                b.AddAttribute(70, "class", "editor-strength");
                b.AddMarkupContent(71, "<span class=\"muted small\">How much to change</span>\n                ");
                b.OpenElement(72, "div");
                b.AddAttribute(73, "class", "segmented");
                b.AddAttribute(74, "role", "radiogroup");
                // Each entry gives a button label, the strength value it sets and a tooltip hint.
                foreach (var (label, value, hint) in AiPhotoEdits.Strengths)
                {
                    var picked = value;
                    b.OpenElement(75, "button");
                    b.AddAttribute(76, "type", "button");
                    b.AddAttribute(77, "role", "radio");
                    // Each button tells assistive technology whether it is the picked one, in step
                    // with the active class below.
                    b.AddAttribute(78, "aria-checked", current == picked);
                    b.AddAttribute(79, "class", current == picked ? "active" : "");
                    b.AddAttribute(80, "title", hint);
                    b.AddAttribute(81, "disabled", !Idle);
                    // Clicking only stores the value; the event callback re-renders the component,
                    // which moves the active mark, and Instruct reads it when the change runs.
                    b.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _strength = picked; }));
                    b.AddContent(83, label);
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(84, "\n            ");
                b.OpenElement(85, "p");
                b.AddAttribute(86, "class", "muted small");
                b.AddContent(87, PhotoAi.Name(model));
                // The model name is inserted before this fixed text, so the sentence reads
                // correctly for any repaint model.
                b.AddMarkupContent(88, " repaints the whole picture towards what you describe, keeping its layout. It doesn't follow instructions like “add a dog”: for that, pick FLUX.2 klein, or paint the spot under “Add with AI”.");
                b.CloseElement();
            }
        }
        b.CloseElement();
    }

    // The "Background" card: the download when the background model is missing, else remove, blur, colours,
    // gradients and, when a picture model is there, a generated background.
    private void RenderBackground(RenderTreeBuilder b, PhotoAiStatus status)
    {
        b.OpenElement(90, "section");
        b.OpenElement(91, "h3");
        AddIcon(b, 92, "image", 14);
        b.AddContent(95, " Background ");
        b.AddMarkupContent(96, "<span class=\"muted small\">· local AI</span>");
        b.CloseElement();

        // Without the background model only the download offer shows; the remove, blur, colour and
        // generated-background controls all need it.
        if (!status.Background)
        {
            b.OpenElement(97, "p");
            b.AddAttribute(98, "class", "muted small");
            b.AddContent(99, "Remove or replace the background in one click. Needs a one-time download of a small AI model (");
            b.AddContent(100, Format.Size(Edits.Ai.BackgroundDownloadBytes));
            b.AddContent(101, "); it runs on this PC.");
            b.CloseElement();
            b.AddMarkupContent(102, "\n        ");
            b.OpenElement(103, "button");
            b.AddAttribute(104, "class", "btn small");
            b.AddAttribute(105, "disabled", Jobs.IsBusy);
            b.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallBackground));
            AddIcon(b, 107, "download", 14);
            b.AddContent(110, " Download background AI");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(111, "div");
            b.AddAttribute(112, "class", "editor-row");
            b.OpenElement(113, "button");
            b.AddAttribute(114, "class", "btn small");
            b.AddAttribute(115, "disabled", !Idle);
            b.AddAttribute(116, "title", "Make the background see-through (saved as PNG)");
            b.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Run(s => Edits.RemoveBackgroundAsync(s, Token()), "Finding the subject…")));
            b.AddContent(118, "Remove");
            b.CloseElement();
            b.AddMarkupContent(119, "\n            ");
            b.OpenElement(120, "button");
            b.AddAttribute(121, "class", "btn small");
            b.AddAttribute(122, "disabled", !Idle);
            b.AddAttribute(123, "title", "Keep the subject sharp and blur what's behind it");
            b.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Run(s => Edits.BackdropAsync(s, BackdropKind.Blur, default, Token()), "Blurring the background…")));
            b.AddContent(125, "Blur");
            b.CloseElement();
            b.CloseElement();

            b.AddMarkupContent(126, "\n        ");
            b.OpenElement(127, "div");
            b.AddAttribute(128, "class", "editor-swatches");
            b.AddAttribute(129, "title", "Put a plain colour behind the subject");
            // Each hex is used twice, as the swatch's CSS --sw variable for display and as the
            // colour handed to Backdrop on click.
            foreach (var colour in Swatches)
            {
                b.OpenElement(130, "button");
                b.AddAttribute(131, "class", "swatch");
                b.AddAttribute(132, "style", "--sw:" + colour);
                b.AddAttribute(133, "disabled", !Idle);
                b.AddAttribute(134, "title", colour);
                b.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => Backdrop(BackdropKind.Color, colour)));
                b.CloseElement();
            }
            // A gradient button carries one hex and asks for BackdropKind.Gradient with it; how it
            // is shaded is left to BackdropAsync.
            foreach (var colour in Gradients)
            {
                b.OpenElement(136, "button");
                b.AddAttribute(137, "class", "swatch grad");
                b.AddAttribute(138, "style", "--sw:" + colour);
                b.AddAttribute(139, "disabled", !Idle);
                b.AddAttribute(140, "title", "Gradient");
                b.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => Backdrop(BackdropKind.Gradient, colour)));
                b.CloseElement();
            }
            b.CloseElement();

            // A generated background needs both the background model, checked above, and at least
            // one picture model.
            if (status.AnyPictures)
            {
                b.OpenElement(142, "form");
                b.AddAttribute(143, "class", "editor-prompt");
                b.AddAttribute(144, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, GenerateBackground));
                b.OpenElement(145, "input");
                b.AddAttribute(146, "placeholder", "New background, e.g. a beach at sunset");
                b.AddAttribute(147, "disabled", !Idle);
                b.AddAttribute(148, "value", BindConverter.FormatValue(_bgPrompt));
                // Same oninput binding as the instruction box, here for the background prompt read
                // by GenerateBackground.
                b.AddAttribute(149, "oninput", EventCallback.Factory.CreateBinder(this, v => _bgPrompt = v, _bgPrompt));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.AddMarkupContent(150, "\n                ");
                b.OpenElement(151, "button");
                b.AddAttribute(152, "class", "btn small primary");
                b.AddAttribute(153, "type", "submit");
                b.AddAttribute(154, "disabled", !Idle || string.IsNullOrWhiteSpace(_bgPrompt));
                AddIcon(b, 155, "sparkles", 13);
                b.AddContent(158, " Make");
                b.CloseElement();
                b.CloseElement();
            }
        }
        b.CloseElement();
    }

    // The "Add with AI" card: the generator download when it is missing, else the paint tools and the prompt.
    private void RenderAdd(RenderTreeBuilder b, PhotoAiStatus status)
    {
        b.OpenElement(160, "section");
        b.OpenElement(161, "h3");
        AddIcon(b, 162, "sparkles", 14);
        b.AddContent(165, " Add with AI ");
        b.OpenElement(166, "span");
        b.AddAttribute(167, "class", "muted small");
        b.AddMarkupContent(168, "· local, ");
        // Says "on your graphics card" when the generator uses the GPU, and also while the
        // generator isn't installed, when the download text below describes the NVIDIA case
        // instead.
        b.AddContent(169, status.UsesGpu || !status.Generator ? "on your graphics card" : "may be slow");
        b.CloseElement();
        b.CloseElement();

        if (!status.Generator)
        {
            b.OpenElement(170, "p");
            b.AddAttribute(171, "class", "muted small");
            b.AddMarkupContent(172, "Paint over part of the photo and describe what to put there: “fireworks in the sky”, “a rainbow”, “snow on the trees”. Needs a one-time download of the image generator (");
            b.AddContent(173, Format.Size(Edits.Ai.GeneratorDownloadBytes));
            b.AddContent(174, ")");
            // The wording depends only on whether an NVIDIA card was found, shown before anything
            // is installed.
            b.AddContent(175, PhotoAi.HasNvidia
                ? "; it runs on your NVIDIA graphics card, about 15 seconds a picture"
                : "; without an NVIDIA graphics card it takes a few minutes a picture");
            b.AddContent(176, ".");
            b.CloseElement();
            b.AddMarkupContent(177, "\n        ");
            b.OpenElement(178, "button");
            b.AddAttribute(179, "class", "btn small");
            b.AddAttribute(180, "disabled", Jobs.IsBusy);
            b.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallGenerator));
            AddIcon(b, 182, "download", 14);
            b.AddContent(185, " Download image generator");
            b.CloseElement();
        }
        else
        {
            // The hint promises that an empty painting falls back to open sky; that choice is made
            // inside GenerateFillAsync, not here.
            b.AddMarkupContent(186, "<p class=\"muted small\">Paint where it should go, then say what to add. Nothing painted? It goes in the open sky, if there is some.</p>\n        ");
            b.OpenElement(187, "div");
            b.AddAttribute(188, "class", "editor-row");
            b.OpenElement(189, "button");
            b.AddAttribute(190, "class", "btn small " + (_painting ? "active" : ""));
            // Painting needs only an open picture and ignores Idle, so strokes can be drawn while
            // a job runs.
            b.AddAttribute(191, "disabled", Session is null);
            b.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePaint));
            AddIcon(b, 193, "edit", 13);
            b.AddContent(196, " ");
            b.AddContent(197, _painting ? "Painting…" : "Paint");
            b.CloseElement();
            b.AddMarkupContent(198, "\n            ");
            b.OpenElement(199, "input");
            // The 1 to 10 range matches _brush, which reaches the script as 0.01 to 0.10.
            b.AddAttribute(200, "type", "range");
            b.AddAttribute(201, "min", "1");
            b.AddAttribute(202, "max", "10");
            b.AddAttribute(203, "value", _brush);
            b.AddAttribute(204, "title", "Brush size");
            // onchange fires when the slider is let go, so the script gets one update per
            // adjustment, not one per drag step.
            b.AddAttribute(205, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnBrush));
            b.CloseElement();
            b.AddMarkupContent(206, "\n            ");
            b.OpenElement(207, "button");
            b.AddAttribute(208, "class", "icon-btn small");
            b.AddAttribute(209, "title", "Undo the last stroke");
            // Undo and clear act only on the script's paint layer and are never disabled, since
            // they change no picture.
            b.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PaintUndo));
            AddIcon(b, 211, "undo", 14);
            b.CloseElement();
            b.AddMarkupContent(214, "\n            ");
            b.OpenElement(215, "button");
            b.AddAttribute(216, "class", "icon-btn small");
            b.AddAttribute(217, "title", "Clear the painting");
            b.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PaintClear));
            AddIcon(b, 219, "trash", 14);
            b.CloseElement();
            b.CloseElement();

            b.AddMarkupContent(222, "\n        ");
            b.OpenElement(223, "form");
            b.AddAttribute(224, "class", "editor-prompt");
            // Submitting runs GenerateFill, which collects the painted strokes at that moment.
            b.AddAttribute(225, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, GenerateFill));
            b.OpenElement(226, "input");
            b.AddAttribute(227, "placeholder", "What to add, e.g. fireworks in the sky");
            b.AddAttribute(228, "disabled", !Idle);
            b.AddAttribute(229, "value", BindConverter.FormatValue(_fillPrompt));
            b.AddAttribute(230, "oninput", EventCallback.Factory.CreateBinder(this, v => _fillPrompt = v, _fillPrompt));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.AddMarkupContent(231, "\n            ");
            b.OpenElement(232, "button");
            b.AddAttribute(233, "class", "btn small primary");
            b.AddAttribute(234, "type", "submit");
            b.AddAttribute(235, "disabled", !Idle || string.IsNullOrWhiteSpace(_fillPrompt));
            AddIcon(b, 236, "sparkles", 13);
            b.AddContent(239, " Add");
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Passes through to the page's Do; quick edits leave progress false, while the generating
    /// edits pass true to get the progress bar and cancel button.
    /// </summary>
    private Task Run(Func<EditSession, Task> edit, string busy, bool progress = false) => Do(edit, busy, progress);

    // Sends the typed instruction to the picked picture model, through OpenAI's API when that is the one, through the
    // local generator otherwise. Offered only when Edits.Ai.IsReady, so there is no setup to prompt for here.
    private async Task Instruct()
    {
        // Copied into a local first, so the running job and its busy message keep this text even
        // if the box is edited before the job reads it.
        var text = _instruction;
        // PromptGuard.Check returns a message for a rejected prompt and null otherwise; a rejected
        // prompt is flashed as an error and nothing runs.
        var unsafe_ = PromptGuard.Check(text);
        if (unsafe_ is not null) { Flash(unsafe_, true); return; }
        // OpenAI and FLUX.2 klein follow an instruction as it is written. The other models repaint the whole picture
        // and take a strength: the one picked, or the model's default.
        var openai = Edits.Ai.Preferred is ImageModel.OpenAI;
        var keep = openai || Edits.Ai.Preferred is ImageModel.Klein;
        // Example: Klein or OpenAI gives null; Sd15 with nothing picked gives
        // DefaultStrength(Sd15); a picked strength wins for any repaint model.
        float? strength = keep ? null : _strength ?? AiPhotoEdits.DefaultStrength(Edits.Ai.Preferred);
        // It gets the progress bar and the cancel button.
        await Run(s => Edits.InstructAsync(s, text, Progress(), Token(), null, strength), $"Changing: “{text.Trim()}”…", progress: true);
    }

    // Downloads FLUX.2 klein, the local model that follows instructions, as a background job.
    private void InstallKlein()
    {
        // The job receives a cancellation token passed on to the install, and reports progress as
        // done over total: 512 MB of 2 GB reports 0.25.
        Jobs.TryStart("Downloading FLUX.2 klein", async ct =>
        {
            await Edits.Ai.InstallKleinAsync((done, total) => Jobs.Report(
                $"Downloading FLUX.2 klein · {Format.Size(done)} of {Format.Size(total)}", (double)done / total), ct);
            // Reached only after the install finishes without throwing, and marks the job done
            // with this message.
            Jobs.Report("FLUX.2 klein ready.", done: true);
        });
    }

    /// <summary>
    /// Colour and gradient swatches share this path; a hex Rgb.Parse cannot read becomes white, so
    /// a click never fails on the colour.
    /// </summary>
    private Task Backdrop(BackdropKind kind, string hex) => Run(
        s => Edits.BackdropAsync(s, kind, Rgb.Parse(hex) ?? new Rgb(255, 255, 255), Token()), "Finding the subject…");

    /// <summary>
    /// Same guard-then-run order as Instruct, with the prompt copied before the check so the job
    /// keeps it.
    /// </summary>
    private async Task GenerateBackground()
    {
        var prompt = _bgPrompt;
        var unsafe_ = PromptGuard.Check(prompt);
        if (unsafe_ is not null) { Flash(unsafe_, true); return; }
        // A generated background runs with the progress bar and cancel button, like the other
        // generating edits.
        await Run(s => Edits.GenerateBackgroundAsync(s, prompt, Progress(), Token()), $"Making “{prompt.Trim()}”…", progress: true);
    }

    private async Task GenerateFill()
    {
        var prompt = _fillPrompt;
        var unsafe_ = PromptGuard.Check(prompt);
        if (unsafe_ is not null) { Flash(unsafe_, true); return; }
        // Strokes are fetched only after the prompt passes the guard, so a rejected prompt leaves
        // the painting as it was.
        var raw = await JS.InvokeAsync<List<StrokeDto>>("prinotor.paintStrokes", Paint);
        // Each script stroke becomes a Stroke of (X, Y) tuples and its radius, the form
        // GenerateFillAsync takes; an empty list is passed on as it is.
        var strokes = raw.Select(d => new Stroke(d.Points.Select(p => (p.X, p.Y)).ToList(), d.Radius)).ToList();
        await Run(s => Edits.GenerateFillAsync(s, prompt, strokes, Progress(), Token()), $"Adding “{prompt.Trim()}”…", progress: true);
        // The painting is cleared only after Run has completed, so the strokes are still on the
        // layer while the job uses them, and a Run that throws leaves them in place.
        await PaintClear();
    }

    /// <summary>
    /// Flips the mode, tells the page, then tells the script with the current brush as a fraction,
    /// so all three agree.
    /// </summary>
    private async Task TogglePaint()
    {
        // Only this method changes _painting, one click each way.
        _painting = !_painting;
        PaintingChanged(_painting);
        await JS.InvokeVoidAsync("prinotor.paintSet", Paint, _painting, _brush / 100.0);
    }

    private async Task OnBrush(ChangeEventArgs e)
    {
        // A value that isn't an integer leaves _brush unchanged, but the current settings are
        // still sent to the script.
        if (int.TryParse(e.Value?.ToString(), out var b))
            _brush = b;
        // Sends the painting flag with the brush, so resizing does not switch painting on or off.
        await JS.InvokeVoidAsync("prinotor.paintSet", Paint, _painting, _brush / 100.0);
    }

    /// <summary>
    /// The script keeps the strokes, so undo only asks it to drop its last stroke; AsTask turns the
    /// interop ValueTask into the Task the event callback takes.
    /// </summary>
    private Task PaintUndo() => JS.InvokeVoidAsync("prinotor.paintUndo", Paint).AsTask();
    /// <summary>
    /// Also called by GenerateFill once the add has run.
    /// </summary>
    private Task PaintClear() => JS.InvokeVoidAsync("prinotor.paintClear", Paint).AsTask();

    // Downloads the small background model as a background job, so the page stays usable.
    private void InstallBackground()
    {
        // Same job shape as the other installs: label, byte progress reported as a fraction, then
        // a done message.
        Jobs.TryStart("Downloading the background AI", async ct =>
        {
            await Edits.Ai.InstallBackgroundAsync((done, total) => Jobs.Report(
                $"Downloading the background AI · {Format.Size(done)} of {Format.Size(total)}", (double)done / total), ct);
            Jobs.Report("Background AI ready.", done: true);
        });
    }

    // Downloads the image generator behind the Add-with-AI tool and SD 1.5, run in the background like any job.
    private void InstallGenerator()
    {
        // This one download serves both the Add card and the SD 1.5 model, so either download
        // button readies both.
        Jobs.TryStart("Downloading the image generator", async ct =>
        {
            await Edits.Ai.InstallGeneratorAsync((done, total) => Jobs.Report(
                $"Downloading the image generator · {Format.Size(done)} of {Format.Size(total)}", (double)done / total), ct);
            Jobs.Report("Image generator ready.", done: true);
        });
    }

    // The plain colours and gradients offered behind the subject.
    private static readonly string[] Swatches = ["#ffffff", "#111111", "#e5e7eb", "#93c5fd", "#f9a8d4", "#86efac", "#fde68a"];
    /// <summary>
    /// Each gradient is a single hex; the gradient itself is built from it by BackdropAsync.
    /// </summary>
    private static readonly string[] Gradients = ["#6366f1", "#f97316", "#0ea5e9"];

    // A stroke of the "Add with AI" layer as the page script sends it: its points and its radius.
    private sealed record StrokeDto(List<PointDto> Points, float Radius);
    /// <summary>
    /// Point coordinates as the script sends them, copied into the Stroke's tuples unchanged.
    /// </summary>
    private sealed record PointDto(float X, float Y);
}
