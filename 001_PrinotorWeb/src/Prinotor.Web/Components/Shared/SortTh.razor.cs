using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// A head of a sorted table: it takes a click, shows the arrow and notes which column
/// is on. A grip at its edge lets the column be dragged wider or narrower.
/// </summary>
public class SortTh : ComponentBase
{
    /// <summary>Which table is being sorted, and which column is on.</summary>
    [Parameter, EditorRequired] public TableSort Sort { get; set; } = null!;
    /// <summary>The column this head is for: "name", "date" and so on.</summary>
    [Parameter, EditorRequired] public string Key { get; set; } = "";
    [Parameter] public string? Class { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    /// <summary>Told when the order has changed, so the caller can ask the database again.</summary>
    [Parameter, EditorRequired] public EventCallback Changed { get; set; }

    /// <summary>
    /// True when this column is the one the table is sorted by.
    /// </summary>
    private bool On => Sort.Key == Key;

    private string Tip => On ? $"Sorted {(Sort.Desc ? "high to low" : "low to high")}. Click again to flip, a third time to go back."
                             : "Sort by this column";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "th");
        builder.AddAttribute(1, "class", $"sortable {Class} {(On ? "sorted" : "")}");
        // Columns that are not sorted report "none" to assistive tools.
        builder.AddAttribute(2, "aria-sort", On ? (Sort.Desc ? "descending" : "ascending") : "none");

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "th-sort");
        builder.AddAttribute(6, "title", Tip);
        // Type "button" keeps a click from submitting any form around the table.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
        builder.AddContent(8, ChildContent);
        builder.AddMarkupContent(9, "\n");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "th-arrow");
        builder.AddAttribute(12, "aria-hidden", "true");
        builder.AddContent(13, On ? (Sort.Desc ? "▼" : "▲") : "↕");
        builder.CloseElement();
        builder.CloseElement();

        // The grip sits outside the button, so dragging it never sorts.
        builder.AddMarkupContent(14, "\n<span class=\"col-grip\" title=\"Drag to make this column wider or narrower\" aria-hidden=\"true\"></span>");
        builder.CloseElement();
    }

    /// <summary>Run when the head is clicked: the order moves on, then the caller is told.</summary>
    private Task ClickAsync()
    {
        // The order must change before the caller is told, or the caller would ask the database
        // with the old order.
        Sort.Click(Key);
        return Changed.InvokeAsync();
    }
}
