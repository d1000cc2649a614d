/*
 * Renders a card that shows how well the user's libraries would survive one drive failing, using a
 * SafetyReport built by MemorySafety.Check over the known libraries. OnParametersSetAsync and the
 * refresh button both lead to RefreshAsync. It runs the check and the face lookup on a worker
 * thread, then stores the report, the people list and the planned steps in fields that
 * BuildRenderTree reads. Plan turns the report and the parent's Sets into Step records whose
 * buttons raise the parent's callbacks, and Drives lists the library drives and backup disks.
 * Renaming goes through StartEdit, the _editKey and _editText pair, and SaveNameAsync, which
 * writes to DriveNames or to the catalog.
 */
using System.Globalization;
using Prinotor.Core.Backup;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// How many files would survive one drive failing, counting backups and copies on other drives,
/// based on what the app last recorded about its libraries and backups. The check runs off the
/// render thread, and bumping Version refreshes it after a scan or an added library. Around it:
/// <list type="bullet">
/// <item><description>The drives that hold the libraries and backup disks, each with a name you
/// can set and change.</description></item>
/// <item><description>The people whose faces appear on the files at risk.</description></item>
/// <item><description>Next steps, with the button that carries each one out.</description></item>
/// </list></summary>
public class MemorySafetyCard : ComponentBase
{
    // Each safety level the page draws - safest first.
    private static readonly (SafetyLevel Level, string Cls, string Title, string Tip)[] Levels =
    {
        (SafetyLevel.Safe, "safe", "Safe", "Up-to-date copies on two or more drives"),
        (SafetyLevel.BackupOutdated, "outdated", "Backup out of date", "Changed since the last backup: the backup has an older version"),
        (SafetyLevel.SameDisk, "same", "Copies on one drive only", "More than one copy, but all on the same drive: lost together if it fails"),
        (SafetyLevel.OnlyCopy, "only", "Only copy", "No copy anywhere else that Prinotor knows of"),
    };

    /// <summary>
    /// The last check result. It is null until the first check succeeds, and while it stays null
    /// BuildRenderTree shows a waiting line or an error line.
    /// </summary>
    private SafetyReport? _report;
    /// <summary>
    /// Message from a failed check. It is rendered only while _report is null, so a failed recheck
    /// leaves the earlier report on screen.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True while RefreshAsync runs. It turns the header button into a disabled spinner and stops a
    /// second refresh from starting.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Key of the drive whose name editor is open, or null. Comparing it with DriveEntry.Key means
    /// only one editor is open at a time.
    /// </summary>
    private string? _editKey;
    /// <summary>
    /// Starts at -1 so the first OnParametersSetAsync always differs from Version, even when the
    /// parent passes 0, and the first check runs.
    /// </summary>
    private int _seenVersion = -1;
    /// <summary>
    /// Up to six names with their file counts, filled by PeopleAtRisk on the worker thread.
    /// </summary>
    private List<(string Name, int Files)> _people = new();
    /// <summary>
    /// Steps from Plan, replaced together with the report after each successful check.
    /// </summary>
    private List<Step> _actions = new();
    /// <summary>
    /// Text of the open name editor. The oninput binder keeps it current with every keystroke.
    /// </summary>
    private string _editText = "";

    /// <summary>Bumped by the parent after a scan or a new library: recheck.</summary>
    [Parameter]
    public int Version { get; set; }

    /// <summary>Parent state: the step buttons stay disabled while the parent is busy.</summary>
    [Parameter]
    public bool Busy { get; set; }

    /// <summary>
    /// Raised by the "Set up a backup" step, which Plan adds when no backup set exists.
    /// </summary>
    [Parameter]
    public EventCallback OnNewBackup { get; set; }

    /// <summary>
    /// Raised with the chosen set by each enabled "Back up now" step.
    /// </summary>
    [Parameter]
    public EventCallback<BackupSet> OnRun { get; set; }

    /// <summary>
    /// Raised with a set by the steps that add a library to it or add a disk to it.
    /// </summary>
    [Parameter]
    public EventCallback<BackupSet> OnEdit { get; set; }

    // Raised after a backup disk is renamed here.
    [Parameter]
    public EventCallback OnRenamed { get; set; }

