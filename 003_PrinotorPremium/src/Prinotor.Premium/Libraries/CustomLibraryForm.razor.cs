/*
 * Creates or edits a custom library. When EditingId changes, the name and content fields are
 * loaded from the catalog's custom libraries, or set to blank and Everything for a new one.
 * SaveLibrary then updates or creates the library and reports through Done. After each load, the
 * name box gets focus once on the next render.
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
public partial class CustomLibraryForm
{
    [Parameter] public long? EditingId { get; set; } // null = create new
    [Parameter] public string Color { get; set; } = "#8b5cf6";
    [Parameter] public EventCallback<long?> Done { get; set; } // the new library's id, or null after an edit
    [Parameter] public EventCallback Cancel { get; set; }
    [Inject] CatalogDb Catalog { get; set; } = default!;
    string _libName = "";
    LibraryContent _libContent = LibraryContent.Everything;
    string? _libError;
    ElementReference _libNameBox;
    bool _focus = true;
    long? _loadedFor = -1; // sentinel so the first OnParametersSet loads (EditingId may itself be null)
    protected override void OnParametersSet()
    {
        // Loads only when EditingId actually changes, so a parent re-render doesn't overwrite what
        // the user has typed.
        if (_loadedFor == EditingId) return;
        _loadedFor = EditingId;
        // An id with no matching library falls back to a blank name and Everything, like a new
        // one.
        var c = EditingId is { } id ? Catalog.GetCustomLibraries().FirstOrDefault(x => x.Id == id) : null;
        _libName = c?.Name ?? "";
        _libContent = c?.Content ?? LibraryContent.Everything;
        _libError = null;
        _focus = true;
    }
    async Task SaveLibrary()
    {
        // An ArgumentException, from the catalog call or from a Done handler, is shown as
        // _libError and the form stays open.
        try
        {
            if (EditingId is { } id)
            {
                Catalog.UpdateCustomLibrary(id, _libName, _libContent);
                await Done.InvokeAsync(null);
            }
            else
            {
                long newId = Catalog.CreateCustomLibrary(_libName, _libContent);
                await Done.InvokeAsync(newId);
            }
        }
        catch (ArgumentException ex) { _libError = ex.Message; }
    }
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // _focus is set again on every load, so focus moves once per loaded library rather than on
        // every render.
        if (!_focus) return;
        _focus = false;
        try { await _libNameBox.FocusAsync(); } catch { /* field not mounted yet or gone — ignore */ }
    }
}
