using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;

namespace Prinotor.Web.Services;

/// <summary>
/// Windows Firewall's rules for Prinotor: whether phones (the app's port) and TVs (the casting
/// port) may reach it from the home network, and one elevated PowerShell run to allow them.
/// Only Windows has them: anywhere else the answers are null ("can't tell"), and the firewall
/// step and notice stay hidden.
/// </summary>
public sealed class FirewallRules(PrinotorOptions options, FileLog log)
{
    private const string HomeWifiRule = "Prinotor (Home Wi-Fi)";
    private const string CastRule = "Prinotor (Cast to TV)";

    // netsh takes a moment, and the notices ask on every look: answers are kept until Forget.
    private readonly ConcurrentDictionary<string, bool?> _known = new();
    private bool? _managed;

    /// <summary>True when the rule of this name exists, false when it doesn't, null when it can't tell.</summary>
    public bool? Has(string name) => OperatingSystem.IsWindows() ? _known.GetOrAdd(name, Ask) : null;

    /// <summary>Whether TVs may fetch from the casting port.</summary>
    public bool? CastAllowed() => Has(CastRule);

    /// <summary>Drops what was learned, so the next question asks Windows again.</summary>
    public void Forget()
    {
        _known.Clear();
        _managed = null;
    }

    /// <summary>The firewall is run by group policy that ignores this PC's own rules, so no rule
    /// Prinotor adds lets anything in.</summary>
    public bool ManagedByWorkplace => OperatingSystem.IsWindows() && (_managed ??= PolicyIgnoresLocalRules());

    /// <summary>What to tell someone whose firewall is the workplace's; <paramref name="who"/> is what can't get in.</summary>
    public static string WorkplaceMessage(string who)
        => who + " can't reach Prinotor: this PC's firewall is managed by your workplace (group policy) and lets " +
           "nothing in from the network. Ask whoever looks after this PC, or use Prinotor on a home PC.";

    /// <summary>Adds the rule of this name, asking Windows for administrator approval. Null when it
    /// worked, else what went wrong.</summary>
    public async Task<string?> AllowAsync(string name)
    {
        if (!OperatingSystem.IsWindows()) return "Only Windows has Windows Firewall to set up.";
        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
            ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-Command",
                $"Remove-NetFirewallRule -Name '{name}' -ErrorAction SilentlyContinue; {Rule(name)}" },
        };
        try
        {
            using var p = Process.Start(startInfo);
            if (p is null) return "PowerShell didn't start.";
            await p.WaitForExitAsync();
            if (p.ExitCode == 0)
            {
                log.Info("Firewall: added " + name + ".");
                return null;
            }
            return ManagedByWorkplace
                ? WorkplaceMessage(name == CastRule ? "Your TV" : "Your phone")
                : $"Windows didn't add the rule (PowerShell stopped with code {p.ExitCode}).";
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) // refused the admin prompt
        {
            return "Administrator approval was cancelled, so nothing changed.";
        }
        catch (Win32Exception e)
        {
            return e.Message;
        }
    }

    /// <summary>Both rules as one PowerShell command, to run by hand as administrator; the same
    /// command followed by <c>-Remove</c> takes them away.</summary>
    public string Command()
        => "& { param([switch]$Remove)\n" +
           $"  Remove-NetFirewallRule -Name '{HomeWifiRule}','{CastRule}' -ErrorAction SilentlyContinue\n" +
           "  if (-not $Remove) {\n" +
           "    " + Rule(HomeWifiRule) + "\n" +
           "    " + Rule(CastRule) + "\n" +
           "  }\n}";

    /// <summary>Private networks only: the app's port for paired phones; the casting port for the
    /// local network alone.</summary>
    private string Rule(string name) => name == CastRule
        ? $"New-NetFirewallRule -Name '{name}' -DisplayName '{name}' -Direction Inbound -Protocol TCP -LocalPort {options.CastPort} -RemoteAddress LocalSubnet -Profile Private -Action Allow -ErrorAction Stop"
        : $"New-NetFirewallRule -Name '{name}' -DisplayName '{name}' -Direction Inbound -Protocol TCP -LocalPort {options.Port} -Profile Private -Action Allow -ErrorAction Stop";

    /// <summary>netsh answers 0 when a rule of that name exists and 1 when none does.</summary>
    private bool? Ask(string name)
    {
        var startInfo = new ProcessStartInfo("netsh")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            ArgumentList = { "advfirewall", "firewall", "show", "rule", "name=" + name },
        };
        try
        {
            using var p = Process.Start(startInfo);
            if (p is null) return null;
            _ = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(10_000)) return null;
            return p.ExitCode switch { 0 => true, 1 => false, _ => null };
        }
        catch (Win32Exception e)
        {
            log.Info("Firewall: couldn't ask netsh: " + e.Message);
            return null;
        }
    }

    /// <summary>Group policy with AllowLocalPolicyMerge = 0 on any profile: local rules don't count.</summary>
    private static bool PolicyIgnoresLocalRules()
    {
        try
        {
            using var policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\WindowsFirewall");
            if (policy is null) return false;
            foreach (var profile in new[] { "DomainProfile", "PrivateProfile", "PublicProfile", "StandardProfile" })
            {
                using var key = policy.OpenSubKey(profile);
                if (key?.GetValue("AllowLocalPolicyMerge") is 0) return true;
            }
            return false;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
