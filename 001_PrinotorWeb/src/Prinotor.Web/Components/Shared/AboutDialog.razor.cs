using System;
using Prinotor.Core.Licensing;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// <summary>The "About" dialog opened from the ⓘ in the sidebar: what Prinotor is, its version,
/// the licence, and a link to report issues.</summary>
public class AboutDialog : ComponentBase
{
    /// <summary>
    /// The component keeps no visibility state of its own; every close path only raises this
    /// callback.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Download and Diag are used only by SaveLogAsync; PremiumUi only by the licence button.
    /// </summary>
    [Inject] private Downloader Download { get; set; } = null!;
    [Inject] private Diagnostics Diag { get; set; } = null!;
    [Inject] private PremiumState PremiumUi { get; set; } = null!;
    /// <summary>
    /// Read on every render, so the licence block reflects the service's state at the time the
    /// dialog is drawn.
    /// </summary>
    [Inject] private LicenseService Licensing { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Gates owner-only parts (licence button, log export) and hides Help for kids profiles.
    /// </summary>
    [Inject] private ProfileSession Who { get; set; } = null!;
    [Inject] private TourState Tour { get; set; } = null!;

    /// <summary>The version for this build, the same one the help guide shows.</summary>
    static readonly string Version = AppGuide.Version;
    static readonly int Year = Math.Max(2026, DateTime.Now.Year);

    /// <summary>Where "report a problem" points: the website's issue form, with the version
    /// (and Windows) already filled in by the link.</summary>
    static string ReportLink =>
        $"{"https://vault.example/support"}?version={Uri.EscapeDataString(Version)}&windows={Uri.EscapeDataString(Environment.OSVersion.VersionString)}";

    /// <summary>
    /// Loaded once per process and shown trimmed in the License details block.
    /// </summary>
    static readonly string License = ReadLicense();

    /// <summary>
    /// Returns the plain rights notice when the resource is absent (null stream) or reading throws
    /// IOException. Any other exception escapes the static initializer and surfaces as a
    /// TypeInitializationException on first use of the type.
    /// </summary>
    static string ReadLicense()
    {
        try
        {
            // The name must match the embedded manifest resource name exactly; a mismatch returns
            // null, not an error.
            using var s = typeof(AboutDialog).Assembly.GetManifestResourceStream("Prinotor.Web.LICENSE");
            if (s == null) return "All rights reserved.";
            using var reader = new StreamReader(s);
            return reader.ReadToEnd().Trim();
        }
        catch (IOException) { return "All rights reserved."; }
    }

    /// <summary>
    /// True while SaveLogAsync runs; the render disables the log button and swaps its label, so a
    /// second click can't start another save.
    /// </summary>
    bool _savingLog;
    /// <summary>
    /// Message from the last failed save, cleared when a new save starts; null hides the error
    /// span.
    /// </summary>
    string? _logError;

    /// <summary>
    /// Sequence numbers must stay fixed per source position, because Blazor's diff matches frames
    /// by them. Renumbering, or reusing one across the conditional branches, makes it rebuild or
    /// mismatch elements instead of updating them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop over-viewer");
        // Clicking the dim backdrop outside the sheet closes the dialog.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal about-sheet");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-label", "About Prinotor");
        // Stops clicks inside the sheet from bubbling to the backdrop, which would otherwise close
        // the dialog on any click.
        builder.AddEventStopPropagationAttribute(7, "onclick", true);
        // Bound on the sheet, so Esc only closes the dialog while keyboard focus is inside it.
        builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));

        // Header
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "modal-head");
        builder.AddMarkupContent(11, "<strong>About</strong>\n            <span class=\"spacer\"></span>\n            ");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "icon-btn");
        builder.AddAttribute(14, "title", "Close (Esc)");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
        builder.OpenComponent<Icon>(16);
        builder.AddComponentParameter(17, "Name", "x");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n        ");

        // Body
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "about-body");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "about-hero");
        builder.AddMarkupContent(23, "<img src=\"logo.svg?v=4\" alt>\n                ");
        builder.OpenElement(24, "div");
        builder.AddMarkupContent(25, "<h2>Prinotor</h2>\n                    ");
        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "muted small");
        builder.AddContent(28, "Version ");
        builder.AddContent(29, Version);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n            ");
        builder.AddMarkupContent(31, "<p>A private home for your photos, videos, movies, music and documents.</p>\n            ");

        builder.OpenElement(32, "ul");
        builder.AddAttribute(33, "class", "about-promises");
        builder.OpenElement(34, "li");
        builder.OpenComponent<Icon>(35);
        builder.AddComponentParameter(36, "Name", "lock");
        builder.AddComponentParameter(37, "Size", 14);
        builder.CloseComponent();
        builder.AddContent(38, " Runs on this PC. Nothing is uploaded, and there are no accounts or ads.");
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n                ");
        builder.OpenElement(40, "li");
        builder.OpenComponent<Icon>(41);
        builder.AddComponentParameter(42, "Name", "sparkles");
        builder.AddComponentParameter(43, "Size", 14);
        builder.CloseComponent();
        builder.AddContent(44, " AI (search, tags, faces) runs on this PC too. Cloud AI is optional and off unless you add a key.");
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n                ");
        builder.OpenElement(46, "li");
        builder.OpenComponent<Icon>(47);
        builder.AddComponentParameter(48, "Name", "folder");
        builder.AddComponentParameter(49, "Size", 14);
        builder.CloseComponent();
        builder.AddContent(50, " Your files stay where they are. Deleting moves files to Recently deleted, where they wait 6 months before they're gone for good.");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n            ");

        // Licence status
        builder.OpenElement(52, "div");
        // IsPremium is read separately from Current below; it drives this class, the icon and the
        // button text.
        builder.AddAttribute(53, "class", "about-licence " + (Licensing.IsPremium ? "premium" : ""));
        builder.OpenElement(54, "span");
        builder.AddAttribute(55, "class", "premium-icon small");
        builder.OpenComponent<Icon>(56);
        builder.AddComponentParameter(57, "Name", Licensing.IsPremium ? "check" : "sparkles");
        builder.AddComponentParameter(58, "Size", 15);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n                ");
        builder.OpenElement(60, "div");
        // A non-null Current picks the Premium wording; null shows the Free pitch.
        LicenseInfo license = Licensing.Current;
        if (license != null)
        {
            builder.AddMarkupContent(61, "<strong>Prinotor Premium</strong>\n                        ");
            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "class", "muted small");
            builder.AddContent(64, "Licensed to ");
            // Shows the email only when Name is null; an empty-string Name passes through and
            // shows as blank.
            builder.AddContent(65, license.Name ?? license.Email);
            builder.AddMarkupContent(66, " · Prinotor ");
            // Major is followed by ".x", so a licence for major 3 reads "Prinotor 3.x".
            builder.AddContent(67, license.Major);
            builder.AddMarkupContent(68, ".x · up to ");
            builder.AddContent(69, license.Pcs);
            builder.AddContent(70, " PCs");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(71, "<strong>Prinotor Free</strong>\n                        ");
            builder.AddMarkupContent(72, "<span class=\"muted small\">Unlock smart search, faces, family profiles and more, for life.</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n                <span class=\"spacer\"></span>");
        // Only owners get the licence button.
        if (Who.IsOwner)
        {
            builder.OpenElement(74, "button");
            builder.AddAttribute(75, "class", "btn small " + (Licensing.IsPremium ? "" : "primary"));
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // OnClose is not awaited here, so the premium panel opens without waiting for the
                // parent's close handler.
                OnClose.InvokeAsync();
                PremiumUi.Open(null);
            }));
            // The same button reads "Licence key" for premium users and becomes a primary "Enter
            // key or buy" otherwise.
            builder.AddContent(77, Licensing.IsPremium ? "Licence key" : "Enter key or buy");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n            ");

        builder.OpenElement(79, "p");
        builder.AddAttribute(80, "class", "small");
        builder.AddMarkupContent(81, "© ");
        builder.AddContent(82, Year);
        builder.AddContent(83, " Prinotor. All rights reserved.");
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n            ");

        // Report a problem
        builder.OpenElement(85, "p");
        builder.AddAttribute(86, "class", "small");
        builder.OpenElement(87, "a");
        // ReportLink is rebuilt on each render; both query values go through Uri.EscapeDataString,
        // so spaces and symbols in the OS version string survive in the URL.
        builder.AddAttribute(88, "href", ReportLink);
        builder.AddAttribute(89, "target", "_blank");
        // noopener keeps the new tab from reaching this window through window.opener.
        builder.AddAttribute(90, "rel", "noopener");
        builder.OpenComponent<Icon>(91);
        builder.AddComponentParameter(92, "Name", "alert");
        builder.AddComponentParameter(93, "Size", 13);
        builder.CloseComponent();
        builder.AddContent(94, " Report a problem or suggest an idea");
        builder.CloseElement();
        builder.AddMarkupContent(95, "\n                ");
        builder.AddMarkupContent(96, "<span class=\"muted\">(opens the Prinotor website; we reply by email and tell you when it's fixed)</span>");
        builder.CloseElement();

        // Shareable log
        if (Who.IsOwner)
        {
            builder.OpenElement(97, "p");
            builder.AddAttribute(98, "class", "small");
            builder.OpenElement(99, "button");
            builder.AddAttribute(100, "class", "link-btn");
            // Blazor drops a boolean attribute when false, so the button is only disabled while a
            // save runs.
            builder.AddAttribute(101, "disabled", _savingLog);
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveLogAsync));
            builder.OpenComponent<Icon>(103);
            builder.AddComponentParameter(104, "Name", "download");
            builder.AddComponentParameter(105, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(106, " ");
            builder.AddContent(107, _savingLog ? "Saving the log…" : "Save a log to share");
            builder.CloseElement();
            builder.AddMarkupContent(108, "\n                    ");
            builder.AddMarkupContent(109, "<span class=\"muted\">(a text file for support, saved to Downloads. Names, folders, files, keys and addresses are taken out first; open it to see.)</span>");
            if (_logError != null)
            {
                builder.OpenElement(110, "span");
                builder.AddAttribute(111, "class", "error");
                builder.AddContent(112, _logError);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.AddMarkupContent(113, "<details class=\"about-more\"><summary>Built with</summary>\n                <ul class=\"about-credits small\"><li><strong>.NET and Blazor</strong> (Microsoft): the app and its screens</li>\n                    <li><strong>SQLite</strong>: the catalog</li>\n                    <li><strong>ONNX Runtime</strong> (Microsoft): runs the AI models on this PC</li>\n                    <li><strong>CLIP</strong> (OpenAI; ONNX versions by Xenova): photo search and AI tags</li>\n                    <li><strong>YuNet and SFace</strong> (OpenCV Zoo): finding and recognising faces</li>\n                    <li><strong>MetadataExtractor</strong>: camera and photo details</li>\n                    <li><strong>PdfPig</strong>: reading PDFs</li>\n                    <li><strong>QRCoder</strong>: pairing phones in Home Wi-Fi mode</li>\n                    <li><strong>GeoNames</strong> town list (geonames.org, CC BY 4.0): place names for Places</li>\n                    <li><strong>FFmpeg</strong> (not included; used when installed): video playback, shrinking and subtitles</li>\n                    <li><strong>Anthropic and OpenAI SDKs</strong>: optional cloud AI</li></ul>\n                <p class=\"muted small\">Each is used under its own open-source license.</p></details>\n            ");

        builder.OpenElement(114, "details");
        builder.AddAttribute(115, "class", "about-more");
        builder.AddMarkupContent(116, "<summary>License</summary>\n                ");
        builder.OpenElement(117, "pre");
        builder.AddAttribute(118, "class", "about-license");
        // AddContent HTML-encodes the text, so < or & in the licence shows literally, and the pre
        // element keeps its line breaks.
        builder.AddContent(119, License);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(120, "\n\n            ");

        // Actions
        builder.OpenElement(121, "div");
        builder.AddAttribute(122, "class", "about-actions");
        builder.OpenElement(123, "button");
        builder.AddAttribute(124, "class", "btn small");
        builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TourAsync));
        builder.OpenComponent<Icon>(126);
        builder.AddComponentParameter(127, "Name", "run");
        builder.AddComponentParameter(128, "Size", 14);
        builder.CloseComponent();
        builder.AddContent(129, " Take the tour");
        builder.CloseElement();
        // Kids profiles get the tour but not the Help button.
        if (!Who.IsKids)
        {
            builder.OpenElement(130, "button");
            builder.AddAttribute(131, "class", "btn small");
            builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HelpAsync));
            builder.OpenComponent<Icon>(133);
            builder.AddComponentParameter(134, "Name", "info");
            builder.AddComponentParameter(135, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(136, " Help");
            builder.CloseElement();
        }
        builder.AddMarkupContent(137, "<span class=\"spacer\"></span>\n                ");
        builder.OpenElement(138, "button");
        builder.AddAttribute(139, "class", "btn primary small");
        builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
        builder.AddContent(141, "Close");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Sets the busy state, builds the log off the UI thread, hands its bytes to the browser
    /// download, and turns known failures into a message shown under the button.
    /// </summary>
    async Task SaveLogAsync()
    {
        _savingLog = true;
        _logError = null;
        // Renders now so the disabled button and "Saving the log…" label appear before the scan
        // starts.
        StateHasChanged();
        try
        {
            // The scan can take a moment on a big library: keep it off the UI thread.
            var text = await Task.Run(() => Diag.BuildShareableLog(7));
            // Encoded as UTF-8 to match the charset in the content type; the file name carries
            // today's local date.
            await Download.BytesAsync(System.Text.Encoding.UTF8.GetBytes(text),
                $"Prinotor log {DateTime.Now:yyyy-MM-dd}.txt", "text/plain; charset=utf-8");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Microsoft.JSInterop.JSException)
        {
            _logError = "Couldn't save the log: " + ex.Message;
        }
        finally { _savingLog = false; }
    }

    void OnKey(KeyboardEventArgs e)
    {
        // The key must equal "Escape" exactly; every other key is ignored.
        if (e.Key == "Escape") OnClose.InvokeAsync();
    }

    async Task TourAsync()
    {
        // Awaits the parent's close handling before the tour starts, so the dialog is gone first.
        await OnClose.InvokeAsync();
        Tour.Start();
    }

    async Task HelpAsync()
    {
        await OnClose.InvokeAsync();
        // The relative "help" is resolved against the app's base URI.
        Nav.NavigateTo("help");
    }
}
