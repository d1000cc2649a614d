/*
 * Shows the owner what sits in Recently deleted and lets them search, select, restore, delete for
 * good, empty everything, or change how long items are kept. BuildRenderTree draws the page by
 * hand from a few fields: the _items snapshot from the RecentlyDeleted service, the _picked ids,
 * the _query text, and a status message in _flash. The snapshot is loaded when the page starts and
 * again whenever the service raises Changed, and Dispose removes that handler. Each action passes
 * its service calls to ViewerScope.Run with _busy set. Afterwards it clears the selection,
 * reloads, and writes a status message whose style _bad picks. Non-owners see only the header and
 * a notice.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Profiles;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Pages;

/// <summary>
/// Both routes open the same page.
/// </summary>
[Route("/settings/deleted")]
[Route("/recently-deleted")]
public class RecentlyDeletedPage : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ProfileSession Who { get; set; } = default!;
    [Inject] private RecentlyDeleted Deleted { get; set; } = default!;

    /// <summary>
    /// Starts empty so the counts read zero until Load swaps in the service's list; it is always
    /// replaced whole, never edited in place.
    /// </summary>
    private IReadOnlyList<DeletedItem> _items = Array.Empty<DeletedItem>();
    /// <summary>
    /// Ids of selected items; Load trims it to ids still present, so picks of items removed
    /// elsewhere don't linger.
    /// </summary>
    private readonly HashSet<long> _picked = new();
    private string _query = "";
    /// <summary>
    /// Null means no status callout is drawn; _bad switches the callout between the warn and ok
    /// styles and icons.
    /// </summary>
    private string? _flash;
    private bool _bad;
    private bool _busy;

    /// <summary>
    /// Sequence numbers are fixed per call site, so every grid item reuses the same numbers and
    /// SetKey(it.Id) is what lets the diff match items across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(2, "Recently deleted · Settings · Prinotor")));
        b.CloseComponent();
        b.AddMarkupContent(3, "\n\n");
        b.OpenComponent<SettingsTabs>(4);
        b.AddComponentParameter(5, "Active", "deleted");
        b.CloseComponent();
        b.AddMarkupContent(6, "\n\n");

        b.OpenElement(7, "header");
        b.AddAttribute(8, "class", "page-head");
        b.OpenElement(9, "div");
        b.AddMarkupContent(10, "<h1>Recently deleted</h1>\n        ");
        b.OpenElement(11, "span");
        b.AddAttribute(12, "class", "muted small");
        b.AddContent(13, "What you delete in Prinotor waits here for ");
        b.AddContent(14, Deleted.KeepText);
        b.AddContent(15, " before it's gone for good. Restore puts it back where it was, with its tags, notes and albums.");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // The header is drawn for everyone, then the return stops non-owners before any item, size
        // or action is emitted.
        if (!Who.IsOwner)
        {
            b.AddMarkupContent(16, "<div class=\"callout\">Only the owner can see Recently deleted.</div>");
            return;
        }

        b.OpenElement(17, "section");
        b.AddAttribute(18, "class", "card rd-summary");
        b.OpenElement(19, "div");
        b.AddAttribute(20, "class", "rd-total");
        b.OpenElement(21, "span");
        b.AddAttribute(22, "class", "rd-total-icon");
        // AddIcon uses three numbers, seq to seq+2, so the next free one is three higher: 23 takes
        // 23–25 and the following call starts at 26.
        AddIcon(b, 23, "trash", 24);
        b.CloseElement();
        b.AddMarkupContent(26, "\n        ");
        b.OpenElement(27, "div");
        b.OpenElement(28, "strong");
        // N0 adds the current culture's group separators, so 1 gives "1 item" and 1234 gives
        // "1,234 items".
        b.AddContent(29, _items.Count == 0 ? "Nothing here" : $"{_items.Count:N0} item{(_items.Count == 1 ? "" : "s")}");
        b.CloseElement();
        b.AddMarkupContent(30, "\n            ");
        b.OpenElement(31, "span");
        b.AddAttribute(32, "class", "muted small");
        b.AddContent(33, _items.Count == 0
            ? "Deleted files will wait here, safe, in case you change your mind."
            : Format.Size(_items.Sum(i => i.Size)) + " kept safe on your drives");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(34, "\n    ");

        b.OpenElement(35, "div");
        b.AddAttribute(36, "class", "rd-keep");
        b.AddMarkupContent(37, "<span class=\"small\">Keep deleted files for</span>\n        ");
        b.OpenElement(38, "div");
        b.AddAttribute(39, "class", "segmented");
        b.AddAttribute(40, "role", "group");
        b.AddAttribute(41, "aria-label", "Keep deleted files for");
        // Each choice pairs a day count with its label; a C# foreach gives each iteration its own
        // days variable, so every button's lambda passes its own value to SetKey.
        foreach (var (days, label) in RecentlyDeleted.KeepChoices)
        {
            b.OpenElement(42, "button");
            b.AddAttribute(43, "class", Deleted.KeepDays == days ? "active" : "");
            b.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetKeep(days)));
            b.AddContent(45, label);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        if (_items.Count > 0)
        {
            b.OpenElement(46, "button");
            b.AddAttribute(47, "class", "btn danger-hover");
            // A bool true renders the disabled attribute and false leaves it out.
            b.AddAttribute(48, "disabled", _busy);
            b.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EmptyAsync));
            AddIcon(b, 50, "trash", 14);
            b.AddContent(53, " Empty Recently deleted");
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(54, "\n\n");

        b.OpenElement(55, "div");
        b.AddAttribute(56, "class", "callout rd-why small");
        AddIcon(b, 57, "info", 14);
        b.AddMarkupContent(60, "\n    ");
        b.AddMarkupContent(61, "<span>Why not the Windows Recycle Bin? Windows can delete a big video for good without asking when it doesn't fit, empties itself when it's full, and cleanup apps empty it. Here, nothing goes until its time is up or you say so. Your photos never leave their drive: deleting just moves them into a hidden folder on the same drive.</span>");
        b.CloseElement();

        if (_flash != null)
        {
            b.OpenElement(62, "div");
            b.AddAttribute(63, "class", "callout " + (_bad ? "warn" : "ok") + " small");
            b.AddAttribute(64, "role", "status");
            AddIcon(b, 65, _bad ? "alert" : "check", 14);
            b.AddContent(68, " ");
            b.OpenElement(69, "span");
            b.AddContent(70, _flash);
            b.CloseElement();
            b.CloseElement();
        }

        // The status callout above still shows when the list is empty; only the toolbar and grid
        // are skipped.
        if (_items.Count == 0) return;

        b.OpenElement(71, "div");
        b.AddAttribute(72, "class", "toolbar sub rd-tools");
        b.OpenElement(73, "div");
        b.AddAttribute(74, "class", "search grow");
        AddIcon(b, 75, "search", 15);
        b.AddMarkupContent(78, "\n            ");
        b.OpenElement(79, "input");
        b.AddAttribute(80, "type", "search");
        b.AddAttribute(81, "placeholder", "Search deleted files");
        b.AddAttribute(82, "aria-label", "Search deleted files");
        b.AddAttribute(83, "value", BindConverter.FormatValue(_query));
        // The binder writes _query on every keystroke, and SetUpdatesAttributeName marks value as
        // the attribute this event keeps current, so re-renders don't fight the typing.
        b.AddAttribute(84, "oninput", EventCallback.Factory.CreateBinder(this, v => _query = v, _query));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        // The toolbar shows either the selection actions or Select all, never both.
        if (_picked.Count > 0)
        {
            b.OpenElement(85, "span");
            b.AddAttribute(86, "class", "small");
            b.OpenElement(87, "strong");
            b.AddContent(88, _picked.Count);
            b.CloseElement();
            b.AddContent(89, " selected");
            b.CloseElement();
            b.AddMarkupContent(90, "\n            ");

            b.OpenElement(91, "button");
            b.AddAttribute(92, "class", "btn primary small");
            b.AddAttribute(93, "disabled", _busy);
            b.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestorePickedAsync));
            AddIcon(b, 95, "undo", 13);
            b.AddContent(98, " Restore");
            b.CloseElement();
            b.AddMarkupContent(99, "\n            ");

            b.OpenElement(100, "button");
            b.AddAttribute(101, "class", "btn small danger-hover");
            b.AddAttribute(102, "disabled", _busy);
            b.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeletePickedAsync));
            AddIcon(b, 104, "trash", 13);
            b.AddContent(107, " Delete for good");
            b.CloseElement();
            b.AddMarkupContent(108, "\n            ");

            b.OpenElement(109, "button");
            b.AddAttribute(110, "class", "link-btn small");
            // Clear and Select all stay enabled while _busy, unlike the restore and delete
            // buttons.
            b.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _picked.Clear()));
            b.AddContent(112, "Clear");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(113, "button");
            b.AddAttribute(114, "class", "btn small");
            b.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickAll));
            b.AddContent(116, "Select all");
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(117, "div");
        b.AddAttribute(118, "class", "rd-grid");
        // Shown applies the search, but the selection does not: picks hidden by the current query
        // still count and are acted on, because Picked reads from _items.
        foreach (var it in Shown)
        {
            var on = _picked.Contains(it.Id);
            // Days left drives both the text and the warning style below.
            var left = Deleted.DaysLeft(it);
            // When the held file's drive is absent, the thumbnail is skipped, the item's Restore
            // is disabled and a pill explains why; delete for good stays enabled.
            var there = RecentlyDeleted.DriveThere(it.HeldPath);

            b.OpenElement(119, "div");
            b.AddAttribute(120, "class", "rd-item " + (on ? "on" : ""));
            b.SetKey(it.Id);

            b.OpenElement(121, "button");
            b.AddAttribute(122, "class", "rd-thumb");
            b.AddAttribute(123, "title", on ? "Unselect" : "Select");
            b.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(it.Id)));
            // Both operands are plain bools already computed, so & gives the same result as &&.
            if (IsPhoto(it) & there)
            {
                b.OpenElement(125, "img");
                b.AddAttribute(126, "loading", "lazy");
                // A relative URL such as "recently-deleted/42/thumb"; if loading fails, onerror
                // removes the img, leaving the kind icon.
                b.AddAttribute(127, "src", "recently-deleted/" + it.Id + "/thumb");
                b.AddAttribute(128, "alt");
                b.AddAttribute(129, "onerror", "this.remove()");
                b.CloseElement();
            }
            b.OpenElement(130, "span");
            b.AddAttribute(131, "class", "rd-kind");
            AddIcon(b, 132, IconFor(it), 28);
            b.CloseElement();
            b.AddMarkupContent(135, "\n                    ");
            b.OpenElement(136, "span");
            b.AddAttribute(137, "class", "rd-check");
            AddIcon(b, 138, "check", 14);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(141, "\n                ");

            b.OpenElement(142, "div");
            b.AddAttribute(143, "class", "rd-info");
            b.OpenElement(144, "strong");
            b.AddAttribute(145, "class", "ellipsis-inline");
            b.AddAttribute(146, "title", it.Name);
            b.AddContent(147, it.Name);
            b.CloseElement();
            b.AddMarkupContent(148, "\n                    ");
            b.OpenElement(149, "span");
            b.AddAttribute(150, "class", "muted small ellipsis-inline");
            b.AddAttribute(151, "title", it.OriginalPath);
            b.AddContent(152, it.IsFolder ? $"Folder · {it.Files:N0} file(s) · " : "");
            b.AddContent(153, Format.Size(it.Size));
            b.AddMarkupContent(154, " · from ");
            b.AddContent(155, Folder(it));
            b.CloseElement();
            b.AddMarkupContent(156, "\n                    ");
            b.OpenElement(157, "span");
            // Seven or fewer days turns the line to the warning style: 3 shows "3 days left", 1
            // shows "1 day left", 0 shows "goes today".
            b.AddAttribute(158, "class", "small " + (left <= 7 ? "warn-text" : "muted"));
            b.AddContent(159, "Deleted ");
            // Stored in UTC and shown in the viewer's local time as day, short month and
            // four-digit year.
            b.AddContent(160, it.DeletedUtc.ToLocalTime().ToString("d MMM yyyy"));
            b.AddMarkupContent(161, " · ");
            b.AddContent(162, left == 0 ? "goes today" : $"{left} day{(left == 1 ? "" : "s")} left");
            b.CloseElement();
            if (!there)
                b.AddMarkupContent(163, "<span class=\"pill warn small\">Its drive isn't connected</span>");
            b.CloseElement();
            b.AddMarkupContent(164, "\n                ");

            b.OpenElement(165, "div");
            b.AddAttribute(166, "class", "rd-actions");
            b.OpenElement(167, "button");
            b.AddAttribute(168, "class", "btn small primary");
            b.AddAttribute(169, "disabled", _busy || !there);
            // The collection expression wraps the single item in a list, so a row restore goes
            // through the same path as a batch.
            b.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreAsync([it])));
            AddIcon(b, 171, "undo", 13);
            b.AddContent(174, " Restore");
            b.CloseElement();
            b.AddMarkupContent(175, "\n                    ");
            b.OpenElement(176, "button");
            b.AddAttribute(177, "class", "icon-btn small danger-hover");
            b.AddAttribute(178, "disabled", _busy);
            b.AddAttribute(179, "title", "Delete for good");
            b.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync([it])));
            AddIcon(b, 181, "trash", 14);
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Opens an Icon component at seq and passes Name and Size at seq+1 and seq+2, so each caller
    /// must leave a gap of three numbers.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // The list is loaded before subscribing, so the first render already has data.
        Load();
        Deleted.Changed += OnChanged;
    }

    private void Load()
    {
        _items = Deleted.Items();
        // Drops picked ids whose items are gone, e.g. picks {1,2,3} with items {2,3,4} leaves
        // {2,3}.
        _picked.IntersectWith(_items.Select(i => i.Id));
    }

    /// <summary>
    /// InvokeAsync runs the reload and re-render on the component's dispatcher, whatever thread
    /// raises Changed.
    /// </summary>
    private void OnChanged() => InvokeAsync(() => { Load(); StateHasChanged(); });

    /// <summary>
    /// A blank or whitespace-only query shows everything; otherwise the trimmed query is matched as
    /// a case-insensitive substring of the name or the original path, so " pics " matches a path
    /// containing "\Pics\".
    /// </summary>
    private IEnumerable<DeletedItem> Shown =>
        string.IsNullOrWhiteSpace(_query)
            ? (IEnumerable<DeletedItem>)_items
            : _items.Where(i => i.Name.Contains(_query.Trim(), StringComparison.OrdinalIgnoreCase)
                             || i.OriginalPath.Contains(_query.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Exact, case-sensitive comparison with the kind string.
    /// </summary>
    private static bool IsPhoto(DeletedItem i) => i.MediaKind == "Photo";

    /// <summary>
    /// Folders get the folder icon whatever their MediaKind; unknown kinds fall back to a generic
    /// file icon.
    /// </summary>
    private static string IconFor(DeletedItem i) => i.IsFolder ? "folder" : i.MediaKind switch
    {
        "Photo" => "image",
        "Video" => "film",
        "Audio" => "music",
        _       => "file",
    };

    /// <summary>The folder it was deleted from, short: "Photos" not the whole path.</summary>
    private static string Folder(DeletedItem i)
    {
        // On Windows, "D:\Pics\Photos\a.jpg" gives dir "D:\Pics\Photos" and name "Photos"; for
        // "D:\a.jpg" the trimmed dir is "D:", whose file name is empty, so the whole original path
        // is shown instead.
        var dir = Path.GetDirectoryName(i.OriginalPath)?.TrimEnd('\\') ?? "";
        var name = Path.GetFileName(dir);
        return string.IsNullOrEmpty(name) ? i.OriginalPath : name;
    }

    /// <summary>
    /// Remove returns false when the id was not picked, and only then is it added, so one call
    /// flips the state.
    /// </summary>
    private void Toggle(long id) { if (!_picked.Remove(id)) _picked.Add(id); }

    private void PickAll()
    {
        // Adds only the items matching the current search and keeps any earlier picks.
        foreach (var i in Shown) _picked.Add(i.Id);
    }

    private void SetKeep(int days)
    {
        // The new setting is stored on the service first, then each item is checked against the
        // new limit: an item deleted 40 days ago is overdue when 30 days is chosen. The flash only
        // warns about the clean-up; nothing is removed here.
        Deleted.KeepDays = days;
        var overdue = _items.Count(i => i.DeletedUtc.AddDays(days) <= DateTime.UtcNow);
        _flash = overdue > 0
            ? $"Kept for {Deleted.KeepText} from now on. {overdue} item(s) older than that go at the next clean-up (within 12 hours); restore any you want first."
            : $"Deleted files are kept for {Deleted.KeepText} from now on.";
        _bad = overdue > 0;
    }

    /// <summary>
    /// Built from the snapshot, so ids no longer present are skipped and the order follows _items.
    /// </summary>
    private List<DeletedItem> Picked => _items.Where(i => _picked.Contains(i.Id)).ToList();

    private Task RestorePickedAsync() => RestoreAsync(Picked);
    private Task DeletePickedAsync() => DeleteAsync(Picked);

    private async Task RestoreAsync(IReadOnlyList<DeletedItem> items)
    {
        // An empty list returns before any state changes.
        if (items.Count == 0) return;
        // The flash is cleared at the start, and the await lets the page re-render with the
        // buttons disabled while the batch runs.
        _busy = true; _flash = null;
        var done = 0;
        var problems = new List<string>();
        string? where = null;
        // Each item is tried on its own: an InvalidOperationException records the name and message
        // and the loop goes on. where keeps the last restored location.
        await ViewerScope.Run(() =>
        {
            foreach (var i in items)
            {
                try { where = Deleted.Restore(i.Id); done++; }
                catch (InvalidOperationException e) { problems.Add(i.Name + ": " + e.Message); }
            }
        });
        _busy = false;
        _picked.Clear();
        Load();
        _bad = problems.Count > 0;
        // The location is named only when exactly one item came back: with 3 picked and 1
        // restored, the text is "Restored to X." followed by the failures. At most three failures
        // are listed.
        _flash = (done == 1 && where != null ? $"Restored to {where}." : $"Restored {done} item(s) to where they were.")
               + (problems.Count > 0 ? " Not restored: " + string.Join("; ", problems.Take(3)) : "");
    }

    private async Task DeleteAsync(IReadOnlyList<DeletedItem> items)
    {
        if (items.Count == 0) return;
        // The browser confirm names a single item or gives the count; cancelling returns before
        // _busy or the selection change.
        var what = items.Count == 1 ? $"\"{items[0].Name}\"" : $"these {items.Count} items";
        if (!await JS.InvokeAsync<bool>("confirm", $"Delete {what} for good? This can't be undone.")) return;
        _busy = true;
        var problems = new List<string>();
        await ViewerScope.Run(() =>
        {
            foreach (var i in items)
            {
                try { Deleted.DeleteForever(i.Id); }
                catch (InvalidOperationException e) { problems.Add(i.Name + ": " + e.Message); }
            }
        });
        _busy = false;
        _picked.Clear();
        Load();
        _bad = problems.Count > 0;
        // The success text counts every requested item, and any failure replaces it with at most
        // three "Not deleted" entries.
        _flash = problems.Count == 0 ? $"Deleted {items.Count} item(s) for good."
                                     : "Not deleted: " + string.Join("; ", problems.Take(3));
    }

    private async Task EmptyAsync()
    {
        // The size shown in the confirm comes from the snapshot taken before the user answers.
        var size = Format.Size(_items.Sum(i => i.Size));
        if (!await JS.InvokeAsync<bool>("confirm",
            $"Empty Recently deleted? All {_items.Count} item(s) ({size}) are deleted for good. This can't be undone."))
            return;
        _busy = true;
        // n is the count returned by Empty. Whatever is still listed after the reload is reported
        // as waiting on unplugged drives and styled as a warning.
        var n = await ViewerScope.Run(() => Deleted.Empty());
        _busy = false;
        Load();
        _bad = _items.Count > 0;
        _flash = $"Deleted {n} item(s) for good." + (_items.Count > 0
            ? $" {_items.Count} on unplugged drives wait until they're connected." : "");
    }

    /// <summary>
    /// Unsubscribing stops the service from reloading and re-rendering a page that is gone.
    /// </summary>
    public void Dispose() => Deleted.Changed -= OnChanged;
}
