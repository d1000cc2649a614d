/*
 * Answers free-text help questions by lowercasing the question, testing it against an ordered list
 * of source-generated regular expressions, and handing the first match to a report method that
 * builds bold-marked text from live state. That state comes from the catalog's backup sets, runs
 * and root stats, the library roots, backup disk status, jobs, AI and face services, firewall,
 * home Wi-Fi, cast discovery, license and profiles. Answer is the dispatcher, but the report
 * methods are public and can be called on their own. Drives() feeds both SpaceReport and
 * Suggestions, ProfileLimits is reused by MissingHelp, and RulesText serves ProfileLimits. Nothing
 * is cached: each call reads the services again.
 */
using System.Text;
using Prinotor.Core.Backup;
using Prinotor.Core.Catalog;
using Prinotor.Core.Licensing;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Web.Components.Shared;

namespace Prinotor.Web.Services;

/// <summary>
/// "Ask Prinotor" answers the questions people actually ask about their own files
/// and their own setup ("when did my last backup run", "why is 2023 empty",
/// "my phone can't see it"): every answer is read live from the catalog, the
/// backup history and the running app, in plain sentences and short lists.
/// </summary>
public sealed partial class AskFacts
{
    private readonly CatalogDb _catalog;
    private readonly RootRegistry _roots;
    private readonly MultiDiskBackup _backups;
    private readonly JobService _jobs;
    private readonly ISmartSearch _search;
    private readonly IPeople _people;
    private readonly RecentlyDeleted _deleted;
    private readonly HiddenService _hidden;
    private readonly DuplicateResults _duplicates;
    private readonly ProfileService _profiles;
    private readonly HomeWifiService _wifi;
    private readonly ICastDevicesSeen _cast;
    private readonly FirewallRules _firewall;
    private readonly LicenseService _license;
    private readonly PrinotorOptions _options;
    /// <summary>
    /// Low-space threshold as a fraction of a drive's total size: a drive with less than 10% free
    /// is flagged, so 50 GB free of 1000 GB (0.05) is flagged and 150 GB free (0.15) is not.
    /// </summary>
    private const double LowSpace = 0.1;

    /// <summary>
    /// Only stores the injected services; every answer reads them at call time.
    /// </summary>
    public AskFacts(CatalogDb catalog, RootRegistry roots, MultiDiskBackup backups, JobService jobs,
        ISmartSearch ai, IPeople faces, RecentlyDeleted deleted, HiddenService hidden,
        DuplicateResults duplicates, ProfileService profiles, HomeWifiService wifi, ICastDevicesSeen cast,
        FirewallRules firewall, LicenseService license, PrinotorOptions options)
    {
        _catalog = catalog;
        _roots = roots;
        _backups = backups;
        _jobs = jobs;
        _search = ai;
        _people = faces;
        _deleted = deleted;
        _hidden = hidden;
        _duplicates = duplicates;
        _profiles = profiles;
        _wifi = wifi;
        _cast = cast;
        _firewall = firewall;
        _license = license;
        _options = options;
    }

    /// <summary>
    /// Answers a question from the facts this PC has, or null when it isn't
    /// one of the kinds handled here.
    /// </summary>
    public string? Answer(string question)
    {
        // Lowercasing lets every pattern be written in lowercase, and turning the curly apostrophe
        // into a straight one lets typed forms like "can’t" match the "can'?t" alternatives. The
        // added spaces pad both ends of the text the patterns run against.
        string q = " " + question.ToLowerInvariant().Replace('’', '\'') + " ";
        // A visibility complaint is answered first, for every viewer.
        if (WhyCantSee().IsMatch(q))
            return ProfileLimits();

        // Everything below is about the owner's setup: a kids viewer gets no answer.
        if (ViewerScope.IsKids) return null;
        // The checks run in a fixed order and the first match wins, so a question matching several
        // patterns gets only one answer. Moving a check changes which answer such a question
        // receives.
        if (TvTrouble().IsMatch(q))
            return TvHelp();
        if (PhoneTrouble().IsMatch(q))
            return PhoneHelp();
        // AiHelp also gets the normalized question, because it decides between faces and smart
        // search from the question's own words.
        if (AiTrouble().IsMatch(q))
            return AiHelp(q);
        if (MissingFiles().IsMatch(q))
            return MissingHelp();
        if (BackupStatus().IsMatch(q))
            return BackupReport();
        if (SpaceLeft().IsMatch(q))
            return SpaceReport();
        if (Offline().IsMatch(q))
            return OfflineReport();
        if (Busy().IsMatch(q))
            return JobReport();
        if (NextSteps().IsMatch(q))
            return Suggestions();
        // A question no pattern matches yields null, which tells the caller this class has nothing
        // to say.
        return null;
    }

