using System.IO;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;

namespace Prinotor.Web.Services;

public sealed class RootRegistry(CatalogDb catalog, FileLog log, IPrivatePolicySource privatePolicy, PrivateMode privateMode) : BackgroundService
{
    /// <summary>
    /// Both maps are replaced whole and never changed in place. Readers take the current reference
    /// and keep a consistent snapshot without locking.
    /// </summary>
    private volatile Dictionary<long, LibraryRoot> _roots = new();
    private volatile Dictionary<long, bool> _online = new();

    public IReadOnlyDictionary<long, LibraryRoot> Roots => _roots;
    public event Action? Changed;

    public string? VaultPath
    {
        get { var p = privatePolicy.Read().VaultPath; return string.IsNullOrEmpty(p) ? null : p.Trim(); }
    }

    public IReadOnlyList<string> VaultPaths => privatePolicy.Read().AllVaultPaths;

    /// Drives and PINs folders that will never show or play. Recomputed from
    /// the live snapshots each time.
    public IReadOnlyList<string> ReservedPaths()
    {
        var paths = _roots.Values.Where(r => r.Kind == LibraryKind.Reserved).Select(r => r.Path).ToList();
        paths.AddRange(VaultPaths);
        if (privateMode.IsOn) paths.Add(privateMode.DataFolder);
        return paths;
    }

    /// The vault folder while private mode is on: the one folder where vault
    /// files are playable.
    public string? PrivateVault => !privateMode.IsOn ? null : privateMode.VaultPath;

    /// Why an indexed folder can't be turned on in private mode: vault
    /// contents are fetched through /media/{id} only, so a library elsewhere
    /// would play the "same" files off the unprotected folder.
    public string? PrivateModeProblem(string path)
    {
        return privateMode.IsOn && privateMode.IsOffLimits(path)
            ? "In private mode, libraries can only be folders on the vault (" +
              string.Join(", ", privateMode.VaultPaths.Select(v => v.TrimEnd('\\'))) + ")."
            : null;
    }

    /// Roots for the guard, with the vault folders riding along as reserved
    /// entries so the move guard's collision check also sees a copy already
    /// in the vault.
    public List<LibraryRoot> Guarded()
    {
        var all = _roots.Values.ToList();
        // Vault entries get negative ids counting down from -2, one per vault path. Two vaults
        // become -2 and -3.
        var vid = -2;

        foreach (var p in VaultPaths)
        {
            all.Add(new LibraryRoot(vid--, LibraryKind.Reserved, p, "Private vault", DateTime.UtcNow));
        }

        return all;
    }

    /// Whether a disk path is off-limits: a reserved folder or the vault.
    /// Compared on full paths, never on root labels, so a drive named
    /// "Photos" can't shadow the folder "D:\Photos\<vault>".
    public bool IsReservedPath(string path)
    {
        if (privateMode.IsOn && privateMode.IsOffLimits(path)) return true;

        try
        {
            var full = RootPolicy.Normalize(path);
            // Reserved paths are recomputed and normalized on every call, so a vault added to the
            // policy counts at once.
            return ReservedPaths().Any(r => RootPolicy.IsWithin(RootPolicy.Normalize(r), full));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or IOException)
        {
            return true;   // unreadable path: treat as off-limits, never hide or play it
        }
    }

    /// All roots of one kind, A to Z, case-insensitive.
    public IEnumerable<LibraryRoot> OfKind(LibraryKind kind)
    {
        return _roots.Values
            .Where(r => r.Kind == kind)
            .OrderBy(r => r.Label, StringComparer.CurrentCultureIgnoreCase);
    }

    public LibraryRoot? Get(long id)
    {
        return _roots.GetValueOrDefault(id);
    }

    public bool IsOnline(long rootId)
    {
        return _online.GetValueOrDefault(rootId);
    }

    public Availability AvailabilityOf(MediaFile f)
    {
        return RootStatus.Of(f, IsOnline(f.RootId));
    }

    public string RootLabel(MediaFile f)
    {
        return Get(f.RootId)?.Label ?? "?";
    }

    /// Where the file's folder lives (for locations): the drive folder with
    /// the in-root bit, or the root path when it sits at the root itself.
    public string FolderPath(MediaFile f)
    {
        var root = Get(f.RootId);
        // A removed root has no path, so the label ("?") stands in.
        if (root is null) return RootLabel(f);
        // Root "D:\Photos" with "2020\a.jpg" gives "D:\Photos\2020"; "a.jpg" at the root gives
        // "D:\Photos".
        return Path.GetDirectoryName(Path.Combine(root.Path, f.RelativePath)) ?? root.Path;
    }

    public string Location(MediaFile f)
    {
        return string.IsNullOrEmpty(f.RelativeFolder) ? RootLabel(f) : $"{RootLabel(f)} › {f.RelativeFolder}";
    }

    public void Reload()
    {
        var roots = catalog.GetRoots().ToDictionary(r => r.Id);
        // _online is published before _roots, so any root seen in Roots already has a status. A
        // missing entry reads as offline.
        _online = roots.Values.ToDictionary(r => r.Id, RootStatus.IsOnline);
        _roots = roots;
        Changed?.Invoke();
    }

    /// Named guard decision: resolves a file's root for I/O, or
    /// explains why it can't so callers hand the question to the operator.
    public string? TryResolve(MediaFile f, out string? reason)
    {
        reason = null;
        var root = Get(f.RootId);
        if (root is null) { reason = "Its library root was removed."; return null; }
        // The offline check comes before PathGuard, so the operator is told to connect the drive
        // rather than shown a path error.
        if (!IsOnline(root.Id)) { reason = $"\"{root.Label}\" is offline ({root.Path}). Connect the drive and try again."; return null; }

        try
        {
            return PathGuard.Resolve(root.Path, f.RelativePath);
        }
        catch (PathGuardException e)
        {
            reason = e.Message;
            return null;
        }
    }

    public async Task PollAsync()
    {
        var roots = _roots.Values.ToList();
        // Status checks run on a pool thread, off the timer loop's thread.
        var online = await Task.Run(() => roots.ToDictionary(r => r.Id, RootStatus.IsOnline));
        var old = _online;
        // Changed fires only when some status flipped or the set of roots grew or shrank, not on
        // every tick.
        if (online.Count != old.Count || online.Any(kv => old.GetValueOrDefault(kv.Key) != kv.Value))
        {
            _online = online;
            Changed?.Invoke();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Reload();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // A failed poll is logged and the loop keeps running; only cancellation ends it.
            try { await PollAsync(); }
            catch (Exception e) { log.Error(e, "Polling root status"); }
        }
    }
}
