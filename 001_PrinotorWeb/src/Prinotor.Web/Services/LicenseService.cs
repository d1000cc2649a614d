using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Prinotor.Core.Catalog;
using Prinotor.Core.Licensing;
using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>
/// Checks the licence key (<c>license.key</c>) against the signing key built into this app, and
/// keeps it signed in to this PC (<c>license.activation</c>, checked online) so a shared key can't
/// be used on another PC. Free feature (C3).
/// </summary>
public sealed class LicenseService : BackgroundService
{
    private readonly CatalogDb _db;

    private readonly FileLog _log;
    public const string Setting = "license.key";
    private const string ActivationSetting = "license.activation";
    private const string PendingSetting = "license.pending_since";
    private const string NoticeSetting = "license.notice";
    private const string MachineSetting = "license.machine";
    private const string RefusedSetting = "license.refused_key";

    /// <summary>Premium runs with no internet for this long; after that the licence is "online
    /// only" until the PC connects, and comes straight back once it does (H17/H20).</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromDays(30);

    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBu48Jgip5g2jevG6qDRa6iaEP5vn\njzsg51tnQzlpmzxyBlr7QnRUdOg0d4V4XDijJfD6GQ12quLD+WzcTiRDBg==\n-----END PUBLIC KEY-----";

    /// <summary>The major version of Prinotor that keys must be for.</summary>
    public const int Major = 1;

    /// <summary>
    /// Shared by every instance, so connections are reused; requests time out after 15 s.
    /// </summary>
    private static readonly HttpClient DefaultHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    public LicenseService(CatalogDb catalog, FileLog log)
    {
        _db = catalog;
        _log = log;
        PublicKey = PublicKeyPem;
        Http = DefaultHttp;
        ApiBase = "https://licensing.example/api";
        Now = () => DateTime.UtcNow;
    }

    /// <summary>Raised when the saved key or its activation changes (so the UI and whatever caches
    /// <see cref="IsPremium"/> rebuild).</summary>
    public event Action? Changed;

    /// <summary>The public key this copy expects. The real home edition uses the built-in key; a
    /// test replaces it with one for keys it makes itself (H20).</summary>
    internal string PublicKey { get; init; }

    /// <summary>Reaches the licence server. A test swaps in one that answers locally.</summary>
    internal HttpClient Http { get; init; }

    /// <summary>The licence server's api folder. A test points it at a local answer.</summary>
    internal string ApiBase { get; init; }

    /// <summary>When "now" is, for the 30-day "online only" grace; a test sets this.</summary>
    internal Func<DateTime> Now { get; init; }

    /// <summary>The machine id, for tests.</summary>
    internal string? MachineOverride { get; init; }

    (string Key, string Activation, string Pending, LicenseInfo Info)? _cache;
    private readonly object _gate = new();

    /// <summary>
    /// Null when no key is saved, the key fails verification, it is for an older major version, or
    /// it isn't activated here and its 30-day window has run out. Reading this can write the
    /// pending setting.
    /// </summary>
    public LicenseInfo? Current
    {
        get
        {
            var key = _db.GetSetting(Setting);
            var activation = _db.GetSetting(ActivationSetting);
            var pending = _db.GetSetting(PendingSetting);
            // The settings are read before taking the lock. The cache is only reused while all
            // three still match, so any change to the key, activation or pending date forces a
            // fresh check.
            lock (_gate)
                if (_cache is { } c && c.Key == key && c.Activation == activation && c.Pending == pending)
                    return c.Info;
            LicenseInfo? info = null;
            if (!string.IsNullOrWhiteSpace(key))
            {
                using var pub = LicenseKey.PublicKey(PublicKey);
                info = LicenseKey.Verify(key, pub, out var why);
                if (info == null)
                {
                    _log.Info($"Licence: the saved key isn't valid ({why}).");
                }
                else if (info.Major < Major)
                {
                    // An older-major key is treated as no licence and isn't logged, unlike an
                    // invalid one.
                    info = null;
                }
                else if (!LicenseKey.VerifyActivation(activation, pub, info.Id, Machine))
                {
                    // Not yet signed in to this PC online - a new key before its first connection,
                    // or one signed in to a different PC - gets a 30-day check-in window. Past that
                    // it is "online only" (H17, H20).
                    if (string.IsNullOrEmpty(pending))
                    {
                        // The first sight of an unactivated key starts its window now. The start
                        // is saved, so restarting the app doesn't reset the 30 days.
                        pending = Now().ToString("O");
                        _db.SetSetting(PendingSetting, pending);
                    }
                    // A pending value that won't parse counts as out of grace, so the licence
                    // drops to none rather than running forever.
                    if (!InGrace(pending)) info = null;
                }
            }
            lock (_gate) _cache = (key, activation, pending, info);
            return info;
        }
    }

