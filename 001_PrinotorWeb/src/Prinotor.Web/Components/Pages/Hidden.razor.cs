/*
 * A Blazor page, built in C# render-tree code, that lists hidden media files in a sortable,
 * virtualized table with a selection set and bulk actions. Load pulls the list from HiddenFiles
 * and drops selected ids that are no longer in it; it runs on init and again when the roots
 * change. Rows applies the sort held in _cols to _items each time it is read, and both the table
 * body and the scrubber feed read it. Unhide, download and delete act on the selected ids and put
 * their result message in _flash, which the toolbar shows. After each render the sorted rows go to
 * the scrubber feed, which Dispose detaches from the table element.
 */
using Prinotor.Core.Model;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Pages;

/// <summary>
/// The "Hidden" view: the files you've taken out of sight. Only their names are listed, never a
/// preview, in a table you can sort by title, folder, type, size and date.
///
/// Unhide puts a file back where it was; delete moves it to Recently deleted, from where it can
/// be restored. The files themselves stay where they are on disk.
///
/// The table is virtualized, with a scrubber for moving through long lists.
/// </summary>
[Route("/hidden")]
public class Hidden : RootAwarePage
{
    /// <summary>
    /// One feed per page instance: OnAfterRenderAsync sends it the sorted rows, and Dispose
    /// detaches it from _tableEl.
    /// </summary>
    private readonly ScrubberFeed _scrubber = new();

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private DeleteService Deleter { get; set; } = null!;
    [Inject] private HiddenService HiddenFiles { get; set; } = null!;
    [Inject] private Downloader Dl { get; set; } = null!;

    /// <summary>
    /// Captured only when the table is rendered, which needs at least one item; OnAfterRenderAsync
    /// returns early when there are no rows, so it only uses the reference after a table has
    /// rendered.
    /// </summary>
    private ElementReference _tableEl;

    private List<MediaFile> _items = [];
    /// <summary>
    /// Holds the current sort column (Key) and direction (Desc); the SortTh headers change it, and
    /// Rows and OnAfterRenderAsync read it.
    /// </summary>
    private readonly TableSort _cols = new("size", "date");
    /// <summary>
    /// Ids of the ticked files; an id can outlive its file until the next Load prunes it.
    /// </summary>
    private readonly HashSet<long> _selected = [];
    /// <summary>
    /// Result message of the last action, shown in the toolbar; while it is null, no flash is
    /// drawn.
    /// </summary>
    private string? _flash;

