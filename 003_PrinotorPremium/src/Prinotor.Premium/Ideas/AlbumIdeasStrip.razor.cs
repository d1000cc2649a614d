/*
 * Shows a strip of album suggestions that the ideas service provides for the current viewer. Each
 * card offers a button that prompts for a name and creates the album, and a button that dismisses
 * the idea. Without the album-ideas license feature, the strip renders only a compact premium gate
 * whose teaser counts the ideas and quotes the first one's name. The list is loaded during
 * initialization and again each time the service raises Changed, and Dispose removes that handler.
 * The render tree is built by hand with fixed sequence numbers.
 */
using Prinotor.Core.Licensing;
using Prinotor.Core.Profiles;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Premium.Ideas;

/// <summary>
/// "Prinotor found these photos and volunteers albums": a strip of album
/// ideas, each offering a one-click create or a dismissal. Without the
/// premium feature the strip becomes a teaser naming the first idea.
/// </summary>
public class AlbumIdeasStrip : ComponentBase, IDisposable
{
    [Inject] private LicenseService License { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>Fired with the new album's id; Photos opens it.</summary>
    [Parameter] public EventCallback<long> OnCreated { get; set; }
    [Inject] private AlbumIdeasService Ideas { get; set; } = default!;

    /// <summary>
    /// Starts empty, so any render before loading finishes outputs nothing. LoadAsync replaces the
    /// whole list and never mutates it.
    /// </summary>
    private IReadOnlyList<AlbumIdea> _ideas = Array.Empty<AlbumIdea>();
    /// <summary>
    /// Flipped by the show-all toggle, which only appears when there are more than FirstShown
    /// ideas.
    /// </summary>
    private bool _showAll;

    private const int FirstShown = 6;

    /// <summary>
    /// Accent colours are cycled by card position, so the seventh card (index 6) gets 6 % 6 = 0,
    /// the first colour again.
    /// </summary>
    private static readonly string[] Colors =
        { "#8b5cf6", "#ec4899", "#f59e0b", "#10b981", "#3b82f6", "#f43f5e" };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty list renders nothing at all, not even the premium gate, so unlicensed users
        // only see the teaser once ideas exist.
        if (_ideas.Count == 0) return;

        if (!License.Has(Feature.AlbumIdeas))
        {
            // For example, 1 idea gives "1 album idea" and 3 ideas give "3 album ideas". Reading
            // _ideas[0] below is safe because the count is above zero here.
            var plural = _ideas.Count == 1 ? "" : "s";
            builder.OpenComponent<PremiumGate>(0);
            builder.AddComponentParameter(1, "Feature", Feature.AlbumIdeas);
            builder.AddComponentParameter(2, "Compact", true);
            builder.AddComponentParameter(3, "Teaser",
                $"Premium found {_ideas.Count} album idea{plural} in your photos, like “{_ideas[0].Name}”: trips, birthdays and family days, ready to become albums.");
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "ideas");
        builder.AddAttribute(6, "aria-label", "Album ideas");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "ideas-head");
        builder.OpenElement(9, "h2");
        builder.OpenComponent<Icon>(10);
        builder.AddComponentParameter(11, "Name", "sparkles");
        builder.AddComponentParameter(12, "Size", 16);
        builder.CloseComponent();
        builder.AddContent(13, " Album ideas");
        builder.CloseElement();
        builder.AddMarkupContent(15, "<span class=\"muted small\">Prinotor found these in your photos, by when and where they were taken and what's in them. Your files stay where they are.</span>");
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "ideas-row");
        var index = 0;
        // Collapsed, this takes at most FirstShown cards. With 9 ideas, 6 cards render and the
        // toggle reads "Show all 9 ideas".
        foreach (var idea in _ideas.Take(_showAll ? _ideas.Count : FirstShown))
        {
            var current = idea;
            builder.OpenElement(19, "article");
            builder.AddAttribute(20, "class", "idea-card");
            builder.AddAttribute(21, "style", "--c:" + Colors[index % Colors.Length]);

            builder.OpenElement(22, "div");
            // The class records how many covers are drawn, capped to match Take(4): 7 covers give
            // "n4" and 2 give "n2".
            builder.AddAttribute(23, "class", "idea-covers n" + Math.Min(4, current.Covers.Count));
            foreach (var cover in current.Covers.Take(4))
            {
                builder.OpenElement(24, "img");
                builder.AddAttribute(25, "src", "/media/" + cover + "/thumb");
                builder.AddAttribute(26, "loading", "lazy");
                builder.AddAttribute(27, "alt");
                // A thumbnail that fails to load is removed from the page, but the n-class above
                // keeps its original count.
                builder.AddAttribute(28, "onerror", "this.remove()");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "idea-body");
            builder.OpenElement(32, "strong");
            builder.AddContent(33, current.Name);
            builder.CloseElement();
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "muted small");
            builder.AddContent(37, current.Why);
            builder.CloseElement();

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "idea-actions");
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", "btn small primary");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MakeAsync(current)));
            builder.OpenComponent<Icon>(44);
            builder.AddComponentParameter(45, "Name", "plus");
            builder.AddComponentParameter(46, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(47, " Make album");
            builder.CloseElement();
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "class", "btn small");
            builder.AddAttribute(51, "title", "Don't suggest this one again");
            // The card is not removed locally; _ideas changes only on the next LoadAsync.
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Dismiss(current); }));
            builder.AddContent(53, "Not now");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            index++;
        }
        builder.CloseElement();

        // The toggle is shown only when there are more ideas than the collapsed strip can hold.
        if (_ideas.Count > FirstShown)
        {
            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "class", "link-btn small");
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showAll = !_showAll; }));
            builder.AddContent(57, _showAll ? "Show fewer" : $"Show all {_ideas.Count} ideas");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Subscribing before the first load means a change raised while loading still triggers a
    /// reload.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Reload whenever new ideas appear.
        Ideas.Changed += OnChanged;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // ForViewer runs inside ViewerScope.Run, so its result is passed out through this captured
        // local before being stored.
        var ideas = Array.Empty<AlbumIdea>() as IReadOnlyList<AlbumIdea>;
        await ViewerScope.Run(() => { ideas = Ideas.ForViewer(); });
        _ideas = ideas;
    }

    /// <summary>
    /// The service may raise Changed outside the renderer, so the reload is dispatched through
    /// InvokeAsync. StateHasChanged is needed because no UI event started this render. The returned
    /// task is discarded.
    /// </summary>
    private void OnChanged() => InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });

    private async Task MakeAsync(AlbumIdea idea)
    {
        // Uses the browser prompt with the idea's name prefilled. Cancel returns null and nothing
        // is created. An empty string is not null and goes through to Create.
        var name = await JS.InvokeAsync<string?>("prompt", "Name the album:", idea.Name);
        if (name == null) return;
        var id = Ideas.Create(idea, name);
        // The parent receives the id returned by Create.
        await OnCreated.InvokeAsync(id);
    }

    private void Dismiss(AlbumIdea idea) => Ideas.Dismiss(idea.Key);

    /// <summary>
    /// Detaches the handler so the service stops calling into a component that has left the page.
    /// </summary>
    public void Dispose() => Ideas.Changed -= OnChanged;
}
