/*
 * Renders the Watch later page as a page title plus a PremiumGate for Feature.WatchLater; the page
 * has no state, parameters or other content.
 */
using System.Text.Json;
using Prinotor.Core.Backup;
using Prinotor.Core.Licensing;
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Prinotor.Web.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Pages;

// the Watch later page: it shows the premium gate of the Prinotor Media module
[Route("/watch-later")]
public class WatchLater : ComponentBase
{
    /// <summary>
    /// The title goes to the document head through PageTitle, and the gate is the only body
    /// content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Watch later · Prinotor")));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenComponent<PremiumGate>(4);
        __builder.AddComponentParameter(5, "Feature", Feature.WatchLater);
        __builder.CloseComponent();
    }
}
