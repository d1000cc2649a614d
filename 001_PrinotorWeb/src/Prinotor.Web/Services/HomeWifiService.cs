using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Prinotor.Core.Catalog;
using Prinotor.Core.Licensing;
using Prinotor.Core.Profiles;
using QRCoder;

namespace Prinotor.Web.Services;

/// <summary>
/// Home Wi-Fi mode: when it's on, Prinotor listens on the home network (from the next start) and
/// the devices paired here may open it. A phone pairs by opening a one-use link (a QR code) and
/// keeps a device cookie; the catalog keeps only a digest of the cookie's secret. With Premium,
/// paired devices open in View only unless switched to Play &amp; edit.
/// </summary>
public sealed class HomeWifiService
{
    /// <summary>The setting that turns the mode on; it stays on this PC when Prinotor moves.</summary>
    public const string EnabledSetting = "network.enabled";
    public const string DeviceCookie = "prinotor.device";
    /// <summary>Where a phone lands from the QR code: reachable before it is paired.</summary>
    public const string PairPath = "/pair";
    /// <summary>How long a pair code works.</summary>
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    const string LockedPref = "wifi.locked";
    const string EditingPref = "wifi.editing";

    readonly CatalogDb _catalog;
    readonly UiPrefs _prefs;
    readonly LicenseService _license;
    readonly PrinotorOptions _options;
    readonly IHostApplicationLifetime _lifetime;
    readonly FileLog _log;
    readonly IDataProtector _protector;
    readonly object _gate = new();
    readonly ConcurrentDictionary<string, DateTime> _codes = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<long, DateTime> _touched = new();
    readonly HashSet<long> _locked;
    readonly HashSet<long> _editing;
    (long Version, Dictionary<string, long> Map)? _secrets;

    public HomeWifiService(CatalogDb catalog, UiPrefs prefs, LicenseService license, PrinotorOptions options,
        IHostApplicationLifetime lifetime, IDataProtectionProvider dp, FileLog log)
    {
        _catalog = catalog;
        _prefs = prefs;
        _license = license;
        _options = options;
        _lifetime = lifetime;
        _log = log;
        _protector = dp.CreateProtector("Prinotor.Device.v1");
        // Device modes belong to the device, not to whoever is looking: stored as the owner's.
        using (ViewerScope.AsOwner())
        {
            _locked = _prefs.Load(LockedPref, new HashSet<long>());
            _editing = _prefs.Load(EditingPref, new HashSet<long>());
        }
        ActiveAtStart = Enabled;
    }

    /// <summary>Raised when the mode or the paired devices change, so the page can redraw.</summary>
    public event Action? Changed;

    /// <summary>Private Prinotor stays on this PC only.</summary>
    public bool Available => _options.Private is not { Enabled: true };

    /// <summary>The switch as saved: on means "listen on the network from the next start".</summary>
    public bool Enabled => Available && _catalog.GetSetting(EnabledSetting) == "1";

    /// <summary>Whether this run listens on the network: the switch as it was when Prinotor started.</summary>
    public bool ActiveAtStart { get; }

    /// <summary>The switch was moved since the start; a restart makes it count.</summary>
    public bool RestartNeeded => Enabled != ActiveAtStart;

    public void SetEnabled(bool on)
    {
        _catalog.SetSetting(EnabledSetting, on ? "1" : null);
        Changed?.Invoke();
    }

    /// <summary>How many devices may be paired: 1 in Free, 10 with Premium.</summary>
    public int DeviceLimit => _license.DeviceLimit;

    public bool CanPairMore => Devices().Count < DeviceLimit;

    /// <summary>Devices may be kept in View only (Premium); in Free every device can make changes.</summary>
    public bool ViewOnlyAvailable => _license.Has(Feature.ViewOnly);

    public IReadOnlyList<PairedDevice> Devices() => _catalog.GetPairedDevices();

    /// <summary>This PC's home-network addresses (IPv4), Wi-Fi first: Return is the address a phone
    /// reaches Prinotor at, Label the kind of network ("Wi-Fi", "Ethernet").</summary>
    public IReadOnlyList<(string Return, string Label)> Addresses() => CastNetwork.Unicast()
        // 169.254.x.x means no network handed out an address.
        .Where(c => !c.Unicast.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
        .Select(c => (Return: c.Unicast.Address.ToString(), Label: c.Card.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Wireless80211 => "Wi-Fi",
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet
                or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx => "Ethernet",
            _ => c.Card.Name,
        }))
        .OrderBy(a => a.Label != "Wi-Fi").ToList();

    /// <summary>A new one-use code, good for <see cref="CodeLifetime"/>.</summary>
    public string NewPairCode()
    {
        foreach (var (old, until) in _codes)
            if (until < DateTime.UtcNow) _codes.TryRemove(old, out _);
        var code = RandomNumberGenerator.GetString("abcdefghjkmnpqrstuvwxyz23456789", 10);
        _codes[code] = DateTime.UtcNow + CodeLifetime;
        return code;
    }

    /// <summary>The link a phone opens to pair, at one of <see cref="Addresses"/>.</summary>
    public string PairUrl(string address, string code)
        => $"http://{address}:{_options.Port}{PairPath}?code={Uri.EscapeDataString(code)}";

    /// <summary>The QR code of <paramref name="text"/>, as SVG markup.</summary>
    public static string QrSvg(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        return new SvgQRCode(data).GetGraphic(6);
    }

