/*
 * Renders one small line for an item's backup sets: a check icon with a comma-joined list of set
 * names, or an alert icon saying the item is in no backup.
 */
using Microsoft.AspNetCore.Components;

namespace Prinotor.Web.Components.Shared;

/// <summary>Shows an item is covered by one or more configured backup sets, or is unprotected.</summary>
public class InSets : ComponentBase
{
    /// <summary>
    /// Defaults to an empty list, so leaving the parameter unset renders the "Not in any backup"
    /// branch.
    /// </summary>
    [Parameter] public IReadOnlyList<string> Names { get; set; } = Array.Empty<string>();

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Names.Count > 0)
        {
            // The two branches use separate sequence numbers (0–6 and 7–12) so the render diff can
            // tell them apart when Names switches between empty and non-empty.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "small bk-in");
            __builder.OpenComponent<Icon>(2);
            __builder.AddComponentParameter(3, "Name", "check");
            __builder.AddComponentParameter(4, "Size", 12);
            __builder.CloseComponent();
            __builder.AddContent(5, " In ");
            // For example, ["Nightly", "Offsite"] renders as " In Nightly, Offsite".
            __builder.AddContent(6, string.Join(", ", Names));
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "small bk-out");
            __builder.OpenComponent<Icon>(9);
            __builder.AddComponentParameter(10, "Name", "alert");
            __builder.AddComponentParameter(11, "Size", 12);
            __builder.CloseComponent();
            __builder.AddContent(12, " Not in any backup");
            __builder.CloseElement();
        }
    }
}
