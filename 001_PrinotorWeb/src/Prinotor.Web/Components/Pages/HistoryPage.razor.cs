using Prinotor.Core.Licensing;
using Prinotor.Web.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Pages;

/// <summary>
/// The History page: its content sits behind the premium gate for the history feature.
/// </summary>
[Route("/history")]
public class HistoryPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddComponentParameter(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "History · Prinotor")));
        b.CloseComponent();

        // Only the feature is passed; no content is supplied here, so what the page shows comes
        // entirely from PremiumGate.
        b.OpenComponent<PremiumGate>(3);
        b.AddComponentParameter(4, "Feature", Feature.History);
        b.CloseComponent();
    }
}
