/*
 * Renders the movies page: a header with a refresh button and four tab buttons, followed either by
 * a collections view or by the movie library list for the chosen tab. The active tab comes from
 * the view and collection query parameters, or else from a saved preference, and tab clicks write
 * the choice back to the preferences. The page subscribes to the collection service's change event
 * to keep a count on the collections button current, and unsubscribes when disposed.
 */
using Prinotor.Core.Model;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Pages;

[Route("/movies")]
public class Movies : ComponentBase, IDisposable
{
    [Inject] private UiPrefs Prefs { get; set; } = null!;
    [Inject] private CollectionService Collections { get; set; } = null!;

    /// <summary>
    /// Only "collections", "all", "folders" and "genres" change the tab; any other non-null value
    /// leaves the current tab in place.
    /// </summary>
    [SupplyParameterFromQuery(Name = "view")] public string? View { get; set; }
    [SupplyParameterFromQuery(Name = "collection")] public long? CollectionParam { get; set; }

    /// <summary>The Movies page can show all movies, the folder structure, or the user's collections.</summary>
    private string _tab = "all";
    /// <summary>
    /// Number of entries from Collections.Movies(), read at initialization and again on each
    /// Changed event, and shown in the collections button label.
    /// </summary>
    private int _count;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Movies · Prinotor")));
        builder.CloseComponent();

        // The same header fragment is used in both layouts: rendered directly above
        // MovieCollections, or handed to LibraryList as its Above content.
        RenderFragment head = b =>
        {
            b.OpenElement(3, "header");
            b.AddAttribute(4, "class", "page-head");
            b.OpenElement(5, "h1");
            b.AddContent(6, "Movies ");
            b.OpenComponent<RefreshButton>(7);
            b.AddComponentParameter(8, "Library", (LibraryKind?)LibraryKind.Movies);
            b.CloseComponent();
            b.CloseElement();
            b.AddMarkupContent(9, "\n    ");
            b.OpenElement(10, "div");
            b.AddAttribute(11, "class", "segmented");
            b.AddAttribute(12, "role", "tablist");

            b.OpenElement(13, "button");
            b.AddAttribute(14, "class", _tab == "all" ? "active" : "");
            b.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTab("all")));
            b.OpenComponent<Icon>(16);
            b.AddComponentParameter(17, "Name", "film");
            b.AddComponentParameter(18, "Size", 14);
            b.CloseComponent();
            b.AddContent(19, " All movies");
            b.CloseElement();
            b.AddMarkupContent(20, "\n        ");

            b.OpenElement(21, "button");
            b.AddAttribute(22, "class", _tab == "folders" ? "active" : "");
            b.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTab("folders")));
            b.OpenComponent<Icon>(24);
            b.AddComponentParameter(25, "Name", "folder");
            b.AddComponentParameter(26, "Size", 14);
            b.CloseComponent();
            b.AddContent(27, " Folders");
            b.CloseElement();
            b.AddMarkupContent(28, "\n        ");

            b.OpenElement(29, "button");
            b.AddAttribute(30, "class", _tab == "collections" ? "active" : "");
            b.AddAttribute(31, "title", "TV shows and film series you grouped together");
            b.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTab("collections")));
            b.OpenComponent<Icon>(33);
            b.AddComponentParameter(34, "Name", "playlist");
            b.AddComponentParameter(35, "Size", 14);
            b.CloseComponent();
            b.AddContent(36, " Albums");
            // With three collections the label reads "Albums (3)"; with zero nothing is appended.
            b.AddContent(37, _count > 0 ? $" ({_count})" : "");
            b.CloseElement();
            b.AddMarkupContent(38, "\n        ");

            b.OpenElement(39, "button");
            b.AddAttribute(40, "class", _tab == "genres" ? "active" : "");
            b.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTab("genres")));
            b.OpenComponent<Icon>(42);
            b.AddComponentParameter(43, "Name", "tag");
            b.AddComponentParameter(44, "Size", 14);
            b.CloseComponent();
            b.AddContent(45, " Genres");
            b.CloseElement();

            b.CloseElement();
            b.CloseElement();
        };

        // The collections tab bypasses LibraryList entirely, so View is passed to LibraryList only
        // for "all", "folders" and "genres".
        if (_tab == "collections")
        {
            builder.AddContent(46, head);
            builder.OpenComponent<MovieCollections>(47);
            builder.AddComponentParameter(48, "OpenId", CollectionParam);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<LibraryList>(49);
        builder.AddComponentParameter(50, "Library", LibraryKind.Movies);
        builder.AddComponentParameter(51, "ShowHeader", false);
        builder.AddComponentParameter(52, "View", _tab);
        builder.AddComponentParameter(53, "Above", head);
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Paired with the removal in Dispose so the service stops calling back into this page once
        // it is gone.
        Collections.Changed += OnChanged;
        _count = Collections.Movies().Count;
    }

    protected override void OnParametersSet()
    {
        // a selected collection opens the collections tab at it
        if (View == "collections" || CollectionParam != null) { _tab = "collections"; return; }
        // A tab chosen through the query string is not saved, unlike a click through SetTab; with
        // no view parameter the stored "movies.tab" value is loaded, passing "all" as the default.
        if (View is "all" or "folders" or "genres") _tab = View;
        else if (View == null) _tab = Prefs.Load("movies.tab", "all");
    }

    private void SetTab(string tab)
    {
        _tab = tab;
        // Saving here lets a later visit to /movies with no query reopen the last clicked tab.
        Prefs.Save("movies.tab", tab);
    }

    /// <summary>
    /// The event may be raised outside the component's dispatcher, so the count update and
    /// StateHasChanged are marshalled through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(() => { _count = Collections.Movies().Count; StateHasChanged(); });
    public void Dispose() => Collections.Changed -= OnChanged;
}
