/*
 * Renders a filter toggle button and, while open, a backdrop plus a filter panel holding the
 * caller's ChildContent and Clear filters and Done buttons. The only state is _open. The main
 * button toggles it, and the backdrop and Done both set it to false. Count is supplied by the
 * parent and is never changed here. It adds the has-value class and the badge when above zero, and
 * disables Clear at exactly zero.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

public class FiltersButton : ComponentBase
{
    [Parameter] public int Count { get; set; }
    [Parameter] public EventCallback OnClear { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string Title { get; set; } = "Narrow down what's shown";
    /// <summary>
    /// Private rather than a parameter, so the parent can neither open nor close the panel. It
    /// survives re-renders caused by parameter changes.
    /// </summary>
    private bool _open;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "filters " + (_open ? "open" : ""));

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "btn filters-button " + (Count > 0 ? "has-value" : ""));
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "title", Title);
        // Flips _open. Because the callback is bound to this component, it re-renders afterwards
        // and the panel appears or disappears.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _open = !_open; }));
        builder.OpenComponent<Icon>(7);
        builder.AddComponentParameter(8, "Name", "list");
        builder.AddComponentParameter(9, "Size", 15);
        builder.CloseComponent();
        builder.AddContent(10, " Filters ");
        // Zero or negative counts show no badge.
        if (Count > 0)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "count-badge");
            builder.AddContent(13, Count);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_open)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "multi-backdrop");
            // Clicking outside the panel closes it without touching the filters.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _open = false; }));
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n        ");

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "filters-panel");
            builder.AddAttribute(20, "role", "dialog");
            builder.AddAttribute(21, "aria-label", "Filters");
            builder.AddContent(22, ChildContent);
            builder.AddMarkupContent(23, "\n            ");

            builder.OpenElement(24, "footer");
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "link-btn small");
            builder.AddAttribute(27, "type", "button");
            // A count of 0 disables Clear. Any other value, including a negative one, leaves it
            // enabled.
            builder.AddAttribute(28, "disabled", Count == 0);
            // Clearing only invokes OnClear and leaves _open unchanged, so the panel stays open
            // afterwards.
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClear));
            builder.AddContent(30, "Clear filters");
            builder.CloseElement();
            builder.AddMarkupContent(31, "\n                <span class=\"spacer\"></span>\n                ");
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "class", "btn small primary");
            builder.AddAttribute(34, "type", "button");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _open = false; }));
            builder.AddContent(36, "Done");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
