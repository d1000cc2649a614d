using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Prinotor.Web.Components.Shared;

/// <summary>The "Show more" button under a long list, while <see cref="Shown"/> is less than
/// <see cref="Total"/>; <see cref="OnMore"/> lets the list grow.</summary>
public sealed class ShowMore : ComponentBase
{
    [Parameter] public int Shown { get; set; }
    [Parameter] public int Total { get; set; }
    [Parameter] public EventCallback OnMore { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Shown >= Total) return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "more-row");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "btn");
        builder.AddAttribute(4, "onclick", OnMore);
        builder.AddContent(5, $"Show more ({Total - Shown:N0} left)");
        builder.CloseElement();
        builder.CloseElement();
    }
}
