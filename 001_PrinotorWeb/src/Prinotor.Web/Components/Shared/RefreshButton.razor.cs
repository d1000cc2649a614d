/*
 * Shows a small button that starts a library scan over the online roots of one library kind, or of
 * every kind when Library is null. It subscribes to job and root changes in OnInitialized and
 * drops them in Dispose, re-rendering on each change. Both the disabled state and the spinning
 * icon read the live job state at render time.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// <summary>The small button beside a library's summary that checks its connected folders for new,
/// changed and removed files (every library's when <see cref="Library"/> is null).</summary>
public sealed class RefreshButton : ComponentBase, IDisposable
{
    [Inject] private RootRegistry Roots { get; set; } = default!;
    [Inject] private CatalogDb Catalog { get; set; } = default!;
    [Inject] private JobService Jobs { get; set; } = default!;

    [Parameter] public LibraryKind? Library { get; set; }

    /// <summary>
    /// The targets are worked out again on every render and on every click, so a root that went
    /// offline after the last render is left out of the scan.
    /// </summary>
    private List<LibraryRoot> Targets() => Roots.Roots.Values
        .Where(r => (Library is null || r.Kind == Library) && Roots.IsOnline(r.Id)).ToList();

    /// <summary>
    /// The icon spins only when the running job is the scan. Any other busy job just disables the
    /// button.
    /// </summary>
    private bool Checking => Jobs.IsBusy && Jobs.Title == LibraryScanJob.Title;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "icon-btn small");
        builder.AddAttribute(2, "title", Checking ? "Checking…" : "Check for new, changed and removed files");
        builder.AddAttribute(3, "disabled", Jobs.IsBusy || Targets().Count == 0);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Check));
        builder.OpenComponent<Icon>(5);
        builder.AddComponentParameter(6, "Name", "refresh");
        builder.AddComponentParameter(7, "Size", 14);
        builder.AddComponentParameter(8, "Class", Checking ? "spin" : null);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void Check() => LibraryScanJob.Start(Jobs, Catalog, Roots, Targets());

    protected override void OnInitialized()
    {
        Jobs.Changed += OnChanged;
        Roots.Changed += OnChanged;
    }

    /// <summary>
    /// The events can be raised off the renderer's thread. InvokeAsync moves the re-render onto the
    /// renderer's thread.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Jobs.Changed -= OnChanged;
        Roots.Changed -= OnChanged;
    }
}
