using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Core.Scanning;

namespace Prinotor.Web.Services;

/// <summary>Where to look — shown before the first look on a computer with no library yet. Each one is a choice of what
///    to add as a folder, not of scanning it, so the explanation is short and same everywhere.</summary>
public sealed record FindPlace(string Path, string Label, string Detail);

/// <summary>Finds the user's own photo, music and video folders so they don't have to hunt for them. It walks the given
///    places with <see cref="MediaFinder"/> and reports to the screen, the same way a scan does, because it's just as slow.
///    <para>Never scans on its own. Nothing is added as a folder until the user chooses.</para></summary>
public sealed class MediaFinderService(JobService jobs, RootRegistry roots, CatalogDb catalog, AppDataPaths paths, FileLog log)
{
    /// <summary>
    /// TryStart is given this as the job's name.
    /// </summary>
    public const string Job = "Finding your media";
    private readonly JobService _jobs = jobs;
    private readonly RootRegistry _roots = roots;
    private readonly CatalogDb _catalog = catalog;
    private readonly AppDataPaths _paths = paths;
    private readonly FileLog _log = log;

    /// <summary>The last look's results. Not persisted — this is a one-sitting thing. Null until a look has finished.</summary>
    public IReadOnlyList<FoundFolder>? Found { get; private set; }
    /// <summary>
    /// Set together with Found when a look completes, in local time.
    /// </summary>
    public DateTime? FoundAt { get; private set; }

    /// <summary>Fires when the results change — a pinned window uses it to redraw, the same way the scans result does.</summary>
    public event Action? Changed;