    /// <summary>
    /// Pending is written with "O" and read with RoundtripKind, so its UTC kind survives the round
    /// trip. Stamped 29 days ago it is in grace; at 30 days or more it is not. A stamp in the
    /// future gives a negative gap, which is still in grace.
    /// </summary>
    private bool InGrace(string pendingSince) => DateTime.TryParse(pendingSince, null,
        System.Globalization.DateTimeStyles.RoundtripKind, out var since)
        && Now() - since < Grace;

    /// <summary>Premium if a valid licence key is saved (and this copy wasn't built
    /// <see cref="BuildEdition.FreeOnly">free</see>).</summary>
    public bool IsPremium => !BuildEdition.FreeOnly && Current != null;

    /// <summary>The key has been activated for <em>this</em> PC against the licence server.</summary>
    public bool IsActivated
    {
        get
        {
            var info = Current;
            // There is no activation without a current licence. The activation must match this
            // key's id and this machine.
            if (info == null) return false;
            using var pub = LicenseKey.PublicKey(PublicKey);
            return LicenseKey.VerifyActivation(_db.GetSetting(ActivationSetting), pub, info.Id, Machine);
        }
    }

    /// <summary>The message to show for a licence that won't activate here - refused because it's
    /// used on too many PCs, or flagged (invoice unpaid, or reported bad) - or, failing both, the
    /// month-end "couldn't reach the licence check" (H20). Null when there's nothing to tell the user.</summary>
    public string? Notice
    {
        get
        {
            var message = _db.GetSetting(NoticeSetting);
            if (!string.IsNullOrEmpty(message)) return message;
            // A stored notice wins. Otherwise this hint shows when a key is saved, it gives no
            // Premium, and a pending date exists.
            if (!string.IsNullOrWhiteSpace(_db.GetSetting(Setting)) && !IsPremium)
            {
                var since = _db.GetSetting(PendingSetting);
                if (since is { Length: > 0 })
                    return "Connect this PC to the internet once, so Prinotor can finish activating Premium (it only takes a moment).";
            }
            return null;
        }
    }

    /// <summary>The saved key, for re-pasting after a refusal. Owner only. Null when nothing valid
    /// is saved.</summary>
    public string? KeyText
    {
        get
        {
            ViewerScope.OwnerOnly("see the licence key");
            // The text is only given back while the key actually grants Premium.
            return IsPremium ? _db.GetSetting(Setting)?.Trim() : null;
        }
    }

    /// <summary>Whether the current licence includes a Premium feature.</summary>
    public bool Has(Feature feature) => IsPremium; // every Premium edition gets everything in it today

    /// <summary>How many PCs the current licence covers; one PC with no key.</summary>
    public int DeviceLimit => !IsPremium ? 1 : 10;

    /// <summary>This PC's id, the same way <see cref="MakeMachine"/> builds it. The saved id is
    /// used if Windows's own id can't be read.</summary>
    public string Machine => MachineOverride ?? (_machine ??= MakeMachine());

