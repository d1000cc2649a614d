using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Prinotor.Core.Profiles;
using Prinotor.Web.Components.Shared;

namespace Prinotor.Tests.Web;

public sealed class RefusalBoundaryTests
{
    /// <summary>A page that refuses the first time it draws, like a Kids profile opening what isn't theirs.</summary>
    private sealed class RefusingPage : ComponentBase
    {
        public static bool Refuse = true;
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Refuse) throw new KidsProfileException("A Kids profile can't delete files.");
            builder.AddContent(0, "the page");
        }
    }

    [Fact]
    public async Task ShowsTheRefusalWithAWayBackAndRecovers()
    {
        using var ctx = new BunitContext();
        var boundary = ctx.Render<RefusalBoundary>(p => p.AddChildContent<RefusingPage>());
        Assert.Contains("A Kids profile can't delete files.", boundary.Markup);
        Assert.Contains("href=\"\"", boundary.Markup);

        RefusingPage.Refuse = false;
        await boundary.InvokeAsync(boundary.Instance.Recover);
        Assert.Contains("the page", boundary.Markup);
    }
}
