/*
 * Renders an editor for one TagDraft. It shows the user's own tags and the AI-added tags as
 * removable chips, followed by a text input with a suggestion list and an Add button. Every edit
 * goes straight into the Draft object: the input writes Draft.NewTag on each keystroke, and Enter
 * or the Add button calls Draft.Add. Because the component keeps no copy of its own, the parent
 * that owns the draft sees each change as soon as it happens.
 */
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

public class TagEdit : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "tag-edit");
        // Each user tag's colour comes from TagService.ColorOf and reaches the CSS as the --tag
        // custom property. The foreach variable t is a fresh variable on every pass, so each
        // chip's button removes its own tag from Draft.Mine.
        foreach (var t in Draft.Mine) { 
        __builder.OpenElement(2, "span");
        __builder.AddAttribute(3, "class", "tag-chip mine");
        __builder.AddAttribute(4, "style", "--tag:" + global::Prinotor.Web.Services.TagService.ColorOf(t));
        __builder.AddContent(5, t);
        __builder.OpenElement(6, "button");
        __builder.AddAttribute(7, "type", "button");
        __builder.AddAttribute(8, "title", "Remove tag");
        __builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Draft.Mine.Remove(t)));
        __builder.OpenComponent<global::Prinotor.Web.Components.Shared.Icon>(10);
        __builder.AddComponentParameter(11, "Name", "x");
        __builder.AddComponentParameter(12, "Size", 11);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
}
        // AI tags get a sparkles icon and explanatory tooltip, and their removal goes through
        // Draft.RemoveAi rather than touching Draft.Ai directly.
        foreach (var t in Draft.Ai) { 
        __builder.OpenElement(13, "span");
        __builder.AddAttribute(14, "class", "tag-chip ai");
        __builder.AddAttribute(15, "title", "Added by the AI. Remove it if it's wrong.");
        __builder.OpenComponent<global::Prinotor.Web.Components.Shared.Icon>(16);
        __builder.AddComponentParameter(17, "Name", "sparkles");
        __builder.AddComponentParameter(18, "Size", 11);
        __builder.CloseComponent();
        __builder.AddContent(19, " ");
        __builder.AddContent(20, t);
        __builder.OpenElement(21, "button");
        __builder.AddAttribute(22, "type", "button");
        __builder.AddAttribute(23, "title", "Remove this AI tag from this file");
        __builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Draft.RemoveAi(t)));
        __builder.OpenComponent<global::Prinotor.Web.Components.Shared.Icon>(25);
        __builder.AddComponentParameter(26, "Name", "x");
        __builder.AddComponentParameter(27, "Size", 11);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
}
        __builder.OpenElement(28, "input");
        __builder.AddAttribute(29, "class", "tag-input");
        __builder.AddAttribute(30, "list", "prinotor-tag-names");
        // The 40-character limit is enforced by the browser input only; Draft.NewTag is not
        // length-checked here.
        __builder.AddAttribute(31, "maxlength", 40);
        __builder.AddAttribute(32, "placeholder", "Add a tag…");
        __builder.AddAttribute(33, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, OnTagKey));
        __builder.AddAttribute(34, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Draft.NewTag));
        // Binding on oninput rather than onchange updates Draft.NewTag on every keystroke, so both
        // the Enter handler and the visibility test for the Add button see the current text.
        __builder.AddAttribute(35, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Draft.NewTag = __value, Draft.NewTag));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(36, "\n    ");
        __builder.OpenElement(37, "datalist");
        __builder.AddAttribute(38, "id", "prinotor-tag-names");
         // The suggestions hide any name already present in Mine or Ai, ignoring case. For
         // example, the suggestion "Beach" disappears when Mine holds "beach". The datalist id
         // must match the input's list attribute above.
         foreach (var s in Draft.Suggestions.Where(s => !Draft.Mine.Contains(s, StringComparer.OrdinalIgnoreCase) && !Draft.Ai.Contains(s, StringComparer.OrdinalIgnoreCase)))
        { 
        __builder.OpenElement(39, "option");
        __builder.AddAttribute(40, "value", s);
        __builder.CloseElement();
        }
        __builder.CloseElement();
         // Whitespace-only text hides the button, which is the same test OnTagKey applies before
         // it adds.
         if (!string.IsNullOrWhiteSpace(Draft.NewTag)) { 
        __builder.OpenElement(41, "button");
        __builder.AddAttribute(42, "class", "btn small");
        __builder.AddAttribute(43, "type", "button");
        __builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Draft.Add()));
        __builder.OpenComponent<global::Prinotor.Web.Components.Shared.Icon>(45);
        __builder.AddComponentParameter(46, "Name", "plus");
        __builder.AddComponentParameter(47, "Size", 13);
        __builder.CloseComponent();
        __builder.AddContent(48, " Add");
        __builder.CloseElement();
        }
        __builder.CloseElement();
    }
    /// <summary>
    /// Required, and assumed non-null from the first render onward, since every part of the markup
    /// reads it.
    /// </summary>
    [Parameter, EditorRequired] public TagDraft Draft { get; set; } = null!;

    private void OnTagKey(KeyboardEventArgs e)
    {
        // Enter with Ctrl held is ignored, and so is empty or whitespace-only text.
        if (e.Key == "Enter" && !e.CtrlKey && !string.IsNullOrWhiteSpace(Draft.NewTag)) Draft.Add();
    }
}
