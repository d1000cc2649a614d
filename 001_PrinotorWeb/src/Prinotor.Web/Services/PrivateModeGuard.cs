/*
 * When private mode is on, this middleware gates every request and the watchdog ends the process
 * once it is no longer needed. A holder of the shared key first gets a one-time ticket. The ticket
 * is redeemed for a cookie, and from then on only cookie holders reach the rest of the app.
 * Touches on entry, on the activity endpoint and on media requests feed the last-activity time
 * that the watchdog polls every 3 s. The watchdog stops the host when the vault folder is gone,
 * the parent process has exited or the instance has been idle too long, and it deletes the temp
 * folders as the host stops.
 */
using System.Diagnostics;
using Prinotor.Core.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;

namespace Prinotor.Web.Services;

/// <summary>
/// The front door for a Prinotor instance that is running for one Private vault: it
/// admits exactly one kind of request (the one handed over on the way in) and, after
/// that, recognises only itself.
/// </summary>
public static class PrivateModeGuard
{
    public static IApplicationBuilder UsePrivateModeGuard(this IApplicationBuilder app)
        => app.Use(async (ctx, next) =>
        {
            var mode = ctx.RequestServices.GetRequiredService<PrivateMode>();
            // With private mode off, the request passes through untouched and no headers are
            // added.
            if (!mode.IsOn)
            {
                await next();
                return;
            }

            // Headers cannot change once the response has started, so they are set in OnStarting.
            // Because this is registered before any branch, every later response gets them,
            // including 403s and redirects.
            ctx.Response.OnStarting(() =>
            {
                ctx.Response.Headers.CacheControl = "no-store";
                ctx.Response.Headers.Pragma = "no-cache";
                return Task.CompletedTask;
            });

            var path = ctx.Request.Path;

            // The single hand-off: normal Prinotor posts the shared key in a header.
            if (path.Equals("/private-mode/ticket") && HttpMethods.IsPost(ctx.Request.Method))
            {
                // A missing or wrong key gets a bare 403 with no body.
                if (!mode.KeyMatches(ctx.Request.Headers["X-Prinotor-Key"]))
                {
                    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
                // The ticket goes back as the plain response body.
                await ctx.Response.WriteAsync(mode.IssueTicket());
                return;
            }

            // The Private vault link lands here: it trades the one-time ticket for the
            // cookie that identifies this instance from then on, then sends the browser
            // to a normal page.
            if (path.Equals("/private-mode/enter"))
            {
                // A failed redemption, such as a reused or expired ticket in the "t" query value,
                // gets the HTML refusal page instead of a bare status.
                if (!mode.Redeem(ctx.Request.Query["t"]))
                {
                    await Refuse(ctx, mode, "This link has already been used or has expired.");
                    return;
                }
                // HasCookie checks for this cookie on every later request.
                ctx.Response.Cookies.Append("prinotor.private", mode.CookieValue, new CookieOptions
                {
                    HttpOnly = true,                 // the page's own JS never reads it
                    SameSite = SameSiteMode.Strict,  // and no other site can cause it to be sent
                    Path = "/",
                    IsEssential = true,
                });
                // Entering counts as activity, so the watchdog's idle clock starts fresh here.
                mode.Touch();
                ctx.Response.Redirect("/");
                return;
            }

            // Normal Prinotor asks a running Private Prinotor to step aside.
            if (path.Equals("/private-mode/lock") && HttpMethods.IsPost(ctx.Request.Method))
            {
                // Either the cookie or the shared key is enough to lock.
                if (!mode.HasCookie(ctx) && !mode.KeyMatches(ctx.Request.Headers["X-Prinotor-Key"]))
                {
                    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
                // The stop is deferred to OnCompleted so the 204 reaches the caller before the
                // host begins shutting down.
                ctx.Response.StatusCode = StatusCodes.Status204NoContent;
                var lifetime = ctx.RequestServices.GetRequiredService<IHostApplicationLifetime>();
                ctx.Response.OnCompleted(() =>
                {
                    lifetime.StopApplication();
                    return Task.CompletedTask;
                });
                return;
            }

            // Without the cookie, circuit, media and non-GET requests get a bare 403. Other GETs,
            // which are usually page navigations, get the readable HTML refusal.
            if (!mode.HasCookie(ctx))
            {
                if (path.StartsWithSegments("/_blazor") || path.StartsWithSegments("/media")
                    || !HttpMethods.IsGet(ctx.Request.Method))
                {
                    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
                await Refuse(ctx, mode, "Private Prinotor only opens from the Private vault page.");
                return;
            }

            // This lets a cookie holder check liveness without touching, so polling it never keeps
            // the instance alive.
            if (path.Equals("/private-mode/alive"))
            {
                ctx.Response.StatusCode = StatusCodes.Status204NoContent;
                return;
            }
            // Unlike the alive check, this endpoint resets the idle clock.
            if (path.Equals("/private-mode/active"))
            {
                mode.Touch();
                ctx.Response.StatusCode = StatusCodes.Status204NoContent;
                return;
            }

            // Media requests count as activity. Other cookie-bearing requests pass on without
            // touching.
            if (path.StartsWithSegments("/media"))
            {
                mode.Touch();
            }
            await next();
        });

    /// <summary>
    /// Both the reason and the link target are HTML-encoded before going into the page. With the $$
    /// raw string, only double braces interpolate.
    /// </summary>
    private static Task Refuse(HttpContext ctx, PrivateMode mode, string why)
    {
        ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
        ctx.Response.ContentType = "text/html; charset=utf-8";
        var home = System.Net.WebUtility.HtmlEncode(mode.HomeUrl + "private");
        return ctx.Response.WriteAsync(
            $$"""
            <!doctype html><meta charset="utf-8"><title>Private · Prinotor</title>
            <body style="font-family:system-ui;background:#141320;color:#eee;display:grid;place-items:center;height:100vh;margin:0">
            <div style="text-align:center;max-width:420px"><h1 style="font-size:22px">Private Prinotor is locked</h1>
            <p style="color:#aaa">{{System.Net.WebUtility.HtmlEncode(why)}}</p>
            <p><a style="color:#c084fc" href="{{home}}">Go to the Private vault page</a></p></div></body>
            """);
    }
}

/// <summary>
/// Stops a running Private Prinotor when it is no longer needed:
/// the vault is gone, the full Prinotor went away, or it
/// sat unused for a while.
/// </summary>
public sealed class PrivateModeWatchdog : BackgroundService
{
    private readonly PrivateMode _mode;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly FileLog _log;
    private readonly AppDataPaths _paths;

    public PrivateModeWatchdog(PrivateMode mode, IHostApplicationLifetime lifetime, FileLog log, AppDataPaths paths)
    {
        _mode = mode;
        _lifetime = lifetime;
        _log = log;
        _paths = paths;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With private mode off, the service ends at once and CleanUp is never registered.
        if (!_mode.IsOn) return;
        // CleanUp runs on any stop, whether it comes from the lock endpoint, this loop or
        // elsewhere.
        _lifetime.ApplicationStopping.Register(CleanUp);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                var reason = StopReason();
                if (reason is null) continue;
                _log.Info($"Private mode stopping: {reason}.");
                // Stopping is requested once, and the return ends the loop.
                _lifetime.StopApplication();
                return;
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Checks run in order and the first match is the reason. For example, a missing vault folder
    /// reports an unmount even if the parent has also exited.
    /// </summary>
    internal string? StopReason()
    {
        if (!Directory.Exists(_mode.VaultPath)) return "the vault was unmounted";
        // A ParentPid of zero or less skips the parent check entirely.
        if (_mode.ParentPid > 0 && !IsRunning(_mode.ParentPid)) return "Prinotor closed";
        // Uses the same 10-minute idle timeout as vault sessions, measured from the last Touch.
        if (DateTime.UtcNow - _mode.LastActivityUtc > PrivateVaultService.IdleTimeout) return "not used for a while";
        return null;
    }

    private static bool IsRunning(int pid)
    {
        // GetProcessById throws ArgumentException when no such process exists, and both exceptions
        // are read as not running.
        try { using var process = Process.GetProcessById(pid); return !process.HasExited; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    private void CleanUp()
    {
        // Each folder is deleted recursively on its own. An IO or access error on one does not
        // stop the other from being tried.
        foreach (var folder in new[] { _paths.TempFolder, _paths.DownloadTempFolder })
        {
            try
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
