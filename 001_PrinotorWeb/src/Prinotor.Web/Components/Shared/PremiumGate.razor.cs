using Prinotor.Core.Licensing;
using Prinotor.Web.Modules;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// Shows its content when this copy has the feature, and the Premium card instead when it does not.
/// The UI is locked by the absence of this code, never by hiding it with CSS (docs/premium.md §4).
/// </summary>
public partial class PremiumGate : IDisposable
{
    [Inject] private ModuleSlots Slots { get; set; } = null!;
    [Inject] private PremiumState PremiumUi { get; set; } = null!;
    [Inject] private LicenseService License { get; set; } = null!;

    /// <summary>The feature this area needs.</summary>
    [Parameter, EditorRequired] public Feature Feature { get; set; }

    /// <summary>Shown when the feature is here.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>One line under the title on the card. Defaults to the one Edition writes.</summary>
    [Parameter] public string? Teaser { get; set; }

    /// <summary>The feature's name on the card, when "Video playback" is not the right name for the text.</summary>
    [Parameter] public string? Label { get; set; }

    /// <summary>Narrower, for a gate beside other cards.</summary>
    [Parameter] public bool Compact { get; set; }

    /// <summary>
    /// Just the lock and the feature's name, for a gate inside another card. With no content that card
    /// disappears; for the browser's document tools the whole tab is the feature, so a card alone would
    /// be the entire panel and read as a bug.
    /// </summary>
    [Parameter] public bool Inline { get; set; }

    /// <summary>
    /// Given to the content, when there is any: the browser has to open broadcast on its video, and a
    /// static broadcast dialog fixed to one item cannot be opened over another. Null passes none, so a
    /// component that takes none (one bound at build time) is untouched.
    /// </summary>
    [Parameter] public IDictionary<string, object>? Parameters { get; set; }

    /// <summary>
    /// Only license changes trigger a re-render here, which is enough for the gate to swap between
    /// the content and the Premium card when a key is activated or removed.
    /// </summary>
    protected override void OnInitialized() => License.Changed += OnChanged;

    /// <summary>
    /// The license service can raise Changed from a non-UI thread, so StateHasChanged must go
    /// through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// This pairs with the subscription in OnInitialized. Without it the license service keeps
    /// every disposed gate alive and keeps calling it.
    /// </summary>
    public void Dispose() => License.Changed -= OnChanged;
}
