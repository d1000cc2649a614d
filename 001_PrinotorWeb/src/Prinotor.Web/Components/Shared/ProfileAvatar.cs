using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// A profile's little round avatar, drawn from its look: the chosen icon, or failing
/// that the first letter of the name, on the chosen colour. Pass <c>Big</c> for the
/// large size used in a tile.
/// </summary>
public class ProfileAvatar : ComponentBase, IDisposable
{
    [Inject] private ProfileLooks Looks { get; set; } = default!;

    [Parameter] public long Id { get; set; }
    [Parameter] public string Name { get; set; } = "";
    [Parameter] public bool Big { get; set; }

    /// <summary>
    /// Shows instead of the letter when the profile has no icon chosen: the lock on
    /// the owner tile, say.
    /// </summary>
    [Parameter] public RenderFragment? Empty { get; set; }

    /// <summary>
    /// An Empty fragment replaces the letter entirely. With no Empty and an empty Name, the avatar
    /// shows "?".
    /// </summary>
    private RenderFragment Fallback => Empty ?? (_ => _.AddContent(0, Name.Length > 0 ? Name[..1].ToUpperInvariant() : "?"));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var look = Looks.Of(Id);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", $"profile-avatar {(Big ? "big" : "")} {(look.Icon is not null ? "emoji" : "")}");
        builder.AddAttribute(2, "style", ProfileLooks.Background(look));
        builder.AddAttribute(3, "aria-hidden", "true");
        // The icon text and the fallback use different sequence numbers, so the renderer treats a
        // switch between them as a replacement.
        if (look.Icon is { } icon) builder.AddContent(4, icon);
        else builder.AddContent(5, Fallback);
        builder.CloseElement();
    }

    /// <summary>
    /// Re-renders on any look change. InvokeAsync runs StateHasChanged on this component's
    /// dispatcher whichever thread raises Changed. Dispose must unsubscribe, or Changed keeps
    /// calling a disposed component.
    /// </summary>
    protected override void OnInitialized() => Looks.Changed += OnChanged;
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => Looks.Changed -= OnChanged;
}
