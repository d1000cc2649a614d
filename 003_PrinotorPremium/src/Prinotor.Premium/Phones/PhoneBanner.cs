/*
 * Renders a banner for the first connected phone, offering an import link and a "Not now" button
 * that hides it for that device's Id. Rendering is skipped entirely for kids profiles, when no
 * device is found, when the first device was dismissed, or when the current URI contains the
 * import path. OnInitialized subscribes to the service's Changed event and to navigation changes
 * so the banner re-renders on either, and Dispose removes both handlers.
 */
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Premium.Phones;

/// <summary>
/// Offers to bring a plugged-in phone's pictures into the library, until it
/// is dismissed for that device. Says nothing while the import page is the
/// one showing, and nothing to a kids profile.
/// </summary>
public class PhoneBanner : ComponentBase, IDisposable
{
    /// <summary>
    /// Lives only as long as this component instance, so a new instance shows the banner again for
    /// a device dismissed earlier.
    /// </summary>
    private readonly HashSet<string> Dismissed = new();

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private ProfileSession Who { get; set; } = default!;

    [Inject]
    private PhoneImportService Phones { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Only Devices[0] is looked at; while it is dismissed, a second connected device gets no
        // banner.
        if (Who.IsKids
            || Phones.Devices.Count == 0
            || Dismissed.Contains(Phones.Devices[0].Id)
            || Nav.Uri.Contains("/import-phone", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "callout phone-banner");
        builder.AddAttribute(2, "role", "status");

        builder.OpenComponent<Icon>(3);
        builder.AddComponentParameter(4, "Name", "phone");
        builder.AddComponentParameter(5, "Size", 16);
        builder.CloseComponent();

        builder.OpenElement(7, "span");
        builder.OpenElement(8, "strong");
        builder.AddContent(9, Phones.Devices[0].Name);
        builder.AddContent(10, " connected.");
        builder.CloseElement();
        builder.AddContent(11, " Bring its new photos and videos into Prinotor?");
        builder.CloseElement();

        builder.AddMarkupContent(13, "<a class=\"btn small primary\" href=\"import-phone\">Import</a>");

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "link-btn small");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            // The callback is created with this component as receiver, so the component re-renders
            // after the click and the banner disappears.
            Dismissed.Add(Phones.Devices[0].Id);
        }));
        builder.AddContent(17, "Not now");
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Phones.Changed += OnChanged;
        Nav.LocationChanged += OnLocationChanged;
    }

    private void OnChanged()
    {
        // Changed is raised from the service's refresh loop, off the renderer's context, so the
        // re-render is dispatched through InvokeAsync.
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // The service keeps a reference through its event, so without this a disposed banner would
        // still be called.
        Phones.Changed -= OnChanged;
        Nav.LocationChanged -= OnLocationChanged;
    }
}
