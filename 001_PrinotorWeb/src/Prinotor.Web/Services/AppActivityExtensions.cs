namespace Prinotor.Web.Services;

public static class AppActivityExtensions
{
    /// <summary>Touch <see cref="AppActivity"/> on every request except static
    /// framework assets and the Blazor circuit traffic, which the circuit
    /// handler covers.</summary>
    public static IApplicationBuilder UseAppActivity(this IApplicationBuilder app)
        => app.Use(async (ctx, next) =>
        {
            // Matching is by whole segment, so only /_framework and /_blazor and the paths below
            // them are skipped.
            if (!ctx.Request.Path.StartsWithSegments("/_framework")
                && !ctx.Request.Path.StartsWithSegments("/_blazor"))
                ctx.RequestServices.GetRequiredService<AppActivity>().Touch();
            await next();
        });
}
