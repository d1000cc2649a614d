/*
 * Renders a three-step dialog that creates or edits a backup set. Step 1 picks libraries, the app
 * database and vault files, step 2 collects destination folders, and step 3 starts backup,
 * restore-check and every-file-check jobs. Folders added in step 2 are checked and held in a
 * staged list until moving to step 3 calls SaveAsync. SaveAsync writes the name, the contents and
 * each staged disk that passes its blocking checks. Jobs run through the shared job service, whose
 * Changed event re-renders the dialog and reloads the set and its disks once a job ends. All
 * markup is built by hand in BuildRenderTree, with one method per step drawing into its own range
 * of sequence numbers.
 */
using System.Globalization;
using Prinotor.Core.Backup;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Core.Privacy;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// A backup set: what to copy and where, and a button to copy it.
///
/// Steps instead of one long page, because backing up involves three decisions
/// and they're easier to make one at a time.
/// </summary>
public class BackupWizard : ComponentBase, IDisposable
{
    /// <summary>
    /// The framework fills these injected services before OnInitializedAsync runs, so none of them
    /// can be used from a constructor or a field initializer.
    /// </summary>
    [Inject] private IPrivatePolicySource Policy { get; set; } = default!;
    [Inject] private JobService Jobs { get; set; } = default!;
    [Inject] private AppDataPaths Paths { get; set; } = default!;
    [Inject] private BackupStandIn StandIn { get; set; } = default!;
    [Inject] private RootRegistry Roots { get; set; } = default!;
    [Inject] private CatalogDb Catalog { get; set; } = default!;
    [Inject] private MultiDiskBackup Sets { get; set; } = default!;
    /// <summary>
    /// When null, the dialog creates a new set on the first save. When given, only its Id matters
    /// after opening: RefreshDisksAsync replaces it with a fresh copy from the catalog.
    /// </summary>
    [Parameter] public BackupSet? Editing { get; set; }
    /// <summary>
    /// Only the value 3 has an effect, and only for an existing set that already has at least one
    /// disk; every other case opens on step 1.
    /// </summary>
    [Parameter] public int StartStep { get; set; } = 1;
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Handed to the page that holds the backups, because removing a disk
    /// deletes its backup files.
    /// </summary>
    [Parameter] public EventCallback<(BackupSet Set, BackupDiskStatus Disk)> OnRemoveDisk { get; set; }
    /// <summary>
    /// Written into two inline CSS variables on the outer section, so it must be a valid CSS colour
    /// string.
    /// </summary>
    [Parameter] public string Color { get; set; } = BackupUi.SetColors[0];
    /// <summary>
    /// Used as the starting name only when no existing set is being edited.
    /// </summary>
    [Parameter] public string SuggestedName { get; set; } = "Backup 1";

    /// <summary>
    /// Step titles. Its length also decides which step is the last one, where the footer shows Done
    /// instead of Next.
    /// </summary>
    private static readonly string[] Steps = ["What", "Disks", "Run"];

    /// <summary>
    /// The saved set, or null until SaveAsync creates it. Every refresh replaces it with a fresh
    /// catalog copy.
    /// </summary>
    private BackupSet? _set;
    private List<LibraryRoot> _libraries = [];
    /// <summary>
    /// Drive facts per library root id, filled only for roots that were online when the dialog
    /// opened, so some ids may be missing.
    /// </summary>
    private Dictionary<long, DriveFacts> _drives = [];
    /// <summary>
    /// Files and bytes per root id from the catalog. A root with no entry shows as not scanned and
    /// counts as 0 bytes in NeededBytes.
    /// </summary>
    private IReadOnlyDictionary<long, (int Files, long Bytes)> _sizes = new Dictionary<long, (int Files, long Bytes)>();

    private int _step = 1;
    private string _name = "";
    /// <summary>
    /// Picked tokens: a BackupSet.RootToken for each ticked library, plus the literal tokens
    /// AppData and Vault. SaveAsync writes this set as the set's contents exactly as it stands.
    /// </summary>
    private HashSet<string> _picked = new();

    // Reloaded from disk rather than taken from the page, so coming back
    // from a finished run shows reality instead of where it started.
    private IReadOnlyList<BackupDiskStatus> _disks = [];
    /// <summary>
    /// Usage keyed by disk id. A disk with no entry shows 0 files and 0 bytes.
    /// </summary>
    private Dictionary<long, BackupDiskUsage> _usage = [];

    // Disks that exist only in this dialog until "Save and continue" writes
    // them into the set.
    private readonly List<StagedDisk> _staged = [];
    private string _newPath = "";
    private string _newLabel = "";
    /// <summary>
    /// Results of the last check of the folder typed in the add-a-disk row. StageDisk and a blank
    /// path empty it.
    /// </summary>
    private IReadOnlyList<BackupCheck> _checks = [];
    /// <summary>
    /// Whether the folder picker is shown. OnPicked resets it whether or not a folder was chosen.
    /// </summary>
    private bool _picker;
    private bool _allowUnverified;
    /// <summary>
    /// Generated once per dialog and passed into Draft, so every check made before the set exists
    /// uses the same draft identity.
    /// </summary>
    private readonly string _tempKey = Guid.NewGuid().ToString("N");
    /// <summary>
    /// True while SaveAsync runs. It disables the Next button so a second save can't start
    /// alongside the first.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// Set by RunBackup and cleared by both checks. Step 3 shows Jobs.Status as a callout only
    /// while it is true, because the checks show their own report instead.
    /// </summary>
    private bool _ran;
    /// <summary>
    /// The job service's busy state at the previous Changed event. OnJob compares it with the
    /// current state to catch the moment a job ends.
    /// </summary>
    private bool _wasBusy;
    private string _diskLabelText = "";
    /// <summary>
    /// Message shown under the current step. GoTo clears it on each step change, and SaveAsync sets
    /// it when a staged disk is refused.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Report of the last restore check or every-file check. It is assigned inside the job delegate
    /// and cleared whenever a job is started from here.
    /// </summary>
    private RestoreReport? _restore;
    /// <summary>
    /// Tells RenderRun which of the two checks produced _restore. That choice changes the headline
    /// and how many failures are listed.
    /// </summary>
    private bool _everyFile;
    /// <summary>
    /// Id of the disk whose label is being edited inline, or null when none is.
    /// </summary>
    private long? _renamingDisk;

    // Read once instead of on every render.
    private long _appBytes;
    private bool _vaultOn;

    /// <summary>
    /// Loads everything the steps read before the first full render: libraries, sizes, the app-data
    /// size, vault settings, online drives, the starting picks and the saved disks.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Subscribed first and removed in Dispose. The handler runs for every job on the service,
        // not only the ones started here.
        Jobs.Changed += OnJob;
        _set = Editing;
        _libraries = BackupUi.Libraries(Roots.Roots.Values);
        _sizes = Catalog.GetRootSizes();
        // An IOException while reading the database size only leaves the app-data size at 0; it
        // does not fail the dialog.
        try { _appBytes = new FileInfo(Catalog.DatabasePath).Length; }
        catch (IOException) { _appBytes = 0; }
        // Read once, so the vault card appears only if the private policy was enabled when the
        // dialog opened.
        _vaultOn = Policy.Read().Enabled;
        LoadVaultFile();
        // Drive lookups run only for roots reported online, inside ViewerScope.Run. Roots whose
        // drive can't be determined are dropped, so their cards get a default drive value.
        var online = _libraries.Where(r => Roots.IsOnline(r.Id)).ToList();
        _drives = await ViewerScope.Run(() => online.Select(r => (r.Id, Drive: BackupUi.DriveOf(r.Path))).Where(x => x.Drive is not null).ToDictionary(x => x.Id, x => x.Drive!));