    /// <summary>
    /// Recomputed on every read, so one render sorts twice: once for the scrubber and once for the
    /// Virtualize items. The selector gives the value to sort by for each column key, and null for
    /// an unknown key.
    /// </summary>
    private List<MediaFile> Rows => _cols.Apply(_items, (f, column) => column switch
    {
        "name" => f.FileName,
        "path" => Roots.FolderPath(f),
        "type" => f.Extension.TrimStart('.'),
        "size" => f.Size,
        "date" => f.ModifiedUtc,
        _ => null,
    });

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Loads synchronously, so the first render already has the list and counts.
        Load();
    }

    protected override Task OnRootsChangedAsync()
    {
        // Reloads when the roots change; the Path column reads Roots.FolderPath on each render.
        Load();
        return Task.CompletedTask;
    }

    private void Load()
    {
        _items = HiddenFiles.All().ToList();
        var ids = _items.Select(f => f.Id).ToHashSet();
        // Pruning keeps the selection a subset of the list: selected {1, 2, 5} with ids now {1, 5,
        // 7} leaves {1, 5}, so the toolbar count and the header checkbox stay right.
        _selected.RemoveWhere(id => !ids.Contains(id));
    }

    private void Toggle(long id)
    {
        // Remove returns false when the id was absent, so one call toggles: absent is added,
        // present is removed.
        if (!_selected.Remove(id))
            _selected.Add(id);
    }

    private void ToggleAll(ChangeEventArgs e)
    {
        // Only a checked box gives a boolean true; checking selects every loaded file, not just
        // the rows the virtualizer has drawn.
        if (e.Value is true) _selected.UnionWith(_items.Select(f => f.Id));
        else _selected.Clear();
    }

    // --- Actions --------------------------------------------------------------

    private void UnhideSelected()
    {
        // Passes a snapshot of the selection; n is the count Unhide returns, used in the message.
        var n = HiddenFiles.Unhide(_selected.ToList());
        _selected.Clear();
        Load();
        _flash = $"{n} back in Photos & videos.";
    }

    /// <summary>
    /// The selection is left as it was, since the files stay hidden; only the message from
    /// ManyAsync changes.
    /// </summary>
    private async Task DownloadSelectedAsync() =>
        _flash = await Dl.ManyAsync(_items.Where(f => _selected.Contains(f.Id)), "Prinotor hidden");

    private async Task DeleteSelectedAsync()
    {
        var files = _items.Where(f => _selected.Contains(f.Id)).ToList();
        // With nothing selected, no confirm dialog is shown.
        if (files.Count == 0)
            return;
        // Calls the browser's confirm; Cancel returns false and leaves the selection untouched.
        if (!await JS.InvokeAsync<bool>("confirm",
                $"Delete {files.Count} hidden file(s)?\n\nThey go to Recently deleted (in Settings), so you can restore them."))
            return;

        var o = Deleter.Delete(files);
        _selected.Clear();
        Load();
        _flash = o.Summary;
    }

    /// <summary>
    /// Runs after every render, not just the first, so the feed can follow sort and list changes.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var all = Rows;
        if (all.Count == 0)
            return;

        var col = _cols.Key;
        // Unlike the Rows selector, an unknown or null key falls back to the modified date here.
        object ValueOf(MediaFile f) => col switch
        {
            "size" => f.Size,
            "name" => f.FileName,
            "path" => Roots.FolderPath(f),
            "type" => f.Extension.TrimStart('.'),
            _ => f.ModifiedUtc,
        };

        // The key string changes when the count, column, direction or end rows change: 3 rows by
        // name descending, first id 10, last id 42, gives "3:name:True:10:42". The last argument
        // is true for every key except "size".
        await _scrubber.SendAsync(JS, _tableEl,
            $"{all.Count}:{col}:{_cols.Desc}:{all[0].Id}:{all[^1].Id}",
            all, f => ValueOf(f), col is not null and not "size");
    }

    public override void Dispose()
    {
        base.Dispose();
        // Discards the task, since Dispose cannot await the detach.
        _ = ScrubberFeed.DetachAsync(JS, _tableEl);
    }

    // --- Markup ---------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddComponentParameter(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "Hidden · Prinotor")));
        b.CloseComponent();

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "list-top");

        b.OpenComponent<SettingsTabs>(5);
        b.AddComponentParameter(6, "Active", "hidden");
        b.CloseComponent();

        b.OpenElement(7, "header");
        b.AddAttribute(8, "class", "page-head photos-head");
        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "photos-title");
        b.AddMarkupContent(11, "<h1>Hidden</h1>\n");
        b.OpenElement(12, "span");
        b.AddAttribute(13, "class", "muted small");
        // N0 adds group separators for the current culture, 1234 becoming "1,234" in English.
        b.AddContent(14, _items.Count.ToString("N0"));
        b.AddContent(15, " file(s) · ");
        b.AddContent(16, Format.Size(_items.Sum(f => f.Size)));
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "head-actions");
        b.OpenElement(19, "button");
        b.AddAttribute(20, "class", "btn");
        // A plain JavaScript attribute, not a Blazor callback, so the browser runs it directly.
        b.AddAttribute(21, "onclick", "history.back()");
        // RenderIcon uses sequence numbers seq to seq+3, so the next free number here is 26.
        RenderIcon(b, 22, "left", 14);
        b.AddContent(26, " Back");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // The toolbar stays visible while anything is selected or a message is pending.
        if (_selected.Count > 0 || _flash != null)
        {
            b.OpenElement(30, "div");
            // With nothing selected the class ends in a trailing space, which the browser ignores.
            b.AddAttribute(31, "class", "toolbar sub " + (_selected.Count > 0 ? "select-bar" : ""));
            if (_selected.Count > 0)
            {
                b.OpenElement(32, "strong");
                b.AddContent(33, _selected.Count);
                b.AddContent(34, " selected");
                b.CloseElement();
                b.AddMarkupContent(35, " ");

                b.OpenElement(36, "button");
                b.AddAttribute(37, "class", "btn small primary");
                b.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UnhideSelected));
                RenderIcon(b, 39, "undo", 14);
                b.AddContent(43, " Unhide");
                b.CloseElement();
                b.AddMarkupContent(44, " ");

                b.OpenElement(45, "button");
                b.AddAttribute(46, "class", "btn small");
                b.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadSelectedAsync));
                b.AddAttribute(48, "title", "Save a copy to your Downloads folder (several come as one zip). The copies are not hidden.");
                RenderIcon(b, 49, "download", 14);
                b.AddContent(53, " Download");
                b.CloseElement();
                b.AddMarkupContent(54, " ");

                b.OpenElement(55, "button");
                b.AddAttribute(56, "class", "btn small danger");
                b.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSelectedAsync));
                b.AddAttribute(58, "title", "Move them to Recently deleted");
                RenderIcon(b, 59, "trash", 14);
                b.AddContent(63, " Delete");
                b.CloseElement();
                b.AddMarkupContent(64, " ");

                b.OpenElement(65, "button");
                b.AddAttribute(66, "class", "btn ghost small");
                b.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selected.Clear()));
                b.AddContent(68, "Clear");
                b.CloseElement();
            }
            if (_flash != null)
            {
                b.OpenElement(70, "span");
                b.AddAttribute(71, "class", "flash");
                RenderIcon(b, 72, "check", 14);
                b.AddContent(76, " ");
                b.AddContent(77, _flash);
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(80, "div");
        b.AddAttribute(81, "class", "callout hidden-note");
        RenderIcon(b, 82, "lock", 16);
        b.AddMarkupContent(86, "\n<span>\n        These are never shown, previewed or played anywhere in Prinotor, not even here: only their names are listed.\n        To see one again, unhide it and it goes back where it was (Photos &amp; videos, Movies, Music, Documents…). The files stay where they are on disk, and backups still include them.\n    </span>");
        b.CloseElement();

        // Returning here is balanced: the list-top div and the callout are already closed, and no
        // table is opened.
        if (_items.Count == 0)
        {
            b.AddMarkupContent(87, "<div class=\"empty\">Nothing hidden. In any section (Photos &amp; videos, Movies, Music, Documents…), tick files and choose <strong>Hide</strong>.</div>");
            return;
        }

        b.OpenElement(90, "div");
        b.AddAttribute(91, "class", "table-wrap");
        b.OpenElement(92, "table");
        b.AddAttribute(93, "class", "table");
        b.AddAttribute(94, "data-grid", "hidden");
        // Fills _tableEl for the scrubber calls in OnAfterRenderAsync and Dispose.
        b.AddElementReferenceCapture(95, el => _tableEl = el);

        b.OpenElement(96, "thead");
        b.OpenElement(97, "tr");
        b.OpenElement(98, "th");
        b.AddAttribute(99, "class", "col-check");
        b.OpenElement(100, "input");
        b.AddAttribute(101, "type", "checkbox");
        // Since Load prunes stale ids and Toggle only adds ids of listed rows, equal counts mean
        // every file is ticked.
        b.AddAttribute(102, "checked", _selected.Count == _items.Count);
        b.AddAttribute(103, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAll));
        b.CloseElement();
        b.CloseElement();
        RenderSortTh(b, 110, "name", "col-title", "Title");
        RenderSortTh(b, 120, "path", "col-path", "Path");
        RenderSortTh(b, 130, "type", "col-type", "Type");
        RenderSortTh(b, 140, "size", "col-size", "Size");
        RenderSortTh(b, 150, "date", "col-date", "Modified");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(160, "tbody");
        b.OpenComponent<Virtualize<MediaFile>>(161);
        // ItemSize is the row height estimate the virtualizer uses for spacing; the spacer is a tr
        // so the tbody holds only table rows.
        b.AddComponentParameter(162, "Items", Rows);
        b.AddComponentParameter(163, "ItemSize", 41f);
        b.AddComponentParameter(164, "SpacerElement", "tr");
        // Each row is built through its own fragment builder, so RenderRow's sequence numbers
        // start again at 0.
        b.AddComponentParameter(165, "ChildContent", (RenderFragment<MediaFile>)(f => row => RenderRow(row, f)));
        b.CloseComponent();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    private void RenderRow(RenderTreeBuilder b, MediaFile f)
    {
        // Any kind other than video, audio or document gets the image icon.
        var icon = f.Kind switch
        {
            MediaKind.Video => "film",
            MediaKind.Audio => "music",
            MediaKind.Document => "file",
            _ => "image",
        };

        b.OpenElement(0, "tr");
        b.AddAttribute(1, "class", _selected.Contains(f.Id) ? "selected" : "");
        // Keying by file id lets the diff match rows to files when the sort changes or rows
        // scroll.
        b.SetKey(f.Id);

        b.OpenElement(2, "td");
        b.AddAttribute(3, "class", "col-check");
        b.OpenElement(4, "input");
        b.AddAttribute(5, "type", "checkbox");
        b.AddAttribute(6, "checked", _selected.Contains(f.Id));
        // The lambda captures this row's id, so the checkbox toggles only its own file.
        b.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(f.Id)));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(8, "td");
        RenderIcon(b, 9, icon, 13, "muted");
        b.AddContent(13, " ");
        b.AddContent(14, f.FileName);
        b.CloseElement();

        b.OpenElement(15, "td");
        b.AddAttribute(16, "class", "col-path muted");
        // The full folder path is repeated as a hover tooltip.
        b.AddAttribute(17, "title", Roots.FolderPath(f));
        b.AddContent(18, Roots.FolderPath(f));
        b.CloseElement();

        b.OpenElement(19, "td");
        b.AddAttribute(20, "class", "col-type muted");
        b.AddContent(21, f.Extension.TrimStart('.'));
        b.CloseElement();

        b.OpenElement(22, "td");
        b.AddAttribute(23, "class", "col-size muted");
        b.AddContent(24, Format.Size(f.Size));
        b.CloseElement();

        b.OpenElement(25, "td");
        b.AddAttribute(26, "class", "col-date muted");
        b.AddContent(27, Format.Date(f.ModifiedUtc));
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Occupies sequence numbers seq to seq+3 even when cls is null, so callers leave a gap of
    /// four.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder b, int seq, string name, int size, string? cls = null)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        if (cls != null)
            b.AddComponentParameter(seq + 3, "Class", cls);
        b.CloseComponent();
    }

    /// <summary>
    /// Occupies seq to seq+5; the header callers space their numbers by ten. Changed calls
    /// StateHasChanged, so a new sort re-renders and Rows sorts again.
    /// </summary>
    private void RenderSortTh(RenderTreeBuilder b, int seq, string key, string cls, string label)
    {
        b.OpenComponent<SortTh>(seq);
        b.AddComponentParameter(seq + 1, "Sort", _cols);
        b.AddComponentParameter(seq + 2, "Changed", EventCallback.Factory.Create(this, StateHasChanged));
        b.AddComponentParameter(seq + 3, "Key", key);
        b.AddComponentParameter(seq + 4, "Class", cls);
        b.AddComponentParameter(seq + 5, "ChildContent", (RenderFragment)(c => c.AddContent(0, label)));
        b.CloseComponent();
    }
}
