using System.Runtime.InteropServices;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Core.Profiles;
using Microsoft.Extensions.Hosting;

namespace Prinotor.Web.Services;

/// <summary>
/// Watches for drive letters changing under our roots and reconnects them.
///
/// Add or remove a drive and Windows renumbers every drive after it — a folder that was
/// E:\Photos becomes F:\Photos, and Prinotor, respecting what it was told, reports every
/// photo in it as missing.
///
/// The volume serial number doesn't move, so the watchdog remembers it the first time it
/// sees the drive mounted (no registry needed — it lives in the catalog's own Settings),
/// and when a root goes missing it looks the serial up the other way round and re-points
/// the stored path at the new letter.
///
/// The database is fine — the stored path was true when it was written. Only the mapping
/// changed, and the right move is to follow the drive.
/// </summary>
public sealed class DriveWatchdog : BackgroundService
{
    private readonly RootRegistry _roots;
    private readonly CatalogDb _catalog;
    private readonly BackupStandIn _standIn;
    private readonly Notices _notices;
    private readonly AppDataPaths _paths;
    private readonly FileLog _log;

    public DriveWatchdog(RootRegistry roots, CatalogDb catalog, BackupStandIn standIn, Notices notices, AppDataPaths paths, FileLog log)
    {
        _roots = roots;
        _catalog = catalog;
        _standIn = standIn;
        _notices = notices;
        _paths = paths;
        _log = log;
        // The seams start out reading the real Win32 serial and the real drive list; tests
        // reassign them after construction.
        VolumeOf = VolumeSerial;
        Drives = ReadyDrives;
    }

    /// <summary>
    /// The stored value is "path|serial", so an entry only counts while its path still matches the
    /// root. For example, root 7 at E:\Photos stores "E:\Photos|1A2B3C4D" under "root.volume.7".
    /// </summary>
    private static string Key(long rootId) => $"root.volume.{rootId}";

    /// <summary>
    /// How to read a drive's volume serial. A seam, so tests can replace it.
    /// </summary>
    internal Func<string, string?> VolumeOf { get; set; }

