using System.Diagnostics;
using Prinotor.Core.Catalog;

namespace Prinotor.Web.Services;

/// <summary>
/// Keeps a picture of how Prinotor is doing, so that when someone reports a problem there's something more
/// to go on than what they remember.
///
/// A summary of this PC, Prinotor's data folder, the libraries and the add-ons goes onto the log shortly after
/// startup. After that, once a minute, the process's own processor use is worked out, and a usage line goes
/// onto the log when Prinotor was busy (its own processor use, a job or the background helper), or when half
/// an hour has passed without one. It also builds a cleaned copy of the recent log to share with support.
/// </summary>
public sealed class Diagnostics : BackgroundService
{
    /// <summary>
    /// Each tick measures processor use over the interval since the previous tick, so this is also
    /// the window every percentage covers.
    /// </summary>
    public static readonly TimeSpan SampleEvery = TimeSpan.FromMinutes(1);
    /// <summary>
    /// A usage line is written at least this often, even when Prinotor is idle. This proves the
    /// monitor is still running.
    /// </summary>
    public static readonly TimeSpan HeartbeatEvery = TimeSpan.FromMinutes(30);
    private readonly CatalogDb _catalog;
    private readonly RootRegistry _roots;
    private readonly LicenseService _license;
    private readonly ISmartSearch _smartSearch;
    private readonly IPeople _people;
    private readonly ProfileService _profiles;
    private readonly BackgroundHelper _helper;
    private readonly JobService _jobs;
    private readonly Ffmpeg _ffmpeg;
    private readonly AppDataPaths _paths;
    private readonly FileLog _log;

    /// <summary>
    /// A static initializer, so "up" counts from when this type was first set up, not necessarily
    /// from the moment the process opened.
    /// </summary>
    private static readonly DateTime Started = DateTime.Now;

    public Diagnostics(CatalogDb catalog, RootRegistry roots, LicenseService license, ISmartSearch ai, IPeople people,
        ProfileService profiles, BackgroundHelper helper, JobService jobs, Ffmpeg ffmpeg, AppDataPaths paths,
        FileLog log)
    {
        _catalog = catalog;
        _roots = roots;
        _license = license;
        _smartSearch = ai;
        _people = people;
        _profiles = profiles;
        _helper = helper;
        _jobs = jobs;
        _ffmpeg = ffmpeg;
        _paths = paths;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A few moments after startup, so the paths, libraries and add-ons section is complete rather than
            // whatever Prinotor could say about itself at the instant the process opened.
            await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
            foreach (string a in Summary()) _log.Diag(a);

            // The baseline is taken here, after the summary, so the first sample covers only the
            // first minute of sampling.
            using var me = Process.GetCurrentProcess();
            var cpu = me.TotalProcessorTime;
            long at = Stopwatch.GetTimestamp();
            DateTime lastLine = DateTime.UtcNow;
            using var timer = new PeriodicTimer(SampleEvery);
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                // Without Refresh, the working set, thread and handle counts would stay at the
                // values from the first read.
                me.Refresh();
                var nowCpu = me.TotalProcessorTime;
                TimeSpan elapsed = Stopwatch.GetElapsedTime(at);
                // A share of the whole machine, not of one core. For example, 24 s of processor
                // time over 60 s on 8 cores is 24000 / (60000 × 8) × 100 = 5%. A zero-length
                // interval counts as 0 so it can't divide by zero.
                double percentOfMachine = elapsed.TotalMilliseconds <= 0
                    ? 0
                    : (nowCpu - cpu).TotalMilliseconds / (elapsed.TotalMilliseconds * Environment.ProcessorCount) * 100;
                // The baseline moves on every tick, even when no line is written, so a quiet
                // minute never adds to the next one's figure.
                cpu = nowCpu;
                at = Stopwatch.GetTimestamp();
                // lastLine only moves when a line is written, so the half-hour heartbeat counts
                // from the last line of any kind.
                if (percentOfMachine >= 5 || _jobs.IsBusy || _helper.Busy || DateTime.UtcNow - lastLine >= HeartbeatEvery)
                {
                    lastLine = DateTime.UtcNow;
                    _log.Diag(Sample(percentOfMachine, me));
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log.Error(ex, "Diagnostics"); }
    }
    private string Sample(double cpuPercent, Process me)
    {
        TimeSpan idle = PcIdle.UserIdleFor;
        // MaxValue means the idle time couldn't be read. Under a minute it shows seconds,
        // otherwise whole minutes.
        string away = idle == TimeSpan.MaxValue ? "?"
            : idle.TotalMinutes < 1 ? $"{idle.TotalSeconds:0}s" : $"{idle.TotalMinutes:0}m";

        // Working set is what Windows says is resident memory for this process right now. Managed memory is the
        // sum of live .NET objects with no collection forced here beyond what the runtime itself has decided.
        return $"usage: cpu {cpuPercent:0}% of {Environment.ProcessorCount} cores · memory {me.WorkingSet64 / 1048576:N0} MB " +
               $"(managed {GC.GetTotalMemory(false) / 1048576:N0} MB) · threads {me.Threads.Count} · handles {me.HandleCount} · " +
               $"job: {(_jobs.IsBusy ? _jobs.Title + " (" + _jobs.Status + ")" : "none")} · helper: {_helper.Status} · " +
               $"PC idle {away}{(PcIdle.FullScreen ? " · full screen" : "")} · up {Up()}";
    }
    /// <summary>How long it's been since this instance of Prinotor started, for a diagnostics screen.</summary>
    private static string Up()
    {
        TimeSpan up = DateTime.Now - Started;
        // Minutes is only the minutes part; whole days fold into the hour count. For example, 26 h
        // 5 m shows as "26h05m", and 45 minutes as "45m".
        return up.TotalHours < 1 ? $"{up.Minutes}m" : $"{(int)up.TotalHours}h{up.Minutes:00}m";
    }

