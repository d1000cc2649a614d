/*
 * Two routable Blazor pages, at /people and /import-phone, each set the page title and then render
 * a PremiumGate with one Feature value; neither page has content of its own, so what shows under
 * the title is up to PremiumGate.
 */
using Prinotor.Core.Licensing;
using Prinotor.Web.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Pages;

[Route("/people")]
public class People : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Sequence numbers 0 to 5 must stay fixed and unique within this method so the renderer
        // can diff consecutive renders.
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.AddMarkupContent(2, "People · Prinotor");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenComponent<PremiumGate>(4);
        __builder.AddComponentParameter(5, "Feature", Feature.People);
        __builder.CloseComponent();
    }
}


[Route("/import-phone")]
public class PhoneImportPage : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.AddMarkupContent(2, "Phone import · Prinotor");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenComponent<PremiumGate>(4);
        // Only this Feature value differs from the People page's gate.
        __builder.AddComponentParameter(5, "Feature", Feature.PhoneImport);
        __builder.CloseComponent();
    }
}