    /// <summary>
    /// Where the last backup stands: each backup configuration on its own (a
    /// clean last run on another backup must never mask this one's drifted
    /// selection), then checked against what is now on the library drives.
    /// </summary>
    public string BackupReport()
    {
        // With no backup set configured, the report stops early with setup instructions and reads
        // no runs or disk status.
        IReadOnlyList<BackupSet> sets = _catalog.GetBackupSets();
        if (sets.Count == 0)
            return "You don't have a backup yet. Open **Backup** › **New backup**: pick what to back up and a folder " +
                   "on another drive (an external disk is ideal). If one disk isn't big enough, add more and the " +
                   "backup spreads over them.";

        // Only the 50 runs this call returns are searched below, so a set with none of its runs
        // among them is reported as never run.
        IReadOnlyList<BackupRun> runs = _catalog.GetBackupRuns(50);
        List<LibraryRoot> libraries = BackupUi.Libraries(_roots.Roots.Values);
        StringBuilder lines = new();
        int upToDate = 0;
        foreach (BackupSet set in sets)
        {
            // The first run in the fetched list with this set's id is taken as its last run.
            BackupRun? last = runs.FirstOrDefault(r => r.SetId == set.Id);
            BackupDrift drift = _backups.Drift(set, libraries);
            // A stored setting under this set's incomplete key marks an unfinished backup; its
            // text is shown with any trailing full stop trimmed.
            string? incomplete = _catalog.GetSetting(MultiDiskBackup.IncompleteKey(set.Id));
            IReadOnlyList<BackupDiskStatus> disks = _backups.Status(set);

            List<string> parts = new();
            if (last is null)
                parts.Add("never run yet");
            else
                parts.Add($"last run {Format.Date(last.StartedUtc)}: {RunText(last.State)}");
            if (incomplete is not null)
                parts.Add($"incomplete ({incomplete.TrimEnd('.')})");
            if (drift.OutOfDate)
                parts.Add($"**out of date**: {drift.Describe()}");
            // Disks that are not online are listed by label; they add a note but do not, on their
            // own, stop the set from counting as up to date.
            List<string> offline = disks.Where(d => !d.Online).Select(d => d.Disk.Label).ToList();
            if (offline.Count > 0)
                parts.Add("not connected: " + string.Join(", ", offline));

            // A set counts as current only when its last run succeeded, its selection has not
            // drifted from the library drives, and no incomplete marker is stored. A set that has
            // never run is never current.
            bool current = last is { State: RunState.Succeeded } && !drift.OutOfDate && incomplete is null;
            if (current)
                upToDate++;
            lines.AppendLine($"- {(current ? "✓" : "⚠")} **{set.Name}**: {string.Join(" · ", parts)}");
        }

        // Example: with 3 sets of which 1 is current, the intro reads "2 of 3 backup(s) need
        // attention." and the tail with the Back up now hint is added; when all are current, the
        // tail is empty.
        string intro = upToDate == sets.Count
            ? (sets.Count == 1 ? "Your backup is up to date." : $"All {sets.Count} backups are up to date.")
            : $"{sets.Count - upToDate} of {sets.Count} backup(s) need attention.";
        string tail = upToDate == sets.Count
            ? ""
            : "\nOpen **Backup** and press **Back up now** on a backup that's out of date (plug in one of its disks first).";
        // TrimEnd removes the last AppendLine newline so the tail attaches directly to the final
        // set line.
        return intro + "\n" + lines.ToString().TrimEnd() + tail;
    }

    /// <summary>
    /// Maps a run state to wording for the report; any state not listed falls back to its enum name
    /// in lowercase.
    /// </summary>
    private static string RunText(RunState state) => state switch
    {
        RunState.Succeeded => "done",
        RunState.CompletedWithErrors => "finished with problems",
        RunState.Interrupted => "interrupted (it picks up where it stopped next time)",
        RunState.Cancelled => "cancelled",
        RunState.Running => "running now",
        _ => state.ToString().ToLowerInvariant(),
    };

    public string SpaceReport()
    {
        // Drives() gives one entry per drive letter, so a drive that holds both a library and a
        // backup disk is listed once, with both uses.
        List<(DriveFacts Drive, List<string> Uses)> drives = Drives();
        if (drives.Count == 0)
            return "I couldn't read any of your drives right now.";

        StringBuilder sb = new("Space on your drives:\n");
        foreach ((DriveFacts drive, List<string> uses) in drives)
        {
            // The ratio is free space over total space; a drive reporting a total of 0 gets 1 and
            // is never marked nearly full.
            double used = drive.Total > 0 ? (double)drive.Free / drive.Total : 1;
            sb.AppendLine($"- {(used < LowSpace ? "⚠ " : "")}**{drive.Letter}** ({Uses(uses)}): " +
                          $"{Format.Size(drive.Free)} free of {Format.Size(drive.Total)}" +
                          (used < LowSpace ? " (nearly full)" : ""));
        }
        sb.Append("\nTo free up space: **Tools** › **Shrink videos** (about half the size, same quality), " +
                  "**Duplicates**, or empty **Settings** › **Recently deleted**.");
        return sb.ToString();
    }

