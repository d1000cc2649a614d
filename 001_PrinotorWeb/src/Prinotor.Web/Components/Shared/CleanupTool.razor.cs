using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// Finds files you probably don't need (<see cref="CleanupService"/>) and deletes
/// the ticked ones, so they land in Recently deleted. The work runs as a background
/// job (<see cref="JobProgress"/> shows it), so the page stays usable.
/// </summary>
public partial class CleanupTool : RootAwarePage
{
    [Inject] ViewerState Viewer { get; set; } = null!;
    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] ToolsState S { get; set; } = null!;
    [Inject] DeleteService Deleter { get; set; } = null!;
    [Inject] CleanupService Cleanup { get; set; } = null!;

    private const int PageSize = 60;
    private readonly HashSet<CleanupKind> _expanded = [];
    private bool _flashBad;
    private string? _flash;

    // The filter bar's rows for the cleanup list, memoised by path so that
    // rebuilding the view on every render stays cheap.
    private List<CleanupItem>? _itemsFor;
    private List<FilterItem> _items = [];
    private readonly Dictionary<string, FilterItem> _itemCache = new(StringComparer.OrdinalIgnoreCase);
    public const string DeleteJob = "Cleaning up";

    private static readonly string[] CleanupJobs = ["Looking for files to clean up", DeleteJob];

    protected override void OnInitialized()
    {
        base.OnInitialized();
        Jobs.Changed += OnJob;
        Deleter.Deleted += OnDeleted;
    }

    /// <summary>
    /// Job events can arrive on any thread, so the re-render is marshalled through InvokeAsync.
    /// </summary>
    void OnJob() => InvokeAsync(StateHasChanged);

    /// <summary>Keep the list honest when a file is deleted elsewhere.</summary>
    void OnDeleted(IReadOnlyCollection<long> ids) => InvokeAsync(() =>
    {
        S.Cleanup?.RemoveAll(i => i.File is { } f && ids.Contains(f.Id));
        StateHasChanged();
    });

    /// <summary>What's picked to delete right now: only what's showing, so a
    /// narrowed filter never deletes files you can no longer see.</summary>
    private List<CleanupItem> Picked() => S.Cleanup?.Where(i => S.PickedCleanup.Contains(i.Path) && S.CleanupFilter.Matches(Item(i))).ToList() ?? [];

    /// <summary>The cleanup list narrowed by the filter bar, for display.</summary>
    private List<CleanupItem> Shown => S.Cleanup?.Where(i => S.CleanupFilter.Matches(Item(i))).ToList() ?? [];

    /// <summary>The cleanup list as the filter bar's rows, rebuilt only when the list is replaced.</summary>
    private List<FilterItem> CleanupItems
    {
        get
        {
            // Only a new list, as Find assigns, triggers a rebuild. RemoveAll edits the same list
            // in place, so it keeps the cached rows.
            if (!ReferenceEquals(_itemsFor, S.Cleanup))
            {
                _itemsFor = S.Cleanup;
                _items = S.Cleanup?.Select(Item).ToList() ?? [];
            }
            return _items;
        }
    }

    /// <summary>One cleanup item as a filter row: memoised, and read from disk only
    /// when it has no indexed file behind it.</summary>
    private FilterItem Item(CleanupItem i)
    {
        if (_itemCache.TryGetValue(i.Path, out var cached))
            return cached;
        FilterItem item;
        if (i.File is { } file)
            item = FilterItem.Of(file);
        else
        {
            // The longest matching root wins, so a file under nested roots gets the innermost one.
            // The appended backslash stops a root at C:\Photos from matching C:\Photos2\a.jpg.
            var root = Roots.Roots.Values
                .Where(r => i.Path.StartsWith(r.Path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                .MaxBy(r => r.Path.Length);
            DateTime modified;
            // The file may be gone or unreadable. Falling back to now still lets the row be built
            // and filtered.
            try { modified = File.GetLastWriteTimeUtc(i.Path); } catch (Exception) { modified = DateTime.UtcNow; }
            item = new FilterItem(null, root?.Id, i.Name, i.Location, i.Size, modified);
        }
        // Entries are keyed by path, ignoring case, and are never removed, so a path keeps its
        // first row.
        return _itemCache[i.Path] = item;
    }

    /// <summary>Tick or untick one row, clearing the last result note.</summary>
    private void Pick(CleanupItem item, bool on)
    {
        if (on) S.PickedCleanup.Add(item.Path); else S.PickedCleanup.Remove(item.Path);
        _flash = null;
    }

    /// <summary>Opens the picture viewer at the clean-up item you chose, with the
    /// other images of its group to step through.</summary>
    private void Look(CleanupItem item, List<CleanupItem> group)
    {
        var images = group.Select(g => g.File).OfType<MediaFile>().Where(f => f.Kind == MediaKind.Photo).ToList();
        if (item.File is { } file) Viewer.Open(images, file);
    }

    private void PickGroup(List<CleanupItem> group, bool on)
    {
        foreach (var i in group) Pick(i, on);
    }

    /// <summary>Finds the files to clean up and ticks those picked by default.
    /// Runs as a background job so this page stays usable while it scans.</summary>
    private void Find()
    {
        _flash = null;
        _expanded.Clear();
        Jobs.TryStart("Looking for files to clean up", ct =>
        {
            var found = Cleanup.Find(msg => Jobs.Report(msg), ct);
            S.Cleanup = found;
            S.PickedCleanup = new HashSet<string>(
                found.Where(i => CleanupService.PickedByDefault(i.Kind)).Select(i => i.Path),
                StringComparer.OrdinalIgnoreCase);
            Jobs.Report(found.Count == 0 ? "Nothing to clean up."
                : $"{found.Count:N0} file(s) you probably don't need: {Format.Size(found.Sum(i => i.Size))}.", done: true);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Moves the ticked files to Recently deleted — as a background job, so this
    /// page stays open and keeps showing live progress.
    /// </summary>
    private async Task DeleteAsync()
    {
        // The rows to delete are fixed here, before the prompt. The job deletes exactly the files
        // counted in the confirmation.
        var items = Picked();
        if (items.Count == 0) return;
        var confirm = await JS.InvokeAsync<bool>("confirm",
            $"Delete {items.Count:N0} file(s) ({Format.Size(items.Sum(i => i.Size))})?\n\nThey go to Recently deleted (in Settings), so you can restore them.");
        if (!confirm) return;
        _flash = null;
        var started = Jobs.TryStart(DeleteJob, ct =>
        {
            var outcome = Cleanup.Delete(items, (i, n, name) =>
                Jobs.Report($"Moving to Recently deleted: {i + 1:N0} of {n:N0} · {name}", n > 0 ? (double)i / n : null), ct);
            // Rows are dropped by whether the file still exists, not by the outcome. Files that
            // were already missing leave the list too.
            var gone = items.Where(i => !File.Exists(i.Path)).Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var message = (outcome.Cancelled ? "Stopped. " : "") + (outcome.Deleted > 0
                ? $"Deleted {outcome.Deleted:N0} file(s) ({Format.Size(outcome.Freed)}). They're in Settings › Recently deleted if you need them back; empty it there to get the space back now."
                : "Nothing was deleted.") + (outcome.Problems.Count > 0 ? $" {outcome.Problems.Count:N0} not deleted: {string.Join("; ", outcome.Problems.Take(3))}" : "");
            // The job runs off the render thread, so list and flash changes go through
            // InvokeAsync.
            InvokeAsync(() =>
            {
                S.Cleanup?.RemoveAll(i => gone.Contains(i.Path));
                S.PickedCleanup.ExceptWith(gone);
                _flash = message;
                // A cancelled run that deleted nothing is also marked bad.
                _flashBad = outcome.Problems.Count > 0 || outcome.Deleted == 0;
                StateHasChanged();
            });
            Jobs.Report(message, done: true);
            return Task.CompletedTask;
        });
        // TryStart returns false when a job is already running, and then nothing is deleted.
        if (!started) { _flash = "Another job is running. Wait for it to finish, then press Delete again."; _flashBad = true; }
    }

    public override void Dispose()
    {
        base.Dispose();
        // Unsubscribing stops the services from keeping this disposed component alive or
        // re-rendering it.
        Jobs.Changed -= OnJob;
        Deleter.Deleted -= OnDeleted;
    }
}
