using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;

namespace Prinotor.Web.Components.Shared;

/// <summary>The "nothing here" panel for a library with no files. Someone who owns Prinotor and may
/// change it gets a link to bring the files in; anyone else is told to ask the person who set it up.</summary>
public class EmptyLibrary : ComponentBase
{
    /// <summary>What the libraries hold ("photos"): says which library is empty and what to bring in.</summary>
    [Parameter, EditorRequired] public string What { get; set; } = "";
    /// <summary>The library's icon, so each type reads at a glance.</summary>
    [Parameter] public string IconName { get; set; } = "folder";
    /// <summary>The library's colour.</summary>
    [Parameter] public string Color { get; set; } = "#8b5cf6";
    [Inject] ProfileSession Who { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed per source position so the render diff can pair frames. The owner
    /// branch uses 13–23 and the other branch uses 24, so switching branches never reuses a number.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "empty-library");
        // Colour becomes the CSS custom property --c on the panel. For example, "#8b5cf6" gives
        // "--c:#8b5cf6".
        __builder.AddAttribute(2, "style", "--c:" + Color);
        __builder.OpenElement(3, "span");
        __builder.AddAttribute(4, "class", "empty-library-icon");
#pragma warning disable 1591
        __builder.OpenComponent<Icon>(5);
        __builder.AddComponentParameter(6, "Name", IconName);
        __builder.AddComponentParameter(7, "Size", 34);
#pragma warning restore 1591
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\n    ");
        __builder.OpenElement(9, "h2");
        __builder.AddContent(10, "No ");
        // What is added as text content, not markup, so it is encoded as typed.
        __builder.AddContent(11, What);
        __builder.AddContent(12, " yet");
        __builder.CloseElement();
        // Both are needed. An owner who may not change things gets the "ask" text, not the link.
        if (Who.IsOwner && Who.CanChange)
        {
            __builder.AddMarkupContent(13, "<p>Prinotor helps you bring them in, step by step: it can look around this PC for them, or you pick the folder. Nothing is moved or changed.</p>\n        ");
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "empty-library-actions");
            __builder.OpenElement(16, "a");
            __builder.AddAttribute(17, "class", "btn primary");
            __builder.AddAttribute(18, "href", "welcome");
            __builder.OpenComponent<Icon>(19);
            __builder.AddComponentParameter(20, "Name", "sparkles");
            __builder.AddComponentParameter(21, "Size", 15);
            __builder.CloseComponent();
            __builder.AddContent(22, " Bring in my ");
            __builder.AddContent(23, What);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.AddMarkupContent(24, "<p>Ask the person who set up Prinotor to add them in Libraries.</p>");
        }
        __builder.CloseElement();
    }
}
