using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Wifi;

[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class HomeWifiTests
{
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
        await using var app = new TestProgram();
        var wifi = app.Get<HomeWifiService>();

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
        await using var app = new TestProgram();
        var wifi = app.Get<HomeWifiService>();
        wifi.SetEnabled(true);
        Assert.True(wifi.RestartNeeded); // the switch counts from the next start

        // The requests arrive at the program as another device's on the home network.
        Task<HttpContext> FromPhoneAsync(string path, string? cookie = null) => app.Factory.Server.SendAsync(ctx =>
        {
            ctx.Connection.RemoteIpAddress = IPAddress.Parse("192.168.1.20");
            ctx.Request.Path = path.Split('?')[0];
            ctx.Request.QueryString = new QueryString(path.Contains('?') ? "?" + path.Split('?')[1] : "");
            if (cookie is not null) ctx.Request.Headers.Cookie = cookie;
        });
        var address = wifi.Addresses().FirstOrDefault().Return ?? "192.168.1.20";
        Assert.Equal(403, (await FromPhoneAsync("/")).Response.StatusCode);

        var url = wifi.PairUrl(address, wifi.NewPairCode());
        Assert.StartsWith("<svg", HomeWifiService.QrSvg(url).TrimStart());
        url = new Uri(url).PathAndQuery;
        var paired = (await FromPhoneAsync(url)).Response;
        Assert.Equal(302, paired.StatusCode);
        var cookie = paired.Headers.SetCookie.Single(c => c!.StartsWith(HomeWifiService.DeviceCookie + "="))!;
        var home = (await FromPhoneAsync("/", cookie.Split(';')[0])).Response;
        Assert.Contains("<title>Prinotor</title>", await new StreamReader(home.Body).ReadToEndAsync());

        // A used code, and Free's one device, refuse the next pairing; removing the phone frees its place.
        Assert.Equal(403, (await FromPhoneAsync(url)).Response.StatusCode);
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
    public async Task AViewOnlyPhoneWatchesButCantDelete()
    {
        await using var app = new TestProgram();
        var deleter = app.Get<DeleteService>();

        // What ProfileService.Resolve makes of a request from a device kept in View only (a Premium mode).
        using (ViewerScope.Use(app.Get<ProfileService>().ContextOf(Viewer.Owner with { ViewOnly = true })))
            Assert.Equal("Only the owner can delete files.", Assert.Throws<KidsProfileException>(() => deleter.Delete([])).Message);
        Assert.Equal(0, deleter.Delete([]).Deleted);
        Assert.True(ProfileSession.MayOpenViewOnly("movies"));
        Assert.False(ProfileSession.MayOpenViewOnly("settings/home-wifi"));
    }
}
