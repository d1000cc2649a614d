using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Prinotor.Web.Services;

/// Everything Prinotor serves is local-only. The app can bind wider than
/// loopback (so another device can reach a LAN PIN), so the middleware
/// rejects cross-origin requests and missing tokens explicitly.
public static class LocalOnlyGuards
{
    /// <summary>
    /// Every request passes three checks in order: origin, then the token gate for /media, then
    /// cookie issue. A request stopped by one check never reaches the later ones.
    /// </summary>
    public static IApplicationBuilder UseLocalOnlyGuards(this IApplicationBuilder app)
    {
        return app.Use(async (ctx, next) =>
        {
            var token = ctx.RequestServices.GetRequiredService<SessionToken>();

            // 1. No cross-origin traffic. An Origin header must name a
            //    loopback address on this port, or this very host when the
            //    request isn't local.
            if (ctx.Request.Headers.Origin is { Count: > 0 } origin
                && !IsLocalOrigin(origin.ToString(), ctx.Request.Host.Port)
                && !IsSameOrigin(origin.ToString(), ctx))
                { ctx.Response.StatusCode = StatusCodes.Status403Forbidden; return; }

            // 2. Media requires the per-session token cookie.
            if (ctx.Request.Path.StartsWithSegments("/media"))
            {
                // A missing cookie reads as null, which never equals the 64-character hex token,
                // so a request without the cookie is rejected.
                if (ctx.Request.Cookies[token.CookieName] != token.Value)
                    { ctx.Response.StatusCode = StatusCodes.Status403Forbidden; return; }
                // Media requests return here, so they never get the cookie set. It has to come
                // from an earlier page navigation.
                await next(); return;
            }

            // 3. For any browser navigation, set the cookie once; framework
            //    files and the Blazor circuit are left alone.
            if (HttpMethods.IsGet(ctx.Request.Method)
                && !ctx.Request.Path.StartsWithSegments("/_framework")
                && !ctx.Request.Path.StartsWithSegments("/_blazor")
                && ctx.Request.Cookies[token.CookieName] != token.Value)
            {
                // The cookie is appended only when the request lacks the current value, so it is
                // sent once per session token.
                ctx.Response.Cookies.Append(token.CookieName, token.Value, new CookieOptions
                {
                    HttpOnly = true, SameSite = SameSiteMode.Strict, Path = "/", IsEssential = true
                });
            }

            await next();
        });
    }

    internal static bool IsSameOrigin(string origin, HttpContext ctx)
    {
        // A device reaching the app by its LAN address is still "this Prinotor"
        // when its Origin names exactly the host it asked.
        return !HomeWifiGuard.IsLocal(ctx)
            && Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttp
            && string.Equals(uri.Authority, ctx.Request.Host.Value, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsLocalOrigin(string origin, int? port)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp) return false;
        // When the request carries no port, an origin on any port passes this check.
        if (port is not null && uri.Port != port.Value) return false;

        var host = uri.Host;
        // Both the bracketed and bare IPv6 loopback forms are accepted, whichever one Uri reports.
        return host is "localhost" or "127.0.0.1" or "[::1]" or "::1";
    }
}
