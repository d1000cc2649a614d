using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;

namespace Prinotor.Web.Services;

/// <summary>
/// True for the process started by <see cref="PrivateCopy"/>, which serves a password
/// protected vault instead of the user's own content.
/// </summary>
public sealed class PrivateMode {
    public const string CookieName = "prinotor.private";
    public const string KeyHeader = "X-Prinotor-Key";
    public const string DataFolderName = ".prinotor";

    /// <summary>How long a hand-off link stays usable, in case the browser takes a moment to open it.</summary>
    public static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(2);

    private readonly ConcurrentDictionary<string, DateTime> _tickets = new();
    /// <summary>
    /// A new random value each run, so a cookie from an earlier run never matches.
    /// </summary>
    private readonly string _cookieValue = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    private readonly byte[] _key;
    private long _lastActivityTicks;

    public PrivateMode(PrinotorOptions options, AppDataPaths paths) {
        _lastActivityTicks = DateTime.UtcNow.Ticks;
        // Defaults so an instance with private mode off still has non-null values.
        _key = [];
        VaultPath = DataFolder = HomeUrl = "";
        ExtraVaultPaths = [];

        var priv = options.Private;
        IsOn = priv?.Enabled == true;
        if (!IsOn) {
            return;
        }
        // A copy without its key or vault would either fail to authenticate everyone or
        // quietly serve the owner's own content to someone who arrived directly.
        if (string.IsNullOrWhiteSpace(priv.VaultPath) || string.IsNullOrWhiteSpace(priv.Key) || priv.Key.Length < 32) {
            throw new InvalidOperationException("Private mode was started without its vault or key.");
        }

        VaultPath = RootPolicy.Normalize(priv.VaultPath);
        // Split on '|'; blank entries, the main vault and case-insensitive duplicates are dropped.
        ExtraVaultPaths = (priv.ExtraVaultPaths ?? "")
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(RootPolicy.Normalize).Where(x => !string.Equals(x, VaultPath, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        DataFolder = RootPolicy.Normalize(paths.DataFolder);
        // The copy's catalogue and keys live here, so they are encrypted with the vault.
        if (!RootPolicy.IsWithin(VaultPath, DataFolder) || string.Equals(VaultPath, DataFolder, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("Private mode's data folder must be inside the vault.");
        }

        _key = Encoding.UTF8.GetBytes(priv.Key);
        ParentPid = priv.ParentPid;
        // Always ends in exactly one slash; the local default applies when blank.
        HomeUrl = string.IsNullOrWhiteSpace(priv.HomeUrl)
            ? "http://localhost:5280/"
            : priv.HomeUrl.TrimEnd('/') + "/";
    }

    public bool IsOn { get; }
    public string VaultPath { get; }
    /// <summary>The vault's other mounted disks — each is its own library root, and within the copy's reach too.</summary>
    public IReadOnlyList<string> ExtraVaultPaths { get; }
    public IReadOnlyList<string> VaultPaths => [VaultPath, .. ExtraVaultPaths];
    public string DataFolder { get; }
    /// <summary>The process that started this copy.</summary>
    public int ParentPid { get; }
    /// <summary>Where the owner's own copy is listening, so links can go back there.</summary>
    public string HomeUrl { get; }

    /// <summary>When <see cref="Touch"/> was last called.</summary>
    public DateTime LastActivityUtc => new(Interlocked.Read(ref _lastActivityTicks), DateTimeKind.Utc);

    public void Touch() {
        // Interlocked keeps the 64-bit ticks whole when read from another thread.
        Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
    }

    /// <summary>
    /// Always false with private mode off; the fixed-time compare keeps timing independent of how
    /// much of the key matches.
    /// </summary>
    public bool KeyMatches(string? key) => IsOn && key is not null
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(key), _key);

    public string IssueTicket() {
        // Tickets are one-use and short-lived; don't let ones never redeemed pile up.
        foreach (var (t, expiry) in _tickets) {
            if (expiry < DateTime.UtcNow) {
                _tickets.TryRemove(t, out _);
            }
        }
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _tickets[ticket] = DateTime.UtcNow + TicketLifetime;
        return ticket;
    }

    /// <summary>
    /// A ticket is removed when presented, even if expired, so it works once; one expiring exactly
    /// now still counts.
    /// </summary>
    public bool Redeem(string? ticket) => ticket is not null
        && _tickets.TryRemove(ticket, out var expiry) && expiry >= DateTime.UtcNow;

    internal string CookieValue => _cookieValue;

    public bool HasCookie(HttpContext ctx) {
        var value = ctx.Request.Cookies[CookieName];
        return value is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(value), Encoding.UTF8.GetBytes(_cookieValue));
    }

    /// <summary>
    /// Such a copy may only ever see the vault: anything outside its disks, or inside the
    /// copy's own data folder, is off limits.
    /// </summary>
    public bool IsOffLimits(string path) {
        try {
            var full = RootPolicy.Normalize(path);
            // A path is allowed only under one of the vault disks and outside the data folder; one
            // that can't be normalised counts as off limits.
            return !VaultPaths.Any(v => RootPolicy.IsWithin(v, full)) || RootPolicy.IsWithin(DataFolder, full);
        } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException) {
            return true;
        }
    }

    /// <summary>
    /// A fresh copy has a catalogue but no roots — without one there is nowhere to pick
    /// from. Two roots are made inside the vault, one per kind.
    /// </summary>
    public void SeedLibraries(CatalogDb catalog) {
        // Seeds only while the catalogue has no roots, so calling it on every start adds nothing
        // twice.
        if (!IsOn || catalog.GetRoots().Count > 0) {
            return;
        }
        foreach (var (kind, folder, name) in (ReadOnlySpan<(LibraryKind, string, string)>) [
            (LibraryKind.PersonalMedia, "Photos and videos", "Private photos & videos"),
            (LibraryKind.Documents, "Documents", "Private documents"),
        ]) {
            var path = Path.Combine(VaultPath, folder);
            Directory.CreateDirectory(path);
            catalog.AddRoot(kind, path, name);
        }
    }

    public void HideDataFolder() {
        if (!IsOn) {
            return;
        }
        // Hidden so it isn't shown among the vault's own folders.
        try {
            var info = new DirectoryInfo(DataFolder);
            if (info.Exists) {
                info.Attributes |= FileAttributes.Hidden;
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // Cosmetic only.
        }
    }
}
