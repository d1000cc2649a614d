/*
 * Shows whether the firewall currently lets the chosen audience reach the app, offers a button
 * that asks FirewallRules to add the rule, and always lists manual PowerShell steps. For selects
 * between the Wi-Fi rule and the cast check, and any value other than "wifi" counts as cast.
 * _allowed is refreshed synchronously by Check on every parameter set, and after Firewall.Forget
 * in both Recheck and AllowAsync. AllowAsync sets _running for the duration of the call, which
 * disables both buttons and switches the wording. It also stores any returned message in _problem,
 * which shows a warning callout and opens the manual steps. Off Windows nothing is rendered at
 * all.
 */
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// Finds out whether Windows Firewall lets the casting port through, and,
/// when it doesn't, offers to open it with one click instead of asking someone
/// to run a PowerShell command.
/// </summary>
public class FirewallSetup : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private FirewallRules Firewall { get; set; } = null!;

    /// <summary>"cast" for TVs and Chromecasts, "wifi" for phones and other computers.</summary>
    [Parameter] public string For { get; set; } = "cast";

    /// <summary>
    /// Three states shown to the user: null reads "Not sure" / "Couldn't check", false reads "Not
    /// set up yet", and true reads "Allowed".
    /// </summary>
    private bool? _allowed;
    /// <summary>
    /// Set after the first successful copy and never reset, so the button keeps saying "Copied" for
    /// the life of the component.
    /// </summary>
    private bool _copied;
    /// <summary>
    /// True only while AllowAsync awaits the firewall call. It disables Check again and the allow
    /// button, and swaps in the "Waiting for Windows…" texts.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Message returned by Firewall.AllowAsync. When non-null it renders the warning callout and
    /// forces the manual-steps details open.
    /// </summary>
    private string? _problem;

    /// <summary>
    /// Used in both status sentences, so, for example, For = "tv" still reads "TVs and
    /// Chromecasts".
    /// </summary>
    private string Who => For == "wifi" ? "phones and other computers" : "TVs and Chromecasts";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning before any element is opened leaves the render tree empty, while lifecycle
        // methods such as OnParametersSet still run.
        if (!OperatingSystem.IsWindows()) return; // no Windows Firewall to ask: the step stays hidden
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fw-setup");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "fw-status");
        if (_allowed == true)
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "pill ok");
            builder.OpenComponent<Icon>(6);
            builder.AddComponentParameter(7, "Name", "check");
            builder.AddComponentParameter(8, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(9, " Allowed");
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n            ");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "muted small");
            builder.AddContent(13, "Windows Firewall lets ");
            builder.AddContent(14, Who);
            builder.AddContent(15, " reach Prinotor on your home network.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "pill warn");
            builder.OpenComponent<Icon>(18);
            builder.AddComponentParameter(19, "Name", "alert");
            builder.AddComponentParameter(20, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(21, " ");
            // Distinguishes a check that gave no answer (null) from one that answered no (false).
            builder.AddContent(22, _allowed is null ? "Not sure" : "Not set up yet");
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n            ");
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "muted small");
            builder.AddContent(26, _allowed is null
                ? "Couldn't check Windows Firewall."
                : "Windows Firewall may stop " + Who + " reaching Prinotor.");
            builder.AddContent(27, " One click sets it up.");
            builder.CloseElement();
        }
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", "btn small");
        builder.AddAttribute(30, "disabled", _running);
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Recheck));
        builder.OpenComponent<Icon>(32);
        builder.AddComponentParameter(33, "Name", "refresh");
        builder.AddComponentParameter(34, "Size", 13);
        builder.CloseComponent();
        builder.AddContent(35, " Check again");
        builder.CloseElement();
        builder.CloseElement();

        // The allow button is offered both when the answer is no and when it is unknown.
        if (_allowed != true)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "fw-allow");
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "class", "btn primary");
            builder.AddAttribute(40, "disabled", _running);
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AllowAsync));
            builder.OpenComponent<Icon>(42);
            builder.AddComponentParameter(43, "Name", _running ? "refresh" : "check");
            builder.AddComponentParameter(44, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(45, " ");
            builder.AddContent(46, _running
                ? "Waiting for Windows…"
                : For == "wifi" ? "Allow phones on my home Wi-Fi" : "Allow my TVs");
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n            ");
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "muted small");
            // While Windows shows its elevation prompt, the hint tells the user which answer to
            // give.
            if (_running)
            {
                builder.AddMarkupContent(50, "On this PC, Windows asks “Do you want to allow this app to make changes?” Click ");
                builder.AddMarkupContent(51, "<strong>Yes</strong>.");
            }
            else
            {
                builder.AddContent(52, "Windows will ask for permission on this PC. It only opens Prinotor to your home network, never to public Wi-Fi.");
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_problem is not null)
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "callout warn fw-problem");
            builder.AddMarkupContent(55, "<strong>That didn't work.</strong> ");
            builder.AddContent(56, _problem);
            builder.AddMarkupContent(57, "\n            ");
            builder.AddMarkupContent(58, "<span>You can still do it by hand with the steps below, or ask whoever looks after this PC.</span>");
            builder.CloseElement();
        }

        builder.OpenElement(59, "details");
        builder.AddAttribute(60, "class", "vault-help fw-help");
        // An error expands the manual instructions automatically so the fallback is immediately
        // visible.
        builder.AddAttribute(61, "open", _problem is not null);
        builder.OpenElement(62, "summary");
        builder.AddContent(63, _allowed == true ? "How it was set up" : "Do it by hand instead");
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n        ");
        builder.OpenElement(65, "ol");
        builder.AddMarkupContent(66, "<li>Make sure Windows treats your home Wi-Fi as a <strong>Private</strong> network (Settings › Network &amp; internet › Wi-Fi › your network › Private).</li>\n            ");
        builder.OpenElement(67, "li");
        builder.AddContent(68, "Open ");
        builder.AddMarkupContent(69, "<strong>PowerShell as administrator</strong> (Start, type ");
        builder.AddMarkupContent(70, "<kbd>PowerShell</kbd>, right-click › Run as administrator) and run:\n                ");
        builder.OpenElement(71, "pre");
        // Evaluated on every render. CopyAsync copies the same string, so what is shown and what
        // is copied always match.
        builder.AddContent(72, Firewall.Command());
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n                ");
        builder.OpenElement(74, "button");
        builder.AddAttribute(75, "class", "btn small");
        builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyAsync));
        builder.OpenComponent<Icon>(77);
        builder.AddComponentParameter(78, "Name", _copied ? "check" : "copy");
        builder.AddComponentParameter(79, "Size", 13);
        builder.CloseComponent();
        builder.AddContent(80, " ");
        builder.AddContent(81, _copied ? "Copied" : "Copy command");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n            ");
        builder.AddMarkupContent(83, "<li>Come back and press <strong>Check again</strong>.</li>");
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n        ");
        builder.AddMarkupContent(85, "<p class=\"muted small\">It allows Prinotor on <b>Private</b> networks only (never cafés or airports): the app's port for paired phones, and the casting port, from your local network only, for TVs and Chromecasts. To take it away: the same command with <code>-Remove</code>. A standard Windows account can't change the firewall, so ask whoever runs this PC as administrator.</p>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs on first render and whenever the parent re-sends parameters. Unlike Recheck, it does
    /// not call Forget first.
    /// </summary>
    protected override void OnParametersSet() => _allowed = Check();

    /// <summary>
    /// The Wi-Fi case looks up the rule by the same name AllowAsync creates. The cast case uses
    /// CastAllowed instead of a name lookup.
    /// </summary>
    private bool? Check() => For == "wifi"
        ? Firewall.Has("Prinotor (Home Wi-Fi)")
        : Firewall.CastAllowed();

    /// <summary>
    /// Forget runs before Check here. An earlier _problem is cleared only when the port now reads
    /// as allowed; a no or unknown result keeps the message visible.
    /// </summary>
    private void Recheck()
    {
        Firewall.Forget();
        _allowed = Check();
        if (_allowed == true) _problem = null;
    }

    private async Task AllowAsync()
    {
        // Clearing the old problem and rendering before the await makes the waiting text appear
        // while the Windows prompt is up, instead of after it closes.
        _running = true;
        _problem = null;
        StateHasChanged();
        try
        {
            // The rule name follows For. Whatever string comes back replaces _problem, so a null
            // result leaves no callout.
            var problem = await Firewall.AllowAsync(For == "wifi"
                ? "Prinotor (Home Wi-Fi)"
                : "Prinotor (Cast to TV)");
            _problem = problem;
            // Re-checking straight away makes the status pill reflect what the firewall now
            // reports, whether or not the call succeeded.
            Firewall.Forget();
            _allowed = Check();
        }
        finally { _running = false; }
    }

    private async Task CopyAsync()
    {
        try
        {
            // Uses the browser clipboard API through JS interop. A JSException (for example,
            // clipboard access refused) is swallowed, so the label simply stays "Copy command".
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Firewall.Command());
            _copied = true;
        }
        catch (JSException) { }
    }
}