    /// <summary>
    /// Up to three uses are all listed; with more, the first two are named and the rest counted, so
    /// five uses read "A, B and 3 more".
    /// </summary>
    private static string Uses(List<string> uses) => uses.Count <= 3
        ? string.Join(", ", uses)
        : $"{string.Join(", ", uses.Take(2))} and {uses.Count - 2} more";

    /// <summary>Each drive once, with what it's used for.</summary>
    private List<(DriveFacts Drive, List<string> Uses)> Drives()
    {
        // Keyed by drive letter without regard to case, so "c" and "C" land in one entry.
        Dictionary<string, (DriveFacts Drive, List<string> Uses)> byLetter = new(StringComparer.OrdinalIgnoreCase);
        // Records one use against the drive that contains path; paths whose drive cannot be
        // resolved are skipped silently.
        void Note(string path, string use)
        {
            DriveFacts? drive = BackupUi.DriveOf(path);
            if (drive is null)
                return;
            if (!byLetter.TryGetValue(drive.Letter, out (DriveFacts Drive, List<string> Uses) entry))
                byLetter[drive.Letter] = (drive, entry.Uses = []);
            // The same use text is kept only once per drive.
            if (!entry.Uses.Contains(use))
                entry.Uses.Add(use);
        }

        // Reserved roots and roots that are not online are left out, so their drives appear only
        // if something else on them is recorded.
        foreach (LibraryRoot root in _roots.Roots.Values.Where(r => r.Kind != LibraryKind.Reserved && _roots.IsOnline(r.Id)))
            Note(root.Path, root.Label);
        foreach (BackupSet set in _catalog.GetBackupSets())
            foreach (BackupDiskStatus disk in _backups.Status(set).Where(d => d.Online))
                Note(disk.FoundAt!, "backup " + disk.Disk.Label);
        // Entries come back sorted by drive letter, which fixes the order of both the space report
        // and the low-space suggestions.
        return byLetter.Values.OrderBy(d => d.Drive.Letter).ToList();
    }

