/*
 * Shows the backup page: every backup set with its disks, last run, usage totals, drift and
 * incomplete warnings, plus banners for old backup files waiting on an unplugged disk. LoadAsync
 * gathers all of this into private fields from the catalog and the MultiDiskBackup service, with
 * drive probing pushed off the render thread, and the render method only reads those fields. User
 * actions either switch the page into the wizard, fill _removal to open a typed-name confirmation
 * dialog, or start a background job through Jobs. When a job goes from busy to idle, OnJobChanged
 * reloads everything, so job results reach the page only through that reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prinotor.Core.Backup;
using Prinotor.Core.Licensing;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;

namespace Prinotor.Web.Components.Pages;

/// <summary>
/// Page for the backup route. In private mode it shows only a note that the vault is backed up as
/// one encrypted file. Otherwise it shows either the list of sets or the wizard, chosen by
/// _wizarding. The remove dialog can appear on top of either one.
/// </summary>
[Route("/backup")]
public class Backup : RootAwarePage
{
    /// <summary>
    /// Opens the upgrade prompt when NewBackup is refused for lack of the MoreBackups feature.
    /// </summary>
    [Inject] private PremiumState PremiumUi { get; set; } = null!;
    [Inject] private LicenseService License { get; set; } = null!;
    /// <summary>
    /// When this mode is on, the render method draws only the vault explanation card, and none of
    /// the set list, wizard or dialogs.
    /// </summary>
    [Inject] private PrivateMode Mode { get; set; } = null!;
    [Inject] private AppDataPaths Paths { get; set; } = null!;
    /// <summary>
    /// Does the backup work on the drives: migration, disk status, drift, pending deletes and
    /// removal. LoadAsync runs its drive-probing calls through ViewerScope.Run.
    /// </summary>
    [Inject] private MultiDiskBackup Sets { get; set; } = null!;

    /// <summary>
    /// One entry per backup set, with each disk's connection status as of the last LoadAsync. The
    /// position in this list is the index passed to Color and OpenWizard.
    /// </summary>
    private List<(BackupSet Set, IReadOnlyList<BackupDiskStatus> Disks)> _sets = new();
    /// <summary>
    /// Catalog usage keyed by disk id, not by set. A disk with no entry is shown as 0 files and 0
    /// bytes.
    /// </summary>
    private Dictionary<long, BackupDiskUsage> _usage = new();
    /// <summary>
    /// Built in LoadAsync from one setting per set. A set with no value for its key gets no entry,
    /// and the card's "Up to date" line checks for that missing entry.
    /// </summary>
    private Dictionary<long, string> _incomplete = new();     // set id → what's missing, cached for every render
    /// <summary>
    /// Old backup files that still wait to be deleted. FoundAt is where the disk was found when
    /// LoadAsync last ran, or null if it isn't connected, and that choice decides whether the
    /// banner offers "Delete them".
    /// </summary>
    private List<(PendingDelete Pending, string? FoundAt)> _pending = new();
    /// <summary>
    /// Recent runs read from the catalog. Each card takes the first entry whose SetId matches as
    /// its last run.
    /// </summary>
    private IReadOnlyList<BackupRun> _runs = Array.Empty<BackupRun>();
    /// <summary>
    /// Only sets with OutOfDate true show the out-of-date banner. A missing entry counts as not out
    /// of date.
    /// </summary>
    private Dictionary<long, BackupDrift> _drift = new();     // set id → what changed since its last good run
    /// <summary>
    /// Busy state seen at the previous job change. A reload happens only on a busy-to-idle step.
    /// </summary>
    private bool _wasBusy;
    // Bumped on every reload, so the safety card can tell fresh numbers from a plain re-render.
    private int _safetyVersion;

    /// <summary>
    /// CSS colour handed to the wizard. NewBackup and OpenWizard set it from Color, and it stays as
    /// it was after the wizard closes.
    /// </summary>
    private string _wizardColor = "var(--page-c)";

    /// <summary>
    /// While true, the header button, intro text, safety card and set grid are replaced by the
    /// wizard. The pending banners and the remove dialog still render.
    /// </summary>
    private bool _wizarding;
    /// <summary>
    /// Null means the wizard is creating a new set. Otherwise it edits this set.
    /// </summary>
    private BackupSet? _wizardSet;
    /// <summary>
    /// Step the wizard opens at. The run buttons pass 3 and the edit buttons pass 1.
    /// </summary>
    private int _wizardStep = 1;

    /// <summary>
    /// Null means no dialog. Setting it opens the confirmation, and the backdrop, close button and
    /// Cancel all clear it without doing anything.
    /// </summary>
    private Removal? _removal;
    /// <summary>
    /// Text typed into the confirmation box. It is reset to empty each time a dialog is opened, so
    /// an earlier confirmation doesn't carry over.
    /// </summary>
    private string _removeTyped = "";

    /// <summary>
    /// The fixed integer passed with each frame lets the renderer match frames between renders.
    /// Each one must stay unique and unchanged when markup is edited, or diffing will mismatch
    /// elements.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
        __builder2.AddMarkupContent(2, "Backup · Prinotor");
}
));
        __builder.CloseComponent();
    // Private mode ends rendering after this card. Nothing below it, including pending banners and
    // the remove dialog, is drawn.
    if (Mode.IsOn)
        {
        __builder.AddMarkupContent(3, "<header class=\"page-head\"><h1>Backup</h1></header>\r\n    ");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "vault-card");
                __builder.OpenElement(6, "div");
                __builder.AddAttribute(7, "class", "vault-icon ready");
                    __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(8);
                    __builder.AddComponentParameter(9, "Name", "archive");
                    __builder.AddComponentParameter(10, "Size", 30);
                    __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(11, "\r\n        ");
                __builder.AddMarkupContent(12, "<h2>The vault is backed up as one encrypted file</h2>\r\n        ");
                __builder.AddMarkupContent(13, "<p class=\"muted\">Copying private files one by one would put unencrypted copies on the backup disk. Instead, normal Prinotor backs up the\r\n            vault's VeraCrypt file as it is: everything in here (files, tags, people, notes) is inside it, and it stays encrypted.</p>\r\n        ");
                __builder.AddMarkupContent(14, "<p class=\"muted small\">In normal Prinotor: Backup › edit a backup › turn on <strong>Private vault</strong> and choose the VeraCrypt file. It's copied while the vault is dismounted.</p>");
            __builder.CloseElement();
        }
    else
        {
        __builder.OpenElement(15, "header");
        __builder.AddAttribute(16, "class", "page-head");
        __builder.AddMarkupContent(17, "<h1>Backup</h1>");
        // The "New backup" button is hidden while the wizard is open, so a second wizard can't be
        // started over the first.
        if (!_wizarding)
            {
                __builder.OpenElement(18, "div");
                __builder.AddAttribute(19, "class", "head-actions");
                    __builder.OpenElement(20, "button");
                    __builder.AddAttribute(21, "class", "btn primary");
                    // NewBackup may open the upgrade prompt instead of the wizard when a set
                    // already exists.
                    __builder.AddAttribute(22, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 93 "Pages/Backup.razor"
                                                               NewBackup

#line default
#line hidden
#nullable disable
                    ));
                    __builder.AddAttribute(23, "title", "Set up another copy, on its own drives");
                        __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(24);
                        __builder.AddComponentParameter(25, "Name", "plus");
                        __builder.AddComponentParameter(26, "Size", 14);
                        __builder.CloseComponent();
                    __builder.AddContent(27, " New backup");
                    __builder.CloseElement();
                __builder.CloseElement();
            }
        __builder.CloseElement();

        if (!_wizarding)
        {
        __builder.AddMarkupContent(28, "<p class=\"muted lead\">\r\n        Keep <strong>copies of your libraries</strong> on other drives. Each backup is a full copy of what you choose, on one or more disks.\r\n        Only new and changed files are copied, and nothing in a backup is ever overwritten.\r\n    </p>");
        }
        if (!_wizarding)
        {
        // The card takes the same _sets list as the grid. Version changes only when LoadAsync
        // finishes, which lets it tell a reload from a re-render caused by a job-busy change.
        __builder.OpenComponent<Prinotor.Web.Components.Shared.MemorySafetyCard>(29);
        __builder.AddComponentParameter(30, "Sets", _sets);
        __builder.AddComponentParameter(31, "Version", _safetyVersion);
        __builder.AddComponentParameter(32, "Busy", Jobs.IsBusy);
        __builder.AddComponentParameter(33, "OnNewBackup", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, 
#nullable restore
#line 121 "Pages/Backup.razor"
         NewBackup

#line default
#line hidden
#nullable disable
        ));
        // IndexOf falls back to 0 for a set missing from _sets, so the wizard still opens with a
        // valid colour index.
        __builder.AddComponentParameter(34, "OnRun", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Prinotor.Core.Model.BackupSet>(this, 
#nullable restore
#line 122 "Pages/Backup.razor"
            s => OpenWizard(s, IndexOf(s), 3)

#line default
#line hidden
#nullable disable
        ));
        __builder.AddComponentParameter(35, "OnEdit", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Prinotor.Core.Model.BackupSet>(this, 
#nullable restore
#line 123 "Pages/Backup.razor"
             s => OpenWizard(s, IndexOf(s), 1)

#line default
#line hidden
#nullable disable
        ));
        // A rename from the card reloads everything, so the grid and the suggested next name pick
        // up the new name.
        __builder.AddComponentParameter(36, "OnRenamed", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, 
#nullable restore
#line 124 "Pages/Backup.razor"
              LoadAsync

#line default
#line hidden
#nullable disable
        ));
        __builder.CloseComponent();
        }
#nullable restore
#line 128 "Pages/Backup.razor"
        // The loop sits outside the wizard check, so these banners stay visible while the wizard
        // is open.
        foreach (var p in _pending)
        {
            // The item copy is what the delete and forget button handlers capture, so each
            // banner's buttons act on their own entry.
            var item = p;

#line default
#line hidden
#nullable disable
        __builder.OpenElement(37, "div");
        // The "ready" class is added only when the disk was found, which matches the branch below
        // that offers deletion.
        __builder.AddAttribute(38, "class", "bk-pending " + ((p.FoundAt is null) ? "" : "ready"));
            __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(39);
            __builder.AddComponentParameter(40, "Name", "trash");
            __builder.AddComponentParameter(41, "Size", 15);
            __builder.CloseComponent();
#nullable restore
#line 131 "Pages/Backup.razor"
            // A disk that isn't connected gets only a reminder and the "Keep the files" button.
            // Deleting needs the location LoadAsync found.
            if (p.FoundAt is null)
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(42, "span");
            __builder.OpenElement(43, "strong");
            __builder.AddContent(44, 
#nullable restore
#line 133 "Pages/Backup.razor"
                                          p.Pending.Label

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddContent(45, " (was in ");
            __builder.AddContent(46, 
#nullable restore
#line 133 "Pages/Backup.razor"
                                                      p.Pending.SetName

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(47, ") still has its old backup files. Plug it in to delete them.");
            __builder.CloseElement();
#nullable restore
#line 134 "Pages/Backup.razor"
            }
            else
            {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(48, "span");
            __builder.OpenElement(49, "strong");
            __builder.AddContent(50, 
#nullable restore
#line 136 "Pages/Backup.razor"
                                          p.Pending.Label

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddContent(51, " (was in ");
            __builder.AddContent(52, 
#nullable restore
#line 136 "Pages/Backup.razor"
                                                      p.Pending.SetName

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(53, ") is connected at ");
            __builder.OpenElement(54, "span");
            __builder.AddAttribute(55, "class", "mono");
            __builder.AddContent(56, 
#nullable restore
#line 136 "Pages/Backup.razor"
                                                                       p.FoundAt

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddContent(57, ". Delete its old backup files now?");
            __builder.CloseElement();
            __builder.AddMarkupContent(58, "\r\n            ");
            __builder.OpenElement(59, "button");
            __builder.AddAttribute(60, "class", "btn small");
            // Turned off while any job runs, so the delete can't be started next to another backup
            // or removal.
            __builder.AddAttribute(61, "disabled", 
#nullable restore
#line 137 "Pages/Backup.razor"
                        Jobs.IsBusy

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(62, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 137 "Pages/Backup.razor"
                                      () => DeletePending(item.Pending)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddContent(63, "Delete them");
            __builder.CloseElement();
#nullable restore
#line 138 "Pages/Backup.razor"
            }

#line default
#line hidden
#nullable disable
            // Shown for both connected and unplugged disks. ForgetPending drops only the waiting
            // entry, and the files stay where they are.
            __builder.OpenElement(64, "button");
            __builder.AddAttribute(65, "class", "link-btn small");
            __builder.AddAttribute(66, "title", "Stop waiting; the files stay on the disk");
            __builder.AddAttribute(67, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 140 "Pages/Backup.razor"
                                                                             () => ForgetPending(item.Pending)

#line default
#line hidden
#nullable disable
            ));
            __builder.AddContent(68, "Keep the files");
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 142 "Pages/Backup.razor"
        }

#line default
#line hidden
#nullable disable
#nullable restore
#line 144 "Pages/Backup.razor"
        // Wizard mode shows only the wizard here. Closing it goes through CloseWizard, which also
        // reloads the page data.
        if (_wizarding)
        {

#line default
#line hidden
#nullable disable
        __builder.OpenComponent<Prinotor.Web.Components.Shared.BackupWizard>(69);
        __builder.AddComponentParameter(70, "Editing", _wizardSet);
        __builder.AddComponentParameter(71, "StartStep", _wizardStep);
        __builder.AddComponentParameter(72, "Color", _wizardColor);
        // NextName works from the current _sets, so the suggested name skips every name already in
        // use.
        __builder.AddComponentParameter(73, "SuggestedName", NextName());
        __builder.AddComponentParameter(74, "OnClose", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, 
#nullable restore
#line 149 "Pages/Backup.razor"
                                 CloseWizard

#line default
#line hidden
#nullable disable
        ));
        // Removing a disk from inside the wizard opens the same confirmation dialog as the card's
        // trash button, but with a single disk.
        __builder.AddComponentParameter(75, "OnRemoveDisk", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.ValueTuple<Prinotor.Core.Model.BackupSet, Prinotor.Core.Backup.BackupDiskStatus>>(this, 
#nullable restore
#line 150 "Pages/Backup.razor"
                   e => AskRemoveDisk(e.Item1, e.Item2)

#line default
#line hidden
#nullable disable
        ));
        __builder.CloseComponent();
#nullable restore
#line 151 "Pages/Backup.razor"
        }
        else
        {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(76, "div");
        __builder.AddAttribute(77, "class", "lib-grid");
#nullable restore
#line 155 "Pages/Backup.razor"
             // A for loop rather than foreach, because index feeds Color and OpenWizard. The
             // handlers capture the per-iteration locals set and disks.
             for (var index = 0; index < _sets.Count; index++)
            {
                var (set, disks) = _sets[index];

                // A set with no matching entry in _runs shows "Never run" and can't show the "Up
                // to date" line.
                var last = _runs.FirstOrDefault(r => r.SetId == set.Id);
                // The library labels are filtered by the set's own Includes predicate. The AppData
                // and Vault content flags are then appended as fixed labels, so a set with only
                // app data still counts as backing something up.
                var roots = Components.Shared.BackupUi.Libraries(Roots.Roots.Values).Where(set.Includes).Select(r => r.Label).ToList();
                if (set.Contents.Contains("AppData"))
                {
                    roots.Add("Prinotor app data");
                }

                if (set.Contents.Contains("Vault"))
                {
                    roots.Add("Private vault (encrypted)");
                }

                // Totals add every disk's usage. For example, a set on two disks holding 120 and
                // 100 files shows 220, because each disk's copy counts separately. Disks with no
                // usage entry add 0.
                var files = disks.Sum(d => _usage.GetValueOrDefault(d.Disk.Id)?.Files ?? 0);
                var bytes = disks.Sum(d => _usage.GetValueOrDefault(d.Disk.Id)?.Bytes ?? 0);

#line default
#line hidden
#nullable disable
        __builder.OpenElement(78, "section");
        __builder.AddAttribute(79, "class", "lib-card");
        // Color returns the same value for every index, so all cards share the page accent.
        __builder.AddAttribute(80, "style", "--c: " + (
#nullable restore
#line 174 "Pages/Backup.razor"
                                 Color(index)

#line default
#line hidden
#nullable disable
        ));
        // Keyed by set id, so reloading or reordering _sets reuses each card's elements rather
        // than matching them by position.
        __builder.SetKey(
#nullable restore
#line 173 "Pages/Backup.razor"
                             set.Id

#line default
#line hidden
#nullable disable
        );
            __builder.OpenElement(81, "div");
            __builder.AddAttribute(82, "class", "lib-head");
                __builder.OpenElement(83, "span");
                __builder.AddAttribute(84, "class", "lib-icon");
                    __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(85);
                    __builder.AddComponentParameter(86, "Name", "archive");
                    __builder.AddComponentParameter(87, "Size", 22);
                    __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(88, "\r\n                    ");
                __builder.OpenElement(89, "div");
                __builder.AddAttribute(90, "class", "lib-title");
                    __builder.OpenElement(91, "h2");
                    __builder.AddContent(92, 
#nullable restore
#line 184 "Pages/Backup.razor"
                                     set.Name

#line default
#line hidden
#nullable disable
                    );
                    __builder.CloseElement();
                    __builder.AddMarkupContent(93, "\r\n                        ");
                    __builder.OpenElement(94, "span");
                    __builder.AddAttribute(95, "class", "muted small");
                    __builder.AddContent(96, 
#nullable restore
#line 185 "Pages/Backup.razor"
                                         roots.Count == 0 ? "Backs up nothing yet" : "Backs up " + string.Join(", ", roots)

#line default
#line hidden
#nullable disable
                    );
                    __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(97, "\r\n                    ");
                __builder.OpenElement(98, "button");
                __builder.AddAttribute(99, "class", "icon-btn small danger-hover");
                __builder.AddAttribute(100, "title", "Delete this backup and its files on the disks");
                __builder.AddAttribute(101, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 189 "Pages/Backup.razor"
                                                                               () => AskRemoveSet(set, disks)

#line default
#line hidden
#nullable disable
                ));
                    __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(102);
                    __builder.AddComponentParameter(103, "Name", "trash");
                    __builder.AddComponentParameter(104, "Size", 15);
                    __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(105, "\r\n                    ");
                __builder.OpenElement(106, "button");
                __builder.AddAttribute(107, "class", "btn small");
                __builder.AddAttribute(108, "title", "Change what it backs up, its disks, or run it");
                __builder.AddAttribute(109, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 191 "Pages/Backup.razor"
                                                                                 () => OpenWizard(set, index, 1)

#line default
#line hidden
#nullable disable
                ));
                    __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(110);
                    __builder.AddComponentParameter(111, "Name", "edit");
                    __builder.AddComponentParameter(112, "Size", 13);
                    __builder.CloseComponent();
                    __builder.AddContent(113, " Edit");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(114, "\r\n\r\n                ");
                __builder.OpenElement(115, "div");
                __builder.AddAttribute(116, "class", "lib-total");
                    __builder.OpenElement(117, "strong");
                    __builder.AddContent(118, 
#nullable restore
#line 196 "Pages/Backup.razor"
                             files.ToString("N0")

#line default
#line hidden
#nullable disable
                    );
                    __builder.CloseElement();
                    __builder.AddMarkupContent(119, " files · ");
                    __builder.AddContent(120, 
#nullable restore
#line 196 "Pages/Backup.razor"
                                                                  Format.Size(bytes)

#line default
#line hidden
#nullable disable
                    );
                    __builder.AddContent(121, " backed up");
                __builder.CloseElement();
                __builder.AddMarkupContent(122, "\r\n                ");
                __builder.OpenElement(123, "div");
                // Only Failed and Cancelled get the warning colour. CompletedWithErrors keeps the
                // muted colour even though its text says "finished with problems".
                __builder.AddAttribute(124, "class", "small " + (
#nullable restore
#line 197 "Pages/Backup.razor"
                                  last?.State is RunState.Failed or RunState.Cancelled ? "warn-text" : "muted"

#line default
#line hidden
#nullable disable
                ));
                __builder.AddAttribute(125, "title", 
#nullable restore
#line 197 "Pages/Backup.razor"
                                                                                                                last?.Summary

#line default
#line hidden
#nullable disable
                );
                // Succeeded shows "done", and Failed or CompletedWithErrors show "finished with
                // problems". Any other state shows its enum name in lower case, for example
                // Cancelled becomes "cancelled".
                __builder.AddContent(126, 
#nullable restore
#line 198 "Pages/Backup.razor"
                      last is null ? "Never run" : "Last run " + Format.Date(last.StartedUtc) + " · " + (last.State == RunState.Succeeded ? "done" : last.State is RunState.Failed or RunState.CompletedWithErrors ? "finished with problems" : last.State.ToString().ToLowerInvariant())

#line default
#line hidden
#nullable disable
                );
                __builder.CloseElement();
#nullable restore
#line 199 "Pages/Backup.razor"
                // The text is shown exactly as it is stored in the set's incomplete setting.
                var missing = _incomplete.GetValueOrDefault(set.Id);
                if (missing is not null)
                {

#line default
#line hidden
#nullable disable
                __builder.OpenElement(127, "div");
                __builder.AddAttribute(128, "class", "bk-incomplete");
                    __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(129);
                    __builder.AddComponentParameter(130, "Name", "alert");
                    __builder.AddComponentParameter(131, "Size", 15);
                    __builder.CloseComponent();
                    __builder.AddContent(132, " ");
                    __builder.OpenElement(133, "span");
                    __builder.AddMarkupContent(134, "<strong>Incomplete.</strong> ");
                    __builder.AddContent(135, 
#nullable restore
#line 202 "Pages/Backup.razor"
                                       missing

#line default
#line hidden
#nullable disable
                    );
                    __builder.CloseElement();
                __builder.CloseElement();
#nullable restore
#line 203 "Pages/Backup.razor"
                }

                var drift = _drift.GetValueOrDefault(set.Id);

#line default
#line hidden
#nullable disable
#nullable restore
#line 205 "Pages/Backup.razor"
                // The warning is skipped for a set with no disks, which instead gets the "Add a
                // disk" button below.
                if (drift is { OutOfDate: true } && disks.Count > 0)
                {

#line default
#line hidden
#nullable disable
                __builder.OpenElement(136, "div");
                __builder.AddAttribute(137, "class", "bk-outdated");
                    __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(138);
                    __builder.AddComponentParameter(139, "Name", "refresh");
                    __builder.AddComponentParameter(140, "Size", 15);
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(141, "\r\n                        ");
                    __builder.OpenElement(142, "span");
                    __builder.OpenElement(143, "strong");
                    // Without a last run the drift is counted since the set was created, so the
                    // wording changes from "Out of date" to "Not backed up yet".
                    __builder.AddContent(144, 
#nullable restore
#line 208 "Pages/Backup.razor"
                                     last is null ? "Not backed up yet." : "Out of date."

#line default
#line hidden
#nullable disable
                    );
                    __builder.CloseElement();
                    __builder.AddContent(145, " ");
                    __builder.AddContent(146, 
#nullable restore
#line 208 "Pages/Backup.razor"
                                                                                              drift.Describe()

#line default
#line hidden
#nullable disable
                    );
                    __builder.AddContent(147, " since ");
                    __builder.AddContent(148, 
#nullable restore
#line 209 "Pages/Backup.razor"
                     last is null ? "you set it up" : "the last run"

#line default
#line hidden
#nullable disable
                    );
                    __builder.AddContent(149, ".");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(150, "\r\n                        ");
                    __builder.OpenElement(151, "button");
                    __builder.AddAttribute(152, "class", "btn small primary");
                    // Needs at least one connected disk and no running job. The title explains
                    // which disk condition is blocking it.
                    __builder.AddAttribute(153, "disabled", 
#nullable restore
#line 210 "Pages/Backup.razor"
                                  Jobs.IsBusy || !disks.Any(d => d.Online)

#line default
#line hidden
#nullable disable
                    );
                    __builder.AddAttribute(154, "title", 
#nullable restore
#line 210 "Pages/Backup.razor"
                                                                                    disks.Any(d => d.Online) ? "Open it and run the backup" : "Plug in one of its disks first"

#line default
#line hidden
#nullable disable
                    );
                    // Opens the wizard at step 3, the step the card's run shortcut also uses.
                    __builder.AddAttribute(155, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 210 "Pages/Backup.razor"
                                                                                                                                                     () => OpenWizard(set, index, 3)

#line default
#line hidden
#nullable disable
                    ));
                        __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(156);
                        __builder.AddComponentParameter(157, "Name", "archive");
                        __builder.AddComponentParameter(158, "Size", 13);
                        __builder.CloseComponent();
                        __builder.AddMarkupContent(159, " Back up now\r\n                        ");
                    __builder.CloseElement();
                __builder.CloseElement();
#nullable restore
#line 213 "Pages/Backup.razor"
                }
                else if (last is not null && disks.Count > 0 && !_incomplete.ContainsKey(set.Id))
                {

#line default
#line hidden
#nullable disable
                // "Up to date" is only claimed when the set has run, has disks, is not marked
                // incomplete and is not out of date. Any of these failing shows nothing here.
                __builder.OpenElement(160, "div");
                __builder.AddAttribute(161, "class", "small bk-in");
                    __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(162);
                    __builder.AddComponentParameter(163, "Name", "check");
                    __builder.AddComponentParameter(164, "Size", 12);
                    __builder.CloseComponent();
                    __builder.AddContent(165, " Up to date with your libraries");
                __builder.CloseElement();
#nullable restore
#line 218 "Pages/Backup.razor"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 220 "Pages/Backup.razor"
                // A set with no disks gets this button in place of an empty list. It opens the
                // wizard at step 1 to add one.
                if (disks.Count == 0)
                {

#line default
#line hidden
#nullable disable
                __builder.OpenElement(166, "button");
                __builder.AddAttribute(167, "class", "lib-empty");
                __builder.AddAttribute(168, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 222 "Pages/Backup.razor"
                                        () => OpenWizard(set, index, 1)

#line default
#line hidden
#nullable disable
                ));
                    __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(169);
                    __builder.AddComponentParameter(170, "Name", "plus");
                    __builder.AddComponentParameter(171, "Size", 22);
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(172, "\r\n                        ");
                    __builder.AddMarkupContent(173, "<strong>Add a disk</strong>\r\n                        ");
                    __builder.AddMarkupContent(174, "<span class=\"muted small\">A folder on another drive, e.g. E:\\PrinotorBackup</span>");
                __builder.CloseElement();
#nullable restore
#line 225 "Pages/Backup.razor"
                }
                else
                {

#line default
#line hidden
#nullable disable
                __builder.OpenElement(175, "ul");
                __builder.AddAttribute(176, "class", "lib-folders");
#nullable restore
#line 227 "Pages/Backup.razor"
                         // Disk rows take their usage from the same per-disk map as the card
                         // totals. The row and total numbers therefore always agree.
                         foreach (var status in disks)
                        {
                            var usage = _usage.GetValueOrDefault(status.Disk.Id);

#line default
#line hidden
#nullable disable
                __builder.OpenElement(177, "li");
                __builder.AddAttribute(178, "class", "lib-folder " + (status.Online ? "" : "offline"));
                // Keyed by disk id, so a disk's row keeps its elements when statuses change
                // between reloads.
                __builder.SetKey(
#nullable restore
#line 229 "Pages/Backup.razor"
                                    status.Disk.Id

#line default
#line hidden
#nullable disable
                );
                    __builder.OpenElement(179, "span");
                    __builder.AddAttribute(180, "class", "dot " + (status.Online ? "on" : "off"));
                    __builder.AddAttribute(181, "title", 
#nullable restore
#line 230 "Pages/Backup.razor"
                                 status.Online ? "Connected" : "Not connected"

#line default
#line hidden
#nullable disable
                    );
                    __builder.CloseElement();
                    __builder.AddMarkupContent(182, "\r\n                                ");
                    __builder.OpenElement(183, "div");
                    __builder.AddAttribute(184, "class", "lib-folder-main");
                        __builder.OpenElement(185, "div");
                        __builder.AddAttribute(186, "class", "lib-folder-name");
                            __builder.OpenElement(187, "strong");
                            // The tooltip prefers where the disk was actually found over its
                            // stored path. A disk that moved to another drive shows its current
                            // place.
                            __builder.AddAttribute(188, "title", 
#nullable restore
#line 233 "Pages/Backup.razor"
                                                 status.FoundAt ?? status.Disk.Path

#line default
#line hidden
#nullable disable
                            );
                            __builder.AddContent(189, 
#nullable restore
#line 232 "Pages/Backup.razor"
                                          status.Disk.Label

#line default
#line hidden
#nullable disable
                            );
                            __builder.CloseElement();
#nullable restore
#line 234 "Pages/Backup.razor"
                             // The drive letter is only known when connected. It is added after
                             // the label unless the label already contains it, ignoring case, so
                             // it isn't shown twice.
                             if (status.Online)
                            {
                                var letter = Prinotor.Core.Backup.DriveNames.LetterOf(status.FoundAt);

#line default
#line hidden
#nullable disable
#nullable restore
#line 236 "Pages/Backup.razor"
                                 if (letter is not null && !status.Disk.Label.Contains(letter, StringComparison.OrdinalIgnoreCase))
                                {

#line default
#line hidden
#nullable disable
                            __builder.OpenElement(190, "span");
                            __builder.AddAttribute(191, "class", "muted");
                            __builder.AddContent(192, "(");
                            __builder.AddContent(193, 
#nullable restore
#line 238 "Pages/Backup.razor"
                                                       letter

#line default
#line hidden
#nullable disable
                            );
                            __builder.AddContent(194, ")");
                            __builder.CloseElement();
#nullable restore
#line 239 "Pages/Backup.razor"
                                }
                            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 241 "Pages/Backup.razor"
                             if (!status.Online)
                            {

#line default
#line hidden
#nullable disable
                            __builder.AddMarkupContent(195, "<span class=\"badge warn\">Not connected</span>");
#nullable restore
#line 243 "Pages/Backup.razor"
                            }

#line default
#line hidden
#nullable disable
                        __builder.CloseElement();
                        __builder.AddMarkupContent(196, "\r\n                                    ");
                        __builder.OpenElement(197, "div");
                        __builder.AddAttribute(198, "class", "muted small ellipsis-inline");
                        __builder.AddAttribute(199, "title", 
#nullable restore
#line 245 "Pages/Backup.razor"
                                                     status.FoundAt ?? status.Disk.Path

#line default
#line hidden
#nullable disable
                        );
                        __builder.AddContent(200, 
#nullable restore
#line 245 "Pages/Backup.razor"
                                         status.FoundAt ?? status.Disk.Path

#line default
#line hidden
#nullable disable
                        );
                        __builder.CloseElement();
                        __builder.AddMarkupContent(201, "\r\n                                    ");
                        __builder.OpenElement(202, "div");
                        __builder.AddAttribute(203, "class", "muted small");
                        __builder.AddContent(204, 
#nullable restore
#line 247 "Pages/Backup.razor"
                             (usage?.Files ?? 0).ToString("N0")

#line default
#line hidden
#nullable disable
                        );
                        __builder.AddMarkupContent(205, " files · ");
                        __builder.AddContent(206, 
#nullable restore
#line 247 "Pages/Backup.razor"
                                                                               Format.Size(usage?.Bytes ?? 0)

#line default
#line hidden
#nullable disable
                        );
#nullable restore
#line 248 "Pages/Backup.razor"
                                 // Free space shows only for a connected disk whose status has a
                                 // FreeBytes value.
                                 if (status is { Online: true, FreeBytes: { } free })
                                {

#line default
#line hidden
#nullable disable
                            __builder.OpenElement(207, "span");
                            __builder.AddMarkupContent(208, " · ");
                            __builder.AddContent(209, 
#nullable restore
#line 250 "Pages/Backup.razor"
                                                       Format.Size(free)

#line default
#line hidden
#nullable disable
                            );
                            __builder.AddContent(210, " free");
                            __builder.CloseElement();
#nullable restore
#line 251 "Pages/Backup.razor"
                                }

#line default
#line hidden
#nullable disable
                        __builder.CloseElement();
                    __builder.CloseElement();
                __builder.CloseElement();
#nullable restore
#line 255 "Pages/Backup.razor"
                        }

#line default
#line hidden
#nullable disable
                __builder.CloseElement();
#nullable restore
#line 257 "Pages/Backup.razor"
                }

#line default
#line hidden
#nullable disable
                __builder.CloseElement();
#nullable restore
#line 259 "Pages/Backup.razor"
            }

#line default
#line hidden
#nullable disable
#nullable restore
#line 261 "Pages/Backup.razor"
             // With no sets the grid holds only this starter card. It calls NewBackup, which the
             // license never blocks while the count is 0.
             if (_sets.Count == 0)
            {

#line default
#line hidden
#nullable disable
                __builder.OpenElement(211, "button");
                __builder.AddAttribute(212, "class", "lib-card lib-new");
                __builder.AddAttribute(213, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 263 "Pages/Backup.razor"
                                 NewBackup

#line default
#line hidden
#nullable disable
                ));
                    __builder.OpenElement(214, "span");
                    __builder.AddAttribute(215, "class", "lib-icon");
                        __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(216);
                        __builder.AddComponentParameter(217, "Name", "plus");
                        __builder.AddComponentParameter(218, "Size", 22);
                        __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(219, "\r\n                ");
                    __builder.AddMarkupContent(220, "<strong>Set up your first backup</strong>\r\n                ");
                    __builder.AddMarkupContent(221, "<span class=\"muted small\">Pick what to copy and which drives to keep it on. A short wizard walks you through it.</span>");
                __builder.CloseElement();
#nullable restore
#line 266 "Pages/Backup.razor"
            }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
        }
#nullable restore
#line 269 "Pages/Backup.razor"
        if (_removal is { } rm)
        {

#line default
#line hidden
#nullable disable
        __builder.OpenElement(222, "div");
        __builder.AddAttribute(223, "class", "modal-backdrop");
        // A click on the backdrop closes the dialog. The dialog body below stops click
        // propagation, so clicks inside it don't reach this handler.
        __builder.AddAttribute(224, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 270 "Pages/Backup.razor"
                                    () => _removal = null

#line default
#line hidden
#nullable disable
        ));
            __builder.OpenElement(225, "div");
            __builder.AddAttribute(226, "class", "modal bk-remove-dialog");
            Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 227, "onclick", true);
            __builder.AddAttribute(228, "role", "alertdialog");
            __builder.AddAttribute(229, "aria-label", 
#nullable restore
#line 272 "Pages/Backup.razor"
                                                     rm.Title

#line default
#line hidden
#nullable disable
            );
                __builder.OpenElement(230, "div");
                __builder.AddAttribute(231, "class", "modal-head");
                    __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(232);
                    __builder.AddComponentParameter(233, "Name", "trash");
                    __builder.AddComponentParameter(234, "Size", 18);
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(235, "\r\n                ");
                    __builder.OpenElement(236, "strong");
                    __builder.AddContent(237, 
#nullable restore
#line 275 "Pages/Backup.razor"
                       rm.Title

#line default
#line hidden
#nullable disable
                    );
                    __builder.CloseElement();
                    __builder.AddMarkupContent(238, "\r\n                <span class=\"spacer\"></span>\r\n                ");
                    __builder.OpenElement(239, "button");
                    __builder.AddAttribute(240, "class", "icon-btn");
                    __builder.AddAttribute(241, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 277 "Pages/Backup.razor"
                                               () => _removal = null

#line default
#line hidden
#nullable disable
                    ));
                        __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(242);
                        __builder.AddComponentParameter(243, "Name", "x");
                        __builder.CloseComponent();
                    __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(244, "\r\n            ");
                __builder.OpenElement(245, "div");
                __builder.AddAttribute(246, "class", "bk-dialog-body");
                    __builder.OpenElement(247, "p");
                    __builder.AddContent(248, "This deletes Prinotor\'s backup files from ");
                    __builder.AddContent(249, 
#nullable restore
#line 280 "Pages/Backup.razor"
                        rm.Disks.Count == 1 ? "this disk" : "these disks"

#line default
#line hidden
#nullable disable
                    );
                    __builder.AddContent(250, ". Your libraries aren\'t touched.");
                    __builder.CloseElement();
#nullable restore
#line 281 "Pages/Backup.razor"
                    // Each listed disk says whether its files go now (connected) or wait until it
                    // is next plugged in, so the user sees the split before confirming.
                    if (rm.Disks.Count > 0)
                    {

#line default
#line hidden
#nullable disable
                    __builder.OpenElement(251, "ul");
                    __builder.AddAttribute(252, "class", "checks");
#nullable restore
#line 283 "Pages/Backup.razor"
                         foreach (var d in rm.Disks)
                        {
                            var usage = _usage.GetValueOrDefault(d.Disk.Id);

#line default
#line hidden
#nullable disable
                    __builder.OpenElement(253, "li");
                    __builder.AddAttribute(254, "class", d.Online ? "bad" : "warn");
                        __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(255);
                        __builder.AddComponentParameter(256, "Name", 
#nullable restore
#line 285 "Pages/Backup.razor"
                                                              d.Online ? "trash" : "alert"

#line default
#line hidden
#nullable disable
                        );
                        __builder.AddComponentParameter(257, "Size", 14);
                        __builder.CloseComponent();
                        __builder.AddMarkupContent(258, "\r\n                                ");
                        __builder.OpenElement(259, "strong");
                        __builder.AddContent(260, 
#nullable restore
#line 286 "Pages/Backup.razor"
                                       d.Disk.Label

#line default
#line hidden
#nullable disable
                        );
                        __builder.CloseElement();
                        __builder.AddMarkupContent(261, "\r\n                                ");
                        __builder.OpenElement(262, "span");
                        __builder.AddAttribute(263, "class", "muted");
                        __builder.AddContent(264, 
#nullable restore
#line 287 "Pages/Backup.razor"
                                        (usage?.Files ?? 0).ToString("N0")

#line default
#line hidden
#nullable disable
                        );
                        __builder.AddMarkupContent(265, " files · ");
                        __builder.AddContent(266, 
#nullable restore
#line 287 "Pages/Backup.razor"
                                                                              Format.Size(usage?.Bytes ?? 0)

#line default
#line hidden
#nullable disable
                        );
                        __builder.AddMarkupContent(267, " ·\r\n                                    ");
                        __builder.AddContent(268, 
#nullable restore
#line 288 "Pages/Backup.razor"
                                   d.Online ? "deleted now" : "not plugged in: deleted when you next connect it (Prinotor asks first)"

#line default
#line hidden
#nullable disable
                        );
                    __builder.CloseElement();
                    __builder.CloseElement();
#nullable restore
#line 290 "Pages/Backup.razor"
                        }

#line default
#line hidden
#nullable disable
                    __builder.CloseElement();
#nullable restore
#line 291 "Pages/Backup.razor"
                    }

#line default
#line hidden
#nullable disable
#nullable restore
#line 292 "Pages/Backup.razor"
                    // Disk is set only by AskRemoveDisk. The note about the set becoming
                    // incomplete therefore appears only when one disk is removed from a set that
                    // is kept.
                    if (rm.Disk is not null)
                    {

#line default
#line hidden
#nullable disable
                    __builder.OpenElement(269, "p");
                    __builder.AddAttribute(270, "class", "muted small");
                    __builder.AddContent(271, "\"");
                    __builder.AddContent(272, 
#nullable restore
#line 294 "Pages/Backup.razor"
                                      rm.SetName

#line default
#line hidden
#nullable disable
                    );
                    __builder.AddContent(273, "\" will be marked incomplete until its next run copies these files to its other disks.");
                    __builder.CloseElement();
#nullable restore
#line 295 "Pages/Backup.razor"
                    }

#line default
#line hidden
#nullable disable
                    __builder.OpenElement(274, "label");
                    __builder.AddAttribute(275, "class", "bk-confirm");
                        __builder.OpenElement(276, "span");
                        __builder.AddContent(277, "Type ");
                        __builder.OpenElement(278, "strong");
                        __builder.AddContent(279, 
#nullable restore
#line 297 "Pages/Backup.razor"
                                     rm.Name

#line default
#line hidden
#nullable disable
                        );
                        __builder.CloseElement();
                        __builder.AddContent(280, " to confirm");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(281, "\r\n                    ");
                        __builder.OpenElement(282, "input");
                        __builder.AddAttribute(283, "autofocus");
                        __builder.AddAttribute(284, "aria-label", "Type the name to confirm");
                        __builder.AddAttribute(285, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
#nullable restore
#line 298 "Pages/Backup.razor"
                                   _removeTyped

#line default
#line hidden
#nullable disable
                        ));
                        // Binds on every keystroke rather than on change, so the confirm button's
                        // enabled state follows the text as it is typed.
                        __builder.AddAttribute(286, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _removeTyped = __value, _removeTyped));
                        __builder.SetUpdatesAttributeName("value");
                        __builder.CloseElement();
                    __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(287, "\r\n            ");
                __builder.OpenElement(288, "div");
                __builder.AddAttribute(289, "class", "modal-foot");
                    __builder.OpenElement(290, "button");
                    __builder.AddAttribute(291, "class", "btn");
                    __builder.AddAttribute(292, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 301 "Pages/Backup.razor"
                                               () => _removal = null

#line default
#line hidden
#nullable disable
                    ));
                    __builder.AddContent(293, "Cancel");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(294, "\r\n                <span class=\"spacer\"></span>\r\n                ");
                    __builder.OpenElement(295, "button");
                    __builder.AddAttribute(296, "class", "btn bk-danger solid");
                    // Enabled only when the trimmed text equals rm.Name ignoring case and no job
                    // is running. For example, with name "Backup 1", typing " backup 1 " enables
                    // it.
                    __builder.AddAttribute(297, "disabled", !string.Equals(_removeTyped.Trim(), 
#nullable restore
#line 304 "Pages/Backup.razor"
                                                                                rm.Name

#line default
#line hidden
#nullable disable
                    , StringComparison.OrdinalIgnoreCase) || Jobs.IsBusy);
                    __builder.AddAttribute(298, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 304 "Pages/Backup.razor"
                                                                                                                                          ConfirmRemove

#line default
#line hidden
#nullable disable
                    ));
                        __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(299);
                        __builder.AddComponentParameter(300, "Name", "trash");
                        __builder.AddComponentParameter(301, "Size", 14);
                        __builder.CloseComponent();
                        __builder.AddContent(302, " ");
                        __builder.AddContent(303, 
#nullable restore
#line 304 "Pages/Backup.razor"
                                                                                                                                                              rm.Button

#line default
#line hidden
#nullable disable
                    );
                    __builder.CloseElement();
                __builder.CloseElement();
            __builder.CloseElement();
        __builder.CloseElement();
        }
    }
    }

    /// <summary>
    /// Returns the same CSS variable for every index. The index is taken but has no effect on the
    /// result.
    /// </summary>
    private static string Color(int i) => "var(--page-c)";

    /// <summary>
    /// The job handler is attached before the first load, so a job ending during that load still
    /// triggers a reload. Dispose detaches it.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Jobs.Changed += OnJobChanged;
        // One-time: adopt a pre-sets (v6) single backup, or its old absolute target, before anything reads the sets.
        Sets.EnsureMigrated(Db.Catalog.GetSetting("backup.target"));
        await LoadAsync();
    }

    /// <summary>
    /// Rebuilds every field the page renders from. It can run many times, on first load, after the
    /// wizard, after a job and on root changes. The sets list read first is the one used for
    /// status, incomplete flags and drift, so all of them describe the same sets.
    /// </summary>
    private async Task LoadAsync()
    {
        var sets = Db.Catalog.GetBackupSets();
        var pending = Sets.PendingDeletes();
        // Disk status and pending-delete lookups touch the drives, so they run off the render thread.
        var (results, locations) = await ViewerScope.Run(() => (
            sets.Select(s => (s, Sets.Status(s))).ToList(),
            pending.Select(p => (p, Sets.Locate(p))).ToList()
        )).ConfigureAwait(true);
        // Fields are assigned only after the awaited probe. ConfigureAwait(true) resumes on the
        // component's context, so these writes happen where rendering reads them.
        _sets = results;
        _pending = locations;
        // ToDictionary throws if the catalog returns two usage rows for the same disk id.
        _usage = Db.Catalog.GetBackupDiskUsage().ToDictionary(u => u.DiskId);
        _runs = Db.Catalog.GetBackupRuns(50);
        // Each set's incomplete state lives in its own setting, named by IncompleteKey. Only
        // non-null values are kept, so an absent key means the set is complete.
        _incomplete = sets.Select(s => (s.Id, Db.Catalog.GetSetting(MultiDiskBackup.IncompleteKey(s.Id))))
                          .Where(x => x.Item2 is not null).ToDictionary(x => x.Id, x => x.Item2!);
        // What's changed since the last backup finished, so an out-of-date set can say so and offer a run.
        var roots = Components.Shared.BackupUi.Libraries(Roots.Roots.Values);
        // Drift runs off the render thread like the status probe, because it compares the set
        // against the current libraries on disk.
        _drift = await ViewerScope.Run(() => sets.ToDictionary(
            s => s.Id, s => Sets.Drift(s, roots))).ConfigureAwait(true);
        _safetyVersion++;   // fresh numbers for the card, nothing else
    }

    /// <summary>
    /// FindIndex gives -1 for an unknown set, and Math.Max turns that into 0. This is harmless only
    /// because Color ignores the index.
    /// </summary>
    private int IndexOf(BackupSet set) => Math.Max(0, _sets.FindIndex(x => x.Set.Id == set.Id));

    /// <summary>
    /// The Changed event may be raised off the renderer's thread. InvokeAsync moves the work onto
    /// the component's dispatcher before any fields are touched.
    /// </summary>
    private void OnJobChanged()
    {
        InvokeAsync(async () =>
        {
            // A scan or backup has finished: its progress card is gone, so the list should say so now.
            if (_wasBusy && !Jobs.IsBusy)
            {
                await LoadAsync();
            }
            // Recorded after the reload, so the next event compares against the state this event
            // saw.
            _wasBusy = Jobs.IsBusy;
            StateHasChanged();
        });
    }

    /// <summary>
    /// When the library roots change, the card labels and drift both depend on them, so a full
    /// reload follows.
    /// </summary>
    protected override Task OnRootsChangedAsync() => LoadAsync();

    /// <summary>
    /// Starts at count + 1 and steps past names already taken, ignoring case. For example, with
    /// "Backup 1" and "backup 3" the count is 2, so it tries 3 (taken) and returns "Backup 4".
    /// </summary>
    private string NextName()
    {
        var taken = _sets.Select(s => s.Set.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var number = _sets.Count + 1;
        while (taken.Contains($"Backup {number}"))
        {
            number++;
        }
        return $"Backup {number}";
    }

    /// <summary>
    /// Starting a new set is free only while none exist. With one or more sets it needs the
    /// MoreBackups feature, or the upgrade prompt opens and the wizard stays closed.
    /// </summary>
    private void NewBackup()
    {
        // Tied to the backup set tier: a free install has one.
        if (_sets.Count >= 1 && !License.Has(Feature.MoreBackups))
        {
            PremiumUi.Open(Feature.MoreBackups);
            return;
        }

        var color = Color(_sets.Count);
        _wizarding = true;
        // A null set tells the wizard it is creating rather than editing.
        _wizardSet = null;
        _wizardColor = color;
        _wizardStep = 1;
    }

    /// <summary>
    /// Shared by the card's Edit, Add-a-disk and Back-up-now buttons and by the safety card. Only
    /// the step differs, 1 for editing and 3 for running.
    /// </summary>
    private void OpenWizard(BackupSet set, int index, int step = 1)
    {
        var color = Color(index);
        _wizarding = true;
        _wizardSet = set;
        _wizardColor = color;
        _wizardStep = step;
    }

    /// <summary>
    /// Reloads after closing, since the wizard may have added, changed or run a set.
    /// </summary>
    private async Task CloseWizard()
    {
        _wizarding = false;
        _wizardSet = null;
        await LoadAsync();
    }

    /// <summary>
    /// For a whole set the name to type is the set's name. Disk stays null, which makes
    /// ConfirmRemove delete the set, and the dialog lists all of its disks.
    /// </summary>
    private void AskRemoveSet(BackupSet set, IReadOnlyList<BackupDiskStatus> disks)
    {
        _removeTyped = "";
        _removal = new Removal(
            $"Delete the backup \"{set.Name}\"?",
            set.Name,
            "Delete backup and its files",
            set.Name, set, null, disks);
    }

    /// <summary>
    /// For one disk the name to type is the disk's label. Usage is reread first, so the dialog's
    /// file and byte counts come from the catalog now rather than from the last load.
    /// </summary>
    private void AskRemoveDisk(BackupSet set, BackupDiskStatus disk)
    {
        _removeTyped = "";
        _usage = Db.Catalog.GetBackupDiskUsage().ToDictionary(u => u.DiskId);
        _removal = new Removal(
            $"Remove the disk \"{disk.Disk.Label}\" from \"{set.Name}\"?",
            disk.Disk.Label,
            "Remove disk and delete its files",
            set.Name, set, disk.Disk, new[] { disk });
    }

    /// <summary>
    /// The dialog is closed before the job starts, and the captured rm keeps the choice. The
    /// button's disabled state is the only check on the typed name before this runs.
    /// </summary>
    private void ConfirmRemove()
    {
        if (_removal is not { } rm)
        {   return;   }
        _removal = null;

        var what = rm.Disk is null ? $"Deleting {rm.Set.Name}" : $"Removing {rm.Disk.Label}";
        // The work runs synchronously inside the job and returns a completed task. When the job
        // ends, the busy-to-idle change in OnJobChanged reloads the page.
        Jobs.TryStart(what, _ =>
        {
            Jobs.Report("Deleting backup files…");
            // A null Disk deletes the whole set from every disk. Otherwise only that disk is
            // dropped from the set and its files deleted.
            var result = rm.Disk is null
                ? Sets.RemoveSet(rm.Set, deleteFromDisks: true)
                : Sets.RemoveDisk(rm.Set, rm.Disk, deleteFromDisk: true);
            // Disks that weren't plugged in are named, so the user knows their files go later.
            var later = result.Deferred.Count > 0
                ? " " + string.Join(", ", result.Deferred) + " will be cleaned up when plugged in."
                : "";
            Jobs.Report(
                $"Done. Deleted {result.DeletedFiles:N0} backup file(s) ({Format.Size(result.DeletedBytes)}).{later}",
                done: true);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Runs only from the banner of a connected disk. The job deletes by the pending entry's key
    /// and reports the file and byte counts.
    /// </summary>
    private void DeletePending(PendingDelete pending)
    {
        Jobs.TryStart($"Cleaning {pending.Label}", _ =>
        {
            Jobs.Report("Deleting old backup files…");
            var (files, bytes) = Sets.DeletePending(pending.Key);
            Jobs.Report($"Deleted {files:N0} old backup file(s) ({Format.Size(bytes)}) from {pending.Label}.", done: true);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Drops the waiting entry without a job, then reloads so its banner disappears at once.
    /// </summary>
    private async Task ForgetPending(PendingDelete pending)
    {
        Sets.ForgetPending(pending.Key);
        await LoadAsync();
    }

    /// <summary>
    /// Detaching here stops the Changed event from holding a reference to this page and running its
    /// handler after the page has closed.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        Jobs.Changed -= OnJobChanged;
    }

    /// <summary>
    /// Everything the confirmation dialog needs. Name is the text the user must type, Button is the
    /// confirm label and SetName is used in the incomplete note. A null Disk means the whole set is
    /// being deleted, and Disks lists the rows shown with their usage.
    /// </summary>
    private sealed record Removal(
        string Title, string Name, string Button, string SetName,
        BackupSet Set, BackupDisk? Disk, IReadOnlyList<BackupDiskStatus> Disks);
}