    /// <summary>The mounted drives. A seam for the same reason.</summary>
    internal Func<IReadOnlyList<string>> Drives { get; set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Let the host finish starting before stirring anything.
        await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken).ConfigureAwait(false);

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        do
        {
            // A failing pass is logged and the loop keeps ticking. An exception escaping here
            // would end ExecuteAsync and the watchdog with it.
            try { Check(); }
            catch (Exception ex) { _log.Error(ex, "Drive watchdog"); }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    /// <summary>One pass. Returns how many roots came back. Internal so it can be tested.</summary>
    internal int Check()
    {
        var drives = Drives();

        // Reserved before anything else.
        var candidates = _roots.Roots.Values
            .Where(r => !_standIn.IsOnBackup(r.Id) && DriveReconnect.HasLetter(r.Path)).ToList();

        // Remember each online root's serial while its drive is mounted.
        foreach (var r in candidates.Where(r => _roots.IsOnline(r.Id))) Remember(r);

        // Nothing to look for until the set of mounted drives changes.
        var stamp = string.Join("|", drives.Order(StringComparer.OrdinalIgnoreCase));
        // Remembering runs before this early return, so serials are recorded on every pass. With
        // no ready drives the stamp is "", which equals the initial value, so nothing is searched.
        if (stamp == _lastDrives) return 0;
        // The stamp is updated before searching, so a root that finds no new home is not retried
        // until the drive set changes again.
        _lastDrives = stamp;

        int moved = 0;
        foreach (var dead in candidates.Where(r => !_roots.IsOnline(r.Id)))
        {
            var serial = Remembered(dead);
            // A root never seen online has no serial, so it cannot be followed.
            if (serial == null) continue;

            var newPath = DriveReconnect.NewHome(dead.Path, serial, drives, VolumeOf, SafeExists);
            if (newPath == null) continue;

            // The new home gets the same judgement as anywhere else: the system drive,
            // OneDrive and the catalog stay off-limits.
            var refusal = _roots.PrivateModeProblem(newPath)
                ?? RootPolicy.Validate(newPath, _roots.Guarded(), _paths.DataFolder, dead.Id, movingExisting: true);
            if (refusal != null)
            {
                _log.Info($"Drive watchdog: \"{dead.Label}\" looks like it's at {newPath}, but it was left alone ({refusal})");
                continue;
            }

            using (ViewerScope.AsOwner())
                _catalog.UpdateRootPath(dead.Id, newPath);

            // The setting is rewritten under the new path. Without this, the prefix check in
            // Remembered would fail once the root reloads at newPath, and the serial would be
            // lost.
            _catalog.SetSetting(Key(dead.Id), newPath + "|" + serial);

            var oldLetter = dead.Path[..2].ToUpperInvariant();
            var newLetter = newPath[..2];
            _log.Info($"Drive watchdog: \"{dead.Label}\" reconnected, {dead.Path} → {newPath}");
            _notices.Note("Library reconnected",
                $"“{dead.Label}” is on {newLetter} now (it was {oldLetter}). Everything is back, with its albums, tags and playlists.");

            moved++;
        }

        // Reload runs once after the loop, and only when something actually moved.
        if (moved > 0) _roots.Reload();
        return moved;
    }

    private void Remember(LibraryRoot r)
    {
        var known = _catalog.GetSetting(Key(r.Id));
        // If the stored entry already matches this path, the drive is not queried again. The match
        // ignores case, as Windows paths do.
        if (known is not null && known.StartsWith(r.Path + "|", StringComparison.OrdinalIgnoreCase))
            return;

        string? serial;
        // Candidates all passed HasLetter, so the first three characters are taken as the drive
        // root: E:\Photos gives E:\.
        try { serial = VolumeOf(r.Path[..3]); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }

        // A null or empty serial is not stored, so any earlier entry survives an unreadable drive.
        if (serial is not null && serial.Length > 0)
            _catalog.SetSetting(Key(r.Id), r.Path + "|" + serial);
    }

    private string? Remembered(LibraryRoot r)
    {
        var known = _catalog.GetSetting(Key(r.Id));
        if (known is null || !known.StartsWith(r.Path + "|", StringComparison.OrdinalIgnoreCase)) return null;
        // This keeps everything after the path and separator: "E:\Photos|1A2B3C4D" gives
        // "1A2B3C4D".
        return known[(r.Path.Length + 1)..];
    }

    private static bool SafeExists(string path)
    {
        try { return Directory.Exists(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    // The mounted drives seen by the last pass, sorted and joined.
    private string _lastDrives = "";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetVolumeInformationW(string rootPathName,
        System.Char[]? volumeName, int volumeNameSize, out uint serialNumber, out uint maxComponentLength,
        out uint fileSystemFlags, System.Char[]? fileSystemName, int fileSystemNameSize);

    private static string? VolumeSerial(string driveRoot)
    {
        // A serial of 0 is treated the same as a failed call.
        if (!GetVolumeInformationW(driveRoot, null, 0, out var serial, out _, out _, null, 0) || serial == 0)
            return null;
        // The serial is written as eight uppercase hex digits, zero-padded: 0x1A2B3C gives
        // "001A2B3C".
        return serial.ToString("X8");
    }

    /// <summary>
    /// Every removable or fixed drive that is ready.
    /// One that isn't ready is skipped: it may be mid-eject, or a tray with no
    /// disc in it, and its IsReady is the only thing that says so.
    /// </summary>
    private static IReadOnlyList<string> ReadyDrives()
    {
        try
        {
            return DriveInfo.GetDrives()
                .Where(d => d.DriveType is DriveType.Removable or DriveType.Fixed && Ready(d))
                .Select(d => d.RootDirectory.FullName)
                .ToList();
        }
        catch (IOException) { return Array.Empty<string>(); }
    }

    internal static bool Ready(DriveInfo d)
    {
        // IsReady can throw while a drive is going away; that counts as not ready.
        try { return d.IsReady; }
        catch (IOException) { return false; }
    }
}
