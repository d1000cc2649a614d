using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Premium.Ask;

/// <summary>"Set up Ask Prinotor", now more than listing what it needs.
/// One button does it: Ollama downloads and runs, the model downloads
/// next to it, with no terminal window and no admin rights. While it's
/// going you watch each step check off, see how far along it is, and
/// can stop it. Chat in a browser tab can't install programs or leave
/// something running behind it, which is why this is a documented step
/// at all.</summary>
public class AssistantSetupSteps : ComponentBase, IDisposable
{
    [Parameter, EditorRequired] public AssistantStatus Status { get; set; } = default!;
    /// <summary>Fired when a run ends or moves on to another stage, so the
    /// page above can check again and swap itself out for the composer.</summary>
    [Parameter] public EventCallback Done { get; set; }

    [Inject] private ProfileSession Who { get; set; } = default!;
    [Inject] private AssistantSetup Setup { get; set; } = default!;

    private bool _wasRunning;
    /// <summary>
    /// Starts at the enum's default value, so a first event in that stage doesn't count as a move.
    /// </summary>
    private AssistantSetup.Stage _lastStage;

    /// <summary>
    /// A null Fraction shows as 0%. The invariant culture keeps a dot for CSS, e.g. 0.4237 gives
    /// "42.4%".
    /// </summary>
    private string Pct => ((Setup.Fraction ?? 0) * 100).ToString("0.#",
        System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Done wins over in progress. A step is "now" only while a run is on that stage.
    /// </summary>
    private string StepClass(AssistantSetup.Stage stage, bool done) =>
        done ? "done" : Setup.Running && Setup.Current == stage ? "now" : "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The three steps, each marked done or in progress.
        builder.OpenElement(0, "ol");
        builder.AddAttribute(1, "class", "ai-steps");

        builder.OpenElement(2, "li");
        // A running Ollama implies it is installed, so either marks this step done.
        builder.AddAttribute(3, "class", StepClass(AssistantSetup.Stage.Install, Status.OllamaInstalled || Status.OllamaRunning));
        builder.AddMarkupContent(4, "<strong>Install Ollama</strong> ");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "muted small");
        builder.AddContent(7, "(free, ");
        builder.AddContent(8, Prinotor.Web.Setup.Extras.Ollama.Size);
        builder.AddContent(9, ", one time)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n    ");

        builder.OpenElement(11, "li");
        builder.AddAttribute(12, "class", StepClass(AssistantSetup.Stage.Start, Status.OllamaRunning));
        builder.AddMarkupContent(13, "<strong>Start Ollama</strong>");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n    ");

        builder.OpenElement(15, "li");
        builder.AddAttribute(16, "class", StepClass(AssistantSetup.Stage.Model, Status.ModelReady));
        builder.AddMarkupContent(17, "<strong>Download the AI model</strong> ");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "muted small");
        builder.AddContent(20, "(");
        builder.AddContent(21, AssistantService.DisplayOf(Status.Model));
        builder.AddContent(22, ", ");
        builder.AddContent(23, AssistantService.SizeOf(Status.Model));
        builder.AddContent(24, ", one time)");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // While a run is going: progress bar, what it's doing, and a way out.
        if (Setup.Running)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "setup-run");
            builder.AddAttribute(27, "role", "status");
            builder.OpenElement(28, "div");
            // With no fraction the bar is indeterminate and its width is 0%.
            builder.AddAttribute(29, "class", "progress " + (Setup.Fraction is null ? "indeterminate" : ""));
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "style", "width:" + Pct);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n        ");
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "muted small");
            builder.AddContent(35, Setup.Text);
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n        ");
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "link-btn small");
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Setup.Stop));
            builder.AddContent(40, "Stop");
            builder.CloseElement();
            builder.CloseElement();
            // While running, only progress and Stop are shown, never the start button.
            return;
        }

        // Only the owner can start it; show the last error above the button.
        if (Who.IsOwner)
        {
            // Read once so the check and the text use the same value.
            string? error = Setup.Error;
            if (error != null)
            {
                builder.OpenElement(41, "p");
                builder.AddAttribute(42, "class", "error");
                builder.AddContent(43, error);
                builder.CloseElement();
            }
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "setup-run");
            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "class", "btn primary");
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Setup.Start));
            builder.OpenComponent<Icon>(49);
            builder.AddComponentParameter(50, "Name", "sparkles");
            builder.AddComponentParameter(51, "Size", 15);
            builder.CloseComponent();
            builder.AddContent(52, " ");
            builder.AddContent(53, Setup.Error == null ? "Set it up for me" : "Try again");
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n        ");
            builder.AddMarkupContent(55, "<span class=\"muted small\">Everything happens here, in the background: no terminal, no admin rights. You can keep using Prinotor meanwhile.</span>");
            builder.CloseElement();
            return;
        }

        // Non-owners get only this note and no button.
        builder.AddMarkupContent(56, "<p class=\"muted small\">Ask the owner of this PC to set up Ask Prinotor (it's one button for them).</p>");
    }

    protected override void OnInitialized()
    {
        // Seeding from the current state means a run already going when this mounts still counts
        // as finishing later.
        _wasRunning = Setup.Running;
        Setup.Changed += OnChanged;
    }

    // A run finishing, or moving on to its next stage, may mean the page
    // above can hand us the chat instead: tell it, then redraw to show
    // what just happened.
    private void OnChanged() => _ = InvokeAsync(async () =>
    {
        // Both flags are worked out from the previous values before these are overwritten, so this
        // order must hold. A finish counts only when a run was seen going before.
        bool finished = _wasRunning && !Setup.Running;
        bool changedStage = Setup.Running && Setup.Current != _lastStage;
        _wasRunning = Setup.Running;
        _lastStage = Setup.Current;
        if (finished || changedStage) await Done.InvokeAsync();
        StateHasChanged();
    });

    /// <summary>
    /// Without this, later Changed events would keep reaching a component that is gone.
    /// </summary>
    public void Dispose() => Setup.Changed -= OnChanged;
}
