/*
 * Shows one custom library, chosen by Id. The record is re-read from the catalog on every
 * parameter set and whenever RootRegistry raises Changed. The subscription made in OnInitialized
 * is removed in Dispose.
 */
using Prinotor.Core;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.JSInterop;
namespace Prinotor.Premium.Libraries;
public partial class CustomLibraryView : IDisposable
{
    [Parameter] public long Id { get; set; }
    [Inject] RootRegistry Roots { get; set; } = default!;
    [Inject] CatalogDb Catalog { get; set; } = default!;
    CustomLibrary? _library;
    protected override void OnInitialized() => Roots.Changed += OnRootsChanged;
    string _tab = "all"; // all | folders | albums | artists | genres — per-tab filter on this library
    protected override void OnParametersSet()
    {
        // This comparison runs before _library is reassigned, so the tab resets only when moving
        // to a different library.
        if (_library?.Id != Id) _tab = "all";
        _library = Catalog.GetCustomLibraries().FirstOrDefault(l => l.Id == Id);
    }
    /// <summary>
    /// Changed may be raised off the renderer's context, so both the reload and StateHasChanged go
    /// through InvokeAsync.
    /// </summary>
    void OnRootsChanged() => InvokeAsync(() => { _library = Catalog.GetCustomLibraries().FirstOrDefault(l => l.Id == Id); StateHasChanged(); });
    public void Dispose() => Roots.Changed -= OnRootsChanged;
}
