/*
 * Builds a checkbox dropdown by writing the render tree by hand. The trigger button flips the
 * private `_open` flag. While the flag is set, the component renders a backdrop that closes the
 * panel, plus a panel holding the Select all and Clear actions and one checkbox per option. Every
 * checkbox, Select all and Clear edits the caller's `Selected` set in place and then raises
 * `OnChanged`, so the parent works from that same set. The button text comes from `Summary`, which
 * reads the set each time the component renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// <summary>A dropdown (trigger + panel) holding checkboxes for picking many items at once.</summary>
public class MultiSelect : ComponentBase
{
    /// <param name="Id">The checkbox value.</param>
    public sealed record Option(long Id, string Text, string? Hint = null);

    /// <summary>What the collapsed button says when nothing is picked ("Genres").</summary>
    [Parameter, EditorRequired] public string Label { get; set; } = "";
    /// <summary>The trigger button's tooltip.</summary>
    [Parameter] public string? Title { get; set; }
    /// <summary>The rows to offer, in display order.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<Option> Options { get; set; } = [];
    /// <summary>What to show when there are no <see cref="Options"/>.</summary>
    [Parameter] public string EmptyText { get; set; } = "Nothing to choose from";
    /// <summary>The chosen ids; the caller owns the set and reloads from <see cref="OnChanged"/>.</summary>
    [Parameter, EditorRequired] public HashSet<long> Selected { get; set; } = [];
    /// <summary>Raised after every toggle / Select all / Clear.</summary>
    [Parameter] public EventCallback OnChanged { get; set; }
    /// <summary>Extra content below the option list.</summary>
    [Parameter] public RenderFragment? Footer { get; set; }

    /// <summary>
    /// Only the trigger and the backdrop change this flag, and nothing resets it when parameters
    /// change, so the panel stays open across parent re-renders.
    /// </summary>
    private bool _open;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "multi " + (_open ? "open" : ""));

        builder.OpenElement(2, "button");
        // The `has-value` class is added as soon as the set holds at least one id, even an id that
        // no current option carries.
        builder.AddAttribute(3, "class", "multi-button " + (Selected.Count > 0 ? "has-value" : ""));
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "title", Title);
        // Creating the callback with `this` as receiver makes Blazor re-render this component
        // after the handler runs, which is how the panel appears or disappears.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = !_open));
        builder.OpenElement(7, "span");
        builder.AddContent(8, Summary);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n        ");
        builder.OpenComponent<Icon>(10);
        builder.AddComponentParameter(11, "Name", "down");
        builder.AddComponentParameter(12, "Size", 14);
        builder.CloseComponent();
        builder.CloseElement();

        if (_open)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "multi-backdrop");
            // Clicking the backdrop only closes the panel; the selection is left untouched.
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n        ");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "multi-panel");
            // With no options, only `EmptyText` is shown, so neither Select all nor Clear can be
            // reached.
            if (Options.Count == 0)
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "muted small multi-empty");
                builder.AddContent(21, EmptyText);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "multi-actions");
                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "class", "link-btn small");
                builder.AddAttribute(26, "type", "button");
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectAll));
                builder.AddContent(28, "Select all");
                builder.CloseElement();
                builder.AddMarkupContent(29, "\n                    ");
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "class", "link-btn small");
                builder.AddAttribute(32, "type", "button");
                // Clear is disabled on an empty set, so `ClearAsync` is not reached from here to
                // raise `OnChanged` for a no-op.
                builder.AddAttribute(33, "disabled", Selected.Count == 0);
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAsync));
                builder.AddContent(35, "Clear");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(36, "\n                ");

                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "multi-list");
                // Sequence numbers 39 to 51 repeat for every option and no key is set, so the diff
                // matches rows by their position in `Options`.
                foreach (var o in Options)
                {
                    builder.OpenElement(39, "label");
                    builder.AddAttribute(40, "class", "multi-option");
                    builder.OpenElement(41, "input");
                    builder.AddAttribute(42, "type", "checkbox");
                    builder.AddAttribute(43, "checked", Selected.Contains(o.Id));
                    // Only a boxed `true` counts as checked; any other event value, including
                    // null, removes the id.
                    builder.AddAttribute(44, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => ToggleAsync(o.Id, e.Value is true)));
                    builder.CloseElement();
                    builder.AddMarkupContent(45, "\n                            ");
                    builder.OpenElement(46, "span");
                    builder.AddAttribute(47, "class", "multi-text");
                    builder.AddContent(48, o.Text);
                    builder.CloseElement();
                    // A null hint skips the span, but an empty string still renders an empty span.
                    if (o.Hint != null)
                    {
                        builder.OpenElement(49, "span");
                        builder.AddAttribute(50, "class", "muted small");
                        builder.AddContent(51, o.Hint);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The footer is rendered only when there are options to list.
                builder.AddContent(52, Footer);
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Example with `Label` "Genres": no ids gives "Genres"; {3} with option 3 as "Jazz" gives
    /// "Jazz"; {3, 7} gives "Genres: 2". If the single chosen id matches no option, the label is
    /// shown instead.
    /// </summary>
    string Summary
    {
        get
        {
            var n = Selected.Count;
            return n switch
            {
                0 => Label,
                1 => Options.FirstOrDefault(o => Selected.Contains(o.Id))?.Text ?? Label,
                _ => $"{Label}: {n}",
            };
        }
    }

    async Task ToggleAsync(long id, bool on)
    {
        // HashSet add and remove ignore ids already present or already missing, so a repeated
        // check or uncheck leaves the set as it was.
        if (on) Selected.Add(id);
        else Selected.Remove(id);
        // Awaiting the callback means this handler completes only after the parent's handler does.
        await OnChanged.InvokeAsync();
    }

    async Task SelectAll()
    {
        // This adds to the existing set, so any ids that are not among `Options` stay selected.
        foreach (var o in Options) Selected.Add(o.Id);
        await OnChanged.InvokeAsync();
    }

    async Task ClearAsync()
    {
        // This empties the caller's set itself, including ids that no option shows.
        Selected.Clear();
        await OnChanged.InvokeAsync();
    }
}
