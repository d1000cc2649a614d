using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;

namespace Prinotor.Web.Components.Pages;

/// <summary>Settings with nothing chosen goes to the first tab on the bar.</summary>
[Route("/settings")]
public class SettingsHome : ComponentBase
{
    [Inject] private ProfileService Profiles { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// replace: true keeps /settings out of history, so Back doesn't bounce through this redirect
    /// again.
    /// </summary>
    protected override void OnInitialized()
        => Nav.NavigateTo(Profiles.Enabled ? "settings/profiles" : "settings/ai", replace: true);
}
