/*
 * Lets the user scan a connected phone for new photos and videos and import them into a chosen
 * library root, under an optional base folder. Scans and imports run as background jobs through
 * Jobs.TryStart. Their results are marshalled back with InvokeAsync and kept per device id. The
 * chosen root and folder persist under the "phoneimport" preference key. Service and job change
 * events are subscribed on init and unsubscribed on dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prinotor.Core.Model;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Premium.Phones;

public partial class PhoneImportView : RootAwarePage
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private UiPrefs Prefs { get; set; } = null!;
    [Inject] private PhoneImportService Phones { get; set; } = null!;

    /// <summary>
    /// Keyed by device id; after a scan, ScanAsync leaves a device in at most one of _scans and
    /// _locked.
    /// </summary>
    private readonly Dictionary<string, PhoneScan> _scans = new();
    private readonly Dictionary<string, PhoneImportReport> _reports = new();
    private readonly HashSet<string> _locked = new();
    private long _rootId;
    private string _baseFolder = "";

    private static readonly string[] PhoneJobs = { "Reading the phone", "Importing from the phone" };

    private IReadOnlyList<LibraryRoot> Destinations => Phones.Destinations();

    protected override void OnInitialized()
    {
        base.OnInitialized();
        Phones.Changed += OnPhones;
        Jobs.Changed += OnJob;
        // A saved root is reused only if it is still among Destinations; otherwise the first
        // destination is used, or 0 when there is none.
        var s = Prefs.Load<Saved?>("phoneimport", null);
        _baseFolder = s?.Folder ?? "";
        _rootId = s != null && Destinations.Any(r => r.Id == s.Root)
            ? s.Root
            : Destinations.FirstOrDefault()?.Id ?? 0;
    }

    /// <summary>
    /// Events may fire off the render context, so the re-render is marshalled through InvokeAsync
    /// and its task discarded.
    /// </summary>
    private void OnPhones() => _ = InvokeAsync(StateHasChanged);
    private void OnJob() => _ = InvokeAsync(StateHasChanged);
    private async Task RefreshAsync() => await Phones.RefreshAsync();

    private void OnRoot(ChangeEventArgs e)
    {
        // An unparsable value leaves _rootId unchanged, but the prefs are still saved.
        if (long.TryParse(e.Value?.ToString(), out var id)) _rootId = id;
        SavePrefs();
    }

    private void SavePrefs() => Prefs.Save("phoneimport",
        new Saved(_rootId, _baseFolder.Trim()));

    private sealed record Saved(long Root, string Folder);

    /// <summary>One example file's destination, shown so the user knows where things are going.</summary>
    private string Example(PhoneScan scan)
    {
        var root = Destinations.FirstOrDefault(r => r.Id == _rootId)?.Label ?? "";
        // Assumes scan.New has at least one item; an empty list throws here.
        var sample = scan.New[0];
        // Plans the sample alone against an empty set of existing names, and the backslashes are
        // shown as separators, e.g. "a\b" becomes "a › b".
        var folders = PhoneImport.Plan(new[] { sample }, new HashSet<string>(), _baseFolder);
        var rel = folders[0].Folder;
        return $"{root} › {rel.Replace("\\", " › ")} › {sample.Name}";
    }

    private void ScanAsync(PhoneDevice d)
    {
        // Drops the last import report so the new scan result is not shown beside it.
        _reports.Remove(d.Id);
        Jobs.TryStart("Reading the phone", async ct =>
        {
            Jobs.Report($"Reading the {d.Noun}'s photos and videos…", null, false);
            var scan = await Phones.ScanAsync(d, n =>
                Jobs.Report($"Reading the {d.Noun}'s photos and videos: {n:N0} found so far…", null, false), ct);
            await InvokeAsync(() =>
            {
                // A null scan means the device is visible but unreadable, so it is marked locked
                // rather than given an empty scan.
                if (scan == null)
                {
                    // Windows can see the phone but has nothing for Prinotor: the device either isn't
                    // switched to file transfer (Android) or hasn't let this computer in (its Trust prompt).
                    _locked.Add(d.Id);
                    _scans.Remove(d.Id);
                }
                else
                {
                    _locked.Remove(d.Id);
                    _scans[d.Id] = scan;
                }
                StateHasChanged();
            });
            // The final true flags the job as finished, with a hint for the locked case.
            Jobs.Report(scan != null
                ? $"{scan.New.Count:N0} new photo(s) and video(s) on the {d.Noun}."
                : d.IsIPhone
                    ? "Unlock the iPhone and tap Trust, then look again."
                    : "Unlock the phone and choose File transfer in its USB notification, then look again.",
                null, true);
        });
    }

    private void ImportAsync(PhoneDevice d, PhoneScan scan)
    {
        var root = Destinations.FirstOrDefault(r => r.Id == _rootId);
        // With no valid root selected, nothing is started.
        if (root == null) return;
        SavePrefs();

        // Values are captured before the job starts, so edits made in the UI during the import
        // don't affect it.
        var baseFolder = _baseFolder.Trim();
        var items = scan.New;
        // The byte total drives the progress fraction; e.g. 50 of 200 bytes done gives 0.25, and a
        // zero total reports no fraction.
        var total = items.Sum(i => i.Size);

        Jobs.TryStart("Importing from the phone", async ct =>
        {
            var report = await Phones.ImportAsync(d, items, root, baseFolder,
                (i, n, name, done) => Jobs.Report(
                    n == 0 ? "…" :
                    $"Importing {Math.Min(i + 1, n):N0} of {n:N0} · {name} · {Format.Size(done)} of {Format.Size(total)}",
                    total > 0 ? (double)done / total : null, false),
                ct);

            await InvokeAsync(() =>
            {
                // The report replaces the scan, so the device shows the import outcome instead of
                // the list of new items.
                _reports[d.Id] = report;
                _scans.Remove(d.Id);
                StateHasChanged();
            });
            Jobs.Report($"Imported {report.Imported:N0} from the {d.Noun}" +
                        $"{(report.Problems.Count > 0 ? $", {report.Problems.Count} not imported" : "")}.",
                null, true);
        });
    }

    private async Task ForgetAsync(PhoneDevice d)
    {
        // If the browser confirm is declined, nothing is forgotten or cleared.
        if (!await JS.InvokeAsync<bool>("confirm",
                "Forget what was imported from this " + d.Noun + "? Everything on it then shows as new " +
                "again (files already in your library aren't touched; ones with the same name and size are skipped)."))
            return;
        Phones.ForgetImported(d);
        _scans.Remove(d.Id);
        _reports.Remove(d.Id);
    }

    public override void Dispose()
    {
        // Unhooking the handlers stops the services from re-rendering a disposed component.
        base.Dispose();
        Phones.Changed -= OnPhones;
        Jobs.Changed -= OnJob;
    }
}