    private string? _machine;
    private string MakeMachine()
    {
        string? raw = null;
        try
        {
            // The 64-bit view reads the same value whether the process is 32- or 64-bit.
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            raw = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException) { /* fall back below */ }
        if (string.IsNullOrWhiteSpace(raw))
        {
            raw = _db.GetSetting(MachineSetting);
            // The fallback id is made once and saved, so this PC keeps the same id across
            // restarts.
            if (string.IsNullOrWhiteSpace(raw)) _db.SetSetting(MachineSetting, raw = Guid.NewGuid().ToString("N"));
        }
        // The id is trimmed and lower-cased before hashing, so a change in case or spacing of the
        // raw id gives the same result. Only the hash leaves this method.
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("prinotor-pc|" + raw.Trim().ToLowerInvariant()));
        // 32 hex characters are the first 16 of the 32 SHA-256 bytes.
        return Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }

    /// <summary>The free-only build refuses to take a key.</summary>
    public const string FreeOnlyMessage = "This copy of Prinotor was built from the free open-source code,"
        + " so it can't be unlocked. To get Premium, install Prinotor from its website and add your key there.";

    /// <summary>Saves the key if it's valid for this build, and starts signing it in. Returns null
    /// on success, or a reason it isn't used.</summary>
    public string? Activate(string key)
    {
        ViewerScope.OwnerOnly("add a licence key");
        if (BuildEdition.FreeOnly) return FreeOnlyMessage;
        using var pub = LicenseKey.PublicKey(PublicKey);
        var info = LicenseKey.Verify(key, pub, out var why);
        if (info == null) return why;
        if (info.Major < Major)
            return $"This key is for Prinotor {info.Major}. Upgrade it for Prinotor {Major} at half price on the Prinotor website.";
        Store(key);
        _log.Info("Licence: Premium added (id " + info.Id + "); activating for this PC.");
        // Runs without waiting. Only network and parse errors are caught inside, so Activate
        // returns at once whatever the server says.
        _ = ActivateOnlineAsync(CancellationToken.None);
        return null;
    }

    private void Store(string key)
    {
        // Saving a key drops the old activation, notice and refused key, and restarts the 30-day
        // window from now.
        _db.SetSetting(Setting, key.Trim());
        _db.SetSetting(ActivationSetting, "");
        _db.SetSetting(NoticeSetting, "");
        _db.SetSetting(RefusedSetting, "");
        _db.SetSetting(PendingSetting, Now().ToString("O"));
        Changed?.Invoke();
    }

    /// <summary>True when the last key was refused because it's already on this PC and others, so
    /// it can be freed from them all (H25).</summary>
    public bool CanFreePcs => !BuildEdition.FreeOnly && !string.IsNullOrWhiteSpace(_db.GetSetting(RefusedSetting));

    /// <summary>Mails this licence's device-free confirmation link, for a purchase that went
    /// wrong (H25). Returns what to show the user.</summary>
    public async Task<string> EmailFreeLinkAsync(CancellationToken ct = default)
    {
        ViewerScope.OwnerOnly("free the licence's PCs");
        var key = _db.GetSetting(RefusedSetting);
        if (string.IsNullOrWhiteSpace(key)) return "Paste your key again first.";
        try
        {
            using var res = await Http.PostAsJsonAsync(
                ApiBase + "/send-free-link",
                new { key = key.Trim() }, ct);
            // The body is parsed before the status is checked. An empty or non-JSON body throws
            // JsonException, and a non-string field throws InvalidOperationException; both are
            // caught below.
            var body = System.Text.Json.Nodes.JsonNode.Parse(await res.Content.ReadAsStringAsync(ct));
            return body?["message"]?.GetValue<string>()
                ?? body?["error"]?.GetValue<string>()
                ?? "The email couldn't be sent right now. Try again later.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return "Prinotor couldn't reach its website. Check this PC is online and try again.";
        }
    }

    /// <summary>After freeing this PC's place under the key, tries to sign it in again (H25).</summary>
    /// <returns>Null if now signed in, otherwise what to show the user.</returns>
    public async Task<string?> TryAgainAsync(CancellationToken ct = default)
    {
        ViewerScope.OwnerOnly("add a licence key");
        var key = _db.GetSetting(RefusedSetting);
        if (string.IsNullOrWhiteSpace(key)) return "Paste your key again.";
        Store(key);
        if (!await ActivateOnlineAsync(ct)) return null; // couldn't reach the licence check - keep the 30-day window
        return IsActivated ? null : (Notice ?? "The licence still couldn't be activated on this PC.");
    }

    /// <summary>Asks the licence server for a signed activation for this PC and saves it. Returns
    /// whether this PC ended up signed in; a flagged licence stops working the same way a
    /// refusal does.</summary>
    public async Task<bool> ActivateOnlineAsync(CancellationToken ct)
    {
        var key = _db.GetSetting(Setting);
        if (string.IsNullOrWhiteSpace(key)) return false;
        try
        {
            using var res = await Http.PostAsJsonAsync(
                ApiBase + "/activate",
                new { key = key.Trim(), machine = Machine }, ct);
            var body = System.Text.Json.Nodes.JsonNode.Parse(await res.Content.ReadAsStringAsync(ct));
            if (res.IsSuccessStatusCode)
            {
                var activation = body?["activation"]?.GetValue<string>();
                // Any successful answer clears the refused key, so CanFreePcs turns false.
                _db.SetSetting(RefusedSetting, "");
                // Changed is raised only when the activation really changes, so the six-hourly
                // re-check doesn't redraw the UI each time.
                if (!string.IsNullOrEmpty(activation) && activation != _db.GetSetting(ActivationSetting))
                {
                    _db.SetSetting(ActivationSetting, activation);
                    // This only matches a setting stored as empty; null doesn't match. The pending
                    // date is kept after success, and Current looks at it only while the
                    // activation doesn't verify.
                    if (_db.GetSetting(PendingSetting) is { Length: 0 })
                        _db.SetSetting(PendingSetting, Now().ToString("O"));
                    _db.SetSetting(NoticeSetting, "");
                    Changed?.Invoke();
                }
                return true;
            }
            var error = body?["error"]?.GetValue<string>();
            // Only "limit" and "flagged" leave a notice. With no message, the notice is the error
            // code itself.
            if (error is "limit" or "flagged") _db.SetSetting(NoticeSetting, body?["message"]?.GetValue<string>() ?? error);
            if (error == "limit")
            {
                // The refused key is kept so the user can free PCs and try again without pasting
                // it.
                _db.SetSetting(RefusedSetting, key.Trim());
                _db.SetSetting(ActivationSetting, "");
            }
            Changed?.Invoke();
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _log.Info("Licence: couldn't reach the licence server to activate this PC; trying again later.");
            return false;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            _log.Info("Licence: the licence server's answer couldn't be read; trying again later.");
            return false;
        }
    }

    public void Remove()
    {
        ViewerScope.OwnerOnly("remove the licence key");
        var key = _db.GetSetting(Setting);
        if (!string.IsNullOrWhiteSpace(key))
        {
            // The key is captured before the settings are cleared below. The local removal doesn't
            // wait for the server, and this call has no token, so only the client's timeout bounds
            // it (15 s for the default client).
            _ = Task.Run(async () =>
            {
                try
                {
                    using var _ = await Http.PostAsJsonAsync(
                        ApiBase + "/deactivate",
                        new { key = key.Trim(), machine = Machine });
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    _log.Info("Licence: couldn't tell the website this PC was removed.");
                }
            });
        }
        _db.SetSetting(Setting, "");
        _db.SetSetting(ActivationSetting, "");
        // Pending is cleared too, so the next key starts a full window.
        _db.SetSetting(PendingSetting, "");
        _db.SetSetting(NoticeSetting, "");
        _db.SetSetting(RefusedSetting, "");
        Changed?.Invoke();
    }

    /// <summary>Clears the notice and the refused key once the user has seen them. The pending
    /// date is left alone, so the re-check worker (<see cref="ActivateOnlineAsync"/>) and the
    /// 30-day countdown (<see cref="InGrace"/>) keep running (H20/H25).</summary>
    public void DismissNotice()
    {
        _db.SetSetting(NoticeSetting, "");
        _db.SetSetting(RefusedSetting, "");
        Changed?.Invoke();
    }

    /// <summary>Throws if the licence doesn't include <paramref name="feature"/>.</summary>
    public void Require(Feature feature)
    {
        if (!Has(feature)) throw new InvalidOperationException(Edition.Name(feature) + " is part of Prinotor Premium.");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Cancelling during either delay throws OperationCanceledException, which the catch
            // below turns into a quiet stop.
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken); // let the app settle first
            while (!stoppingToken.IsCancellationRequested)
            {
                // The server is only asked when a key is saved and this PC isn't activated. The
                // loop checks again every 6 hours.
                if (!string.IsNullOrWhiteSpace(_db.GetSetting(Setting)) && !IsActivated)
                    await ActivateOnlineAsync(stoppingToken);
                await Task.Delay(TimeSpan.FromHours(6), stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
    }
}
