/*
 * Renders the library page for a route id by setting the browser title, then placing a PremiumGate
 * component that receives the OwnLibraries feature and the id.
 */
using System.Collections.Generic;
using Prinotor.Core.Licensing;
using Prinotor.Web.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Pages;

[Route("/library/{Id:long}")]
public class CustomLibraryPage : ComponentBase
{
    /// <summary>
    /// Bound from the route's long-constrained segment, so non-numeric paths never reach this page.
    /// </summary>
    [Parameter] public long Id { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent),
            (RenderFragment)(title => title.AddMarkupContent(2, "Library · Prinotor")));
        builder.CloseComponent();

        // Sequence numbers continue from the title's 0–2 and must stay fixed literals so Blazor's
        // diffing matches frames across renders.
        builder.OpenComponent<PremiumGate>(3);
        builder.AddComponentParameter(4, "Feature", Feature.OwnLibraries);
        // The id is wrapped in a dictionary under the key "Id" rather than passed as a direct
        // parameter.
        builder.AddComponentParameter(5, "Parameters",
            (IDictionary<string, object>)new Dictionary<string, object> { ["Id"] = Id });
        builder.CloseComponent();
    }
}