    /// <summary>Pairs the device holding this code and returns its cookie value, or why not.
    /// Each code works once.</summary>
    public (string? Cookie, string? Error) Pair(string? code, string name)
    {
        if (!Enabled) return (null, "Home Wi-Fi is off on the PC.");
        if (code is null || !_codes.TryRemove(code, out var until) || until < DateTime.UtcNow)
            return (null, "This code has run out or was used already: make a new one on the PC (Settings › Home Wi-Fi).");
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        lock (_gate)
        {
            if (!CanPairMore)
                return (null, $"{DeviceLimit} device(s) are paired already, the most allowed: remove one on the PC first.");
            _catalog.AddPairedDevice(name, Digest(secret));
        }
        _log.Info("Home Wi-Fi: paired " + name + ".");
        Changed?.Invoke();
        return (_protector.Protect(secret), null);
    }

    /// <summary>The paired device this request comes from, by its cookie; null for anything else.</summary>
    public long? DeviceOf(HttpContext? ctx)
    {
        if (ctx?.Request.Cookies[DeviceCookie] is not { Length: > 0 } raw) return null;
        string secret;
        try { secret = _protector.Unprotect(raw); }
        catch (CryptographicException) { return null; }
        return Secrets().TryGetValue(Digest(secret), out var id) ? id : null;
    }

    /// <summary>The device to let in: the mode is on and the request carries a paired device's
    /// cookie. Marks it seen (at most once an hour), and renews its cookie then.</summary>
    internal long? Admit(HttpContext ctx)
    {
        if (!Enabled || DeviceOf(ctx) is not { } id) return null;
        var now = DateTime.UtcNow;
        if (!_touched.TryGetValue(id, out var seen) || now - seen > TimeSpan.FromHours(1))
        {
            _touched[id] = now;
            _catalog.TouchPairedDevice(id);
            ctx.Response.Cookies.Append(DeviceCookie, ctx.Request.Cookies[DeviceCookie]!, CookieOptions());
        }
        return id;
    }

    internal static CookieOptions CookieOptions() => new()
    {
        Expires = DateTimeOffset.UtcNow.AddYears(1),
        HttpOnly = true, SameSite = SameSiteMode.Lax, Path = "/", IsEssential = true,
    };

    public void Rename(long id, string name)
    {
        _catalog.RenamePairedDevice(id, name);
        Changed?.Invoke();
    }

    /// <summary>Forgets the device: its cookie opens nothing any more.</summary>
    public void Remove(long id)
    {
        _catalog.RemovePairedDevice(id);
        _touched.TryRemove(id, out _); // the next device paired may get this id
        lock (_gate)
        {
            if (_locked.Remove(id)) Save(LockedPref, _locked);
            if (_editing.Remove(id)) Save(EditingPref, _editing);
        }
        Changed?.Invoke();
    }

    /// <summary>Locked: the device stays in View only; it can't switch to Play &amp; edit.</summary>
    public bool IsLocked(long id)
    {
        lock (_gate) return _locked.Contains(id);
    }

    public void SetLocked(long id, bool locked)
    {
        lock (_gate)
        {
            if (locked ? _locked.Add(id) : _locked.Remove(id)) Save(LockedPref, _locked);
            if (locked && _editing.Remove(id)) Save(EditingPref, _editing);
        }
        Changed?.Invoke();
    }

    /// <summary>The device opens in View only: the mode exists (Premium) and the device is locked
    /// or hasn't switched to Play &amp; edit.</summary>
    public bool IsViewOnly(long id)
    {
        if (!ViewOnlyAvailable) return false;
        lock (_gate) return _locked.Contains(id) || !_editing.Contains(id);
    }

    /// <summary>Whether this request is a paired device in View only.</summary>
    public bool IsViewOnly(HttpContext ctx) => DeviceOf(ctx) is { } id && IsViewOnly(id);

    /// <summary>The device's own switch between View only and Play &amp; edit. A locked device, and a
    /// Kids profile, can't turn on changes.</summary>
    public void SetEditing(long id, bool editing)
    {
        if (editing && ViewerScope.Role is ProfileRole.Kids or ProfileRole.Nobody)
            throw new KidsProfileException("A Kids profile can't switch to Play & edit.");
        if (editing && IsLocked(id))
            throw new KidsProfileException("The owner keeps this device in View only.");
        lock (_gate)
            if (editing ? _editing.Add(id) : _editing.Remove(id)) Save(EditingPref, _editing);
        Changed?.Invoke();
    }

    /// <summary>Starts Prinotor again, so a changed switch counts: a new copy of this program
    /// waits for the port, and this one stops. The browser reconnects by itself.</summary>
    public void Restart(string reason)
    {
        AppRestart.StartAgain();
        _log.Info("Restarting: " + reason + ".");
        _lifetime.StopApplication();
    }

    Dictionary<string, long> Secrets()
    {
        var version = _catalog.TableVersion("paired_devices");
        lock (_gate) if (_secrets is { Version: var v, Map: var cached } && v == version) return cached;
        var map = _catalog.GetPairedSecrets();
        lock (_gate) _secrets = (version, map);
        return map;
    }

    static string Digest(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    void Save(string key, HashSet<long> ids)
    {
        using (ViewerScope.AsOwner())
            if (ids.Count == 0) _prefs.Forget(key);
            else _prefs.Save(key, ids);
    }
}
