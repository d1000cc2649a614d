/*
 * Renders the settings tab strip as links, each with an icon and a label, by calling Tab once per
 * entry in the order shown. The Profiles tab appears only while ProfileService.Enabled is true.
 * The tab whose key equals Active gets the active class.
 */
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Prinotor.Web.Components.Shared;

/// <summary>The Settings pages' tab strip. Profiles comes first while profiles can be used (not in
/// private mode), AI models otherwise; the tab named by <see cref="Active"/> gets the <c>active</c> class.</summary>
public sealed class SettingsTabs : ComponentBase
{
    [Inject] private ProfileService Profiles { get; set; } = default!;

    [Parameter, EditorRequired] public string Active { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "segmented settings-tabs");
        builder.AddAttribute(2, "role", "tablist");
        if (Profiles.Enabled) Tab(builder, 3, "profiles", "settings/profiles", "user", "Profiles");
        Tab(builder, 4, "ai", "settings/ai", "sparkles", "AI models");
        Tab(builder, 5, "home-wifi", "settings/home-wifi", "wifi", "Home Wi-Fi");
        Tab(builder, 6, "hidden", "hidden", "lock", "Hidden");
        Tab(builder, 7, "deleted", "settings/deleted", "trash", "Recently deleted");
        Tab(builder, 8, "move", "settings/move", "move", "Move to a new PC");
        builder.CloseElement();
    }

    void Tab(RenderTreeBuilder builder, int sequence, string tab, string href, string icon, string text)
    {
        // Each tab opens its own region using the caller's sequence number, so the inner numbers 0
        // to 6 can repeat from tab to tab. When the profiles tab (sequence 3) is left out, the
        // other tabs keep their sequence numbers, which keeps diffing stable.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        // The key must equal Active exactly. If no key matches, no tab is highlighted.
        builder.AddAttribute(1, "class", tab == Active ? "active" : "");
        builder.AddAttribute(2, "href", href);
        builder.OpenComponent<Icon>(3);
        builder.AddComponentParameter(4, "Name", icon);
        builder.AddComponentParameter(5, "Size", 14);
        builder.CloseComponent();
        // The leading space puts a gap between the icon and the label.
        builder.AddContent(6, " " + text);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
