/*
 * This service gates and serves read-only browsing of the private vault. Status re-reads the
 * policy and checks, in order, that the policy is complete, the current user is allowed, no
 * library overlaps a vault path and the main path exists. Unlock adds a shared failure counter
 * with escalating lockouts, then creates a session with a random token. Get, List, Open and the
 * path helpers work through that session, turning relative paths into per-session integer ids. The
 * background loop and Get both lock sessions that have been idle more than 10 minutes or whose
 * vault folder is gone. Each Lock wipes the session and raises Locked.
 */
using System.Collections.Concurrent;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Core.Privacy;

namespace Prinotor.Web.Services;

/// <summary>
/// Private viewing: a locked part of the app, opened with a passcode the administrator sets.
/// The vault lives at the paths in PrivatePolicy.AllVaultPaths and is only ever read.
/// Only Windows accounts the policy allows may open it. A session ends on a 10-minute idle
/// timeout, on Lock, and when the vault is no longer there. After five wrong passcodes the
/// vault locks itself for a growing interval.
/// </summary>
public sealed class PrivateVaultService : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly IPrivatePolicySource _policySource;
    private readonly RootRegistry _roots;
    private readonly FileLog _log;
    /// <summary>
    /// This returns the identity compared against AllowedUserSids: the account SID on Windows and
    /// the user name elsewhere. The internal constructor lets another function be supplied.
    /// </summary>
    private readonly Func<string> _currentUserSid;

    public PrivateVaultService(IPrivatePolicySource policySource, RootRegistry roots, FileLog log)
        : this(policySource, roots, log, () =>
            OperatingSystem.IsWindows() ? System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? "" : Environment.UserName)
    {
    }

    internal PrivateVaultService(IPrivatePolicySource policySource, RootRegistry roots, FileLog log,
        Func<string> currentUserSid)
    {
        _policySource = policySource;
        _roots = roots;
        _log = log;
        _currentUserSid = currentUserSid;
    }

    /// <summary>
    /// Sessions are keyed by their hex token.
    /// </summary>
    private readonly ConcurrentDictionary<string, PrivateSession> _sessions = new();
    public event Action? Locked;

    public int ActiveSessions => _sessions.Count;

    /// <summary>The first unlocked session, or null.</summary>
    public PrivateSession? ActiveSession => _sessions.Values.FirstOrDefault(s => !s.IsLocked);

    /// <summary>
    /// This lock guards the three counters below, which are shared by all callers of Unlock.
    /// </summary>
    private readonly object _failGate = new();
    private int _failures;
    private int _lockouts;
    private DateTime _lockedOutUntil = DateTime.MinValue;

    /// <summary>
    /// The checks return at the first failure. Only a complete policy, an allowed user, no overlap
    /// and an existing main path give CanUnlock.
    /// </summary>
    public VaultStatus Status()
    {
        var policy = _policySource.Read();
        if (!policy.IsComplete)
            return new VaultStatus(false, false, false, null,
                "Private viewing is turned off. Only a Windows administrator can turn it on.");

        // The user match ignores case.
        if (!policy.AllowedUserSids.Contains(_currentUserSid(), StringComparer.OrdinalIgnoreCase))
            return new VaultStatus(true, false, false, policy.VaultPath,
                "Private viewing is not allowed for this Windows account.");

        // Extra vault paths are reported separately, so a missing one never blocks the main vault.
        var extras = policy.AllVaultPaths.Skip(1)
            .Select(p => (Path: p, Available: Directory.Exists(p))).ToList();

        // A library that overlaps any vault location keeps the vault closed.
        if (policy.AllVaultPaths.Any(OverlapsLibrary))
            return new VaultStatus(true, true, false, policy.VaultPath,
                "A library in Libraries overlaps a vault location. Remove or change that library first; " +
                "private viewing stays closed until then.", extras);

        // Only the main path decides Mounted. Missing extra paths only add a note.
        var available = Directory.Exists(policy.VaultPath);
        // Trailing backslashes are trimmed for display only.
        var missingExtras = extras.Where(e => !e.Available).Select(e => e.Path.TrimEnd('\\')).ToList();

        var extraNote = available && missingExtras.Count > 0
            ? " (" + string.Join(", ", missingExtras) + " isn't mounted: what's on it shows as " +
              "offline until you mount it.)"
            : "";

        return new VaultStatus(true, true, available,
            policy.VaultPath,
            available
                ? "Vault is mounted. Enter the vault passcode to open it." + extraNote
                : "Mount your main VeraCrypt volume at " + policy.VaultPath + " first, then come back.",
            extras);
    }

    /// <summary>
    /// The status is checked first. Then the attempt is counted under the lock, and the passcode is
    /// verified outside it against a freshly read policy.
    /// </summary>
    public (PrivateSession? Session, string? Error) Unlock(string passphrase)
    {
        var status = Status();
        if (!status.CanUnlock) return (null, status.Message);

        lock (_failGate)
        {
            // For 75.2 s left, this shows "76 s". For 150 s left, ceiling(2.5) shows "3 min".
            if (DateTime.UtcNow < _lockedOutUntil)
            {
                var left = _lockedOutUntil - DateTime.UtcNow;
                return (null, left.TotalSeconds < 90
                    ? $"Too many wrong attempts. Try again in {(int)Math.Ceiling(left.TotalSeconds)} s."
                    : $"Too many wrong attempts. Try again in {(int)Math.Ceiling(left.TotalMinutes)} min.");
            }
            // Each attempt counts before the passcode is checked; a correct one clears the count.
            _failures++;
            // The fifth counted attempt starts a lockout and zeroes the count. That attempt is
            // still verified below, so a correct passcode clears the lockout.
            if (_failures >= 5)
            {
                _lockouts++;
                // The lockout grows by doubling minutes. Lockout 1 gives 1 min, then 2, 4, 8, 16,
                // 32, and lockout 7 onward gives 64, which is capped at 60.
                _lockedOutUntil = DateTime.UtcNow + LockoutFor(_lockouts);
                _failures = 0;
            }
        }

        var policy = _policySource.Read();
        if (!PassphraseHasher.Verify(passphrase, policy.PassphraseHash, policy.PassphraseSalt,
                policy.Iterations))
        {
            _log.Info("Private vault: wrong passcode.");
            return (null, "Wrong passcode.");
        }

        // A correct passcode clears the count, the lockout level and any lockout end time.
        lock (_failGate)
        {
            _failures = 0;
            _lockouts = 0;
            _lockedOutUntil = DateTime.MinValue;
        }

        // 32 random bytes give a 64-character hex token. Sessions are rooted at the normalized
        // main path only.
        var session = new PrivateSession(
            Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)),
            RootPolicy.Normalize(policy.VaultPath));
        _sessions[session.Token] = session;
        _log.Info("Private vault: session started.");
        return (session, null);
    }

    public PrivateSession? Get(string token)
    {
        if (!_sessions.TryGetValue(token, out var session)) return null;
        // An expired session is locked during lookup rather than returned. Otherwise each lookup
        // refreshes its idle time.
        if (DateTime.UtcNow - session.LastUsedUtc > IdleTimeout) { Lock(token); return null; }
        session.Touch();
        return session;
    }

    public void Lock(string token)
    {
        // Locked fires only when a session was actually removed, so locking an unknown or
        // already-locked token does nothing.
        if (_sessions.TryRemove(token, out var session))
        {
            session.Wipe();
            _log.Info("Private vault: session locked.");
            Locked?.Invoke();
        }
    }

    public void LockAll()
    {
        // The keys are copied first because Lock removes entries during the loop.
        foreach (var token in _sessions.Keys.ToList()) Lock(token);
    }

    /// <summary>Lists one folder inside the vault. Never recursive.</summary>
    public IReadOnlyList<PrivateEntry> List(PrivateSession s, string relativeFolder)
    {
        // A missing or rejected folder yields an empty list, not an error.
        var dir = ResolveFolder(s, relativeFolder);
        var entries = new List<PrivateEntry>();
        if (dir is null) return entries;

        // System files and reparse points are skipped, and inaccessible entries are ignored rather
        // than throwing.
        var options = new EnumerationOptions
        {
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
            IgnoreInaccessible = true
        };

        // Folders come first, then files, each sorted case-insensitively. Register returns the
        // existing id for a path seen before, so ids stay stable within a session.
        foreach (var sub in dir.EnumerateDirectories("*", options).OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
            entries.Add(new PrivateEntry(s.Register(Path.GetRelativePath(s.VaultRoot, sub.FullName)),
                sub.Name, true, null, 0));

        foreach (var file in dir.EnumerateFiles("*", options)
                                .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var kind = MediaTypes.Classify(file.Extension);
            // Files with no media kind, or classed as documents, are left out of the listing.
            if (kind is null or MediaKind.Document) continue;
            entries.Add(new PrivateEntry(s.Register(Path.GetRelativePath(s.VaultRoot, file.FullName)),
                file.Name, false, kind, file.Length));
        }
        return entries;
    }

    public string? FolderPathOf(PrivateSession s, int id) => s.RelativePathOf(id);

    /// <summary>Opens a vault file for reading, or null when it is unknown or unreadable.</summary>
    internal FileStream? Open(PrivateSession s, int id)
    {
        // Only ids this session handed out resolve. Any other id gives null.
        var rel = s.RelativePathOf(id);
        if (rel is null) return null;
        // The file is opened through PathGuard with a 64 KB buffer.
        try { return PathGuard.OpenRead(s.VaultRoot, rel, 65536); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    internal static MediaKind? KindOf(PrivateSession s, int id)
    {
        var rel = s.RelativePathOf(id);
        return rel is null ? null : MediaTypes.Classify(Path.GetExtension(rel));
    }

    internal static string? FullPathOf(PrivateSession s, int id)
    {
        var rel = s.RelativePathOf(id);
        if (rel is null) return null;
        // A path PathGuard rejects gives null instead of an exception.
        try { return PathGuard.Resolve(s.VaultRoot, rel); }
        catch (PathGuardException) { return null; }
    }

    private static DirectoryInfo? ResolveFolder(PrivateSession s, string? relativeFolder)
    {
        // A null or empty folder means the vault root.
        if (string.IsNullOrEmpty(relativeFolder)) return new DirectoryInfo(s.VaultRoot);
        try
        {
            var full = PathGuard.Resolve(s.VaultRoot, relativeFolder);
            return Directory.Exists(full) ? new DirectoryInfo(full) : null;
        }
        catch (PathGuardException) { return null; }
    }

    private bool OverlapsLibrary(string vaultPath)
    {
        try
        {
            var normalized = RootPolicy.Normalize(vaultPath);
            // Reserved libraries are ignored when checking overlap.
            return _roots.Roots.Values.Any(r =>
                r.Kind != LibraryKind.Reserved && RootPolicy.Overlaps(r.Path, normalized));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or IOException)
        {
            // This makes Status report an overlap, which keeps the vault closed.
            return true; // unreadable path: fail closed
        }
    }

    /// <summary>Idle timeout for a private session.</summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(10);

    /// <summary>How long the vault stays locked after the given number of lockouts.</summary>
    internal static TimeSpan LockoutFor(int lockouts) =>
        TimeSpan.FromMinutes(Math.Min(60, 1 << Math.Min(lockouts - 1, 6)));

    /// <summary>
    /// Clears all failure and lockout state at once, under the same lock as Unlock.
    /// </summary>
    internal void ResetAttempts()
    {
        lock (_failGate) { _failures = 0; _lockouts = 0; _lockedOutUntil = DateTime.MinValue; }
    }

    /// <summary>
    /// Enforces the idle timeout and the vault going away even when no request arrives.
    /// Every session is locked when the service stops.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A 15-second sweep locks idle or orphaned sessions even when no request calls Get.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
        try
        {
            // The dictionary can be enumerated while Lock removes entries, because
            // ConcurrentDictionary allows changes during enumeration.
            while (await timer.WaitForNextTickAsync(stoppingToken))
                foreach (var (token, s) in _sessions)
                    if (DateTime.UtcNow - s.LastUsedUtc > IdleTimeout || !Directory.Exists(s.VaultRoot))
                        Lock(token);
        }
        catch (OperationCanceledException) { }
        finally { LockAll(); }
    }
}
