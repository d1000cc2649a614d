using Prinotor.Web.Services;

namespace Prinotor.Tests.Wifi;

public sealed class FirewallRulesTests
{
    [Fact]
    public void OffWindowsTheFirewallCantTell()
    {
        if (OperatingSystem.IsWindows()) return;
        using var dir = new TempFolder();
        var firewall = new FirewallRules(new PrinotorOptions(), new FileLog(dir.Path));
        Assert.Null(firewall.Has("Prinotor (Home Wi-Fi)"));
        Assert.Null(firewall.CastAllowed());
        Assert.False(firewall.ManagedByWorkplace);
    }
}