    /// <summary>Where to look: the user's profile first, then the known folders outside it, then every ready drive other
    ///    than the system drive.
    ///    <para>Each entry is a folder the user is <i>offered</i>, not one anything is added silently.</para></summary>
    public IReadOnlyList<FindPlace> Places()
    {
        // The profile goes first: a known folder inside it, or overlapping one already listed, would be a duplicate.
        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The profile must be in the list before the known folders are checked, because the
        // overlap test below compares against entries already in it.
        var places = new List<FindPlace>();
        if (Directory.Exists(user)) places.Add(new(user, "Your folders", "Pictures, Music, Videos, Documents, Downloads, Desktop…"));

        // A known folder is dropped if it is inside the profile, overlaps an entry already listed,
        // or is a reserved Prinotor path.
        foreach (var (label, path) in KnownFolders.All())
            if (!RootPolicy.IsWithin(user, path) && !places.Any(p => RootPolicy.Overlaps(p.Path, path)) && !_roots.IsReservedPath(path))
                places.Add(new(path, label, path));

        // The system drive holds Windows itself, so its root is not offered; the profile folders above cover the user's
        //    part of it.
        var system = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? (OperatingSystem.IsWindows() ? @"C:\" : "/");
        foreach (var d in SafeDrives())
        {
            // Roots are compared ignoring case, so "c:\" and "C:\" count as the same drive.
            if (string.Equals(d.Name, system, StringComparison.OrdinalIgnoreCase)) continue;
            // A Prinotor folder must never be proposed.
            if (_roots.IsReservedPath(d.Name)) continue;
            string label;
            // Reading the volume label can throw for some drives. A blank label falls back by
            // drive type, and an unreadable one falls back to "Drive".
            try { label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? (d.DriveType == DriveType.Removable ? "USB drive" : "Local disk") : d.VolumeLabel; }
            catch (IOException) { label = "Drive"; }
            string size;
            // An unreadable size leaves the detail empty rather than dropping the drive.
            try { size = Format.Size(d.TotalSize); }
            catch (IOException) { size = ""; }
            // For example, "D:\" with the label "Photos" is shown as "D: Photos".
            places.Add(new(d.Name, d.Name.TrimEnd('\\') + " " + label, size));
        }
        return places;
    }

    /// <summary>Every fixed or removable drive that's ready right now, and no fewer for one of them failing.
    ///    <c>DriveInfo.GetDrives</c> goes to every drive letter that Windows knows — a disconnected network mapping
    ///    included — so each drive is asked on its own and a drive that won't answer is no drive.</summary>
    static IEnumerable<DriveInfo> SafeDrives()
    {
        DriveInfo[] drives;
        // If the drive list itself can't be read, no drives are offered at all.
        try { drives = DriveInfo.GetDrives(); }
        catch (IOException) { yield break; }

        foreach (var d in drives)
        {
            bool usable;
            try
            {
                // IsReady and DriveType can both throw, so they are asked inside the try. A
                // failing drive is skipped and the rest are still checked.
                usable = d.IsReady && d.DriveType is DriveType.Removable or DriveType.Fixed;
            }
            catch (IOException) { usable = false; }

            if (usable) yield return d;
        }
    }

    /// <summary>Every folder the finder must not offer: the library's own already, then Prinotor's own and the backup disks.</summary>
    public List<string> Skip()
    {
        var skip = _roots.Guarded().Select(r => r.Path).ToList();
        skip.AddRange(_roots.ReservedPaths());
        skip.Add(_paths.DataFolder);
        if (_catalog.GetSetting("backup.target") is { Length: > 0 } target) skip.Add(target);
        foreach (var set in _catalog.GetBackupSets()) foreach (var d in set.Disks) skip.Add(d.Path);
        return skip;
    }

    /// <summary>Starts a look at the given places. False if there are no places, or the job didn't start.</summary>
    public bool Start(IReadOnlyList<string> places)
    {
        if (places.Count == 0) return false;

        // The skip list is built once, before the job starts. A folder added while the look runs
        // isn't in it.
        var skip = Skip();
        return _jobs.TryStart(Job, ct =>
        {
            var progress = new Progress<FinderProgress>(p => _jobs.Report($"Looking for photos, music and videos: {p.Folders:N0} folders, {p.Files:N0} files"));
            try
            {
                // Downloads is passed on its own, when Windows supplies the known folder.
                string[] alwaysWatched = KnownFolders.Downloads is { } dl ? [dl] : [];
                var found = MediaFinder.Find(places, skip, progress, ct, 400_000, MediaFinder.MovieBytes,
                    alwaysWatched,
                    [.. KnownFolders.All().Select(k => k.Item2)]);
                // Found and FoundAt are only replaced when Find returns. If Find throws or is
                // cancelled, the previous results stay, but the finally block still raises
                // Changed.
                Found = found;
                FoundAt = DateTime.Now;
                _jobs.Report(found.Count == 0 ? "No new folders of photos, music or videos found." : $"Found {found.Count} folder(s) you could add.", null, true);
            }
            finally { Changed?.Invoke(); }
            // All of the work runs synchronously inside the delegate.
            return Task.CompletedTask;
        });
    }

    /// <summary>Drops folders from the look's results once they've been added, so they're not offered again.</summary>
    public void Forget(IEnumerable<string> folders)
    {
        // Before any look has finished, there is nothing to drop.
        if (Found is null) return;
        var gone = folders.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Builds a new list instead of editing the old one, so a reader still holding the old list
        // never sees it change.
        Found = [.. Found.Where(f => !gone.Contains(f.Path))];
        Changed?.Invoke();
    }

    /// <summary>The absolute path of one of a look's sample files, for the thumbnail endpoint — null if there is no look
    ///    or no sample there.</summary>
    public string? Sample(int folder, int sample)
    {
        // Found is read once, so a Forget or a new look can't swap the list between the bounds
        // check and the index.
        var found = Found;
        return found is not null && folder >= 0 && folder < found.Count && sample >= 0 && sample < found[folder].Samples.Count
            ? found[folder].Samples[sample]
            : null;
    }

    /// <summary>Logs a failure of the look, for the log window's feed.</summary>
    public void LogError(Exception ex) => _log.Error(ex, "Find my media");
}
