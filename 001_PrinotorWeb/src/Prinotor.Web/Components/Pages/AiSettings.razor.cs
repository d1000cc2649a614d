/*
 * Renders the AI settings page: a background-helper card shows the injected BackgroundHelper's
 * status, an on/off switch and the time of its last run. The card also holds Wikipedia and
 * MusicBrainz lookup switches, which appear only when the license includes online details, and the
 * page ends with a premium teaser. Each checkbox writes straight into its service's Enabled
 * property, so the page keeps no copy of these settings. OnInitialized subscribes to the helper's
 * Changed event, whose handler re-renders through InvokeAsync and is throttled while the helper is
 * busy. Dispose removes that handler again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Prinotor.Core.Licensing;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;

namespace Prinotor.Web.Components.Pages;

[Route("/settings/ai")]
public class AiSettings : ComponentBase, IDisposable
{
    [Inject] private MusicLookup Songs { get; set; } = default!;
    [Inject] private LicenseService License { get; set; } = default!;
    [Inject] private MovieLookup Movies { get; set; } = default!;
    [Inject] private BackgroundHelper Helper { get; set; } = default!;
    /// <summary>
    /// Time of the last re-render caused by the helper. It starts at DateTime.MinValue, so UtcNow
    /// minus it is far above 500 ms and the first change always renders.
    /// </summary>
    DateTime _helperShown;
    /// <summary>
    /// Pairs with the unsubscribe in Dispose. The handler goes through InvokeAsync, so a Changed
    /// raised on another thread still renders on the component's dispatcher.
    /// </summary>
    protected override void OnInitialized() => Helper.Changed += OnHelperChanged;

    /// <summary>
    /// Sequence numbers are fixed literals per call site so the diff can match nodes across
    /// renders. The if/else branches use different numbers, so switching license state replaces
    /// those nodes instead of patching them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "AI models · Settings · Prinotor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<SettingsTabs>(4);
        builder.AddComponentParameter(5, "Active", "ai");
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n\r\n");

        builder.AddMarkupContent(7, "<header class=\"page-head\"><div><h1>AI models</h1>\r\n        <span class=\"muted small\">Every AI Prinotor uses, in one place. All of them run on this PC, except the cloud AI (Claude or OpenAI), which is optional and off until you add a key.</span></div></header>\r\n\r\n");

        builder.OpenElement(8, "section");
        builder.AddAttribute(9, "class", "card");
        builder.AddAttribute(10, "id", "background");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "card-head");
        builder.OpenElement(13, "h2");
        builder.OpenComponent<Icon>(14);
        builder.AddComponentParameter(15, "Name", "clock");
        builder.AddComponentParameter(16, "Size", 17);
        builder.CloseComponent();
        builder.AddContent(17, " Background helper");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n        ");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "muted small");
        // Read only at render time, so the text changes only when OnHelperChanged asks for a
        // re-render.
        builder.AddContent(21, Helper.Status);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n    ");

        builder.AddMarkupContent(23, "<p class=\"muted small\">\r\n        When new photos and videos arrive, and while nobody is using this PC, it gets to know them by itself: when each was\r\n        taken and how sharp it is, what's in it and whose faces (with the add-ons below), and then it suggests albums\r\n        (Photos &amp; videos › Albums). A few new files are done straight away; a big pile waits until nobody is using Prinotor or the PC\r\n        (no typing or mouse, nothing full screen like a game or movie), pauses the moment someone does, and never runs on a laptop's battery. Everything stays on this PC.\r\n    </p>\r\n    ");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "helper-checks");

        builder.OpenElement(26, "label");
        builder.AddAttribute(27, "class", "check");
        builder.OpenElement(28, "input");
        builder.AddAttribute(29, "type", "checkbox");
        builder.AddAttribute(30, "checked", Helper.Enabled);
        // A checkbox change event carries a bool. Any other value, such as null, fails the `is
        // true` test and turns the helper off.
        builder.AddAttribute(31, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Helper.Enabled = e.Value is true; }));
        builder.CloseElement();
        builder.AddMarkupContent(32, "\r\n        ");
        builder.AddMarkupContent(33, "<span>Let Prinotor work in the background</span>");
        builder.CloseElement();

        // Without OnlineDetails, both online lookup switches are replaced by an inline
        // PremiumGate, so Movies.Enabled and Songs.Enabled can't be changed from this page.
        if (!License.Has(Feature.OnlineDetails))
        {
            builder.OpenComponent<PremiumGate>(34);
            builder.AddComponentParameter(35, "Feature", Feature.OnlineDetails);
            builder.AddComponentParameter(36, "Inline", true);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(37, "label");
            builder.AddAttribute(38, "class", "check");
            builder.OpenElement(39, "input");
            builder.AddAttribute(40, "type", "checkbox");
            builder.AddAttribute(41, "checked", Movies.Enabled);
            builder.AddAttribute(42, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Movies.Enabled = e.Value is true; }));
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n        ");
            builder.AddMarkupContent(44, "<span>Look up movie details on Wikipedia (genres, director, cast, what it's about). Only movie titles are sent.</span>");
            builder.CloseElement();
            builder.AddMarkupContent(45, "\r\n    ");

            builder.OpenElement(46, "label");
            builder.AddAttribute(47, "class", "check");
            builder.OpenElement(48, "input");
            builder.AddAttribute(49, "type", "checkbox");
            builder.AddAttribute(50, "checked", Songs.Enabled);
            builder.AddAttribute(51, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Songs.Enabled = e.Value is true; }));
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n        ");
            builder.AddMarkupContent(53, "<span>Fill in missing song and music video details (artist, album, year, genre) from MusicBrainz and Wikidata. Only titles and artists are sent.</span>");
            builder.CloseElement();
        }
        builder.CloseElement();

        // When LastDone is null, the "Last time" line is left out entirely.
        if (Helper.LastDone is { } last)
        {
            builder.OpenElement(54, "p");
            builder.AddAttribute(55, "class", "muted small");
            builder.AddContent(56, "Last time: ");
            builder.AddContent(57, last);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(58, "\r\n\r\n");

        // Rendered on every visit whatever the license. The page hands over only the feature, a
        // label and the teaser text.
        builder.OpenComponent<PremiumGate>(59);
        builder.AddComponentParameter(60, "Feature", Feature.SmartSearch);
        builder.AddComponentParameter(61, "Label", "AI on this PC");
        builder.AddComponentParameter(62, "Teaser", "Smart search and AI tags, face recognition, Ask Prinotor, AI photo editing and cloud AI: all with Premium, all running on this PC.");
        builder.CloseComponent();
    }

    /// <summary>The helper changes a lot while it runs (every file, every pause); show it at most twice a second.</summary>
    void OnHelperChanged()
    {
        // A change is dropped only when the last render was under 500 ms ago and the helper is
        // still Busy. For example, a change 200 ms after a render while Busy is skipped, but one
        // 600 ms after is shown. Once Busy is false, every change renders, so the final idle state
        // is never lost. A dropped change is not queued; the next shown render reads the current
        // state anyway.
        if (DateTime.UtcNow - _helperShown < TimeSpan.FromMilliseconds(500) && Helper.Busy) return;
        // The timestamp is stamped before the render is dispatched, so changes arriving while
        // InvokeAsync is pending are measured from this moment.
        _helperShown = DateTime.UtcNow;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Without this, the helper keeps a reference to the disposed page through its Changed event
    /// and keeps asking it to re-render.
    /// </summary>
    public void Dispose() => Helper.Changed -= OnHelperChanged;
}
