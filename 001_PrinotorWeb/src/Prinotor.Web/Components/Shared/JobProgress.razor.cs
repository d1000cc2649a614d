using System.Globalization;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;

namespace Prinotor.Web.Components.Shared;

/// <summary>Inline job indicator (status + progress bar + Cancel) for whichever tracked jobs a view
/// passes. Renders nothing when no passed job is running, so it costs one line per view to add.
/// Subscribes to <see cref="JobService.Changed"/>.</summary>
public class JobProgress : ComponentBase, IDisposable
{
    /// <summary>Titles of the tracked jobs to show (e.g. <c>["Clone"]</c>, <c>["Caches","Thumbnails"]</c>).
    /// Must match what the view queues via <see cref="JobService.Run"/>.</summary>
    [Parameter, EditorRequired]
    public string[] Titles { get; set; } = Array.Empty<string>();

    [Inject] private JobService Jobs { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Jobs exposes a single current Title. The bar shows only while busy and only when that
        // title is listed in Titles, so an empty Titles never renders.
        if (Jobs.IsBusy && Titles.Contains(Jobs.Title))
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "job-inline");
            __builder.AddAttribute(2, "role", "status");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "job-inline-top");
            __builder.OpenElement(5, "span");
            __builder.AddAttribute(6, "class", "job-inline-text");
            __builder.AddContent(7, Jobs.Status);
            __builder.CloseElement();
            if (Jobs.Progress is double __p)
            {
                __builder.OpenElement(8, "strong");
                __builder.AddAttribute(9, "class", "job-inline-pct");
                // P0 rounds to a whole percent in the current culture, so 0.256 shows as 26
                // percent.
                __builder.AddContent(10, __p.ToString("P0"));
                __builder.CloseElement();
            }
            __builder.OpenElement(11, "button");
            __builder.AddAttribute(12, "class", "btn small");
            __builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ((Action)(Jobs.Cancel))));
            __builder.AddContent(14, "Cancel");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(15, "\r\n        ");
            __builder.OpenElement(16, "div");
            __builder.AddAttribute(17, "class", "progress " + ((Jobs.Progress is null) ? "indeterminate" : ""));
            __builder.OpenElement(18, "div");
            // A null Progress draws a 30% bar styled as indeterminate. The invariant culture keeps
            // a CSS-valid decimal point, so 0.25 becomes "width:25%".
            __builder.AddAttribute(19, "style", "width:" + ((Jobs.Progress ?? 0.3) * 100).ToString(CultureInfo.InvariantCulture) + "%");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    protected override void OnInitialized() => Jobs.Changed += OnChanged;

    /// <summary>
    /// InvokeAsync lets Changed be raised from any thread and still re-render here safely.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing stops Changed from calling back into a disposed component.
    /// </summary>
    public void Dispose() => Jobs.Changed -= OnChanged;
}
