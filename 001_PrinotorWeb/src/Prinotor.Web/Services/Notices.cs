/*
 * Builds the list of notices the owner sees and keeps a short history of finished work. For runs
 * each notice maker through Work, guarding each one so a failure is logged and skipped. It drops
 * any notice whose key and stamp match a stored dismissal, then caches the result for a minute,
 * keyed also on the backup tables' version. Finished work comes from job and helper events and
 * from Note. It is pruned to a week and MaxDone entries and stored as JSON in the catalog
 * settings. Invalidate clears the cache and raises Changed, and dismissing, restoring and adding
 * finished work all call it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Prinotor.Core.Backup;
using Prinotor.Core.Catalog;
using Microsoft.Data.Sqlite;

namespace Prinotor.Web.Services;

/// <summary>
/// Everything Prinotor would like the owner to know about, plus a short list of work that just
/// finished. Dismissed notices and finished work are kept in the catalog's settings.
/// </summary>
public sealed class Notices
{
    /// <summary>
    /// JSON object mapping a notice key to the stamp it was dismissed under.
    /// </summary>
    private const string DismissedSetting = "notices.dismissed";
    /// <summary>
    /// JSON array of DoneNotice records.
    /// </summary>
    private const string DoneSetting = "notices.done";
    public const int MaxDone = 40;
    public static readonly TimeSpan KeepDone = TimeSpan.FromDays(7);

    private readonly CatalogDb _catalog;
    private readonly RootRegistry _roots;
    private readonly JobService _jobs;
    private readonly BackgroundHelper _helper;
    private readonly MovieLookup _movies;
    private readonly MusicLookup _music;
    private readonly IAlbumIdeas _ideas;
    private readonly IPeople _faces;
    private readonly HomeWifiService _wifi;
    private readonly FirewallRules _firewall;
    private readonly MultiDiskBackup _backups;
    private readonly FileLog _log;
    private readonly LicenseService _license;
    /// <summary>
    /// Replaced wholesale by AddDone, and read and written only under _gate.
    /// </summary>
    private List<DoneNotice> _done;
    /// <summary>
    /// When the list was computed, the backup tables' version at that time, and the list itself.
    /// </summary>
    private (DateTime At, long Disks, List<Notice> List)? _cache;
    public event Action? Changed;

    public Notices(CatalogDb catalog, RootRegistry roots, JobService jobs, BackgroundHelper helper,
        MovieLookup movies, MusicLookup music, IAlbumIdeas ideas, IPeople faces, HomeWifiService wifi,
        FirewallRules firewall, MultiDiskBackup backups, FileLog log, LicenseService license)
    {
        _license = license;
        // _gate is a field initializer and is set before this body runs, so an early Invalidate
        // from an event is harmless.
        license.Changed += Invalidate;
        _catalog = catalog; _roots = roots; _jobs = jobs; _helper = helper; _movies = movies; _music = music; _wifi = wifi;
        _firewall = firewall; _ideas = ideas; _faces = faces; _backups = backups; _log = log; _done = LoadDone();
        // The job's `by` becomes the entry's ProfileId, which Done uses to show non-owners only
        // their own work.
        jobs.Finished += (title, status, failed, by) =>
        {
            AddDone(new DoneNotice(DateTime.UtcNow, title, status, failed, by));
        };
        // Helper entries keep the default ProfileId of 0. Capital turns "scanned" into "Scanned.".
        helper.Finished += what => AddDone(new DoneNotice(DateTime.UtcNow, "Background helper", Capital(what) + ".", false));
        ideas.Changed += Invalidate;
        roots.Changed += Invalidate;
    }

    /// <summary>
    /// Combined version of the three backup tables, so a change to any backup set, disk or run
    /// makes the cached list stale within the minute.
    /// </summary>
    private long BackupVersion => _catalog.TableVersion("backup_sets", "backup_disks", "backup_runs");

    /// <summary>
    /// An empty string comes back unchanged, otherwise only the first character is upper-cased.
    /// </summary>
    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    public void Invalidate()
    {
        // The cache is cleared under the lock, but Changed is raised outside it, so handlers never
        // run while _gate is held.
        lock (_gate) _cache = null;
        Changed?.Invoke();
    }

    private readonly object _gate = new();

    /// <summary>What this person should know about. Working it out is costly, so the list is cached for
    /// a minute for everyone; anyone but the owner only sees the album ideas meant for them.</summary>
    public IReadOnlyList<Notice> For(Prinotor.Core.Profiles.ProfileRole role)
    {
        // Nobody and Kids never see notices.
        if (role is Prinotor.Core.Profiles.ProfileRole.Nobody or Prinotor.Core.Profiles.ProfileRole.Kids)
            return [];
        List<Notice> all;
        lock (_gate)
        {
            // A backup set, disk or run changed since (the engine's disk changes): worked out again.
            if (_cache is { } c && DateTime.UtcNow - c.At < TimeSpan.FromMinutes(1) && c.Disks == BackupVersion)
                all = c.List;
            else
                all = null!;
        }
        // The work runs outside the lock, so two callers that miss the cache together both run
        // Work and the later write wins.
        if (all == null)
        {
            // Work runs in the owner's scope so every query sees the whole catalog, and the role
            // filter is applied afterwards.
            using (Prinotor.Core.Profiles.ViewerScope.AsOwner())
                all = Work();
            lock (_gate) _cache = (DateTime.UtcNow, BackupVersion, all);
        }
        // A non-owner gets only the album-ideas notice, rebuilt from ForViewer. It shows only if
        // the owner's list still holds one, and a null from IdeasNotice is dropped by OfType.
        return role == Prinotor.Core.Profiles.ProfileRole.Owner
            ? all
            : all.Where(n => n.Key == "album.ideas").Select(_ => IdeasNotice(_ideas.ForViewer()!)!).OfType<Notice>().ToList();
    }

    private List<Notice> Work()
    {
        var list = new List<Notice>();
        void Add(Func<Notice?> make)
        {
            try
            {
                var n = make();
                // IsDismissed reads the setting again for every notice, so a dismissal saved
                // mid-run is seen by the notices after it.
                if (n != null && !IsDismissed(n.Key, Stamp(n))) list.Add(n);
            }
            catch (Exception e) when (e is InvalidOperationException or IOException or SqliteException)
            { _log.Info("Notices: " + e.Message); } // A missing/locked catalog or a moved drive on one notice mustn't take the whole bell down
        }
        Add(() =>
        {
            // Has returns a nullable bool: only a definite false, meaning no such rule, raises
            // this notice. An unknown answer raises nothing.
            if (!_wifi.Enabled || _firewall.Has("Prinotor (Home Wi-Fi)") != false) return null;
            return new Notice("wifi.firewall", "wifi", "#f43f5e", "Phones can't reach Prinotor yet",
                "Home Wi-Fi is on, but Windows Firewall is blocking phones. One button fixes it (Windows asks you to approve).",
                [new NoticeAction("Fix it", "settings/home-wifi", null, true),
                 new NoticeAction("Not now", null, () => Dismiss("wifi.firewall"), false)]);
        });
        Add(() =>
        {
            var libraries = Prinotor.Web.Components.Shared.BackupUi.Libraries(_roots.Roots.Values);
            // Only sets with at least one disk whose drift is out of date count.
            var behind = _catalog.GetBackupSets().Where(s => s.Disks.Count > 0 && _backups.Drift(s, libraries).OutOfDate).ToList();
            if (behind.Count == 0) return null;
            return new Notice("backup.outdated", "archive", "#f59e0b",
                behind.Count == 1 ? $"“{behind[0].Name}” is out of date" : $"{behind.Count} backups are out of date",
                "Your libraries changed since the last backup. Back up now so the new photos and files are safe too.",
                [new NoticeAction("Open Backup", "backup", null, true),
                 new NoticeAction("Not now", null, () => Dismiss("backup.outdated", behind.Count.ToString()), false)]);
        });
        Add(() => IdeasNotice(_ideas.All()));
        Add(() =>
        {
            // Offered only while the lookup is off and the license is premium.
            if (_music.Enabled || !_license.IsPremium) return null;
            var n = _music.Pending();
            if (n == 0) return null;
            return new Notice("music.lookup", "music", "#10b981", "Fill in missing song details?",
                $"{n:N0} song{(n == 1 ? "" : "s")} and music videos don't say their artist, album, year or genre. Prinotor can look them up on " +
                "MusicBrainz and Wikidata. Only each song's title and artist are sent, nothing else; what your files say and what you set yourself never change.",
                [new NoticeAction("Turn on", null, StartMusic, true),
                 new NoticeAction("No thanks", null, () => Dismiss("music.lookup"), false)]);
        });
        Add(() =>
        {
            if (_movies.Enabled || !_license.IsPremium) return null;
            var n = _movies.Pending();
            if (n == 0) return null;
            return new Notice("movies.lookup", "film", "#3b82f6", "Look up your movies?",
                $"Prinotor can find {n:N0} movie{(n == 1 ? "" : "s")} on Wikipedia and keep their genres, year, director, cast and what they're about, " +
                "so you can ask for “horror movies” or “films with Tom Hanks”. Only the titles are sent, nothing else.",
                [new NoticeAction("Turn on", null, StartMovies, true),
                 new NoticeAction("No thanks", null, () => Dismiss("movies.lookup"), false)]);
        });
        Add(() =>
        {
            if (_faces.IsInstalled || _faces.IsDownloaded || !_license.IsPremium) return null;
            var photos = _catalog.QueryMedia(new CatalogDb.MediaQuery { Kind = Core.Model.MediaKind.Photo, IncludeMissing = false }).Count;
            // Below 100 photos the face add-on is not suggested.
            if (photos < 100) return null;
            return new Notice("faces.addon", "user", "#ec4899", "Name the people in your photos",
                $"With face recognition, name someone once and Prinotor finds them across your {photos:N0} photos. It runs on this PC; about 40 MB.",
                [new NoticeAction("Set it up", "settings/ai#faces", null, true),
                 new NoticeAction("No thanks", null, () => Dismiss("faces.addon"), false)]);
        });
        return list;
    }

    private Notice? IdeasNotice(IReadOnlyList<AlbumIdeaName> ideas)
    {
        // No ideas, no notice.
        if (ideas.Count == 0) return null;
        // The stamp is captured now, so Not now dismisses exactly the ideas shown.
        var stamp = Stamp(ideas);
        var first = ideas[0].Name;
        return new Notice("album.ideas", "sparkles", "#8b5cf6",
            ideas.Count == 1 ? "An album idea from your photos" : $"{ideas.Count} album ideas from your photos",
            ideas.Count == 1 ? $"“{first}”. Make it an album with one click." : $"Like “{first}”. Make any of them an album with one click.",
            [new NoticeAction("See them", "?view=albums", null, true),
             new NoticeAction("Not now", null, () => Dismiss("album.ideas", stamp), false)]);
    }

    /// A short hash of the ideas' keys, so a dismissal only holds until the ideas change.
    private static string Stamp(IReadOnlyList<AlbumIdeaName> ideas) =>
        Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(
            string.Join(",", ideas.Select(i => i.Key).Order())))).Substring(0, 12);

    /// <summary>
    /// Rebuilds the stamp each notice was dismissed under, so IsDismissed can compare them. The
    /// backup title starts with a curly quote for one set, giving "1". Otherwise its leading digits
    /// are used, so "3 backups are out of date" gives "3". Other keys use "", which Dismiss stores
    /// by default, so those dismissals are permanent.
    /// </summary>
    private string Stamp(Notice n) => n.Key switch
    {
        "album.ideas" => Stamp(_ideas.All()),
        "backup.outdated" => n.Title.StartsWith('“') ? "1" : new string(n.Title.TakeWhile(char.IsDigit).ToArray()),
        _ => "",
    };

    private void StartMusic()
    {
        // The lookup is turned on before invalidating, so the next list no longer offers it.
        _music.Enabled = true;
        Invalidate();
        // When TryStart returns false, the helper is poked instead.
        if (!_jobs.TryStart("Looking up song details", async ct =>
        {
            // Progress is i/n, or null when n is zero, so an empty run reports no fraction.
            var n = await _music.LookUpPendingAsync((i, n, title) =>
                _jobs.Report($"Looking up {i + 1:N0} of {n:N0}: {title}", n == 0 ? null : (double)i / n), ct);
            _jobs.Report($"Found details for {n:N0} song(s).", done: true);
        })) _helper.Poke();
    }

    private void StartMovies()
    {
        _movies.Enabled = true;
        Invalidate();
        if (!_jobs.TryStart("Looking up movie details", async ct =>
        {
            var n = await _movies.LookUpPendingAsync((i, n, title) =>
                _jobs.Report($"Looking up {i + 1:N0} of {n:N0}: {title}", n == 0 ? null : (double)i / n), ct);
            _jobs.Report($"Found details for {n:N0} movie(s).", done: true);
        })) _helper.Poke();
    }

    private Dictionary<string, string> Dismissed()
    {
        // A missing setting reads as "{}" and malformed JSON as an empty map, so both mean nothing
        // is dismissed.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(_catalog.GetSetting(DismissedSetting) ?? "{}") ?? new(); }
        catch (JsonException) { return new(); }
    }

    private bool IsDismissed(string key, string stamp) => Dismissed().TryGetValue(key, out var s) && s == stamp;

    public void Dismiss(string key, string stamp = "")
    {
        // A later dismissal of the same key overwrites the earlier stamp.
        var d = Dismissed(); d[key] = stamp;
        _catalog.SetSetting(DismissedSetting, JsonSerializer.Serialize(d));
        Invalidate();
    }

    /// Brings a dismissed notice back.
    public void Bring(string key)
    {
        var d = Dismissed();
        // The setting is written only when the key was present, but the cache is invalidated
        // either way.
        if (d.Remove(key)) _catalog.SetSetting(DismissedSetting, JsonSerializer.Serialize(d));
        Invalidate();
    }

    public IReadOnlyList<DoneNotice> Done(Prinotor.Core.Profiles.ProfileRole role, long profileId)
    {
        if (role is Prinotor.Core.Profiles.ProfileRole.Nobody or Prinotor.Core.Profiles.ProfileRole.Kids) return [];
        // The owner sees every entry younger than KeepDone, while others see only those with their
        // own profileId, newest first.
        lock (_gate)
            return _done.Where(d => DateTime.UtcNow - d.WhenUtc < KeepDone && (role == Prinotor.Core.Profiles.ProfileRole.Owner || d.ProfileId == profileId)).OrderByDescending(d => d.WhenUtc).ToList();
    }

    /// <summary>
    /// SaveDone takes _gate itself, so it runs after the lock here is released.
    /// </summary>
    public void ClearDone() { lock (_gate) _done.Clear(); SaveDone(); Changed?.Invoke(); }

    public void Note(string title, string text) => AddDone(new DoneNotice(DateTime.UtcNow, title, text, false));

    private void AddDone(DoneNotice d)
    {
        lock (_gate)
        {
            _done.Add(d);
            // Entries older than a week are dropped and the newest MaxDone are kept, so a 41st
            // entry pushes out the oldest.
            _done = _done.Where(x => DateTime.UtcNow - x.WhenUtc < KeepDone).OrderByDescending(x => x.WhenUtc).Take(MaxDone).ToList();
        }
        // The snapshot is serialized under the lock inside SaveDone and written outside it.
        SaveDone();
        Invalidate();
    }

    private List<DoneNotice> LoadDone()
    {
        // Loaded entries are not pruned here. Done and the next AddDone apply the age limit.
        try { return JsonSerializer.Deserialize<List<DoneNotice>>(_catalog.GetSetting(DoneSetting) ?? "[]") ?? new(); }
        catch (JsonException) { return new(); }
    }

    private void SaveDone()
    {
        // The file system can fail under us (disk full, the drive holding the catalogue unplugged):
        // then this change just doesn't persist, and the next one will.
        string json;
        lock (_gate) json = JsonSerializer.Serialize(_done);
        // Only SQLite errors are swallowed, and the in-memory list stays as it is.
        try { _catalog.SetSetting(DoneSetting, json); }
        catch (SqliteException e) { _log.Info("Notices: " + e.Message); }
    }
}

/// <summary>Something that just finished, kept for a week.</summary>
public sealed record DoneNotice(DateTime WhenUtc, string Title, string Text, bool Failed, long ProfileId = 0);

/// <summary>
/// Whether the notices panel is open, and which notice it should show first.
/// </summary>
public sealed class NoticesPanelState
{
    public bool IsOpen { get; private set; }
    public string? Focus { get; private set; }
    public event Action? Changed;
    /// <summary>
    /// Opening with a focus key selects which notice the panel shows first.
    /// </summary>
    public void Open(string? focus = null) { IsOpen = true; Focus = focus; Changed?.Invoke(); }
    public void Close() { IsOpen = false; Focus = null; Changed?.Invoke(); }
    /// <summary>
    /// Toggle opens without a focus.
    /// </summary>
    public void Toggle() { if (IsOpen) Close(); else Open(); }
}
