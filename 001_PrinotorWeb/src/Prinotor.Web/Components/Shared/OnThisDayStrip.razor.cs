/*
 * Shows "on this day" memory cards built from the Files it receives, and renders nothing when
 * there are no cards or the viewer hid the strip today. OnParametersSet recomputes the cards
 * through Memories.Find only when a different list instance arrives, while rendering reads only
 * the stored cards and the hidden flag. Hiding saves today's date key in UiPrefs, and
 * OnInitialized compares the stored key with today's, so the strip returns once the date changes.
 * Clicking a card opens the viewer on that card's photos.
 */
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace Prinotor.Web.Components.Shared;

/// <summary>The memory strip that shows near the top of the Photos screen.
///
/// It is its own component on purpose. If this owned its own query, it would show memories of
/// the whole library over the filtered list. So it finds its memories from the Files it is given
/// and lays nothing out until there are some.</summary>
public class OnThisDayStrip : ComponentBase
{
    [Inject] private UiPrefs Prefs { get; set; } = null!;
    [Inject] private ViewerState Viewer { get; set; } = null!;
    [Inject] private MemoriesService Memories { get; set; } = null!;

    /// <summary>The photos being shown, already narrowed by the page's filters.</summary>
    [Parameter] public IReadOnlyList<MediaFile> Files { get; set; } = [];

    private IReadOnlyList<MemoryCard> _cards = [];
    /// <summary>
    /// This is the list instance the current cards came from. It starts as null, so the first
    /// parameter set always computes.
    /// </summary>
    private IReadOnlyList<MediaFile>? _from;
    private bool _hidden;

    /// <summary>
    /// The invariant yyyy-MM-dd format makes the saved key compare equal whatever the UI culture.
    /// The date comes from Memories.Today.
    /// </summary>
    private string TodayKey => Memories.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing is laid out until there are cards, or while the strip is hidden.
        if (_cards.Count == 0 || _hidden) return;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "memories");
        builder.AddAttribute(2, "aria-label", "On this day");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "memories-head");
        builder.OpenElement(5, "h2");
        builder.OpenComponent<Icon>(6);
        builder.AddComponentParameter(7, "Name", "history");
        builder.AddComponentParameter(8, "Size", 16);
        builder.CloseComponent();
        builder.AddContent(9, " ");
        // The heading wording follows only the first card's ThisWeek flag.
        builder.AddContent(10, _cards[0].Memory.ThisWeek ? "This week, years ago" : "On this day");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n            ");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "muted small");
        builder.AddContent(14, Memories.Today.ToString("d MMMM"));
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n            <span class=\"spacer\"></span>\n            ");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "link-btn small");
        builder.AddAttribute(18, "title", "Hide it until tomorrow");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Hide));
        builder.AddContent(20, "Hide for today");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n        ");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "memories-row");
        foreach (var (card, index) in _cards.Select((c, i) => (c, i)))
        {
            var plural = card.Photos.Count == 1 ? "" : "s";
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "class", "memory-card");
            // Colours cycle by card position, so the seventh card (index 6) uses the first colour
            // again.
            builder.AddAttribute(26, "style", "--c:" + Colors[index % Colors.Length]);
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(card)));
            builder.AddAttribute(28, "title", $"See the {card.Photos.Count} photo{plural} from {When(card)}");

            builder.OpenElement(29, "span");
            // The count class is capped at four: six covers give "n4", although every cover is
            // still emitted as an image.
            builder.AddAttribute(30, "class", "memory-covers n" + Math.Min(4, card.Covers.Count));
            foreach (var cover in card.Covers)
            {
                builder.OpenElement(31, "img");
                builder.AddAttribute(32, "src", "/media/" + cover.Id + "/thumb");
                builder.AddAttribute(33, "loading", "lazy");
                builder.AddAttribute(34, "alt");
                // A cover that fails to load removes itself instead of showing a broken image.
                builder.AddAttribute(35, "onerror", "this.remove()");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n                    ");

            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "memory-text");
            builder.OpenElement(39, "strong");
            builder.AddContent(40, Ago(card.Memory.YearsAgo));
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n                        ");
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", "muted small");
            builder.AddContent(44, When(card));
            builder.AddMarkupContent(45, " · ");
            builder.AddContent(46, card.Photos.Count.ToString("N0"));
            builder.AddContent(47, " photo");
            builder.AddContent(48, plural);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// This is read once. A key saved on an earlier day no longer matches TodayKey, so the strip
    /// shows again.
    /// </summary>
    protected override void OnInitialized() => _hidden = Prefs.Load<string?>("onthisday.hidden", null) == TodayKey;

    protected override void OnParametersSet()
    {
        // This runs on every paint of the page, so a reference check keeps it from finding the
        // same memories again.
        if (ReferenceEquals(Files, _from)) return;
        _from = Files;
        // An empty list skips Find and yields no cards. An equal but newly built list still counts
        // as different and is searched again.
        _cards = Files.Count == 0 ? [] : Memories.Find(Files);
    }

    private static readonly string[] Colors = ["#f59e0b", "#ec4899", "#8b5cf6", "#10b981", "#3b82f6", "#f43f5e"];

    /// <summary>
    /// One year gives "A year ago"; three gives "3 years ago".
    /// </summary>
    private static string Ago(int years) => years == 1 ? "A year ago" : $"{years} years ago";

    /// <summary>
    /// Week memories are described as the week of a short day, month and year. Single-day memories
    /// get the full weekday name.
    /// </summary>
    private static string When(MemoryCard c) => c.Memory.ThisWeek
        ? $"the week of {c.Memory.Day:d MMM yyyy}"
        : c.Memory.Day.ToString("dddd d MMM yyyy");

    /// <summary>
    /// The viewer starts at the first cover when the card has one, and otherwise at the first
    /// photo.
    /// </summary>
    private void Open(MemoryCard c) => Viewer.Open(c.Photos, c.Covers.Count > 0 ? c.Covers[0] : c.Photos[0]);

    private void Hide()
    {
        // The flag hides the strip right away, since Blazor re-renders after the click handler.
        // The saved key keeps it hidden for the rest of the day on later loads.
        _hidden = true;
        Prefs.Save("onthisday.hidden", TodayKey);
    }
}