    /// <summary>
    /// Each backup set with the status of its disks. Plan reads it for its steps and uses Sets[0]
    /// as the target for libraries that no set includes. Drives lists every disk from it.
    /// </summary>
    [Parameter]
    public IReadOnlyList<(BackupSet Set, IReadOnlyList<BackupDiskStatus> Disks)> Sets { get; set; } =
        Array.Empty<(BackupSet, IReadOnlyList<BackupDiskStatus>)>();

    [Inject]
    private FileLog Log { get; set; } = null!;

    [Inject]
    private IPeople Faces { get; set; } = null!;

    /// <summary>
    /// Roots.Roots maps library ids to LibraryRoot. It supplies the libraries for the check, the
    /// folder labels and paths, and the count of photo libraries for the duplicates hint.
    /// </summary>
    [Inject]
    private RootRegistry Roots { get; set; } = null!;

    [Inject]
    private DriveNames Names { get; set; } = null!;

    [Inject]
    private CatalogDb Catalog { get; set; } = null!;

    /// <summary>
    /// Safety.Check is called only inside the Task.Run in RefreshAsync.
    /// </summary>
    [Inject]
    private MemorySafety Safety { get; set; } = null!;

    /// <summary>
    /// Each integer passed to a builder call is the sequence number that Blazor's diff uses to
    /// match output between renders. Every call site keeps its own constant number, so a new call
    /// needs a new literal, not a computed or reused one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "safety-card");
        builder.AddAttribute(2, "aria-label", "Memory safety");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "safety-head");
        builder.OpenElement(5, "span");
        // StatusClass sets both the icon's colour class and its shape: "good" gives a check mark,
        // and every other value, including the empty one, gives a heart.
        builder.AddAttribute(6, "class", "safety-icon " + StatusClass);
        builder.OpenComponent<Icon>(7);
        builder.AddComponentParameter(8, "Name", StatusClass == "good" ? "check" : "heart");
        builder.AddComponentParameter(9, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n        ");
        builder.AddMarkupContent(11, "<div class=\"safety-title\"><h2>Memory safety</h2>\n            <span class=\"muted small\">How many copies of your files would survive one drive failing, counting backups and copies on other drives.</span></div>\n        ");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "icon-btn small");
        builder.AddAttribute(14, "title", "Check again");
        builder.AddAttribute(15, "disabled", _busy);
        // RefreshAsync also returns early while _busy is true, so both the disabled attribute and
        // that guard block a double start.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.OpenComponent<Icon>(17);
        builder.AddComponentParameter(18, "Name", _busy ? "spinner" : "refresh");
        builder.AddComponentParameter(19, "Size", 15);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // There are three states: no report yet (the error text or a waiting message), a report
        // with no files, and a full report.
        if (_report is null)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "muted small");
            builder.AddContent(22, _error ?? "Checking where every file has a copy…");
            builder.CloseElement();
        }
        else if (_report.TotalFiles == 0)
        {
            builder.AddMarkupContent(23, "<div class=\"muted small\">No files in your libraries yet. Once there are, this shows which ones have a copy on another drive.</div>");
        }
        else
        {
            var report = _report;
            // When the report counts any photos or videos, the lead, bar and legend use the photo
            // tallies and PhotosTotal; otherwise they use every file and TotalFiles. For example,
            // 500 photos in a report of 2,000 files gives a lead such as "450 of 500 photos and
            // videos are safe".
            var photos = PhotosTotal > 0;
            var safe = photos ? report.PhotosOf(SafetyLevel.Safe) : report.Of(SafetyLevel.Safe);
            var onlyCopy = photos ? report.PhotosOf(SafetyLevel.OnlyCopy) : report.Of(SafetyLevel.OnlyCopy);
            var total = photos ? PhotosTotal : report.TotalFiles;
            var noun = photos ? "photos and videos" : "files";

            // The lead sentence.
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "safety-lead");
            // Equality means no file in the chosen view sits at a lower level, so the lead
            // switches to the "All ... are safe" form.
            if (safe.Files == total)
            {
                builder.OpenElement(26, "strong");
                builder.AddAttribute(27, "class", "ok-text");
                builder.AddContent(28, "All ");
                builder.AddContent(29, total.ToString("N0"));
                builder.AddContent(30, " ");
                builder.AddContent(31, noun);
                builder.AddContent(32, " are safe");
                builder.CloseElement();
                builder.AddMarkupContent(33, "<span> on at least two drives.</span>");
            }
            else
            {
                builder.OpenElement(34, "strong");
                builder.AddContent(35, safe.Files.ToString("N0"));
                builder.AddContent(36, " of ");
                builder.AddContent(37, total.ToString("N0"));
                builder.AddContent(38, " ");
                builder.AddContent(39, noun);
                builder.AddContent(40, " are safe");
                builder.CloseElement();
                builder.AddMarkupContent(41, "<span> on two or more drives.</span>");
                // The only-copy count and its size are added only when some files have no copy
                // anywhere.
                if (onlyCopy.Files > 0)
                {
                    builder.AddContent(42, " ");
                    builder.OpenElement(43, "strong");
                    builder.AddAttribute(44, "class", "danger-text");
                    builder.AddContent(45, onlyCopy.Files.ToString("N0"));
                    builder.AddContent(46, " (");
                    builder.AddContent(47, Format.Size(onlyCopy.Bytes));
                    builder.AddContent(48, ") exist in only one place.");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            // The bar, one segment per level that has files.
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "safety-bar");
            builder.AddAttribute(51, "role", "img");
            builder.AddAttribute(52, "aria-label", BarLabel(photos));
            // Levels is walked in its fixed order, so segments run from safest to least safe, and
            // levels with no files are skipped.
            foreach (var level in Levels)
            {
                var tally = photos ? report.PhotosOf(level.Level) : report.Of(level.Level);
                if (tally.Files == 0)
                {
                    continue;
                }

                // Each segment's flex weight is its file count, raised to at least half a percent
                // of the total so a tiny level stays visible: with 10,000 files, a level holding 3
                // gets flex 50. Invariant culture keeps the decimal point a dot in the CSS, so
                // 12.5 never comes out as "12,5".
                var flex = Math.Max((double)tally.Files, total / 200d).ToString(CultureInfo.InvariantCulture);
                builder.OpenElement(53, "span");
                builder.AddAttribute(54, "class", "seg " + level.Cls);
                builder.AddAttribute(55, "style", "flex: " + flex);
                builder.AddAttribute(56, "title", Name(level.Level) + ": " + tally.Files.ToString("N0") + " (" + Format.Size(tally.Bytes) + ")");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(57, "\n        ");

            // The legend.
            builder.OpenElement(58, "ul");
            builder.AddAttribute(59, "class", "safety-legend");
            // Uses the same order and skipping as the bar, so each legend row lines up with a
            // segment. The row's tooltip carries the level's longer description.
            foreach (var level in Levels)
            {
                var tally = photos ? report.PhotosOf(level.Level) : report.Of(level.Level);
                if (tally.Files == 0)
                {
                    continue;
                }

                builder.OpenElement(60, "li");
                builder.AddAttribute(61, "title", level.Tip);
                builder.OpenElement(62, "span");
                builder.AddAttribute(63, "class", "dot " + level.Cls);
                builder.CloseElement();
                builder.AddContent(64, " ");
                builder.AddContent(65, level.Title);
                builder.AddContent(66, " ");
                builder.OpenElement(67, "strong");
                builder.AddContent(68, tally.Files.ToString("N0"));
                builder.CloseElement();
                builder.AddContent(69, " ");
                builder.OpenElement(70, "span");
                builder.AddAttribute(71, "class", "muted");
                builder.AddContent(72, Format.Size(tally.Bytes));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The photos view leaves out libraries of other kinds, so their at-risk count appears
            // as a separate line, and only when one of them has files at risk.
            if (photos && report.Libraries.Any(l => l.Root.Kind != LibraryKind.PersonalMedia && l.AtRisk > 0))
            {
                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "muted small");
                builder.AddContent(75, "Also at risk in your other libraries: ");
                builder.AddContent(76, OtherAtRisk());
                builder.AddContent(77, " files.");
                builder.CloseElement();
            }

            // Empty when face recognition isn't installed, when nothing is at risk, or when the
            // lookup failed.
            if (_people.Count > 0)
            {
                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "safety-people");
                builder.AddMarkupContent(80, "<span class=\"muted small\">At risk, with</span>");
                foreach (var (person, files) in _people)
                {
                    builder.OpenElement(81, "span");
                    builder.AddAttribute(82, "class", "chip");
                    builder.AddContent(83, person);
                    builder.AddContent(84, " ");
                    builder.OpenElement(85, "strong");
                    builder.AddContent(86, files.ToString("N0"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (_actions.Count > 0)
            {
                builder.OpenElement(87, "ul");
                builder.AddAttribute(88, "class", "safety-actions");
                foreach (var step in _actions)
                {
                    builder.OpenElement(89, "li");
                    builder.OpenComponent<Icon>(90);
                    builder.AddComponentParameter(91, "Name", step.Icon);
                    builder.AddComponentParameter(92, "Size", 14);
                    builder.CloseComponent();
                    builder.AddMarkupContent(93, "\n                        ");
                    builder.OpenElement(94, "span");
                    builder.AddContent(95, step.Text);
                    builder.CloseElement();
                    // Steps without button text, such as the same-drive warning and the tip,
                    // render as text only.
                    if (step.Button is not null)
                    {
                        builder.OpenElement(96, "button");
                        builder.AddAttribute(97, "class", "btn small " + (step.Primary ? "primary" : ""));
                        // The step's own Disabled flag and the parent's Busy state can each turn
                        // the button off.
                        builder.AddAttribute(98, "disabled", step.Disabled || Busy);
                        builder.AddAttribute(99, "title", step.Hint);
                        // Step.Run is the handler, so a step whose RunAsync is null completes
                        // without doing anything.
                        builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, step.Run));
                        builder.AddContent(101, step.Button);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // The drives, each with its name or an editor for it.
            var drives = Drives(report);
            if (drives.Count > 0)
            {
                builder.OpenElement(102, "div");
                builder.AddAttribute(103, "class", "safety-drives");
                builder.AddMarkupContent(104, "<span class=\"muted small\">Your drives</span>\n                ");
                builder.OpenElement(105, "ul");
                foreach (var drive in drives)
                {
                    builder.OpenElement(106, "li");
                    builder.AddAttribute(107, "class", "safety-drive " + (drive.Offline ? "offline" : ""));
                    // SetKey ties each list item to its drive key, so the item and any open editor
                    // stay with the same drive when the list changes between renders.
                    builder.SetKey(drive.Key);
                    builder.OpenComponent<Icon>(108);
                    builder.AddComponentParameter(109, "Name", drive.DiskId is null ? "drive" : "archive");
                    builder.AddComponentParameter(110, "Size", 14);
                    builder.CloseComponent();
                    // Only the drive whose key equals _editKey shows the input with its Save and
                    // Cancel buttons; the others show their name.
                    if (_editKey == drive.Key)
                    {
                        builder.OpenElement(111, "input");
                        builder.AddAttribute(112, "class", "safety-drive-input");
                        builder.AddAttribute(113, "maxlength", 40);
                        builder.AddAttribute(114, "placeholder", drive.Placeholder);
                        builder.AddAttribute(115, "aria-label", "Drive name");
                        // Only Enter and Escape are handled here; the typed text reaches _editText
                        // through the oninput binder below.
                        builder.AddAttribute(116, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => DriveKeyAsync(e, drive)));
                        builder.AddAttribute(117, "autofocus");
                        builder.AddAttribute(118, "value", BindConverter.FormatValue(_editText));
                        // Binding on oninput rather than onchange keeps _editText current with
                        // every keystroke, so pressing Enter saves what is in the box before the
                        // input loses focus.
                        builder.AddAttribute(119, "oninput", EventCallback.Factory.CreateBinder(this, value => _editText = value ?? "", _editText));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.AddMarkupContent(120, "\n                                ");
                        builder.OpenElement(121, "button");
                        builder.AddAttribute(122, "class", "btn small primary");
                        builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveNameAsync(drive)));
                        builder.AddContent(124, "Save");
                        builder.CloseElement();
                        builder.AddMarkupContent(125, "\n                                ");
                        builder.OpenElement(126, "button");
                        builder.AddAttribute(127, "class", "link-btn small");
                        // Cancel only closes the editor; _editText is reset the next time
                        // StartEdit runs.
                        builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editKey = null; }));
                        builder.AddContent(129, "Cancel");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(130, "span");
                        builder.AddAttribute(131, "class", "safety-drive-name");
                        builder.AddAttribute(132, "title", drive.Help);
                        builder.OpenElement(133, "strong");
                        // The shown name falls back from the saved or volume name to the drive
                        // letter, then to the word "Drive". The letter is added in brackets only
                        // when both a name and a letter exist.
                        builder.AddContent(134, drive.Name ?? drive.Letter ?? "Drive");
                        builder.CloseElement();
                        if (drive.Name is not null && drive.Letter is not null)
                        {
                            builder.AddContent(135, " ");
                            builder.OpenElement(136, "span");
                            builder.AddAttribute(137, "class", "muted");
                            builder.AddContent(138, "(");
                            builder.AddContent(139, drive.Letter);
                            builder.AddContent(140, ")");
                            builder.CloseElement();
                        }
                        builder.OpenElement(141, "span");
                        builder.AddAttribute(142, "class", "muted small");
                        builder.AddMarkupContent(143, " · ");
                        builder.AddContent(144, drive.What);
                        // Offline is true only for backup disks that are not online.
                        builder.AddContent(145, drive.Offline ? " · not plugged in" : "");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(146, "\n                                ");
                        builder.OpenElement(147, "button");
                        builder.AddAttribute(148, "class", "link-btn small");
                        builder.AddAttribute(149, "title", "Give this drive a name you'll remember");
                        builder.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEdit(drive)));
                        // Backup disk entries are always marked as named, so their button reads
                        // "Rename".
                        builder.AddContent(151, drive.Named ? "Rename" : "Name it");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // The folders holding files at risk.
            if (report.Folders.Count > 0)
            {
                builder.OpenElement(152, "details");
                builder.AddAttribute(153, "class", "safety-folders");
                builder.AddMarkupContent(154, "<summary>Where the files at risk are</summary>\n                ");
                builder.OpenElement(155, "ul");
                foreach (var folder in report.Folders)
                {
                    // GetValueOrDefault yields null for a folder whose library is no longer
                    // registered. The label then falls back to "Library", and no Open link is
                    // drawn.
                    var root = Roots.Roots.GetValueOrDefault(folder.RootId);
                    builder.OpenElement(156, "li");
                    builder.OpenElement(157, "span");
                    builder.AddAttribute(158, "class", "safety-folder-name");
                    builder.AddAttribute(159, "title", root?.Path);
                    builder.OpenElement(160, "strong");
                    builder.AddContent(161, root?.Label ?? "Library");
                    builder.CloseElement();
                    // The folder path has backslash separators and is shown as breadcrumbs:
                    // "2019\Summer" becomes " › 2019 › Summer". An empty path adds nothing after
                    // the library label.
                    builder.AddContent(162, folder.Folder.Length > 0 ? " › " + folder.Folder.Replace("\\", " › ") : "");
                    builder.CloseElement();
                    builder.AddMarkupContent(163, "\n                            ");
                    builder.OpenElement(164, "span");
                    builder.AddAttribute(165, "class", "muted small");
                    builder.AddContent(166, folder.Files.ToString("N0"));
                    builder.AddContent(167, " at risk");
                    builder.AddContent(168, folder.OnlyCopy > 0 ? $" ({folder.OnlyCopy:N0} only copy)" : "");
                    builder.AddMarkupContent(169, " · ");
                    builder.AddContent(170, Format.Size(folder.Bytes));
                    builder.AddMarkupContent(171, " · on ");
                    builder.AddContent(172, DriveName(folder.Drive, root));
                    builder.CloseElement();
                    if (root is not null)
                    {
                        builder.OpenElement(173, "a");
                        builder.AddAttribute(174, "class", "link-btn small");
                        // Uri.EscapeDataString keeps separators and spaces inside a single query
                        // value.
                        builder.AddAttribute(175, "href", $"organize?root={root.Id}&folder={Uri.EscapeDataString(folder.Folder)}");
                        builder.AddAttribute(176, "title", "Look at this folder");
                        builder.AddContent(177, "Open");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "muted small safety-foot");
            builder.AddMarkupContent(180, "\n            Checked ");
            builder.AddContent(181, Format.Date(report.CheckedUtc));
            builder.AddMarkupContent(182, " from what Prinotor knows: libraries as of their last check, backups as of their last run.\n");
            // The duplicates hint appears only when content hashes aren't known and more than one
            // PersonalMedia library is registered.
            if (!report.HashesKnown && Roots.Roots.Values.Count(x => x.Kind == LibraryKind.PersonalMedia) > 1)
            {
                builder.AddMarkupContent(183, "<span>Run <a href=\"duplicates\">Duplicates</a> once so exact copies kept in your other libraries count too.</span>");
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the bar's accessible label from the same tallies as the segments, for example "Safe
    /// 1,200, Only copy 30". It is called only once _report is set, hence the null-forgiving
    /// operators.
    /// </summary>
    private string BarLabel(bool photos) => string.Join(", ",
        Levels.Select(l => (l.Title, photos ? _report!.PhotosOf(l.Level) : _report!.Of(l.Level)))
            .Where(x => x.Item2.Files > 0)
            .Select(x => $"{x.Title} {x.Item2.Files:N0}"));

    // Files at risk in the libraries that aren't photo libraries, which the photos view
    // would otherwise leave out.
    private string OtherAtRisk() =>
        _report!.Libraries.Where(l => l.Root.Kind != LibraryKind.PersonalMedia).Sum(l => l.AtRisk).ToString("N0");

    /// <summary>
    /// Parameters are set again whenever the parent re-renders, including when only Busy changes.
    /// Comparing Version with _seenVersion limits the check to the first call and to each new
    /// Version.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (Version == _seenVersion)
        {
            return;
        }

        _seenVersion = Version;
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // A click while a check is running is ignored, not queued.
        if (_busy)
        {
            return;
        }

        _busy = true;
        _error = null;
        // Renders the spinner before the await so the start of the check shows. The render after
        // it follows once this handler or lifecycle method completes.
        StateHasChanged();
        try
        {
            // The library list is built before Task.Run, so Roots is read on the render thread and
            // the worker only sees the finished list.
            var libraries = BackupUi.Libraries(Roots.Roots.Values).ToList();
            // The check and the face lookup run off the render thread.
            var (report, people) = await Task.Run(() =>
            {
                var r = Safety.Check(libraries);
                return (r, PeopleAtRisk(r));
            });
            // All three fields are set one after another with no await between them, so no render
            // mixes a new report with old steps.
            _report = report;
            _people = people;
            _actions = Plan(report);
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            Log.Error(x, "Memory safety");
            _error = "Couldn't check right now: " + x.Message;
        }
        finally
        {
            // The flag is cleared on both success and failure, so the header button works again.
            _busy = false;
        }
    }

    /// <summary>
    /// Whose face turns up on the files at risk, most files first, at most six people.
    /// Runs on the caller's worker thread.
    /// </summary>
    private List<(string Name, int Files)> PeopleAtRisk(SafetyReport report)
    {
        try
        {
            // No faces are looked up when the face feature isn't installed or nothing is at risk.
            if (!Faces.IsInstalled || report.AtRisk.Count == 0)
            {
                return new();
            }

            // Keeps only media that are at risk and counts each name once per media item, even if
            // it is tagged twice. Names are grouped case-insensitively, and each group takes the
            // first spelling met. For example, item A tagged "Ann", "ann" and "Bob", plus item B
            // tagged "Ann", give Ann 2 and Bob 1.
            return Faces.NamesByMedia()
                .Where(kv => report.AtRisk.ContainsKey(kv.Key))
                .SelectMany(kv => kv.Value.Distinct(StringComparer.OrdinalIgnoreCase))
                .GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(g => (g.Key, g.Count()))
                .OrderByDescending(x => x.Item2)
                .Take(6)
                .ToList();
        }
        catch (Exception x)
        {
            // A failed lookup is logged and yields no people, so the report itself still shows.
            Log.Error(x, "Memory safety: people");
            return new();
        }
    }

    // The actions that would close the gap, in order: a library no backup includes, a backup
    // that has files to copy or can't reach its disks, files left on a single drive. Each
    // step can carry the button that carries it out.
    private sealed record Step(string Icon, string Text, string? Button = null,
        Func<Task>? RunAsync = null, bool Primary = false, bool Disabled = false, string? Hint = null)
    {
        /// <summary>
        /// Returns a completed task when the step has no action, so the click handler always has a
        /// task to await.
        /// </summary>
        public Task Run() => RunAsync?.Invoke() ?? Task.CompletedTask;
    }

    private List<Step> Plan(SafetyReport r)
    {
        var steps = new List<Step>();
        // A library counts as unprotected when any of its files is at risk. With no such library,
        // no steps are shown.
        var unprotected = r.Libraries.Where(l => l.AtRisk > 0).ToList();
        if (unprotected.Count == 0)
        {
            return steps;
        }

        // Without any backup set, creating one is the only step offered, and the later checks are
        // skipped.
        if (r.BackupSets == 0 || Sets.Count == 0)
        {
            steps.Add(new Step("archive", "No backup yet. A backup on another drive (an external disk works) keeps a second copy of everything.",
                "Set up a backup", () => OnNewBackup.InvokeAsync(), Primary: true));
            return steps;
        }

        // Each library that no backup set includes gets its own step, offering to add it to the
        // first set in Sets through OnEdit.
        foreach (var l in unprotected.Where(l => l.IncludedInSets.Count == 0))
        {
            var target = Sets[0].Set;
            steps.Add(new Step("plus", $"\"{l.Root.Label}\" isn't in any backup ({l.AtRisk:N0} files at risk).",
                $"Add it to {target.Name}", () => OnEdit.InvokeAsync(target)));
        }

        // One step per distinct set that includes at least one unprotected library, in the order
        // the sets are first met.
        foreach (var id in unprotected.Where(l => l.IncludedInSets.Count > 0).SelectMany(l => l.IncludedInSets).Distinct().ToList())
        {
            var entry = Sets.FirstOrDefault(s => s.Set.Id == id);
            // A set id that the report knows but Sets lacks yields the default tuple, whose Set is
            // null, so that id is skipped.
            if (entry.Set is null)
            {
                continue;
            }

            // Sums AtRisk over the unprotected libraries in this set, so a library in two sets is
            // counted in each set's step.
            var atRisk = unprotected.Where(l => l.IncludedInSets.Contains(id)).Sum(l => l.AtRisk);
            if (entry.Disks.Count == 0)
            {
                steps.Add(new Step("drive", $"{entry.Set.Name} has no disk yet.", "Add a disk",
                    () => OnEdit.InvokeAsync(entry.Set)));
            }
            else if (entry.Disks.Any(d => d.Online))
            {
                steps.Add(new Step("archive", $"{entry.Set.Name} can copy {atRisk:N0} new or changed files now.",
                    "Back up now", () => OnRun.InvokeAsync(entry.Set), Primary: true));
            }
            else
            {
                // Every disk of the set is offline, so the step names all of them: disks "Blue"
                // and "Red" give Plug in "Blue" or "Red". Its button stays disabled and carries a
                // hint.
                var which = string.Join(" or ", entry.Disks.Select(d => $"\"{d.Disk.Label}\""));
                steps.Add(new Step("drive", $"Plug in {which}, then back up with {entry.Set.Name} ({atRisk:N0} files waiting).",
                    "Back up now", () => OnRun.InvokeAsync(entry.Set), Disabled: true,
                    Hint: "Plug in one of its disks first"));
            }
        }

        // Same-drive copies get a warning with no button.
        if (r.Of(SafetyLevel.SameDisk).Files > 0)
        {
            steps.Add(new Step("alert", $"{r.Of(SafetyLevel.SameDisk).Files:N0} files have copies only on the same drive as the original. A backup on a different drive protects them."));
        }
        // The off-site tip appears only when exactly one backup set exists and some files already
        // count as safe.
        if (r.BackupSets == 1 && r.Of(SafetyLevel.Safe).Files > 0)
        {
            steps.Add(new Step("info", "Tip: a second backup, kept somewhere else (at work, or with family), survives a fire or theft at home."));
        }

        return steps;
    }

    /// <summary>A place the check found copies on: one of your libraries, or a backup disk.</summary>
    private sealed record DriveEntry(string Key, string Name, bool Named, string? Letter,
        string What, bool Offline, long? DiskId, string Placeholder, string Help);

    /// <summary>What each library's drive is called: the name you set for it (remembered per drive
    /// ID, so it survives a letter change), otherwise the drive's own volume label.</summary>
    private string DriveName(string driveId, LibraryRoot? root)
    {
        // A library on a network share path, starting with two backslashes, shows only its saved
        // name or "a network share". Any other library shows its saved name or else its volume
        // label, passed to DriveNames.Show with the drive letter.
        if (root is null)
        {
            return "a drive"; // The library is no longer known.
        }

        // A share's letter is whatever one PC mounted it as, so it's no identity at all.
        return root.Path.StartsWith(@"\\", StringComparison.Ordinal)
            ? Names.Get(driveId) ?? "a network share"
            : Prinotor.Core.Backup.DriveNames.Show(Names.Get(driveId) ?? VolumeLabel(root.Path),
                Prinotor.Core.Backup.DriveNames.LetterOf(root.Path));
    }

    /// <summary>The volume name the drive gives itself ("Photos", "DATA"); null when it won't
    /// answer.</summary>
    private static string? VolumeLabel(string path)
    {
        try
        {
            // GetPathRoot gives "D:\" for "D:\Photos". A drive that isn't ready or has a blank
            // label gives null, and so do the listed exceptions.
            var info = new DriveInfo(Path.GetPathRoot(path)!);
            return info.IsReady && !string.IsNullOrWhiteSpace(info.VolumeLabel) ? info.VolumeLabel : null;
        }
        catch (Exception x) when (x is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Every drive the check found copies on: the drives of your libraries, each under the
    /// name you set or else its volume label, and the backup disks under theirs.</summary>
    private List<DriveEntry> Drives(SafetyReport r)
    {
        var entries = new List<DriveEntry>();
        // Libraries with no files are left out, and libraries sharing a drive ID become one entry.
        // The first library's path supplies the letter and the volume label, and What lists every
        // library label in the group.
        foreach (var group in r.Libraries.Where(l => l.Files > 0).GroupBy(l => l.Drive))
        {
            var sample = group.First().Root.Path;
            var label = Names.Get(group.Key);
            var letter = Prinotor.Core.Backup.DriveNames.LetterOf(sample);
            // Named is true only when a saved name exists. A volume label fills the name but
            // leaves Named false, so the button reads "Name it".
            entries.Add(new DriveEntry(group.Key, label ?? VolumeLabel(sample), label is not null,
                letter,
                string.Join(", ", group.Select(l => l.Root.Label)), false, null, "e.g. Main drive",
                "Your libraries on this drive. The name stays with the drive even if its letter changes."));
        }

        // Backup disks come from Sets, one entry per disk per set. The "backup-disk:" prefix keeps
        // their keys apart from library drive IDs, and a letter is shown only for a disk found
        // online.
        foreach (var s in Sets)
        {
            foreach (var d in s.Disks)
            {
                entries.Add(new DriveEntry("backup-disk:" + d.Disk.Id, d.Disk.Label, true,
                    d.Online ? Prinotor.Core.Backup.DriveNames.LetterOf(d.FoundAt) : null,
                    s.Set.Name, !d.Online, d.Disk.Id, "e.g. Blue Seagate", $"A disk of the backup {s.Set.Name}"));
            }
        }
        return entries;
    }

    private void StartEdit(DriveEntry d)
    {
        _editKey = d.Key;
        // An unnamed drive starts with an empty box, so the placeholder shows instead of the
        // volume label.
        _editText = d.Named ? d.Name ?? "" : "";
    }

    private async Task DriveKeyAsync(KeyboardEventArgs e, DriveEntry d)
    {
        // Other keys reach the input without any action here.
        if (e.Key == "Enter")
        {
            await SaveNameAsync(d);
        }
        else if (e.Key == "Escape")
        {
            _editKey = null;
        }
    }

    private async Task SaveNameAsync(DriveEntry d)
    {
        // Clean may return null, and the backup disk branch checks for that.
        var name = Prinotor.Core.Backup.DriveNames.Clean(_editText);
        try
        {
            // Backup disks are renamed in the catalog by their id. Library drives save under the
            // drive key in DriveNames, with the cleaned name passed as is, null included.
            if (d.DiskId is { } id)
            {
                // A backup disk always keeps a name: an empty or unchanged one isn't saved.
                if (name is not null && name != d.Name)
                {
                    Catalog.RenameBackupDisk(id, name);
                    // Tells the parent after the catalog changes, because the disk labels shown
                    // here come from the Sets it supplies.
                    await OnRenamed.InvokeAsync();
                }
            }
            else
            {
                Names.Set(d.Key, name);
            }
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            // A failed save is logged, and the editor still closes below.
            Log.Error(x, "Naming a drive");
        }

        _editKey = null;
    }

    /// <summary>
    /// No report or no files gives an empty class. Any only-copy file gives "bad", any other file
    /// at risk gives "warn", and otherwise the class is "good".
    /// </summary>
    private string StatusClass => _report is null || _report.TotalFiles == 0 ? ""
        : _report.Of(SafetyLevel.OnlyCopy).Files > 0 ? "bad"
        : _report.AtRiskFiles > 0 ? "warn"
        : "good";

    /// <summary>
    /// Adds up Files over all PhotosAndVideos entries. It is 0 without a report, and 0 switches the
    /// card to the all-files view.
    /// </summary>
    private int PhotosTotal => _report?.PhotosAndVideos.Values.Sum(t => t.Files) ?? 0;

    /// <summary>
    /// Looks up a level's title in Levels. It is called only with levels taken from Levels, so
    /// First always finds a match.
    /// </summary>
    private static string Name(SafetyLevel l) => Levels.First(x => x.Level == l).Title;
}
