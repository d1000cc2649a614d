using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Prinotor.Core.Catalog;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Wifi;

public sealed class HomeWifiTests
{
    /// <summary>A host with the guard, the pair link and a page behind them, on loopback; a request's
    /// X-Test-Remote header stands for the address of the device it comes from.</summary>
    static async Task<WebApplication> StartAsync(string folder)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Testing" });
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSingleton(_ => new CatalogDb(Path.Combine(folder, "catalog.db")));
        builder.Services.AddSingleton(new FileLog(Path.Combine(folder, "logs")));
        builder.Services.AddSingleton(new PrinotorOptions());
        builder.Services.AddSingleton<UiPrefs>();
        builder.Services.AddSingleton<LicenseService>();
        builder.Services.AddSingleton<IDataProtectionProvider>(new EphemeralDataProtectionProvider());
        builder.Services.AddSingleton<HomeWifiService>();
        var app = builder.Build();
        app.Use((ctx, next) =>
        {
            if (ctx.Request.Headers["X-Test-Remote"] is [{ } remote]) ctx.Connection.RemoteIpAddress = IPAddress.Parse(remote);
            return next();
        });
        app.UseHomeWifiGuard();
        app.MapHomeWifiEndpoints();
        app.MapGet("/", () => "Prinotor");
        await app.StartAsync();
        return app;
    }

    /// <summary>One request through the guard alone, from <paramref name="ip"/>.</summary>
    static async Task<int> GuardAsync(IServiceProvider services, string ip, string path = "/", string? cookie = null)
    {
        var pipeline = new ApplicationBuilder(services);
        pipeline.UseHomeWifiGuard();
        pipeline.Run(ctx => { ctx.Response.StatusCode = 200; return Task.CompletedTask; });
        var ctx = new DefaultHttpContext { RequestServices = services };
        ctx.Connection.RemoteIpAddress = IPAddress.Parse(ip);
        ctx.Request.Path = path;
        if (cookie is not null) ctx.Request.Headers.Cookie = HomeWifiService.DeviceCookie + "=" + cookie;
        await pipeline.Build()(ctx);
        return ctx.Response.StatusCode;
    }

    [Fact]
    public async Task GuardLetsInThisPcAlwaysAndOtherDevicesOnlyWhenPairedAndOn()
    {
        using var dir = new TempFolder();
        await using var app = await StartAsync(dir.Path);
        var wifi = app.Services.GetRequiredService<HomeWifiService>();

        Assert.Equal(200, await GuardAsync(app.Services, "127.0.0.1"));
        Assert.Equal(200, await GuardAsync(app.Services, "::ffff:127.0.0.1"));
        Assert.Equal(403, await GuardAsync(app.Services, "192.168.1.20"));
        Assert.Equal(200, await GuardAsync(app.Services, "192.168.1.20", "/pair"));

        wifi.SetEnabled(true);
        var (cookie, _) = wifi.Pair(wifi.NewPairCode(), "Sam's phone");
        Assert.Equal(200, await GuardAsync(app.Services, "192.168.1.20", cookie: cookie));
        Assert.Equal(403, await GuardAsync(app.Services, "192.168.1.21", cookie: "forged"));
        Assert.NotNull(wifi.Devices().Single().LastSeenUtc);

        wifi.SetEnabled(false);
        Assert.Equal(403, await GuardAsync(app.Services, "192.168.1.20", cookie: cookie));
        wifi.SetEnabled(true);
        wifi.Remove(wifi.Devices().Single().Id);
        Assert.Equal(403, await GuardAsync(app.Services, "192.168.1.20", cookie: cookie));
        // The next phone may get the removed one's id: it is still seen when it comes.
        Assert.Equal(200, await GuardAsync(app.Services, "192.168.1.22", cookie: wifi.Pair(wifi.NewPairCode(), "Tablet").Cookie));
        Assert.NotNull(wifi.Devices().Single().LastSeenUtc);
    }

    [Fact]
    public async Task APhonePairsFromAnotherAddressWithItsCodeOnceAndWithinTheLimit()
    {
        using var dir = new TempFolder();
        await using var app = await StartAsync(dir.Path);
        var wifi = app.Services.GetRequiredService<HomeWifiService>();
        wifi.SetEnabled(true);
        Assert.True(wifi.RestartNeeded); // the switch counts from the next start

        // The requests arrive as another device's on the home network.
        var address = wifi.Addresses().FirstOrDefault().Return ?? "192.168.1.20";
        var port = new Uri(app.Urls.First()).Port;
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        http.DefaultRequestHeaders.Add("X-Test-Remote", "192.168.1.20");
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/")).StatusCode);

        var code = wifi.NewPairCode();
        app.Services.GetRequiredService<PrinotorOptions>().Port = port;
        var url = wifi.PairUrl(address, code);
        Assert.StartsWith("<svg", HomeWifiService.QrSvg(url).TrimStart());
        url = new Uri(url).PathAndQuery;
        var paired = await http.GetAsync(url);
        Assert.Equal(HttpStatusCode.Redirect, paired.StatusCode);
        var cookie = paired.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith(HomeWifiService.DeviceCookie + "="));
        using var home = new HttpRequestMessage(HttpMethod.Get, "/");
        home.Headers.Add("Cookie", cookie.Split(';')[0]);
        Assert.Equal("Prinotor", await (await http.SendAsync(home)).Content.ReadAsStringAsync());

        // A used code, and Free's one device, refuse the next pairing; removing the phone frees its place.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync(url)).StatusCode);
        Assert.Equal(1, wifi.DeviceLimit);
        Assert.False(wifi.CanPairMore);
        Assert.NotNull(wifi.Pair(wifi.NewPairCode(), "Second phone").Error);

        // Free: View only is Premium, so the phone may make changes; a locked device still can't switch on edits.
        var id = wifi.Devices().Single().Id;
        Assert.False(wifi.ViewOnlyAvailable);
        Assert.False(wifi.IsViewOnly(id));
        wifi.SetLocked(id, true);
        Assert.Throws<KidsProfileException>(() => wifi.SetEditing(id, true));
        wifi.Remove(id);
        Assert.True(wifi.CanPairMore);
    }

    [Fact]
    public void AViewOnlyPhoneWatchesButCantDelete()
    {
        using var dir = new TempFolder();
        using var db = new CatalogDb(Path.Combine(dir.Path, "catalog.db"));
        var options = new PrinotorOptions();
        var log = new FileLog(dir.Path);
        var mode = new PrivateMode(options, new AppDataPaths { DataFolder = dir.Path, SharedFolder = dir.Path });
        var profiles = new ProfileService(db, new EphemeralDataProtectionProvider(), new SessionToken(options), mode, new ProfileLooks(db));
        var deleter = new DeleteService(new RootRegistry(db, log, new NoPrivatePolicy(), mode), db, log);

        // What ProfileService.Resolve makes of a request from a device kept in View only (a Premium mode).
        using (ViewerScope.Use(profiles.ContextOf(Viewer.Owner with { ViewOnly = true })))
            Assert.Equal("Only the owner can delete files.", Assert.Throws<KidsProfileException>(() => deleter.Delete([])).Message);
        Assert.Equal(0, deleter.Delete([]).Deleted);
        Assert.True(ProfileSession.MayOpenViewOnly("movies"));
        Assert.False(ProfileSession.MayOpenViewOnly("settings/home-wifi"));
    }
}