    public string OfflineReport()
    {
        // Root stats are keyed by root id; a root with no stats entry reads as a default tuple, so
        // its file count shows as 0.
        IReadOnlyDictionary<long, (int Files, long Bytes, int Missing)> stats = _catalog.GetRootStats();
        List<LibraryRoot> offline = _roots.Roots.Values
            .Where(r => r.Kind != LibraryKind.Reserved && !_roots.IsOnline(r.Id)).ToList();
        // Each offline disk is labelled with its set name in brackets, so identical disk labels
        // from different sets stay distinguishable.
        List<string> offlineDisks = _catalog.GetBackupSets()
            .SelectMany(s => _backups.Status(s).Where(d => !d.Online).Select(d => d.Disk.Label + " (" + s.Name + ")"))
            .ToList();

        // Only when no non-reserved root and no backup disk is offline does the report say
        // everything is connected.
        if (offline.Count == 0 && offlineDisks.Count == 0)
            return "Everything is connected: all your library folders and backup disks are there.";

        StringBuilder sb = new();
        if (offline.Count > 0)
        {
            sb.AppendLine("These library folders aren't connected (an unplugged drive, or a folder that moved):");
            foreach (LibraryRoot root in offline)
                sb.AppendLine($"- **{root.Label}** at `{root.Path}`: {stats.GetValueOrDefault(root.Id).Files:N0} file(s) waiting");
            sb.AppendLine("Nothing is lost: plug the drive back in and they come back by themselves.");
        }
        if (offlineDisks.Count > 0)
            sb.AppendLine($"Backup disks not plugged in: {string.Join(", ", offlineDisks)}.");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// When no job runs, the reply still mentions photos queued for AI analysis, if any.
    /// </summary>
    public string JobReport()
    {
        if (!_jobs.IsBusy)
        {
            int waitingAi = _search.PendingAnalysisCount();
            return "Nothing is running right now." +
                   (waitingAi > 0 ? $" {waitingAi:N0} photo(s) are still waiting for AI analysis (**Settings** › **AI models** › **Analyse**)." : "");
        }
        return $"Prinotor is busy with **{_jobs.Title}**: {_jobs.Status}" +
               (_jobs.Progress is { } p ? $" ({p:P0})" : "") +
               ". You can keep using Prinotor meanwhile; **Cancel** is at the bottom of the sidebar.";
    }

    /// <summary>Why a TV doesn't show up, from what this PC knows.</summary>
    public string TvHelp()
    {
        // Without the cast feature in the license, the reply is only the Premium pitch and no
        // network checks run.
        if (!_license.Has(Feature.Cast))
            return $"Casting to a TV is part of **Prinotor Premium**. {Edition.Pitch(Feature.Cast)}\n\n" +
                   "To get Premium: **About** (bottom of the sidebar) › **See Premium**.";

        List<string> fixes = new();
        // A workplace-managed firewall ends the help at once with its own message, discarding any
        // fixes gathered so far.
        if (_firewall.ManagedByWorkplace)
            return FirewallRules.WorkplaceMessage("Your TV");
        // Only an explicit false adds the firewall step; any other result from CastAllowed adds
        // nothing.
        if (_firewall.CastAllowed() == false)
            fixes.Add("Windows Firewall isn't letting TVs reach Prinotor yet: open **Settings** › **Home Wi-Fi**, " +
                      "scroll to **Cast to TV** and press **Allow my TVs** (Windows asks for permission once).");
        if (CastNetwork.LanAddresses().Count == 0)
            fixes.Add("This PC isn't on a home network right now (no Wi-Fi or cable address): connect it to the " +
                      "same network as the TV.");
        // Device names from the last discovery are listed once each, since the same name may
        // appear more than once.
        IReadOnlyList<CastDevice> lastSeen = _cast.Last;
        if (lastSeen.Count > 0)
            fixes.Add("Last time I looked I found: " + string.Join(", ", lastSeen.Select(d => d.Name).Distinct())
                      + ". If yours isn't there, check the points below.");
        // The remaining steps are added unconditionally, so the list is never empty; steps are
        // numbered from 1 in the order they were added.
        fixes.Add("The TV is switched on (not just in standby) and on the **same Wi-Fi** as this PC: not a guest " +
                  "network or a different band's separate network.");
        fixes.Add("On Samsung, LG and Sony TVs, sharing from other devices has to be on " +
                  "(often called **Screen sharing**, **DLNA** or **Device connect**).");
        fixes.Add("Then press the cast button in the player again: it searches afresh.");
        return "Let's get your TV showing up:\n" + string.Join("\n", fixes.Select((s, i) => $"{i + 1}. {s}"));
    }

    public string PhoneHelp()
    {
        // The early returns run in order: Wi-Fi unavailable, turned off, awaiting restart, then a
        // workplace-managed firewall; only when none applies is the numbered list built.
        if (!_wifi.Available)
            return "Phones can't reach private Prinotor: it stays on this PC only.";
        if (!_wifi.Enabled)
            return "**Home Wi-Fi** is off, so only this PC can open Prinotor. Turn it on in **Settings** › **Home Wi-Fi** " +
                   "(press **On**, then **Restart now**), and pair the phone with **Pair a phone**.";
        if (_wifi.RestartNeeded)
            return "Home Wi-Fi is on but Prinotor hasn't restarted yet: open **Settings** › **Home Wi-Fi** and press " +
                   "**Restart now**.";
        if (_firewall.ManagedByWorkplace)
            return "Your phone can't reach Prinotor: this PC's firewall is managed by your workplace and lets " +
                   "nothing in from the network. Home Wi-Fi works from a home PC.";

        List<string> fixes = new();
        // As with casting, only an explicit false from the firewall lookup for this rule name adds
        // the firewall step.
        if (_firewall.Has("Prinotor (Home Wi-Fi)") == false)
            fixes.Add("Windows Firewall isn't letting phones in yet: " +
                      "**Settings** › **Home Wi-Fi** › **Allow phones on my home Wi-Fi**.");
        IReadOnlyList<(string IpV4, string Type)> addresses = _wifi.Addresses();
        if (addresses.Count == 0)
            fixes.Add("This PC isn't on a home network right now: connect it to your Wi-Fi or router.");
        if (_wifi.Devices().Count == 0)
            fixes.Add("No phone is paired yet: **Settings** › **Home Wi-Fi** › **Pair a phone**, then scan the code " +
                      "with the phone's camera.");
        fixes.Add("The phone is on the **same Wi-Fi** as this PC (not mobile data or a guest network), and this PC " +
                  "is on with Prinotor running.");
        // The address shown uses the first address the Wi-Fi service reports, together with the
        // configured port.
        if (addresses.Count > 0)
            fixes.Add($"On a paired phone, Prinotor is at **http://{addresses[0].IpV4}:{_options.Port}/** " +
                      "(add it to the home screen).");
        return "Let's get your phone connected:\n" + string.Join("\n", fixes.Select((s, i) => $"{i + 1}. {s}"));
    }

    private string AiHelp(string q)
    {
        // A question mentioning faces, people, who's who or recognition gets face help; anything
        // else is treated as a smart search question, and the license check follows that choice.
        bool faces = System.Text.RegularExpressions.Regex.IsMatch(q, "face|people|who'?s who|recogni");
        Feature needs = faces ? Feature.People : Feature.SmartSearch;
        if (!_license.Has(needs))
            return $"**{Edition.Name(needs)}** is part of **Prinotor Premium**: {Edition.Pitch(needs)}\n\n" +
                   "To get Premium: **About** (bottom of the sidebar) › **See Premium**.";

        if (faces)
        {
            if (!_people.IsDownloaded)
                return "The face models aren't downloaded yet: open **People** and press **Download face models** " +
                       "(a one-time download; everything then runs on this PC).";
            int waiting = _people.PendingScanCount();
            // A running face scan is detected by comparing the job title with this exact text, so
            // renaming that job elsewhere would skip this reply.
            if (_jobs.IsBusy && _jobs.Title == "Scanning for faces")
                return $"Prinotor is looking for faces right now: {_jobs.Status}. People fill in as it goes.";
            // Pending scans are reported before unnamed faces, so naming advice appears only once
            // every photo is scanned.
            if (waiting > 0)
                return $"{waiting:N0} photo(s) haven't been scanned for faces yet: open **People** and press " +
                       $"**Scan {waiting:N0} photo(s)**.";
            int unknown = _people.UnknownFaceCount();
            return unknown > 0
                ? $"All photos are scanned. {unknown:N0} face(s) don't have a name yet: open **People**, and under " +
                  "**Who is this?** name one; Prinotor then finds that person everywhere."
                : "Faces are all scanned and matched. If someone is missing, open **People**, pick the person and " +
                  "**Add photos** of them, which teaches Prinotor their face.";
        }

        if (!_search.IsInstalledCurrent)
            return "The AI model for photos isn't downloaded yet: open **Settings** › **AI models** and press " +
                   "**Download** (one time; then it all runs on this PC).";
        // The analysis job is likewise recognised by its exact title.
        if (_jobs.IsBusy && _jobs.Title == "Analysing photos")
            return $"Prinotor is analysing your photos right now: {_jobs.Status}. Tags and smart search fill in as it goes.";
        int pending = _search.PendingAnalysisCount();
        // A count of zero or less is read as everything analysed.
        return pending <= 0
            ? "Everything is analysed. Try describing the photo in plain words in **Find with AI** (on Photos & videos), " +
              "like \"dog on the beach\"; a lower **More results** setting finds more."
            : $"{pending:N0} photo(s) and video(s) haven't been analysed yet: open **Settings** › **AI models** and " +
              $"press **Analyse {pending:N0} new photo(s) & video(s)**.";
    }

    /// <summary>Where missing files may have gone, cause by cause.</summary>
    public string MissingHelp()
    {
        List<string> reasons = new();
        IReadOnlyDictionary<long, (int Files, long Bytes, int Missing)> stats = _catalog.GetRootStats();
        // Each offline non-reserved root gives one reason with its file count from the root stats
        // (0 when it has none).
        foreach (LibraryRoot root in _roots.Roots.Values.Where(r => r.Kind != LibraryKind.Reserved && !_roots.IsOnline(r.Id)))
            reasons.Add($"**{root.Label}** isn't connected (`{root.Path}`), so its {stats.GetValueOrDefault(root.Id).Files:N0} " +
                        "file(s) show as offline. Plug the drive back in and they return.");
        (int inBin, long binBytes) = _deleted.Totals();
        // The Recently deleted hint is left out for a kids viewer even when items are there.
        if (inBin > 0 && !ViewerScope.IsKids)
            reasons.Add($"{inBin:N0} item(s) ({Format.Size(binBytes)}) are in **Recently deleted** " +
                        "(**Settings** › **Recently deleted**): **Restore** puts them back with their tags and notes.");
        // Missing counts are summed only over online roots, since offline roots already have their
        // own reason above.
        int missing = _roots.Roots.Values.Where(r => _roots.IsOnline(r.Id))
            .Sum(r => stats.GetValueOrDefault(r.Id).Missing);
        if (missing > 0)
            reasons.Add($"{missing:N0} file(s) were moved or renamed outside Prinotor, so Prinotor can't find them where " +
                        "they were. Moving them back, or adding their new folder in **Libraries**, brings them in again.");
        // Hidden files are mentioned only to the owner role, and only when the count has a value
        // above zero.
        if (ViewerScope.Role == ProfileRole.Owner && _hidden.Count() is { } hidden && hidden > 0)
            reasons.Add($"{hidden:N0} file(s) are hidden: see them with the **Hidden** button on Photos & videos.");
        // Any active profile viewer also gets the profile limits text as one more reason.
        if (ViewerScope.Current is not null)
            reasons.Add(ProfileLimits());
        // The fallback applies only when no other reason was found, so the reply always has at
        // least one item.
        if (reasons.Count == 0)
            reasons.Add("Nothing looks lost: every library folder is connected and nothing waits in Recently deleted. " +
                        "If the photos are in a folder Prinotor doesn't know yet, add it in **Libraries** (or " +
                        "**Find my media**).");
        return "Here's what could explain it:\n" + string.Join("\n", reasons.Select(r => "- " + r));
    }

    /// <summary>What a profile limits, in this viewer's terms.</summary>
    public string ProfileLimits()
    {
        // A profile viewer is described through its own profile; if the id matches no known
        // profile, the text falls back to "this profile" with no rules listed.
        if (ViewerScope.Current is { } viewer)
        {
            PrinotorProfile? me = _profiles.Profiles.FirstOrDefault(p => p.Id == viewer.ProfileId);
            string who = me is null ? "this profile" : $"**{me.Name}**'s profile ({me.Role})";
            string rules = me is null ? "" : RulesText(me.Rules);
            // The framing sentence depends on the viewer's role: the kids text for Kids, the
            // family text for any other role.
            string frame = viewer.Role == ProfileRole.Kids
                ? "Kids profiles open Photos & videos, Movies, Music, Watch later and History; settings, tools and " +
                  "backups are for grown-ups."
                : "Family profiles see everything except the owner's pages (Settings, Libraries, " +
                  "Backup, Tools, Recently deleted and the private vault).";
            return $"You're using {who}. {frame}{(rules.Length > 0 ? " " + rules : "")}\n" +
                   "To change what it sees, ask the owner (**Settings** › **Profiles**).";
        }
        // The owner with no other profiles gets the padlock explanation; the Premium route is
        // added only when the license is not Premium.
        if (!_profiles.HasProfiles)
            return "You're the owner and there are no other profiles, so nothing is hidden by profiles. A padlock on " +
                   "a page or button means a **Prinotor Premium** feature" +
                   (_license.IsPremium ? "" : " (**About** (bottom of the sidebar) › **See Premium**)") +
                   ". Hidden files are behind the **Hidden** button on Photos & videos.";
        StringBuilder sb = new("You're the owner: you see everything. What the other profiles see:\n");
        foreach (PrinotorProfile profile in _profiles.Profiles)
        {
            string rules = RulesText(profile.Rules);
            // A profile with no rules shows a generic line based on its role instead of an empty
            // entry.
            sb.AppendLine($"- **{profile.Name}** ({profile.Role}): {(rules.Length > 0 ? rules : "everything a " + profile.Role + " profile may open")}");
        }
        sb.Append("Change it in **Settings** › **Profiles**.");
        return sb.ToString();
    }

    /// <summary>
    /// Builds a single sentence from a profile's rules: allowed libraries first, then blocked
    /// folders, then blocked tags. Only the first part is capitalised, and a root id no longer
    /// registered shows as "?". Example: roots [1] labelled Photos and tag "x" give "Only these
    /// libraries: Photos; blocked tags: x.", while no rules give an empty string.
    /// </summary>
    private string RulesText(ProfileRules rules)
    {
        List<string> parts = [];
        if (rules.Roots.Count > 0)
            parts.Add("Only these libraries: " + string.Join(", ", rules.Roots.Select(id => _roots.Get(id)?.Label ?? "?")));
        if (rules.Folders.Count > 0)
            parts.Add((parts.Count == 0 ? "Blocked" : "blocked") + " folders: " +
                      string.Join(", ", rules.Folders.Select(f => (_roots.Get(f.RootId)?.Label ?? "?") + " › " + f.Folder)));
        if (rules.Tags.Count > 0)
            parts.Add((parts.Count == 0 ? "Blocked" : "blocked") + " tags: " + string.Join(", ", rules.Tags));
        return parts.Count == 0 ? "" : string.Join("; ", parts) + ".";
    }

    /// <summary>"What should I do next": the riskiest gaps first.</summary>
    public string Suggestions()
    {
        // Profile viewers get a fixed message, and none of the checks below run for them.
        if (ViewerScope.Current is not null)
            return "Things to set up are for the owner. Meanwhile: **Favorites** (the heart) and **Watch later** are yours to fill.";
        List<string> todo = new();
        List<LibraryRoot> libraries = _roots.Roots.Values.Where(r => r.Kind != LibraryKind.Reserved).ToList();
        // With no non-reserved library there is nothing else to suggest, so this returns before
        // any backup or drive check.
        if (libraries.Count == 0)
            return "First, bring your photos in: press **Bring in my photos** on Photos & videos (or **Libraries** › " +
                   "**Find my media**). Prinotor reads them where they are.";

        IReadOnlyList<BackupSet> sets = _catalog.GetBackupSets();
        // The order in which items are added is the priority order: backups, offline drives, smart
        // search, faces, duplicates, low space, then the deleted-items bin.
        if (sets.Count == 0)
            todo.Add("**Set up a backup**: you have none yet. **Backup** › **New backup**, with a folder on " +
                     "another drive.");
        else
        {
            List<LibraryRoot> libs = BackupUi.Libraries(_roots.Roots.Values);
            foreach (BackupSet set in sets)
            {
                BackupDrift drift = _backups.Drift(set, libs);
                // Each drifted set gets its own line, so one up-to-date backup does not hide
                // another that has fallen behind.
                if (drift is { OutOfDate: true })
                    todo.Add($"**Back up \"{set.Name}\"**: {drift.Describe()} since the last run " +
                             "(**Backup** › **Back up now**).");
            }
        }
        foreach (LibraryRoot root in libraries.Where(r => !_roots.IsOnline(r.Id)))
            todo.Add($"**Plug in {root.Label}**: its drive isn't connected.");
        // Smart search steps appear only with the feature licensed: download first, and the
        // analysis count only once the model is current.
        if (_license.Has(Feature.SmartSearch))
        {
            if (!_search.IsInstalledCurrent)
                todo.Add("**Turn on smart search**: download the AI model in **Settings** › **AI models**.");
            else if (_search.PendingAnalysisCount() is > 0 and { } waiting)
                todo.Add($"**Analyse {waiting:N0} new photo(s)** for smart search and tags (**Settings** › **AI models**).");
        }
        // Face naming is suggested only when People is licensed, the models are downloaded, and
        // the unknown-face count is above zero.
        if (_license.Has(Feature.People) && _people.IsDownloaded && _people.UnknownFaceCount() is > 0 and { } unnamed)
            todo.Add($"**Name people**: {unnamed:N0} face(s) have no name yet (**People** › **Who is this?**).");
        // A null or empty duplicate result adds nothing, and neither do groups whose wasted bytes
        // total zero.
        IReadOnlyList<DuplicateGroup>? groups = _duplicates.Groups;
        if (groups is { Count: > 0 })
        {
            long wasted = groups.Sum(g => g.WastedBytes);
            if (wasted > 0)
                todo.Add("**Clear duplicates**: copies are using " + Format.Size(wasted) + " (**Tools** › **Duplicates**).");
        }
        // Uses the same threshold as SpaceReport, and drives with a total of 0 are skipped to
        // avoid dividing by zero.
        foreach ((DriveFacts drive, _) in Drives().Where(d => d.Drive.Total > 0 && (double)d.Drive.Free / d.Drive.Total < LowSpace))
            todo.Add($"**Free up space on {drive.Letter}**: only {Format.Size(drive.Free)} left (**Tools** › **Shrink videos**).");
        (int binItems, long binBytes) = _deleted.Totals();
        // 1L << 30 is 1,073,741,824 bytes, so the bin is suggested only once it holds more than 1
        // GiB.
        if (binBytes > 1L << 30)
            todo.Add($"**Empty Recently deleted** to get {Format.Size(binBytes)} back ({binItems:N0} item(s); " +
                     "**Settings** › **Recently deleted**).");

        // At most six items are shown, numbered from 1; lower-priority items past the sixth are
        // dropped.
        return todo.Count == 0
            ? "You're all set: libraries connected, backups up to date and nothing waiting. Enjoy your photos! Try " +
              "**Album ideas** (Photos & videos › Albums) for something new."
            : "Here's what I'd do next:\n" + string.Join("\n", todo.Take(6).Select((t, i) => $"{i + 1}. {t}"));
    }

    /// <summary>
    /// Visibility complaints such as "why can't my kids see …" or "what does the family profile
    /// see"; the [a-z]+ alternative accepts any single word as the subject.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"why (can'?t|cannot|don'?t|doesn'?t|isn'?t|aren'?t) (i|we|my kids?|the kids|he|she|they|it|[a-z]+) (see|open|show|find|have)|why (is|are) (this|that|it|these|those|the [\w\s]{1,30}) (hidden|locked|greyed|grayed|blocked)|what (can|does) (the |my )?(kids?|family|children|child)( profile)? see|what('s| is) (hidden|blocked) (for|from)|(kids?|family) profile (sees?|shows?|can see)")]
    private static partial System.Text.RegularExpressions.Regex WhyCantSee();

    /// <summary>
    /// Cast trouble: a TV or cast word followed anywhere later by a negation and a verb like show
    /// or find, or an inability phrase followed by a TV word, or "tv missing".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(tv|television|chromecast|google tv|cast(ing)?|airplay|apple tv)\b.*\b(not|isn'?t|doesn'?t|don'?t|won'?t|can'?t|cannot|never|no)\b.*\b(show|find|see|appear|work|connect|play|found|listed|detect)|\b(can'?t|cannot|won'?t|doesn'?t|unable to)\b.*\b(find|see|cast to|connect to|play on)\b.*\b(tv|television|chromecast)\b|(tv|chromecast) (is )?(missing|not found)")]
    private static partial System.Text.RegularExpressions.Regex TvTrouble();

    /// <summary>
    /// Phone trouble needs a device word and a failure word in either order, or a home Wi-Fi
    /// complaint, or the phrase "not paired".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(phone|iphone|android|tablet|ipad)\b.*\b(can'?t|cannot|won'?t|doesn'?t|isn'?t|not|unable)\b.*\b(connect|open|reach|load|see|find|pair|work)|\b(can'?t|cannot|won'?t|unable to)\b.*\b(connect|open|reach|pair)\b.*\b(phone|iphone|android|tablet|ipad)\b|home wi-?fi (is )?(not working|doesn'?t work|broken)|not paired")]
    private static partial System.Text.RegularExpressions.Regex PhoneTrouble();

    /// <summary>
    /// AI trouble covers tags, faces, people and search with a negation and a result verb, or empty
    /// or broken phrasings; which kind of help follows is decided again inside AiHelp.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(ai tags?|tags|smart search|find with ai|faces?|people|face recognition|who'?s who|search)\b.*\b(not|isn'?t|aren'?t|doesn'?t|don'?t|no|never|nothing)\b.*\b(work|show|find|appear|found|recogni[sz]e|detect|match|tagg?ed|showing|working|there)|(no|empty|missing) (ai )?(tags|faces|people)\b|(ai|smart search|faces?|face recognition) (is |are )?(broken|not working|empty)")]
    private static partial System.Text.RegularExpressions.Regex AiTrouble();

    /// <summary>
    /// Missing media: a media word followed by a loss word, "where did my … go", or "lost my
    /// photos"-style phrases.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(photos?|pictures?|pics|videos?|files?|songs?|music|movies?|albums?|folders?)\b.*\b(missing|disappeared|vanished|gone|lost|went missing|not showing|don'?t show|aren'?t showing|deleted by mistake)\b|where (did|have) (my|all my|the) [\w\s]{0,30}(go|gone)|(lost|missing) (my |some |all )?(photos|pictures|videos|files)")]
    private static partial System.Text.RegularExpressions.Regex MissingFiles();

    [System.Text.RegularExpressions.GeneratedRegex(@"\bback ?ups?\b.*\b(up to date|ok|okay|working|work|status|done|run|ran|last|safe|fine|current|latest|succeed|fail|failed|complete|how (is|are))|\b(is|are|was|were|did|when|has|have) (my |the |our )?(last )?back ?ups?\b|(am i|is everything|are my (photos|files)) backed up|(photos|files) (safe|backed up)")]
    private static partial System.Text.RegularExpressions.Regex BackupStatus();

    /// <summary>
    /// Free space questions, including "how much space", "space left", "disk full" and "running out
    /// of room".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(how much|how many gb|what'?s the) (free )?(space|storage|room)|(space|storage|room) (is )?(left|remaining|available|free)|(drives?|disks?) (is |are )?(full|filling)|running out of (space|room|storage)|free space (left|on)")]
    private static partial System.Text.RegularExpressions.Regex SpaceLeft();

    /// <summary>
    /// Any mention of offline, unplugged, disconnected or not connected matches, as do "which
    /// drives are connected"-style questions.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(offline|unplugged|disconnected|not connected)\b|which (drives?|disks?|folders?|libraries) (are|is) (missing|connected|plugged)")]
    private static partial System.Text.RegularExpressions.Regex Offline();

    /// <summary>
    /// Activity questions such as "what's Prinotor doing", "is it still scanning" or "how long
    /// until".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"what('s| is) (prinotor )?(doing|running|working on|busy with)|is (prinotor |anything |something )?(still )?(running|busy|scanning|analys|working)|(still|is it) (scanning|analys\w*|copying|backing up)|any(thing)? (running|in progress)|how long (until|till|will)")]
    private static partial System.Text.RegularExpressions.Regex Busy();

    [System.Text.RegularExpressions.GeneratedRegex(@"what (should|can|could) i do (next|now|first)|what('s| is) next|any (suggestions|tips|recommendations)|what do you (suggest|recommend)|anything i should (do|know|fix)|to-?do list|what needs (doing|attention|fixing)|health check|check (my )?(setup|everything)|is everything (ok|okay|fine|good|alright)")]
    private static partial System.Text.RegularExpressions.Regex NextSteps();
}