    /// <summary>What this PC and this copy of Prinotor look like right now, for the System page and the log.</summary>
    public IReadOnlyList<string> Summary()
    {
        var list = new List<string>
        {
            $"Prinotor {AppGuide.Version} · {(_license.IsPremium ? "Premium" : "Free")} · up {Up()}",
            $"{(OperatingSystem.IsWindows() ? "Windows " + Environment.OSVersion.Version : System.Runtime.InteropServices.RuntimeInformation.OSDescription)} · {(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")} · " +
            $".NET {Environment.Version} · {System.Globalization.CultureInfo.CurrentCulture.Name}"
        };
        // A failure to read the PC keeps only the exception's type name, so the line can't carry
        // anything it read.
        try { list.Add("PC: " + Prinotor.Web.Setup.PcInfo.Detect().Summary); }
        catch (Exception ex) { list.Add("PC: couldn't read (" + ex.GetType().Name + ")"); }

        try
        {
            var db = new FileInfo(_paths.CatalogPath);
            // An empty or unusable root makes DriveInfo throw ArgumentException. That is caught
            // below, which drops just this line.
            var drive = new DriveInfo(Path.GetPathRoot(_paths.DataFolder)!);
            // 1073741824 is 2^30, so 53687091200 bytes shows as 50 GB.
            list.Add($"Prinotor's data: drive {drive.Name.TrimEnd('\\')} ({drive.DriveFormat}, {drive.AvailableFreeSpace / 1073741824.0:N0} GB free) · " +
                     $"catalog {(db.Exists ? Format.Size(db.Length) : "none")}" +
                     (_paths.SharedFolder != _paths.DataFolder ? " · models in a separate folder" : ""));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }

        // One line per library: its kind, how many files, their size, how many are missing, whether it's
        // online, what kind of drive it's on and when it was last scanned.
        try
        {
            // A library with no entry here gets zeros for files, size and missing through the
            // default tuple.
            IReadOnlyDictionary<long, (int files, long size, int missing)> stats = _catalog.GetRootStats();
            int number = 0;
            // Ordered by Id and numbered from 1, the same way Scrubber pairs each library path
            // with a number. Keep the two orderings in step.
            foreach (var root in _roots.Roots.Values.OrderBy(r => r.Id))
            {
                number++;
                stats.TryGetValue(root.Id, out var s);
                bool online = _roots.IsOnline(root.Id);
                string drive;
                try
                {
                    var d = new DriveInfo(Path.GetPathRoot(root.Path) ?? "");
                    drive = root.Path.StartsWith(@"\\", StringComparison.Ordinal)
                        ? "network share"
                        : $"{d.DriveType} drive {d.Name.TrimEnd('\\')}{(d.IsReady ? " (" + d.DriveFormat + ")" : "")}";
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    drive = "unknown drive";
                }
                list.Add($"Library {number}: {root.Kind} · {s.files:N0} files · {Format.Size(s.size)} · {s.missing:N0} missing · " +
                         $"{(online ? "online" : "OFFLINE")} · {drive} · last scanned {(root.LastScanUtc is DateTime t ? Format.Date(t) : "never")}");
            }
            // Tells "no libraries" apart from a section that couldn't be read.
            if (number == 0) list.Add("Libraries: none yet");
        }
        catch (Exception ex) { list.Add("Libraries: couldn't read (" + ex.GetType().Name + ")"); }

        list.Add($"Add-ons: smart search {(_smartSearch.IsInstalledCurrent ? "on (" + _smartSearch.ModelName + ")" : "off")} · " +
                 $"People {(_people.IsInstalled ? "on" : "off")} · FFmpeg {(_ffmpeg.IsAvailable ? "found" : "not found")}");
        list.Add($"Background helper: {(_helper.Enabled ? "on" : "off")} · {_helper.Status}" + (_helper.LastDone != null ? " · last: " + _helper.LastDone : ""));
        // Any failure here leaves the profiles line out and nothing else.
        try { list.Add($"Profiles: {_profiles.Profiles.Count} · AI picture guard: {(Prinotor.Core.Editing.PromptGuard.Enabled ? "on" : "off")}"); } catch { }
        return list;
    }

    /// <summary>
    /// The cap on the scrubbed log handed to ScrubAll.
    /// </summary>
    public const int MaxShareChars = 6_000_000;

    public string BuildShareableLog(int days = 7)
    {
        LogScrubber cleaner = Scrubber();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Prinotor log, to share with Prinotor support");
        sb.AppendLine($"Saved {DateTime.Now:yyyy-MM-dd HH:mm} (times are this PC's local time)");
        sb.AppendLine("Cleaned before saving: folders and file names, names of people, profiles, libraries, albums and tags,");
        sb.AppendLine("your Windows user name and PC name, licence and API keys, email and network addresses are removed.");
        sb.AppendLine("Open it and read it before you send it, if you like: it's plain text.");
        sb.AppendLine();
        sb.AppendLine("== This PC and Prinotor ==");
        // The summary goes through the same scrubber as the log, since it is built from the same
        // data.
        foreach (string a in Summary()) sb.AppendLine(cleaner.Scrub(a));
        sb.AppendLine();
        sb.AppendLine($"== Log, last {days} days ==");
        sb.Append(cleaner.ScrubAll(RecentLines(days), MaxShareChars));
        return sb.ToString();
    }

    /// <summary>The log has to be read while Prinotor is still writing to it, so this opens each day's file with
    /// shared read, line by line, newest day last, which is what someone looking for "what was it doing just
    /// before it went slow" is after.</summary>
    private IEnumerable<string> RecentLines(int days)
    {
        if (!Directory.Exists(_paths.LogFolder)) yield break;
        // With days = 7 on the 10th this is the 4th: today plus the six days before it. With days
        // of 0 or less no file qualifies.
        DateTime from = DateTime.Now.Date.AddDays(-days + 1);
        IOrderedEnumerable<(string path, DateTime day)> files = Directory.GetFiles(_paths.LogFolder, "app-*.log")
            .Select(f =>
            {
                string s = Path.GetFileNameWithoutExtension(f);
                // s[4..] skips "app-". A name that isn't a date gets MinValue, which the filter
                // below drops.
                return (path: f, day: DateTime.TryParseExact(s[4..], "yyyyMMdd", null,
                    System.Globalization.DateTimeStyles.None, out DateTime d) ? d : DateTime.MinValue);
            })
            .Where(f => f.day >= from)
            .OrderBy(f => f.day);
        foreach ((string path, _) in files)
        {
            List<string> lines;
            try
            {
                // ReadWrite and Delete sharing, so the logger can keep writing and old files can
                // still be removed while this reads.
                using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var r = new StreamReader(f);
                lines = new();
                // The file is read completely before yielding, because C# doesn't allow yield
                // return inside a try that has a catch. This also closes the handle before the
                // caller sees a line.
                for (string? line; (line = r.ReadLine()) != null;) lines.Add(line);
            }
            catch (IOException) { continue; }
            foreach (string l in lines) yield return l;
        }
    }

    /// <summary>One scrubber for everything this log can say and every name Prinotor holds, built fresh so a name added
    /// since the last save (a profile, a new library, a new person) is replaced the next time something is sent.</summary>
    public LogScrubber Scrubber()
    {
        // User, PC and domain names come first and don't depend on the catalogue, so they are
        // always scrubbed.
        var names = new List<string> { Environment.UserName, Environment.MachineName, Environment.UserDomainName };
        // Each source fails on its own: it is logged and skipped, and the scrubber is still built
        // from the rest.
        void Add(Func<IEnumerable<string>> get) { try { names.AddRange(get()); } catch (Exception ex) { _log.Error(ex, "Log cleaner: reading names"); } }
        Add(() => _roots.Roots.Values.Select(r => r.Label));
        Add(() => _profiles.Profiles.Select(p => p.Name));
        // A person's relation is scrubbed as well as their name.
        Add(() => _catalog.GetPeople().SelectMany(p => new[] { p.Name, p.Relation }));
        Add(() => _catalog.GetCollections().Select(c => c.Name));
        Add(() => _catalog.GetPlaylists().Select(p => p.Name));
        Add(() => _catalog.GetUserTags().Select(t => t.Name));
        Add(() => _catalog.GetFieldNames().Select(f => f.Name));
        return new LogScrubber(
            _roots.Roots.Values.OrderBy(r => r.Id).Select((r, i) => (r.Path, i + 1)),
            names,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }
}

