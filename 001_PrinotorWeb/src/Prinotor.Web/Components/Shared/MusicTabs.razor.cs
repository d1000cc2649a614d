/*
 * Renders a fixed strip of six link tabs for the music views. Each tab is built by `Tab` inside
 * its own render region, which lets every tab reuse inner sequence numbers 0 to 7. The only input
 * is `Active`, and `Cls` compares it with each tab's key, so a value that matches no key leaves
 * every tab unmarked. Navigation happens through plain hrefs: five tabs use a `view` query on the
 * music page, and Playlists points to its own path.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Prinotor.Web.Components.Shared;

/// <summary>The Music library's tab strip (All songs / Folders / Albums / Artists / Genres / Playlists). The tab named by <see cref="Active"/> gets the <c>active</c> class.</summary>
public class MusicTabs : ComponentBase
{
    [Parameter, EditorRequired] public string Active { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "segmented");
        builder.AddAttribute(2, "role", "tablist");
        Tab(builder, 3, "all", "music?view=all", "music", "All songs");
        builder.AddMarkupContent(4, "\n    ");
        Tab(builder, 5, "folders", "music?view=folders", "folder", "Folders");
        builder.AddMarkupContent(6, "\n    ");
        Tab(builder, 7, "albums", "music?view=albums", "playlist", "Albums", "Albums from your songs' details (or their folders)");
        builder.AddMarkupContent(8, "\n    ");
        Tab(builder, 9, "artists", "music?view=artists", "user", "Artists");
        builder.AddMarkupContent(10, "\n    ");
        Tab(builder, 11, "genres", "music?view=genres", "tag", "Genres");
        builder.AddMarkupContent(12, "\n    ");
        Tab(builder, 13, "playlists", "music/playlists", "playlist", "Playlists");
        builder.CloseElement();
    }

    /// <summary>
    /// `sequence` is the region's slot in the parent tree. `tab` is the key compared with `Active`,
    /// and `title` adds a tooltip only when it is given, as for Albums.
    /// </summary>
    void Tab(RenderTreeBuilder builder, int sequence, string tab, string href, string icon, string text, string? title = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", Cls(tab));
        builder.AddAttribute(2, "href", href);
        if (title != null) builder.AddAttribute(3, "title", title);
        builder.OpenComponent<Icon>(4);
        builder.AddComponentParameter(5, "Name", icon);
        builder.AddComponentParameter(6, "Size", 14);
        builder.CloseComponent();
        // The leading space separates the text from the icon.
        builder.AddContent(7, " " + text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The match is exact and case-sensitive, so `Active` "Genres" would not mark the `genres` tab.
    /// </summary>
    string Cls(string tab) => tab == Active ? "active" : "";
}