        _name = _set?.Name ?? SuggestedName;
        // A new set starts from BackupSet.DefaultContents, matched case-insensitively, so the
        // default choices show as ticked before anything is saved.
        var set = _set ?? new BackupSet(0, "", "", 0, new Dictionary<string, string>(), [], DateTime.UtcNow, BackupSet.DefaultContents.ToHashSet(StringComparer.OrdinalIgnoreCase));
        // Library cards start ticked for every root the set includes, converted to the same tokens
        // that Toggle uses.
        _picked = _libraries.Where(set.Includes).Select(r => BackupSet.RootToken(r.Id)).ToHashSet();
        // The contents entries AppData and Vault map directly onto the two tokens that are not
        // libraries.
        if (set.Contents.Contains("AppData")) _picked.Add("AppData");
        if (set.Contents.Contains("Vault")) _picked.Add("Vault");
        // Stored as the string 1. Any other value, including a missing setting, means disks whose
        // drive couldn't be verified are refused.
        _allowUnverified = Catalog.GetSetting("backup.allowUnverifiedDisk") == "1";
        // Disks are loaded before the starting step is chosen, because that choice depends on how
        // many disks the set has.
        await RefreshDisksAsync();

        // Asking to continue a set that already has disks starts on Run.
        if (StartStep == 3 && _set is not null && _disks.Count > 0) _step = 3;
    }

    /// <summary>
    /// Reloads the set and its disks. Runs when the dialog opens, after saving,
    /// and when a job finishes, since a job may have changed them.
    /// </summary>
    private async Task RefreshDisksAsync()
    {
        // Rereads the set by id so disks added by SaveAsync or changed by a job show up. The
        // result can be null if the set was deleted, and then no disks are listed.
        if (_set is not null) _set = Catalog.GetBackupSet(_set.Id);
        _disks = _set is null ? [] : await ViewerScope.Run(() => Sets.Status(_set));
        // Usage is read for all disks of all sets and keyed by disk id; only this set's disk ids
        // are ever looked up in it.
        _usage = Catalog.GetBackupDiskUsage().ToDictionary(u => u.DiskId);
    }

    /// <summary>
    /// Jobs.Changed can fire outside the renderer's context, so all work is marshalled through
    /// InvokeAsync before any state is touched or a render is requested.
    /// </summary>
    private void OnJob() => InvokeAsync(async () =>
    {
        // Acts only on the busy-to-idle edge. For example, a backup that was running at the
        // previous event and is idle now triggers a reload. Events while a job keeps running only
        // re-render.
        if (_wasBusy && !Jobs.IsBusy)
        {
            // A job that deleted this set leaves nothing to show, so the dialog closes instead of
            // refreshing.
            if (_set is not null && Catalog.GetBackupSet(_set.Id) is null)
            {
                await OnClose.InvokeAsync();
                return;
            }
            await RefreshDisksAsync();
        }
        // Updated after the edge check, so the next event compares against this one.
        _wasBusy = Jobs.IsBusy;
        StateHasChanged();
    });

    /// <summary>
    /// Unsubscribes the handler so the job service stops calling into a disposed component.
    /// </summary>
    public void Dispose() => Jobs.Changed -= OnJob;

    /// <summary>
    /// Sum of the ticked libraries' scanned bytes, plus the database file if AppData is ticked,
    /// plus the vault files if Vault is ticked. Example: libraries of 40 GB and 10 GB with AppData
    /// at 200 MB and Vault unticked give about 50.2 GB. A ticked root that was never scanned adds
    /// 0.
    /// </summary>
    private long NeededBytes => _libraries.Where(r => _picked.Contains(BackupSet.RootToken(r.Id)))
                                         .Sum(r => _sizes.GetValueOrDefault(r.Id).Bytes)
                              + (_picked.Contains("AppData") ? _appBytes : 0)
                              + (_picked.Contains("Vault") ? VaultBytes : 0);

    /// <summary>
    /// A vault disk with no chosen file, or whose file is missing, has Bytes 0 and adds nothing.
    /// </summary>
    private long VaultBytes => _vaultDisks.Sum(d => d.Bytes);

    /// <summary>
    /// Free space of the online saved disks and all staged disks, grouped by drive root without
    /// regard to case. Each drive's largest free value is counted once, because folders on one
    /// drive share its space. Example: E:\A online with 300 GB free, staged E:\B with 300 GB and
    /// staged F:\C with 100 GB give 400 GB, not 700 GB. Unknown free space counts as 0.
    /// </summary>
    private long Room => _disks.Where(d => d.Online).Select(d => (Path: Path.GetPathRoot(d.FoundAt)!, Free: d.FreeBytes ?? 0))
                                .Concat(_staged.Select(s => (Path: Path.GetPathRoot(s.Path)!, Free: s.Free ?? 0)))
                                .GroupBy(x => x.Path ?? "", StringComparer.OrdinalIgnoreCase)
                                .Sum(g => g.Max(x => x.Free));
    /// <summary>
    /// Returns display names in the order of the libraries list, then the app data, then the vault.
    /// </summary>
    private IEnumerable<string> PickedNames()
    {
        var names = _libraries.Where(r => _picked.Contains(BackupSet.RootToken(r.Id))).Select(r => r.Label);
        if (_picked.Contains("AppData")) names = names.Concat(["Prinotor app data"]);
        if (_picked.Contains("Vault")) names = names.Concat(["Private vault (encrypted)"]);
        return names;
    }
    /// <summary>
    /// Shows the scanned size and file count, for example "12 GB · 3,400 files", or a not-scanned
    /// note when the root has no entry.
    /// </summary>
    private string SizeText(long rootId) => _sizes.TryGetValue(rootId, out var s) ? $"{Format.Size(s.Bytes)} · {s.Files:N0} files" : "Not scanned yet";

    /// <summary>
    /// Names what the saved set already holds but is now unticked. Library keys are the root id as
    /// text, app data is keyed app, and vault entries are recognised by VaultBackup.IsVaultKey. A
    /// set that isn't saved yet yields nothing.
    /// </summary>
    private IEnumerable<string> LeavingOut()
    {
        if (_set is null) yield break;
        foreach (var r in _libraries)
        {
            if (_set.Roots.ContainsKey(r.Id.ToString()) && !_picked.Contains(BackupSet.RootToken(r.Id))) yield return r.Label;
        }
        if (_set.Roots.ContainsKey("app") && !_picked.Contains("AppData")) yield return "Prinotor app data";
        if (_set.Roots.Keys.Any(VaultBackup.IsVaultKey) && !_picked.Contains("Vault")) yield return "Private vault (encrypted)";
    }

    /// <summary>
    /// Removes the token if it was ticked and adds it otherwise; Remove returning false is what
    /// selects the add branch.
    /// </summary>
    private void Toggle(string token)
    {
        if (!_picked.Remove(token)) _picked.Add(token);
    }

    /// <summary>
    /// LoadVaultFile rebuilds this list from the policy and the settings, so any unsaved text in a
    /// disk's Input is lost on reload.
    /// </summary>
    private List<VaultDisk> _vaultDisks = [];

    /// <summary>
    /// One entry per vault disk. The first disk has no letter and uses the
    /// original setting key.
    /// </summary>
    private static List<VaultDisk> VaultDisksOf(PrivatePolicy policy, CatalogDb catalog) => policy.AllVaultPaths
        .Select((v, i) =>
        {
            // The first vault path gets a null letter and so the original setting key. Later paths
            // take the first character of their mount path, for example a second path Y:\ gives
            // the letter Y.
            var letter = i == 0 ? (char?)null : v[0];
            var d = new VaultDisk(letter, v)
            {
                File = catalog.GetSetting(VaultBackup.SettingKeyFor(letter)) is { Length: > 0 } s ? s : null,
            };
            // The input box starts out showing the saved path, or stays blank when there is none.
            d.Input = d.File ?? "";
            // The size is read only when the file exists. An IOException leaves it at 0 instead of
            // breaking the whole list.
            try { d.Bytes = d.File is not null && File.Exists(d.File) ? new FileInfo(d.File).Length : 0; }
            catch (IOException) { d.Bytes = 0; }
            return d;
        }).ToList();

    private void LoadVaultFile() => _vaultDisks = VaultDisksOf(Policy.Read(), Catalog);

    /// <summary>
    /// One vault disk as shown in the vault card. Letter and Mount come from the policy and File
    /// from the settings; Input holds the unsaved text, and Error holds the last validation
    /// message.
    /// </summary>
    private sealed class VaultDisk(char? letter, string mount)
    {
        public char? Letter { get; } = letter;
        public string Mount { get; } = mount;
        public string? File { get; set; }
        public string Input { get; set; } = "";
        public string? Error { get; set; }
        public long Bytes { get; set; }
    }

    /// <summary>
    /// Checks and stores the typed path for one vault disk, then reloads every vault disk from the
    /// settings.
    /// </summary>
    private void SaveVaultFile(VaultDisk disk)
    {
        // Clears the previous error first, so a successful save or a clear leaves no stale
        // message.
        disk.Error = null;
        // Strips surrounding quotes, so a pasted path in quotes, such as "D:\vault.bin", is
        // accepted.
        var path = disk.Input.Trim().Trim('"');
        var key = VaultBackup.SettingKeyFor(disk.Letter);

        // An empty box removes the setting and unchooses the file, without changing the Vault
        // tick.
        if (path.Length == 0)
        {
            Catalog.SetSetting(key, null);
            LoadVaultFile();
            return;
        }
        // Relative paths are refused along with missing files, so a stored value is an absolute
        // path that existed when it was saved.
        if (!Path.IsPathFullyQualified(path) || !File.Exists(path))
        {
            disk.Error = "There's no file at that path.";
            return;
        }

        // A file inside a mounted vault disk is not the encrypted file itself.
        if (Policy.Read().AllVaultPaths.Any(v => RootPolicy.IsWithin(v, path)))
        {
            disk.Error = "That's inside a vault disk itself. Choose the VeraCrypt file.";
            return;
        }

        // The full path is what gets stored and compared, so two spellings of the same file match,
        // ignoring case.
        var full = Path.GetFullPath(path);
        // ReferenceEquals skips the disk being edited, so re-saving that disk's own current file
        // is allowed.
        if (_vaultDisks.Any(o => !ReferenceEquals(o, disk) && string.Equals(o.File, full, StringComparison.OrdinalIgnoreCase)))
        {
            disk.Error = "That file is already chosen for another vault disk.";
            return;
        }

        Catalog.SetSetting(key, full);
        LoadVaultFile();
        // Choosing a file also ticks the vault card.
        _picked.Add("Vault");
    }

    /// <summary>
    /// Lazily yields one backup source per vault disk when the set's contents include Vault. The
    /// notes list is filled only as the sequence is enumerated, so a caller must enumerate it
    /// before reading the notes.
    /// </summary>
    private IEnumerable<BackupSource> VaultSources(BackupSet set, bool snapshot, List<string> notes)
    {
        if (!set.Contents.Contains("Vault")) yield break;

        // One source per vault disk.
        foreach (var disk in VaultDisksOf(Policy.Read(), Catalog))
        {
            // A disk that can't be backed up is skipped and noted in the run's report.
            var plural = disk.Letter is null ? "Private vault" : $"Private vault disk {disk.Letter}:";
            // Built for every disk up front. It stands in for the snapshot when the disk has a
            // problem, when no snapshot is wanted, or when taking one fails.
            var fallback = new BackupSource(VaultBackup.SourceKeyFor(disk.Letter), VaultBackup.LabelFor(disk.Letter), Paths.DataFolder, false);
            // When VaultBackup.Problem gives a reason, the reason goes into the notes and the
            // fallback is yielded instead of a snapshot.
            if (VaultBackup.Problem(disk.File, disk.Mount) is { } why)
            {
                notes.Add($"{plural} skipped: {why}");
                yield return fallback;
                continue;
            }
            if (!snapshot) { yield return fallback; continue; }
            BackupSource snap;
            // Only IO and access errors are caught here; they become a note plus the fallback. Any
            // other exception propagates out of the iterator.
            try { snap = VaultBackup.Snapshot(disk.File!, Paths.DataFolder, disk.Letter); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                notes.Add($"{plural} skipped: {ex.Message}");
                snap = fallback;
            }
            yield return snap;
        }
    }

    /// <summary>
    /// Which steps can be opened: the second needs a name and something picked,
    /// the last also needs at least one disk.
    /// </summary>
    private bool CanOpen(int step) => step switch
    {
        <= 1 => true,
        2 => !string.IsNullOrWhiteSpace(_name) && _picked.Count > 0,
        _ => CanOpen(2) && _disks.Count + _staged.Count > 0,
    };

    /// <summary>
    /// Explains why Next is disabled and is null when the next step can open. On step 1 it names
    /// the first unmet rule; on later steps it asks for a disk.
    /// </summary>
    private string? NextHint
        => CanOpen(_step + 1) ? null
         : _step == 1 ? (string.IsNullOrWhiteSpace(_name) ? "Give it a name" : "Pick at least one card")
         : "Add at least one disk";

    /// <summary>
    /// Refuses a step that can't open. Entering step 3 from any earlier step saves first and stays
    /// put if the save fails. Going back, or from step 1 to step 2, saves nothing.
    /// </summary>
    private async Task GoTo(int step)
    {
        if (!CanOpen(step)) return;
        _error = null;
        if (step == 3 && _step < 3 && !await SaveAsync()) return;
        _step = step;
    }

    /// <summary>
    /// Saves the name and contents, and adds what the disks list is holding.
    ///
    /// Re-save the name and contents before adding, not only when there's no
    /// set yet: someone might legitimately come back here after the set exists.
    /// </summary>
    private async Task<bool> SaveAsync()
    {
        // Disables the Next button while saving. The finally block clears the flag even when a
        // catalog call throws.
        _saving = true;
        try
        {
            // The first save creates the set and reads it back, so _set carries its catalog id for
            // the rest of the method.
            if (_set is null)
            {
                var id = Catalog.AddBackupSet(_name.Trim());
                _set = Catalog.GetBackupSet(id)!;
            }
            else Catalog.RenameBackupSet(_set.Id, _name.Trim());
            // The ticked tokens are written as the contents on every save, which is what makes
            // unticking take effect.
            Catalog.SetBackupSetContents(_set.Id, _picked);

            // Guarded roots are read once and reused for every staged disk.
            var guarded = Roots.Guarded();
            var problems = new List<string>();
            // Loops over a copy because accepted disks are removed from _staged inside the loop.
            foreach (var staged in _staged.ToList())
            {
                // Reread for each disk so the check runs against the set's current state,
                // including disks added earlier in this same loop.
                var set = Catalog.GetBackupSet(_set.Id)!;
                var checks = await ViewerScope.Run(() => Sets.ValidateDisk(staged.Path, set, guarded, Paths.DataFolder, _allowUnverified));
                // A disk with any failing blocking check stays staged, and its first failure is
                // reported; warnings alone don't stop it.
                if (!checks.Where(c => c.Blocking).All(c => c.Ok))
                {
                    problems.Add($"\"{staged.Label}\": {checks.First(c => c.Blocking && !c.Ok).Message}");
                    continue;
                }
                Sets.AddDisk(set, staged.Path, staged.Label);
                _staged.Remove(staged);
            }
            // Refreshed even when some disks failed, so the disks that were added move from the
            // staged list to the saved list.
            await RefreshDisksAsync();
            if (problems.Count > 0)
            {
                _error = "Saved, but some disks couldn't be added: " + string.Join(" ", problems);
                // Returning false keeps GoTo on step 2 with the error shown. The name, the
                // contents and the accepted disks are already saved by this point.
                return false;
            }
            return true;
        }
        finally
        {
            _saving = false;
        }
    }

    private Task Close() => OnClose.InvokeAsync();

    // Disk checks need a `BackupSet` to compare overlaps against, but the set
    // may not exist yet, so build a throwaway one from what's on screen.
    private BackupSet Draft => _set ?? new BackupSet(0, _tempKey, _name, 0, new Dictionary<string, string>(), [], DateTime.UtcNow, new HashSet<string>(_picked));

    /// <summary>
    /// False while nothing has been checked, so Add needs a check first. Checks that aren't
    /// blocking don't count against it.
    /// </summary>
    private bool DiskReady => _checks.Count > 0 && _checks.Where(c => c.Blocking).All(c => c.Ok);

    /// <summary>
    /// Validates the typed folder against the draft set, adds a check for clashes with folders
    /// staged in this dialog, and suggests a label.
    /// </summary>
    private async Task CheckDisk()
    {
        var path = _newPath.Trim().Trim('"');
        // A blank path clears the results, which also disables Add this disk.
        if (string.IsNullOrWhiteSpace(path)) { _checks = []; return; }
        // Values are copied into locals before the call, so the delegate given to ViewerScope.Run
        // sees them as they were when Check was pressed.
        var draft = Draft;
        var allow = _allowUnverified;
        var guarded = Roots.Guarded();
        var checks = (await ViewerScope.Run(() => Sets.ValidateDisk(path, draft, guarded, Paths.DataFolder, allow))).ToList();

        // A disk that's already listed in the dialog wouldn't cause a duplicate
        // error on its own, because `_set.Disks` still holds what the page knew
        // and the new entries were never written. Say what already happened.
        if (_staged.FirstOrDefault(s => RootPolicy.Overlaps(s.Path, path)) is { } staged)
            checks.Add(new BackupCheck("Not used yet", false, $"Already added above as \"{staged.Label}\".", Blocking: true));

        _checks = checks;
        // A label is suggested only when the box is empty and the Folder check passed, so this
        // never overwrites a label that was typed.
        if (string.IsNullOrWhiteSpace(_newLabel) && _checks.Any(c => c.Name == "Folder" && c.Ok))
            _newLabel = MultiDiskBackup.SuggestLabel(path);
    }

    /// <summary>
    /// Saves the choice as the setting 1, or removes the setting, then rechecks so the listed
    /// checks reflect the choice at once.
    /// </summary>
    private async Task ToggleUnverified(ChangeEventArgs e)
    {
        _allowUnverified = e.Value is true;
        Catalog.SetSetting("backup.allowUnverifiedDisk", _allowUnverified ? "1" : null);
        await CheckDisk();
    }

    /// <summary>
    /// Closes the picker first; a null path means it was closed without choosing. A chosen folder
    /// replaces any label typed before.
    /// </summary>
    private async Task OnPicked(string? path)
    {
        _picker = false;
        if (path is null) return;
        _newPath = path;
        _newLabel = MultiDiskBackup.SuggestLabel(path);
        await CheckDisk();
    }

    /// <summary>
    /// Checked only when there's something worth offering: a path on a drive
    /// that exists but isn't a folder yet.
    /// </summary>
    private bool CanCreate
    {
        get
        {
            var p = _newPath.Trim().Trim('"');
            // True for an absolute path whose root exists, for example E:\Backups when drive E
            // exists. An ill-formed path makes the Path calls throw ArgumentException, which gives
            // false.
            try { return Path.IsPathFullyQualified(p) && Directory.Exists(Path.GetPathRoot(p)); }
            catch (ArgumentException) { return false; }
        }
    }

    /// <summary>
    /// On failure, replaces the checks with a single blocking Folder failure that carries the
    /// error, which keeps Add disabled. On success, the new folder is checked again.
    /// </summary>
    private async Task CreateFolder()
    {
        try { Directory.CreateDirectory(_newPath.Trim().Trim('"')); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            _checks = [new BackupCheck("Folder", false, "Couldn't create it: " + ex.Message, Blocking: true)];
            return;
        }
        await CheckDisk();
    }

    private void StageDisk()
    {
        // Runs only when the last check left no blocking failure. If no label was typed, the label
        // falls back to one suggested from the path.
        if (!DiskReady) return;
        var path = _newPath.Trim().Trim('"');
        var label = string.IsNullOrWhiteSpace(_newLabel) ? MultiDiskBackup.SuggestLabel(path) : _newLabel.Trim();
        // Free space is captured now for the Room total. The warning count is the number of checks
        // that aren't OK, and by this point those can only be non-blocking ones.
        _staged.Add(new StagedDisk(path, label, BackupUi.DriveOf(path)?.Free, _checks.Count(c => !c.Ok)));
        // Clears the row so the next disk starts blank.
        _newPath = _newLabel = "";
        _checks = [];
    }

    /// <summary>A disk in this dialog, before "Save and continue" has written it into the set.</summary>
    private sealed record StagedDisk(string Path, string Label, long? Free, int Warnings);

    /// <summary>
    /// A blank label leaves the disk unchanged. Either way the editor closes and the disks are
    /// reloaded to show the result.
    /// </summary>
    private async Task SaveDiskLabel(BackupDisk disk)
    {
        if (!string.IsNullOrWhiteSpace(_diskLabelText))
            Catalog.RenameBackupDisk(disk.Id, _diskLabelText.Trim());
        _renamingDisk = null;
        await RefreshDisksAsync();
    }

    /// <summary>
    /// One source per library the set includes. A source is online only when its root is online and
    /// StandIn.IsOnBackup is false for it.
    /// </summary>
    private List<BackupSource> LibrarySources(BackupSet set) => _libraries.Where(set.Includes)
        .Select(r => MultiDiskBackup.FromRoot(r, Roots.IsOnline(r.Id) && !StandIn.IsOnBackup(r.Id))).ToList();

    /// <summary>
    /// Builds the library sources, then starts a background job. The job adds the app-data snapshot
    /// and the vault sources, runs the backup, and reports progress and the summary through the job
    /// service.
    /// </summary>
    private void RunBackup()
    {
        // Nothing runs until the set has been saved.
        if (_set is not { } set) return;
        var sources = LibrarySources(set);
        var withApp = set.Contents.Contains("AppData");

        // Clears any earlier check report and marks this as a run, so the status callout shows
        // afterwards.
        _restore = null;
        _ran = true;
        Jobs.TryStart($"Backing up {set.Name}", ct =>
        {
            if (withApp)
            {
                // The app-data snapshot is taken inside the job rather than on the click, with a
                // progress line shown while it is made.
                Jobs.Report("Taking a copy of Prinotor's data…", null);
                sources.Add(Sets.SnapshotAppData(Paths.DataFolder));
            }
            // Each vault file is snapshotted first and copied from there.
            var vaultGaps = new List<string>();
            // AddRange enumerates VaultSources here, which fills vaultGaps before the summary
            // below reads it.
            sources.AddRange(VaultSources(set, snapshot: true, vaultGaps));
            // Progress text shows only the phase until a total is known. The bar fraction is bytes
            // done over bytes total, for example 3 GB of 12 GB gives 0.25; it is null when the
            // byte total is 0, which makes the bar indeterminate.
            var report = Sets.Run(set.Id, sources, new Reporter<BackupProgress>(p => Jobs.Report(
                p.Total == 0 ? $"{p.Phase}…"
                               : $"{p.Phase}: {p.Done:N0} of {p.Total:N0} ({Format.Size(p.BytesDone)} of {Format.Size(p.BytesTotal)})",
                p.BytesTotal > 0 ? (double)p.BytesDone / p.BytesTotal : null)), ct, Roots.ReservedPaths());
            // Warnings from the run and vault notes are appended after a separator; with none, the
            // summary stands alone.
            var extra = report.Warnings.Count + vaultGaps.Count > 0 ? " · " + string.Join(" ", report.Warnings.Concat(vaultGaps)) : "";
            Jobs.Report($"Backup finished: {report.Summary}{extra}", done: true);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Starts a job that compares every copy on the connected disks with its original, and keeps
    /// the resulting report for step 3.
    /// </summary>
    private void CheckEveryFile()
    {
        if (_set is not { } set) return;
        // Same sources a real run takes, online only, because the rest are
        // expected to be missing.
        var sources = LibrarySources(set).Where(s => s.Online).ToList();
        // App data is added through MultiDiskBackup.AppDataSource for the data folder, not through
        // the snapshot that a backup run takes.
        if (set.Contents.Contains("AppData")) sources.Add(MultiDiskBackup.AppDataSource(Paths.DataFolder));

        // _everyFile is set so the report is labelled as an every-file check and up to 20 failures
        // are listed.
        _restore = null; _ran = false; _everyFile = true;
        Jobs.TryStart($"Checking every file of {set.Name}", ct => {
            var report = new Reporter<BackupProgress>(p => Jobs.Report(
                $"Checking every file: {p.Done:N0} of {p.Total:N0} ({Format.Size(p.BytesDone)} of {Format.Size(p.BytesTotal)})",
                p.BytesTotal > 0 ? (double)p.BytesDone / p.BytesTotal : null));
            // The report is assigned from inside the job delegate, and its summary becomes the
            // job's final status.
            _restore = Sets.CheckEveryFile(set.Id, sources, report, ct, Roots.ReservedPaths());
            Jobs.Report(_restore.Summary, done: true);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Starts a job that restores a random sample from the online sources, passing 10 to
    /// RestoreCheck, and compares it with the originals.
    /// </summary>
    private void RestoreCheck()
    {
        if (_set is not { } set) return;
        // Cleared so the report is labelled as a restore check and at most 5 failures are listed.
        _everyFile = false;

        var sources = LibrarySources(set).Where(s => s.Online).ToList();
        if (set.Contents.Contains("AppData")) sources.Add(MultiDiskBackup.AppDataSource(Paths.DataFolder));

        _restore = null;
        _ran = false;
        Jobs.TryStart($"Restore check of {set.Name}", ct =>
        {
            Jobs.Report("Restoring a random sample and comparing…", null);
            _restore = Sets.RestoreCheck(set.Id, sources, Paths.DataFolder, 10, ct, null, Roots.ReservedPaths());
            Jobs.Report(_restore.Summary, done: true);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Sequence numbers are fixed per call site and grouped by section: the frame uses 0–27, the
    /// step bodies 100–486, and the error box, footer and picker 500–536. Fixed numbers let the
    /// diff match elements across renders, so a new element needs an unused number inside its own
    /// section.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card bk-wizard");
        builder.AddAttribute(2, "style", $"--c: {Color}; --sel: {Color}");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "bk-wizard-head");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "link-btn");
        builder.AddAttribute(7, "title", "Back to your backups");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        AddIcon(builder, 9, "left", 16);
        builder.AddContent(10, " All backups");
        builder.CloseElement();
        builder.AddMarkupContent(11, "<span class=\"spacer\"></span>");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "sheet-kicker");
        builder.AddContent(14, _set is null ? "New backup" : "Edit backup");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "ol");
        builder.AddAttribute(16, "class", "bk-steps");
        // Draws one numbered button per step, each disabled when CanOpen refuses that step.
        for (var n = 1; n <= Steps.Length; n++)
        {
            // Copied on each pass because the for variable is shared by every iteration. Without
            // the copy, every step's click handler would see the final value and go to step 4.
            var step = n;
            builder.OpenElement(17, "li");
            // The current step is marked now; earlier steps are marked done and show a tick
            // instead of their number.
            builder.AddAttribute(18, "class", step == _step ? "now" : step < _step ? "done" : "");
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", "link-btn");
            builder.AddAttribute(21, "disabled", !CanOpen(step));
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoTo(step)));
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "bk-step-no");
            builder.AddContent(25, step < _step ? "✓" : step.ToString());
            builder.CloseElement();
            builder.AddContent(26, " " + Steps[step - 1]);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "bk-wizard-body");
        // Any other value of _step renders no body.
        switch (_step)
        {
            case 1: RenderWhat(builder); break;
            case 2: RenderDisks(builder); break;
            case 3: RenderRun(builder); break;
        }
        if (_error is not null)
        {
            builder.OpenElement(500, "div");
            builder.AddAttribute(501, "class", "callout warn");
            builder.AddAttribute(502, "style", "display:block");
            builder.AddContent(503, _error);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(504, "div");
        builder.AddAttribute(505, "class", "bk-wizard-foot");
        // Back is disabled while a job runs, which keeps step 3's job view in place; going back
        // never saves.
        if (_step > 1)
        {
            builder.OpenElement(506, "button");
            builder.AddAttribute(507, "class", "btn");
            builder.AddAttribute(508, "disabled", Jobs.IsBusy);
            builder.AddAttribute(509, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoTo(_step - 1)));
            AddIcon(builder, 510, "left", 14);
            builder.AddContent(511, " Back");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(512, "button");
            builder.AddAttribute(513, "class", "btn");
            builder.AddAttribute(514, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddContent(515, "Cancel");
            builder.CloseElement();
        }
        builder.AddMarkupContent(516, "<span class=\"spacer\"></span>");
        // Next appears on steps 1 and 2 and Done on the last step. On step 2 the button reads Save
        // and continue, because entering step 3 calls SaveAsync.
        if (_step < Steps.Length)
        {
            builder.OpenElement(517, "span");
            builder.AddAttribute(518, "class", "muted small");
            builder.AddContent(519, NextHint);
            builder.CloseElement();
            builder.OpenElement(520, "button");
            builder.AddAttribute(521, "class", "btn primary");
            // Disabled while the next step can't open or a save is running, so a double click
            // can't start two saves.
            builder.AddAttribute(522, "disabled", !CanOpen(_step + 1) || _saving);
            builder.AddAttribute(523, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoTo(_step + 1)));
            builder.AddContent(524, (_step == 2 ? "Save and continue" : "Next") + " ");
            AddIcon(builder, 525, "right", 14);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(526, "button");
            builder.AddAttribute(527, "class", "btn");
            builder.AddAttribute(528, "disabled", Jobs.IsBusy);
            builder.AddAttribute(529, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            AddIcon(builder, 530, "check", 14);
            builder.AddContent(531, " Done");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The picker is always in the tree and is shown or hidden through Visible. Its close
        // callback receives the chosen path, or null.
        builder.OpenComponent<FolderPicker>(532);
        builder.AddComponentParameter(533, "Visible", _picker);
        builder.AddComponentParameter(534, "Title", "Backup folder on a separate drive");
        builder.AddComponentParameter(535, "StartPath", _newPath);
        builder.AddComponentParameter(536, "OnClose", EventCallback.Factory.Create<string>(this, OnPicked));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws step 1: the name, a running size total, a warning about content the set already holds
    /// but is now unticked, and a toggle card for each library, the app data and the vault.
    /// </summary>
    private void RenderWhat(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "label");
        builder.AddAttribute(101, "class", "bk-name-row");
        builder.AddContent(102, "Name ");
        builder.OpenElement(103, "input");
        builder.AddAttribute(104, "class", "bk-name-input");
        builder.AddAttribute(105, "placeholder", "e.g. Home copy");
        builder.AddAttribute(106, "aria-label", "Backup name");
        builder.AddAttribute(107, "value", BindConverter.FormatValue(_name));
        // Bound on every keystroke, so CanOpen and NextHint react while the name is typed.
        builder.AddAttribute(108, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _name = v, _name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(109, "<h3>What should it back up?</h3>");
        builder.OpenElement(110, "p");
        builder.AddAttribute(111, "class", "muted small");
        builder.AddContent(112, "Click the cards to put them in or take them out · ");
        builder.OpenElement(113, "strong");
        builder.AddContent(114, Format.Size(NeededBytes));
        builder.CloseElement();
        builder.AddContent(115, " chosen");
        builder.CloseElement();

        // Materialised once because the list is both counted and joined.
        var leaving = LeavingOut().ToList();
        if (leaving.Count > 0)
        {
            // Picks singular or plural wording: one item reads is, it and its; several read are,
            // them and their.
            var one = leaving.Count == 1;
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "bk-incomplete");
            AddIcon(builder, 118, "alert", 15);
            builder.OpenElement(119, "span");
            builder.OpenElement(120, "strong");
            builder.AddContent(121, string.Join(", ", leaving));
            builder.CloseElement();
            builder.AddContent(122, $" {(one ? "is" : "are")} already backed up. Taking {(one ? "it" : "them")} out deletes {(one ? "its" : "their")} copies from this backup's disks the next time it runs. The library itself isn't touched.");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "bk-group bk-pick");
        foreach (var root in _libraries)
        {
            // The token is computed outside the lambda, so each card toggles its own library.
            var token = BackupSet.RootToken(root.Id);
            builder.OpenComponent<BackupSourceCard>(125);
            builder.AddComponentParameter(126, "Title", root.Label);
            builder.AddComponentParameter(127, "Kind", BackupUi.KindName(root.Kind));
            builder.AddComponentParameter(128, "Color", BackupUi.KindColor(root.Kind));
            builder.AddComponentParameter(129, "Online", Roots.IsOnline(root.Id));
            builder.AddComponentParameter(130, "Drive", _drives.GetValueOrDefault(root.Id));
            builder.AddComponentParameter(131, "Path", root.Path);
            builder.AddComponentParameter(132, "Size", SizeText(root.Id));
            builder.AddComponentParameter(133, "Picked", (bool?)_picked.Contains(token));
            builder.AddComponentParameter(134, "OnToggle", EventCallback.Factory.Create(this, () => Toggle(token)));
            builder.CloseComponent();
        }

        builder.OpenComponent<BackupSourceCard>(135);
        builder.AddComponentParameter(136, "Title", "Prinotor app data");
        builder.AddComponentParameter(137, "Kind", "App");
        builder.AddComponentParameter(138, "What", "Tags, people, notes, playlists, chats, settings");
        builder.AddComponentParameter(139, "Path", Paths.DataFolder);
        // The app-data card always reports one file, the database whose size was read when the
        // dialog opened.
        builder.AddComponentParameter(140, "Size", Format.Size(_appBytes) + " · 1 file");
        builder.AddComponentParameter(141, "Picked", (bool?)_picked.Contains("AppData"));
        builder.AddComponentParameter(142, "OnToggle", EventCallback.Factory.Create(this, () => Toggle("AppData")));
        builder.CloseComponent();

        // The vault card appears only when the policy was enabled when the dialog opened.
        if (_vaultOn)
        {
            var chosen = _vaultDisks.Count(d => d.File is not null);
            builder.OpenComponent<BackupSourceCard>(143);
            builder.AddComponentParameter(144, "Title", "Private vault");
            builder.AddComponentParameter(145, "Kind", "Vault");
            builder.AddComponentParameter(146, "Color", "#a855f7");
            // Wording depends on the number of vault disks. With exactly one disk the path line
            // shows its file or Not chosen yet; otherwise it shows a count such as 1 of 3 files
            // chosen.
            builder.AddComponentParameter(147, "What", _vaultDisks.Count > 1
                ? $"The encrypted VeraCrypt files of all {_vaultDisks.Count} vault disks, copied as they are"
                : "The encrypted VeraCrypt file, copied as it is");
            builder.AddComponentParameter(148, "Path", _vaultDisks.Count == 1
                ? _vaultDisks[0].File ?? "Not chosen yet"
                : $"{chosen} of {_vaultDisks.Count} files chosen");
            // Shows a dash when no chosen file has a measurable size.
            builder.AddComponentParameter(149, "Size", VaultBytes > 0 ? $"{Format.Size(VaultBytes)} · {chosen} file(s)" : "—");
            builder.AddComponentParameter(150, "Picked", (bool?)_picked.Contains("Vault"));
            builder.AddComponentParameter(151, "OnToggle", EventCallback.Factory.Create(this, () => Toggle("Vault")));
            // The file inputs are passed to the card as its footer fragment.
            builder.AddComponentParameter(152, "Footer", (RenderFragment)RenderVaultFiles);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Draws a path box and a Save button for each vault disk, with the disk's drive tag when there
    /// are several and any error below the row.
    /// </summary>
    private void RenderVaultFiles(RenderTreeBuilder builder)
    {
        var several = _vaultDisks.Count > 1;
        foreach (var disk in _vaultDisks)
        {
            // The mount path with trailing backslashes removed for display, for example Y:\
            // becomes Y:.
            var drive = disk.Mount.TrimEnd('\\');
            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "bk-vault-file");
            // Clicks and key presses inside the row stop here, so typing or pressing Save doesn't
            // reach the enclosing card.
            builder.AddEventStopPropagationAttribute(162, "onclick", true);
            builder.AddEventStopPropagationAttribute(163, "onkeydown", true);
            if (several)
            {
                builder.OpenElement(164, "span");
                builder.AddAttribute(165, "class", "bk-vault-disk");
                builder.AddAttribute(166, "title", "The VeraCrypt volume mounted at " + disk.Mount);
                builder.AddContent(167, drive);
                builder.CloseElement();
            }
            builder.OpenElement(168, "input");
            builder.AddAttribute(169, "class", "grow mono");
            builder.AddAttribute(170, "placeholder", "Full path of " + (several ? "the " + drive + " disk's" : "the") + " VeraCrypt file");
            builder.AddAttribute(171, "value", BindConverter.FormatValue(disk.Input));
            // Bound on change rather than on input, so Input updates when the box loses focus;
            // SaveVaultFile then reads it.
            builder.AddAttribute(172, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => disk.Input = v, disk.Input));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(173, "button");
            builder.AddAttribute(174, "class", "btn small");
            builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveVaultFile(disk)));
            builder.AddContent(176, "Save");
            builder.CloseElement();
            builder.CloseElement();
            if (disk.Error is not null)
            {
                builder.OpenElement(177, "div");
                builder.AddAttribute(178, "class", "error small");
                builder.AddContent(179, disk.Error);
                builder.CloseElement();
            }
        }
        builder.AddMarkupContent(180, "<div class=\"muted small\">Each file is backed up only while its disk is dismounted.</div>");
    }

    /// <summary>
    /// Draws step 2: the size needed against the free room, the saved disks with rename, remove,
    /// fill bar and usage, the staged disks, and the add-a-disk row with its checks.
    /// </summary>
    private void RenderDisks(RenderTreeBuilder builder)
    {
        // Room is computed once per render and reused in the sentence below.
        var room = Room;
        builder.AddMarkupContent(200, "<h3>Where should it go?</h3>");
        builder.OpenElement(201, "p");
        builder.AddAttribute(202, "class", "muted small");
        builder.AddContent(203, "Add one or more folders on separate drives. If one disk isn't big enough, add more: the backup is spread over them, folder by folder. You need about ");
        builder.OpenElement(204, "strong");
        builder.AddContent(205, Format.Size(NeededBytes));
        builder.CloseElement();
        // The free-space clause is left out when no disk reports any room.
        builder.AddContent(206, (room > 0 ? "; the disks below have " + Format.Size(room) + " free" : "") + ".");
        builder.CloseElement();

        if (_disks.Count + _staged.Count > 0)
        {
            builder.OpenElement(207, "div");
            builder.AddAttribute(208, "class", "bk-group");
            foreach (var disk in _disks)
            {
                builder.OpenElement(209, "div");
                builder.AddAttribute(210, "class", "bk-disk " + (disk.Online ? "on" : "off"));
                builder.OpenElement(211, "div");
                builder.AddAttribute(212, "class", "bk-disk-head");
                builder.OpenElement(213, "span");
                builder.AddAttribute(214, "class", "bk-dot");
                builder.AddAttribute(215, "title", disk.Online ? "Connected" : "Not connected");
                builder.CloseElement();
                // Only the disk being renamed shows the edit form; every other disk shows its
                // label and an edit button.
                if (_renamingDisk == disk.Disk.Id)
                {
                    builder.OpenElement(216, "form");
                    builder.AddAttribute(217, "class", "bk-disk-rename");
                    // Submitting the form, by Enter or the tick button, saves the label.
                    builder.AddAttribute(218, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, () => SaveDiskLabel(disk.Disk)));
                    builder.OpenElement(219, "input");
                    builder.AddAttribute(220, "aria-label", "Disk name");
                    builder.AddAttribute(221, "autofocus");
                    builder.AddAttribute(222, "value", BindConverter.FormatValue(_diskLabelText));
                    builder.AddAttribute(223, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _diskLabelText = v, _diskLabelText));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.OpenElement(224, "button");
                    builder.AddAttribute(225, "class", "icon-btn small");
                    builder.AddAttribute(226, "type", "submit");
                    builder.AddAttribute(227, "title", "Save");
                    AddIcon(builder, 228, "check", 13);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(229, "strong");
                    builder.AddAttribute(230, "class", "ellipsis");
                    builder.AddAttribute(231, "title", disk.Disk.Label);
                    builder.AddContent(232, disk.Disk.Label);
                    builder.CloseElement();
                    builder.OpenElement(233, "button");
                    builder.AddAttribute(234, "class", "icon-btn small bk-disk-edit");
                    builder.AddAttribute(235, "title", "Rename this disk");
                    builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        _renamingDisk = disk.Disk.Id;
                        _diskLabelText = disk.Disk.Label;
                    }));
                    AddIcon(builder, 237, "edit", 12);
                    builder.CloseElement();
                }
                builder.OpenElement(238, "button");
                builder.AddAttribute(239, "class", "icon-btn small bk-remove");
                builder.AddAttribute(240, "title", "Remove this disk and delete its backup files");
                // Removal is handed to the parent through OnRemoveDisk; this dialog deletes
                // nothing itself.
                builder.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemoveDisk.InvokeAsync((_set!, disk))));
                AddIcon(builder, 242, "x", 12);
                builder.CloseElement();
                builder.CloseElement();

                // Prefers the path where the disk is found now over the stored path.
                var where = disk.FoundAt ?? disk.Disk.Path;
                builder.OpenElement(243, "div");
                builder.AddAttribute(244, "class", "mono muted small ellipsis");
                builder.AddAttribute(245, "title", where);
                builder.AddContent(246, where);
                builder.CloseElement();

                // The bar needs an online disk with a positive total and a known free size.
                // Example: 1,000 GB total with 250 GB free gives 75% full. Clamp keeps the value
                // within 0 to 100.
                if (disk.Online && disk.TotalBytes is long total && total > 0 && disk.FreeBytes is long free)
                {
                    var full = Math.Clamp(100d * (total - free) / total, 0d, 100d);
                    builder.OpenElement(247, "div");
                    builder.AddAttribute(248, "class", "bk-bar");
                    builder.AddAttribute(249, "title", full.ToString("0") + "% full");
                    builder.OpenElement(250, "div");
                    // Invariant culture keeps a dot as the decimal separator in the CSS width, for
                    // example 62.5%, where some locales would write a comma.
                    builder.AddAttribute(251, "style", "width:" + full.ToString("0.#", CultureInfo.InvariantCulture) + "%");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(252, "div");
                    builder.AddAttribute(253, "class", "muted small");
                    builder.AddContent(254, Format.Size(free) + " free of " + Format.Size(total));
                    builder.CloseElement();
                }
                else if (!disk.Online)
                {
                    builder.AddMarkupContent(255, "<div class=\"muted small\">Not connected</div>");
                }

                // A disk missing from the usage table shows 0 files and 0 bytes.
                var usage = _usage.GetValueOrDefault(disk.Disk.Id);
                builder.OpenElement(256, "div");
                builder.AddAttribute(257, "class", "small");
                builder.AddContent(258, (usage?.Files ?? 0).ToString("N0"));
                builder.AddContent(259, " files · ");
                builder.AddContent(260, Format.Size(usage?.Bytes ?? 0));
                builder.CloseElement();
                builder.CloseElement();
            }

            foreach (var staged in _staged)
            {
                builder.OpenElement(261, "div");
                // Staged disks are always drawn as connected and tagged new.
                builder.AddAttribute(262, "class", "bk-disk on bk-staged");
                builder.OpenElement(263, "div");
                builder.AddAttribute(264, "class", "bk-disk-head");
                builder.AddMarkupContent(265, "<span class=\"bk-dot\"></span>");
                builder.OpenElement(266, "strong");
                builder.AddAttribute(267, "class", "ellipsis");
                builder.AddAttribute(268, "title", staged.Label);
                builder.AddContent(269, staged.Label);
                builder.CloseElement();
                builder.AddMarkupContent(270, "<span class=\"bk-kind\">new</span>");
                builder.OpenElement(271, "button");
                builder.AddAttribute(272, "class", "icon-btn small bk-remove");
                builder.AddAttribute(273, "title", "Don't add this disk");
                // Dropping a staged disk only removes it from the list, since nothing has been
                // written for it yet.
                builder.AddAttribute(274, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _staged.Remove(staged); }));
                AddIcon(builder, 275, "x", 12);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(276, "div");
                builder.AddAttribute(277, "class", "mono muted small ellipsis");
                builder.AddAttribute(278, "title", staged.Path);
                builder.AddContent(279, staged.Path);
                builder.CloseElement();
                if (staged.Free is long free)
                {
                    builder.OpenElement(280, "div");
                    builder.AddAttribute(281, "class", "muted small");
                    builder.AddContent(282, Format.Size(free) + " free");
                    builder.CloseElement();
                }
                if (staged.Warnings > 0)
                {
                    builder.OpenElement(283, "div");
                    builder.AddAttribute(284, "class", "small bk-out");
                    AddIcon(builder, 285, "alert", 12);
                    builder.AddContent(286, $" {staged.Warnings} warning(s)");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(287, "div");
        builder.AddAttribute(288, "class", "bk-disk bk-add-panel bk-wizard-add");
        builder.OpenElement(289, "h3");
        AddIcon(builder, 290, "plus", 14);
        builder.AddContent(291, " Add a disk");
        builder.CloseElement();

        builder.OpenElement(292, "div");
        builder.AddAttribute(293, "class", "form-row");
        builder.OpenElement(294, "input");
        builder.AddAttribute(295, "class", "grow");
        builder.AddAttribute(296, "placeholder", "Folder on the disk, e.g. E:\\PrinotorBackup");
        builder.AddAttribute(297, "aria-label", "Backup folder");
        builder.AddAttribute(298, "value", BindConverter.FormatValue(_newPath));
        builder.AddAttribute(299, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _newPath = v, _newPath));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(300, "button");
        builder.AddAttribute(301, "class", "btn");
        builder.AddAttribute(302, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _picker = true; }));
        AddIcon(builder, 303, "folder", 14);
        builder.AddContent(304, " Browse…");
        builder.CloseElement();
        builder.OpenElement(305, "input");
        builder.AddAttribute(306, "placeholder", "Name, e.g. SHP-1");
        builder.AddAttribute(307, "style", "width:170px");
        builder.AddAttribute(308, "aria-label", "Disk name");
        builder.AddAttribute(309, "value", BindConverter.FormatValue(_newLabel));
        builder.AddAttribute(310, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _newLabel = v, _newLabel));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(311, "button");
        builder.AddAttribute(312, "class", "btn");
        builder.AddAttribute(313, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckDisk));
        AddIcon(builder, 314, "check", 14);
        builder.AddContent(315, " Check");
        builder.CloseElement();
        builder.CloseElement();

        if (_checks.Count > 0)
        {
            builder.OpenElement(316, "ul");
            builder.AddAttribute(317, "class", "checks");
            foreach (var check in _checks)
            {
                builder.OpenElement(318, "li");
                builder.AddAttribute(319, "class", check.Ok ? "ok" : check.Blocking ? "bad" : "warn");
                AddIcon(builder, 320, check.Ok ? "check" : "alert", 15);
                builder.AddContent(321, " ");
                builder.OpenElement(322, "strong");
                builder.AddContent(323, check.Name);
                builder.CloseElement();
                builder.AddContent(324, " ");
                builder.OpenElement(325, "span");
                builder.AddAttribute(326, "class", "muted");
                builder.AddContent(327, check.Message);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The confirmation box appears only when some check's message starts with Couldn't
            // verify. Ticking it saves the setting and rechecks the folder.
            if (_checks.Any(c => c.Message.StartsWith("Couldn't verify")))
            {
                builder.OpenElement(328, "label");
                builder.AddAttribute(329, "class", "check");
                builder.AddAttribute(330, "style", "margin-top:8px");
                builder.OpenElement(331, "input");
                builder.AddAttribute(332, "type", "checkbox");
                builder.AddAttribute(333, "checked", _allowUnverified);
                builder.AddAttribute(334, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleUnverified));
                builder.CloseElement();
                builder.AddContent(335, " I confirm this folder is on a different physical drive than my libraries and my other backups.");
                builder.CloseElement();
            }
        }

        builder.OpenElement(336, "div");
        builder.AddAttribute(337, "class", "toolbar");
        builder.AddAttribute(338, "style", "margin:10px 0 0");
        // Create folder is offered only when the Folder check failed with Folder not found and the
        // path's drive exists.
        if (_checks.Any(c => c.Name == "Folder" && !c.Ok && c.Message.StartsWith("Folder not found")) && CanCreate)
        {
            builder.OpenElement(339, "button");
            builder.AddAttribute(340, "class", "btn");
            builder.AddAttribute(341, "title", "Make this folder, then check it");
            builder.AddAttribute(342, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateFolder));
            AddIcon(builder, 343, "folder", 14);
            builder.AddContent(344, " Create folder");
            builder.CloseElement();
        }
        builder.OpenElement(345, "button");
        builder.AddAttribute(346, "class", "btn primary");
        builder.AddAttribute(347, "disabled", !DiskReady);
        builder.AddAttribute(348, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StageDisk));
        AddIcon(builder, 349, "plus", 14);
        builder.AddContent(350, " Add this disk");
        builder.CloseElement();
        // A red check blocks adding. When only warnings remain, adding is allowed, with a note
        // pointing at them.
        if (_checks.Count > 0 && !DiskReady)
        {
            builder.AddMarkupContent(351, "<span class=\"muted small\">Fix the checks in red first.</span>");
        }
        else if (_checks.Any(c => !c.Ok))
        {
            builder.OpenElement(352, "span");
            builder.AddAttribute(353, "class", "bk-out small");
            AddIcon(builder, 354, "alert", 12);
            builder.AddContent(355, " You can add it, but see the warnings above.");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws step 3: what is backed up and where, the last run, what changed since then, any
    /// incomplete-run notice, job progress or the last status, the three job buttons and any check
    /// report.
    /// </summary>
    private void RenderRun(RenderTreeBuilder builder)
    {
        // Every button on this step needs at least one connected disk.
        var anyOnline = _disks.Any(d => d.Online);
        // Looks for this set's latest run among the 50 most recent runs in the catalog.
        var lastRun = Catalog.GetBackupRuns(50).FirstOrDefault(r => r.SetId == _set?.Id);
        // A job counts as this set's when one is busy and its title contains the set name, as in
        // Backing up Home for a set named Home.
        var running = Jobs.IsBusy && Jobs.Title.Contains(_name);

        builder.OpenElement(400, "h3");
        builder.AddContent(401, $"Run \"{_name}\"");
        builder.CloseElement();

        builder.OpenElement(402, "dl");
        builder.AddAttribute(403, "class", "bk-review");
        builder.AddMarkupContent(404, "<dt>Backs up</dt>");
        builder.OpenElement(405, "dd");
        builder.AddContent(406, string.Join(", ", PickedNames()) + " · about " + Format.Size(NeededBytes));
        builder.CloseElement();
        builder.AddMarkupContent(407, "<dt>Disks</dt>");
        builder.OpenElement(408, "dd");
        builder.AddContent(409, string.Join(", ", _disks.Select(d => d.Disk.Label + (d.Online ? "" : " (not connected)"))));
        builder.CloseElement();
        builder.AddMarkupContent(410, "<dt>Last run</dt>");
        builder.OpenElement(411, "dd");
        builder.AddContent(412, lastRun is null ? "never" : Format.Date(lastRun.StartedUtc) + " · " + lastRun.Summary);
        builder.CloseElement();
        // Drift is computed only for a saved set, and not while its job is running.
        if (_set is not null && !running)
        {
            var drift = Sets.Drift(_set, _libraries);
            builder.AddMarkupContent(413, "<dt>To do</dt>");
            builder.OpenElement(414, "dd");
            builder.AddAttribute(415, "class", drift.OutOfDate ? "warn-text" : "ok");
            builder.AddContent(416, drift.OutOfDate ? drift.Describe() + " since the last run" : "Nothing: up to date with your libraries");
            builder.CloseElement();
        }
        builder.CloseElement();

        // A non-null incomplete setting for this set is shown as a warning along with its text.
        if (_set is not null && Catalog.GetSetting(MultiDiskBackup.IncompleteKey(_set.Id)) is { } incomplete)
        {
            builder.OpenElement(417, "div");
            builder.AddAttribute(418, "class", "bk-incomplete");
            AddIcon(builder, 419, "alert", 15);
            builder.AddContent(420, " ");
            builder.OpenElement(421, "span");
            builder.AddMarkupContent(422, "<strong>Backup incomplete.</strong> ");
            builder.AddContent(423, incomplete);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (running)
        {
            builder.OpenElement(424, "div");
            builder.AddAttribute(425, "class", "bk-running");
            builder.OpenElement(426, "div");
            builder.AddAttribute(427, "class", "muted small");
            builder.AddContent(428, Jobs.Status);
            builder.CloseElement();
            builder.OpenElement(429, "div");
            // With no progress value, the bar gets the indeterminate class and a 30% width from
            // the 0.3 default.
            builder.AddAttribute(430, "class", "progress " + (Jobs.Progress is null ? "indeterminate" : ""));
            builder.OpenElement(431, "div");
            builder.AddAttribute(432, "style", "width:" + (Jobs.Progress.GetValueOrDefault(0.3) * 100d).ToString(CultureInfo.InvariantCulture) + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(433, "button");
            builder.AddAttribute(434, "class", "btn small");
            builder.AddAttribute(435, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Jobs.Cancel()));
            builder.AddContent(436, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_ran && Jobs.Status is { Length: > 0 } status)
        {
            builder.OpenElement(437, "div");
            builder.AddAttribute(438, "class", "callout " + (Jobs.LastFailed ? "warn" : ""));
            builder.AddAttribute(439, "style", "display:block");
            builder.AddContent(440, status);
            builder.CloseElement();
        }

        builder.OpenElement(441, "div");
        builder.AddAttribute(442, "class", "toolbar bk-run-row");
        builder.OpenElement(443, "button");
        builder.AddAttribute(444, "class", "btn primary big");
        builder.AddAttribute(445, "disabled", !anyOnline || Jobs.IsBusy);
        builder.AddAttribute(446, "title", anyOnline ? "Copy what's new or changed to the connected disks" : "Plug in one of its disks first");
        builder.AddAttribute(447, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunBackup));
        AddIcon(builder, 448, "archive", 16);
        builder.AddContent(449, " " + (lastRun is null ? "Run the first backup" : "Run backup"));
        builder.CloseElement();
        builder.OpenElement(450, "button");
        builder.AddAttribute(451, "class", "btn");
        // Both checks also need a previous run, since they compare against copies that already
        // exist.
        builder.AddAttribute(452, "disabled", !anyOnline || Jobs.IsBusy || lastRun is null);
        builder.AddAttribute(453, "title", "Restore a random sample, compare it with the originals, and check nothing is missing");
        builder.AddAttribute(454, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestoreCheck));
        AddIcon(builder, 455, "refresh", 14);
        builder.AddContent(456, " Check restore");
        builder.CloseElement();
        builder.OpenElement(457, "button");
        builder.AddAttribute(458, "class", "btn");
        builder.AddAttribute(459, "disabled", !anyOnline || Jobs.IsBusy || lastRun is null);
        builder.AddAttribute(460, "title", "Read every copy on the connected disks and compare it with its original, byte for byte. It takes a while: about as long as reading everything twice. You can cancel it.");
        builder.AddAttribute(461, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckEveryFile));
        AddIcon(builder, 462, "check", 14);
        builder.AddContent(463, " Check every file");
        builder.CloseElement();
        if (!anyOnline)
        {
            builder.OpenElement(464, "span");
            builder.AddAttribute(465, "class", "bk-out small");
            AddIcon(builder, 466, "alert", 12);
            builder.AddContent(467, " None of its disks are connected.");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_restore is { } report)
        {
            builder.OpenElement(468, "div");
            builder.AddAttribute(469, "class", "callout " + (report.Passed ? "" : "warn"));
            builder.AddAttribute(470, "style", "display:block");
            builder.OpenElement(471, "strong");
            builder.AddContent(472, _everyFile
                ? (report.Passed ? "Every file checked: all good." : "Every file checked: some need attention.")
                : (report.Passed ? "Restore check passed." : "Restore check failed."));
            builder.CloseElement();
            builder.AddContent(473, " " + report.Summary);
            builder.CloseElement();

            builder.OpenElement(474, "ul");
            builder.AddAttribute(475, "class", "checks");
            // Lists only failed samples: up to 20 for an every-file check and 5 for a restore
            // check.
            foreach (var sample in report.Samples.Where(s => !s.Ok).Take(_everyFile ? 20 : 5))
            {
                builder.OpenElement(476, "li");
                builder.AddAttribute(477, "class", "bad");
                AddIcon(builder, 478, "alert", 14);
                builder.AddContent(479, " ");
                builder.OpenElement(480, "span");
                builder.AddAttribute(481, "class", "mono");
                // Each failure is shown as its root folder joined with its relative path.
                builder.AddContent(482, Path.Combine(sample.RootFolder, sample.RelPath));
                builder.CloseElement();
                builder.AddContent(483, " ");
                builder.OpenElement(484, "span");
                builder.AddAttribute(485, "class", "muted small");
                builder.AddContent(486, sample.Detail);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Wraps the icon in a region so its inner sequence numbers 0 to 2 can't clash with the
    /// caller's numbers; each icon then takes a single number from its caller.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adapts a delegate to IProgress so the backup calls can report through it. Unlike
    /// Progress&lt;T&gt;, each report runs synchronously on whichever thread reports it.
    /// </summary>
    private sealed class Reporter<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
