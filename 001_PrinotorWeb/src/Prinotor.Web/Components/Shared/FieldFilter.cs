/*
 * Renders a "Fields" button that opens a dropdown panel for building one custom-field filter. Each
 * opening reloads the field names and their usage counts, and picks the first name if the current
 * one is gone. Choosing a field clears the value and loads that field's value suggestions. The
 * footer tip and the add action both read the same Preview term. Adding, by button or Enter, hands
 * that term to OnAdd, then closes the panel and clears the value but keeps the field and operator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prinotor.Core.Catalog;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// <summary>A field filter: pick one of your custom fields, an operator and a value (with suggestions
/// taken from the values already in use), and the composed field term is handed on. The footer shows
/// the same term as it would be typed in search.</summary>
public class FieldFilter : ComponentBase
{
    /// <summary>
    /// Decides whether the backdrop and panel render at all. The button toggles it; a backdrop
    /// click or an add clears it.
    /// </summary>
    private bool _open;
    [Inject] AnnotationService Notes { get; set; } = default!;

    /// <summary>How many field filters are running now, for the label on the button.</summary>
    [Parameter] public int Active { get; set; }
    /// <summary>Runs one: the composed field term.</summary>
    [Parameter] public EventCallback<FieldTerm> OnAdd { get; set; }

    /// <summary>
    /// Field names with how many files use each. Refreshed only when the panel opens, not on every
    /// render.
    /// </summary>
    IReadOnlyList<(string Field, int Used)> _names = Array.Empty<(string, int)>();
    /// <summary>
    /// Suggestions for the selected field only, replaced whenever SetName runs.
    /// </summary>
    IReadOnlyList<string> _values = Array.Empty<string>();
    string _name = "";
    /// <summary>
    /// Survives an add, so the next filter starts with the last operator used.
    /// </summary>
    FieldOp _op = FieldOp.Contains;
    string _value = "";

    /// <summary>
    /// Built fresh on each read, so the footer tip and the added filter always agree. A blank value
    /// forces Contains whatever operator is picked: ≥ with "  " gives (name, Contains, ""), while ≥
    /// with " 5 " gives (name, GreaterOrEqual, "5").
    /// </summary>
    FieldTerm Preview => new(_name, _value.Trim().Length == 0 ? FieldOp.Contains : _op, _value.Trim());

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "multi " + (_open ? "open" : ""));
        __builder.OpenElement(2, "button");
        // A positive Active marks the button and shows the count, for example "Fields (2)".
        __builder.AddAttribute(3, "class", "multi-button " + (Active > 0 ? "has-value" : ""));
        __builder.AddAttribute(4, "type", "button");
        __builder.AddAttribute(5, "title", "Filter by your custom fields");
        __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        __builder.OpenElement(7, "span");
        __builder.AddContent(8, "Fields");
        __builder.AddContent(9, Active > 0 ? $" ({Active})" : "");
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\n        ");
        __builder.OpenComponent<Icon>(11);
        __builder.AddComponentParameter(12, "Name", "down");
        __builder.AddComponentParameter(13, "Size", 14);
        __builder.CloseComponent();
        __builder.CloseElement();
        if (_open)
        {
            // Clicking the backdrop closes the panel without adding anything; the chosen field and
            // the typed value stay for the next opening.
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "multi-backdrop");
            __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _open = false; }));
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\n        ");
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "multi-panel field-panel");
            // With no fields there is no select and no add button, so nothing can be added from
            // this state.
            if (_names.Count == 0)
            {
                __builder.AddMarkupContent(20, "<div class=\"muted small multi-empty\">No custom fields yet. Open a file's <strong>Notes &amp; fields</strong> (the pencil on a tile) to add some.</div>");
            }
            else
            {
                __builder.AddMarkupContent(21, "<label class=\"small muted\" for=\"prinotor-ff-name\">Field</label>\n                ");
                __builder.OpenElement(22, "select");
                __builder.AddAttribute(23, "id", "prinotor-ff-name");
                // The select shows _name one way only. Changes go through OnName so the value and
                // suggestions reset with the field.
                __builder.AddAttribute(24, "value", _name);
                __builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnName));
                foreach (var (field, used) in _names)
                {
                    __builder.OpenElement(26, "option");
                    __builder.AddAttribute(27, "value", field);
                    __builder.AddContent(28, field);
                    __builder.AddContent(29, " (");
                    __builder.AddContent(30, used);
                    __builder.AddContent(31, ")");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(32, "\n                ");
                __builder.AddMarkupContent(33, "<label class=\"small muted\" for=\"prinotor-ff-op\">Value</label>\n                ");
                __builder.OpenElement(34, "div");
                __builder.AddAttribute(35, "class", "field-filter-value");
                __builder.OpenElement(36, "select");
                __builder.AddAttribute(37, "id", "prinotor-ff-op");
                __builder.AddAttribute(38, "value", BindConverter.FormatValue(_op));
                // The binder turns the chosen option's value back into a FieldOp and stores it in
                // _op.
                __builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder<FieldOp>(this, op => _op = op, _op));
                __builder.SetUpdatesAttributeName("value");
                __builder.OpenElement(40, "option");
                __builder.AddAttribute(41, "value", FieldOp.Contains);
                __builder.AddContent(42, "contains");
                __builder.CloseElement();
                __builder.AddMarkupContent(43, "\n                        ");
                __builder.OpenElement(44, "option");
                __builder.AddAttribute(45, "value", FieldOp.Equals);
                __builder.AddContent(46, "is");
                __builder.CloseElement();
                __builder.AddMarkupContent(47, "\n                        ");
                __builder.OpenElement(48, "option");
                __builder.AddAttribute(49, "value", FieldOp.GreaterOrEqual);
                __builder.AddMarkupContent(50, "≥");
                __builder.CloseElement();
                __builder.AddMarkupContent(51, "\n                        ");
                __builder.OpenElement(52, "option");
                __builder.AddAttribute(53, "value", FieldOp.LessOrEqual);
                __builder.AddMarkupContent(54, "≤");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(55, "\n                    ");
                __builder.OpenElement(56, "input");
                __builder.AddAttribute(57, "placeholder", "any value");
                __builder.AddAttribute(58, "list", "prinotor-ff-values");
                __builder.AddAttribute(59, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
                __builder.AddAttribute(60, "value", BindConverter.FormatValue(_value));
                // Bound on input rather than change, so the footer's search syntax updates with
                // each keystroke.
                __builder.AddAttribute(61, "oninput", EventCallback.Factory.CreateBinder(this, text => _value = text, _value));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.AddMarkupContent(62, "\n                    ");
                // The input's list attribute points at this id, which makes the browser offer
                // these values as suggestions.
                __builder.OpenElement(63, "datalist");
                __builder.AddAttribute(64, "id", "prinotor-ff-values");
                foreach (var suggestion in _values)
                {
                    __builder.OpenElement(65, "option");
                    __builder.AddAttribute(66, "value", suggestion);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(67, "\n                ");
                __builder.OpenElement(68, "div");
                __builder.AddAttribute(69, "class", "multi-footer");
                __builder.OpenElement(70, "span");
                __builder.AddAttribute(71, "class", "muted small");
                __builder.AddContent(72, "Tip: type ");
                __builder.OpenElement(73, "code");
                // Shows the term exactly as AddAsync would send it, written in search syntax.
                __builder.AddContent(74, AnnotationSearch.Format(Preview));
                __builder.CloseElement();
                __builder.AddContent(75, " in search");
                __builder.CloseElement();
                __builder.AddMarkupContent(76, "\n                    <span class=\"spacer\"></span>\n                    ");
                __builder.OpenElement(77, "button");
                __builder.AddAttribute(78, "class", "btn small primary");
                __builder.AddAttribute(79, "type", "button");
                __builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAsync));
                __builder.OpenComponent<Icon>(81);
                __builder.AddComponentParameter(82, "Name", "plus");
                __builder.AddComponentParameter(83, "Size", 13);
                __builder.CloseComponent();
                __builder.AddContent(84, " Add filter");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Reloading the names only on open keeps the list current without querying on every render.
    /// </summary>
    void Toggle()
    {
        _open = !_open;
        // Closing needs no data, so it returns before any lookup.
        if (!_open)
        {
            return;
        }
        _names = Notes.FieldNames();
        // A name that still exists is kept together with its value and suggestions. Otherwise the
        // first name is chosen: with names [("Rating", 3)] and _name "", SetName("Rating") runs.
        if (_names.Count > 0 && !_names.Any(n => n.Field == _name))
        {
            SetName(_names[0].Field);
        }
    }

    /// <summary>
    /// A null select value becomes "", which then loads suggestions for an empty name.
    /// </summary>
    void OnName(ChangeEventArgs e) => SetName(e.Value?.ToString() ?? "");

    /// <summary>
    /// A value typed for one field would not fit another, so changing the field clears it and swaps
    /// in that field's suggestions.
    /// </summary>
    void SetName(string name)
    {
        _name = name;
        _value = "";
        _values = Notes.Values(name);
    }

    /// <summary>
    /// Only Enter acts; every other key just goes on editing the value.
    /// </summary>
    async Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            await AddAsync();
        }
    }

    /// <summary>Hands the filter on and closes the panel.</summary>
    async Task AddAsync()
    {
        // Without a field there is no term to build, so nothing is sent and the panel stays open.
        if (_name.Length == 0)
        {
            return;
        }
        // Preview must be captured before _value is cleared. Otherwise the term sent would always
        // carry an empty value and Contains.
        var filter = Preview;
        _open = false;
        _value = "";
        // The state is reset before the callback runs, so the panel is already closed when the
        // parent re-renders.
        await OnAdd.InvokeAsync(filter);
    }
}
