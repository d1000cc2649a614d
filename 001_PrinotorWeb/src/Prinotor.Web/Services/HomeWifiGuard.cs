using System.Net;

namespace Prinotor.Web.Services;

/// <summary>Who may reach Prinotor: this PC always; another device only while Home Wi-Fi is on
/// and the device is paired. The pairing link itself is open, so a phone can pair.</summary>
public static class HomeWifiGuard
{
    const string NotPairedPage = "<!doctype html><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\">" +
        "<title>Not paired · Prinotor</title><h1>This device isn't paired</h1>" +
        "<p>On the PC, open Prinotor › Settings › Home Wi-Fi › <b>Pair a phone</b>, and scan the code with this device.</p>";

    /// <summary>The request comes from this PC. A request with no remote address never crossed a
    /// network (an in-process host).</summary>
    public static bool IsLocal(HttpContext ctx)
    {
        var ip = ctx.Connection.RemoteIpAddress;
        if (ip is null) return true;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return IPAddress.IsLoopback(ip);
    }

    /// <summary>Refuses (403, the "not paired" page) any request from another device that isn't
    /// paired, or while Home Wi-Fi is off.</summary>
    public static IApplicationBuilder UseHomeWifiGuard(this IApplicationBuilder app)
        => app.Use(async (ctx, next) =>
        {
            if (IsLocal(ctx) || ctx.Request.Path.StartsWithSegments(HomeWifiService.PairPath)
                || ctx.RequestServices.GetRequiredService<HomeWifiService>().Admit(ctx) is not null)
            {
                await next();
                return;
            }
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            ctx.Response.ContentType = "text/html; charset=utf-8";
            await ctx.Response.WriteAsync(NotPairedPage);
        });

    /// <summary>GET /pair?code=…: the link in the QR code. A good code pairs the device, sets its
    /// cookie and opens Prinotor; anything else explains why not.</summary>
    public static void MapHomeWifiEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet(HomeWifiService.PairPath, (string? code, HomeWifiService wifi, HttpContext ctx) =>
        {
            var (cookie, error) = wifi.Pair(code, DeviceName(ctx.Request.Headers.UserAgent.ToString()));
            if (cookie is null)
                return Results.Content("<!doctype html><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\">" +
                    "<title>Not paired · Prinotor</title><h1>Couldn't pair this device</h1><p>" +
                    WebUtility.HtmlEncode(error) + "</p>", "text/html; charset=utf-8", statusCode: StatusCodes.Status403Forbidden);
            ctx.Response.Cookies.Append(HomeWifiService.DeviceCookie, cookie, HomeWifiService.CookieOptions());
            return Results.Redirect("/");
        });
    }

    /// <summary>A first name for the device, from its browser; the owner can rename it.</summary>
    static string DeviceName(string userAgent)
        => userAgent.Contains("iPhone") ? "iPhone"
         : userAgent.Contains("iPad") ? "iPad"
         : userAgent.Contains("Android") ? (userAgent.Contains("Mobile") ? "Android phone" : "Android tablet")
         : userAgent.Contains("Windows") ? "Windows PC"
         : userAgent.Contains("Mac OS") ? "Mac"
         : "Device";
}
