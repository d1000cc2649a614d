using Prinotor.Core.Profiles;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// Wraps each page's body. When the page refuses something (a Kids or view-only profile trying what
/// isn't theirs to do) or fails, the body gives way to the refusal and a way back; the layout calls
/// Recover on the next navigation, so the next page draws as usual.
/// </summary>
public sealed class RefusalBoundary : ErrorBoundary
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (CurrentException is null)
        {
            builder.AddContent(0, ChildContent);
            return;
        }
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "empty refusal");
        builder.OpenElement(3, "h2");
        builder.AddContent(4, CurrentException is KidsProfileException refusal ? refusal.Message : "Something went wrong on this page.");
        builder.CloseElement();
        builder.AddMarkupContent(5, "<p>Go back to <a href=\"\">Photos &amp; videos</a>, or open another page.</p>");
        builder.CloseElement();
    }

    /// <summary>A refusal is no fault: only real errors go to the log.</summary>
    protected override Task OnErrorAsync(Exception exception)
        => exception is KidsProfileException ? Task.CompletedTask : base.OnErrorAsync(exception);
}
