/*
 * Emits one script element for each embedded asset name, in the order of PremiumAssets.Names.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Prinotor.Premium
{
    /// <summary>Renders a script tag for each premium asset.</summary>
    public class PremiumScripts : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            foreach (var n in PremiumAssets.Names)
            {
                __builder.OpenElement(0, "script");
                // The v query carries the content hash, so browsers refetch after any asset
                // changes despite the long immutable cache.
                __builder.AddAttribute(1, "src", "premium/" + n + "?v=" + PremiumAssets.Version);
                __builder.CloseElement();
            }
        }
    }
}
