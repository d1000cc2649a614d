using Microsoft.AspNetCore.Components;

namespace Prinotor.Premium.Phones;

/// <summary>
/// A quiet dot by the People nav item — shown only while a phone is connected to this Mac
/// (PHONE_IMPORT.md §2.3). Nothing else; no "syncing" copy, no toasts about the phone.
/// </summary>
public class PhoneNavDot : ComponentBase, IDisposable
{
    [Inject] private PhoneImportService Phones { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Reads the count fresh on every render; nothing is cached in the component.
        if (Phones.Devices.Count > 0)
            __builder.AddMarkupContent(0, "<span class=\"nav-dot\" title=\"Phone connected\"></span>");
    }

    protected override void OnInitialized() => Phones.Changed += OnChanged;
    /// <summary>
    /// Blazor's StateHasChanged must run on the renderer's dispatcher, and InvokeAsync moves it
    /// there whichever thread raised Changed.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing keeps the service from holding on to a disposed component.
    /// </summary>
    public void Dispose() => Phones.Changed -= OnChanged;
}
