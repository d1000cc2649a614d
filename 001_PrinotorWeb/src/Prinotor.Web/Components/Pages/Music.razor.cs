/*
 * Renders the music page as a library list for the music library, with a header holding a refresh
 * button and a tab strip above it. The active tab comes from the view query parameter when it
 * names a known tab, which is then also saved as a preference, and otherwise from the saved
 * preference.
 */
using Prinotor.Core.Model;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Pages;

[Route("/music")]
public class Music : ComponentBase
{
    [Inject] private UiPrefs Prefs { get; set; } = null!;
    [SupplyParameterFromQuery(Name = "view")] public string? View { get; set; }

    private string _tab = "all";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Music · Prinotor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<LibraryList>(4);
        builder.AddComponentParameter(5, "Library", LibraryKind.Music);
        builder.AddComponentParameter(6, "ShowHeader", false);
        builder.AddComponentParameter(7, "View", _tab);
        // The header fragment goes to LibraryList as its Above content, and MusicTabs receives the
        // current tab as Active.
        builder.AddAttribute(8, "Above", (RenderFragment)(b =>
        {
            b.OpenElement(9, "header");
            b.AddAttribute(10, "class", "page-head");
            b.OpenElement(11, "h1");
            b.AddContent(12, "Music ");
            b.OpenComponent<RefreshButton>(13);
            b.AddComponentParameter(14, "Library", (LibraryKind?)LibraryKind.Music);
            b.CloseComponent();
            b.CloseElement();
            b.AddMarkupContent(15, "\n            ");
            b.OpenComponent<MusicTabs>(16);
            b.AddComponentParameter(17, "Active", _tab);
            b.CloseComponent();
            b.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // For example, /music?view=artists selects and saves "artists", and a later /music or an
        // unknown view value restores it; this page has no click handler, so _tab changes only
        // here.
        if (View is "all" or "folders" or "albums" or "artists" or "genres")
        {
            _tab = View;
            Prefs.Save("music.tab", View);
        }
        else _tab = Prefs.Load("music.tab", "all");
    }
}