/// <summary>
/// Works out which physical disk a path lives on: first through the native disk reader, and for a path
/// on a drive letter it couldn't answer for, by walking from the letter's logical disk to its partition
/// and on to the disk drive in WMI, giving the drive's serial number (or its device ID when there is none).
/// Null when neither can say.
/// </summary>
public sealed class WmiDiskIdentity : Prinotor.Core.Backup.IDiskIdentity
{
    private readonly FileLog _log;

    public WmiDiskIdentity(FileLog log) => _log = log;

    /// <summary>
    /// WMI is only asked when the native reader returns null.
    /// </summary>
    public string? PhysicalDiskId(string path)
        => Prinotor.Core.Backup.TestDisks.PhysicalId(path) ??
        LetterIdentity(path);

    /// <summary>The WMI walk from a drive letter to the disk it sits on; only a path on a drive letter gets one.</summary>
    private string? LetterIdentity(string path)
    {
        try
        {
            // How a drive's letter is reported by Windows ("C:" as the logical disk's DeviceID).
            string? root = Path.GetPathRoot(Path.GetFullPath(path))?.TrimEnd('\\');
            // Only a bare "X:" root goes on. UNC roots and anything else return null.
            if (string.IsNullOrEmpty(root) || root.Length != 2 || root[1] != ':') return null;

            using var associators = new System.Management.ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{root}'}} WHERE AssocClass = Win32_LogicalDiskToPartition");
            // Each WMI object is disposed as the loop leaves it, including on the early return
            // below.
            foreach (System.Management.ManagementObject part in associators.Get())
            using (part)
            {
                string partName = part["DeviceID"]?.ToString()!;
                using var disks = new System.Management.ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partName}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition");
                foreach (System.Management.ManagementObject disk in disks.Get())
                using (disk)
                {
                    string? serial = disk["SerialNumber"]?.ToString()?.Trim();
                    // The first disk of the first partition answers. A blank serial falls back to
                    // the PNP device ID, then to the DeviceID.
                    return string.IsNullOrEmpty(serial) ? disk["PNPDeviceID"]?.ToString() ?? disk["DeviceID"]?.ToString() : serial;
                }
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or System.Runtime.InteropServices.COMException
            or UnauthorizedAccessException or ArgumentException)
        {
            _log.Error(ex, "Identifying the disk for " + path);
        }
        return null;
    }
}
