/*
 * Renders a pickable list of shrink candidates: a filter bar, a select-all checkbox with counts,
 * then either a thumbnail grid or a plain list, followed by a "Show more" row. Selection lives in
 * the parent's Picked set, which this component changes in place and then reports through Changed.
 * Every view reads Shown, which is the Items that pass Filter, so filtering, select-all, counts,
 * paging and opening all work on the same filtered subset. Opening a candidate sends videos to the
 * player and photos to the viewer.
 */
using Prinotor.Core.Model;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Premium.Tools;

public class ShrinkList : ComponentBase
{
    [Inject] private PlayerState Player { get; set; } = null!;
    [Inject] private ViewerState Viewer { get; set; } = null!;

    [Parameter, EditorRequired] public List<ShrinkCandidate> Items { get; set; } = new();
    /// <summary>
    /// The parent's set of picked file ids. ToggleShown and Flip add and remove ids in it directly,
    /// so the parent sees the change before Changed fires.
    /// </summary>
    [Parameter, EditorRequired] public HashSet<long> Picked { get; set; } = new();
    [Parameter, EditorRequired] public FileFilter Filter { get; set; } = null!;
    [Parameter] public EventCallback Changed { get; set; }

    /// <summary>
    /// This builds a new filtered list on every read, and BuildRenderTree reads it several times
    /// per render, so the filter runs once per read.
    /// </summary>
    private List<ShrinkCandidate> Shown => Items.Where(c => Filter.Matches(c.File)).ToList();
    /// <summary>
    /// Counts only the picked ids that still pass the filter. For example, with 5 picked and 2 of
    /// them hidden, this shows 3.
    /// </summary>
    private int ChosenCount => Items.Count(c => Picked.Contains(c.File.Id) && Filter.Matches(c.File));

    /// <summary>
    /// Filter-bar entries built from Items. They are rebuilt only when a different Items list
    /// arrives.
    /// </summary>
    private List<FilterItem> _items = [];
    private List<ShrinkCandidate>? _itemsFor;
    /// <summary>
    /// Caps how many rows or thumbnails are rendered. It grows by 300 per "Show more" click and is
    /// never reset when the filter changes.
    /// </summary>
    private int _limit = 300;

    protected override void OnParametersSet()
    {
        // The check is by reference only, so adding to the same Items list leaves _items stale
        // until the parent passes a new list.
        if (ReferenceEquals(_itemsFor, Items)) return;
        _itemsFor = Items;
        _items = Items.Select(c => FilterItem.Of(c.File)).ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FileFilterBar>(0);
        builder.AddComponentParameter(1, "Filter", Filter);
        builder.AddComponentParameter(2, "Items", _items);
        builder.AddComponentParameter(3, "Changed", EventCallback.Factory.Create(this, Changed));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "tool-pick");
        builder.OpenElement(7, "label");
        builder.AddAttribute(8, "class", "check");
        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "type", "checkbox");
        // The box shows as checked only when at least one item is shown and every shown item is
        // picked. Picked items hidden by the filter don't count either way.
        builder.AddAttribute(11, "checked", Shown.Count > 0 && Shown.All(c => Picked.Contains(c.File.Id)));
        builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleShown));
        builder.CloseElement();
        builder.AddContent(13, " All");
        builder.AddContent(14, Filter.IsOn ? " shown" : "");
        builder.AddContent(15, " (");
        builder.AddContent(16, Shown.Count.ToString("N0"));
        builder.AddContent(17, ")");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n    ");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "muted small");
        builder.AddContent(21, ChosenCount.ToString("N0"));
        builder.AddContent(22, " ticked");
        builder.CloseElement();
        builder.CloseElement();

        // There are three outcomes: a notice when the filter leaves nothing, a thumbnail grid when
        // Filter.Thumbs is set, and otherwise a list.
        if (Shown.Count == 0)
        {
            builder.AddMarkupContent(23, "<p class=\"muted small\">No files match the filters.</p>");
        }
        else if (Filter.Thumbs)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "tool-thumbs");
            // Only the first _limit filtered items are rendered. The rest wait for "Show more".
            foreach (var c in Shown.Take(_limit))
            {
                var on = Picked.Contains(c.File.Id);
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "tool-thumb " + (on ? "on" : ""));
                builder.AddAttribute(28, "title", c.FullPath);
                // The tile's picked state is captured at render time, so a click sets the opposite
                // of what was drawn.
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Flip(c, !on)));
                // Keying by file id lets the diff keep each tile's element when the filter or
                // limit changes the set of items.
                builder.SetKey(c.File.Id);

                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "tool-thumb-img");
                builder.OpenElement(32, "img");
                builder.AddAttribute(33, "loading", "lazy");
                // The modified time's ticks are appended as a query value so the thumbnail URL
                // changes when the file does.
                builder.AddAttribute(34, "src", "/media/" + c.File.Id + "/thumb?v=" + c.File.ModifiedUtc.Ticks);
                builder.AddAttribute(35, "alt");
                // A thumbnail that fails to load removes its own img element.
                builder.AddAttribute(36, "onerror", "this.remove()");
                builder.CloseElement();
                if (c.File.Kind == MediaKind.Video)
                {
                    builder.OpenElement(37, "span");
                    builder.AddAttribute(38, "class", "tool-thumb-kind");
                    builder.OpenComponent<Icon>(39);
                    builder.AddComponentParameter(40, "Name", "film");
                    builder.AddComponentParameter(41, "Size", 13);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                builder.OpenElement(42, "input");
                builder.AddAttribute(43, "type", "checkbox");
                builder.AddAttribute(44, "checked", on);
                builder.AddAttribute(45, "aria-label", c.File.FileName);
                // Stopping the click here keeps the checkbox from also firing the tile's onclick.
                // Without it, one click would flip the item twice.
                builder.AddEventStopPropagationAttribute(46, "onclick", true);
                // A checkbox change carries a bool, so anything other than true counts as
                // unticked.
                builder.AddAttribute(47, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Flip(c, e.Value is true)));
                builder.CloseElement();
                builder.AddMarkupContent(48, "\n                    ");
                builder.OpenElement(49, "button");
                builder.AddAttribute(50, "class", "icon-btn small tool-thumb-open");
                builder.AddAttribute(51, "title", "Look at it");
                // The stop also keeps the open button from toggling the tile it sits on.
                builder.AddEventStopPropagationAttribute(52, "onclick", true);
                builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(c)));
                builder.OpenComponent<Icon>(54);
                builder.AddComponentParameter(55, "Name", "expand");
                builder.AddComponentParameter(56, "Size", 14);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(57, "\n                ");
                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "tool-thumb-text");
                builder.OpenElement(60, "strong");
                builder.AddAttribute(61, "class", "ellipsis-inline");
                builder.AddContent(62, c.File.FileName);
                builder.CloseElement();
                builder.AddMarkupContent(63, "\n                    ");
                builder.OpenElement(64, "span");
                builder.AddAttribute(65, "class", "muted small");
                builder.AddContent(66, Format.Size(c.File.Size));
                builder.AddMarkupContent(67, " · save ");
                builder.AddContent(68, Format.Size(c.EstimatedSaving));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(69, "ul");
            builder.AddAttribute(70, "class", "lib-folders tool-list");
            foreach (var c in Shown.Take(_limit))
            {
                builder.OpenElement(71, "li");
                builder.AddAttribute(72, "class", "lib-folder");
                // Rows are keyed by file id, as in the grid.
                builder.SetKey(c.File.Id);
                builder.OpenElement(73, "input");
                builder.AddAttribute(74, "type", "checkbox");
                builder.AddAttribute(75, "checked", Picked.Contains(c.File.Id));
                // Flip is given the box's new state rather than the opposite of the rendered one.
                builder.AddAttribute(76, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Flip(c, e.Value is true)));
                builder.AddAttribute(77, "aria-label", c.File.FileName);
                builder.CloseElement();
                builder.AddMarkupContent(78, "\n                ");

                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "lib-folder-main");
                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "lib-folder-name");
                builder.OpenElement(83, "strong");
                builder.AddAttribute(84, "class", "ellipsis-inline");
                builder.AddAttribute(85, "title", c.FullPath);
                builder.AddContent(86, c.File.FileName);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(87, "\n                    ");
                builder.OpenElement(88, "div");
                builder.AddAttribute(89, "class", "muted small");
                builder.AddContent(90, Format.Size(c.File.Size));
                builder.AddMarkupContent(91, " · ");
                builder.AddContent(92, c.Detail);
                builder.AddMarkupContent(93, " · save about ");
                builder.AddContent(94, Format.Size(c.EstimatedSaving));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(95, "\n                ");

                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "lib-folder-actions");
                builder.OpenElement(98, "button");
                builder.AddAttribute(99, "class", "icon-btn small");
                builder.AddAttribute(100, "title", "Look at it");
                builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(c)));
                builder.OpenComponent<Icon>(102);
                builder.AddComponentParameter(103, "Name", "expand");
                builder.AddComponentParameter(104, "Size", 15);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Worked example: with 750 shown and _limit at 300, the row reads "450 left". One click
        // gives 600 and "150 left". A second click gives 900, and the row disappears.
        if (Shown.Count > _limit)
        {
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "more-row");
            builder.OpenElement(107, "button");
            builder.AddAttribute(108, "class", "btn small");
            // Changing _limit inside the event handler lets the component re-render with the
            // larger cap.
            builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _limit += 300; }));
            builder.AddContent(110, "Show more (");
            builder.AddContent(111, (Shown.Count - _limit).ToString("N0"));
            builder.AddContent(112, " left)");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Applies the header checkbox to the filtered items only. Picked ids hidden by the filter stay
    /// as they are, even beyond _limit, because Shown is not capped.
    /// </summary>
    private Task ToggleShown(ChangeEventArgs e)
    {
        foreach (var c in Shown)
        {
            if (e.Value is true) Picked.Add(c.File.Id); else Picked.Remove(c.File.Id);
        }
        // Notifies the parent after Picked has already been changed in place.
        return Changed.InvokeAsync();
    }

    private Task Flip(ShrinkCandidate c, bool on)
    {
        // HashSet Add and Remove ignore duplicates and missing ids, so repeated flips do no harm.
        if (on) Picked.Add(c.File.Id); else Picked.Remove(c.File.Id);
        return Changed.InvokeAsync();
    }

    private void Open(ShrinkCandidate c)
    {
        // Videos go to the player alone. Anything else opens in the viewer.
        if (c.File.Kind == MediaKind.Video)
        {
            Player.Play(c.File);
            return;
        }
        // The viewer gets every shown photo, not just the rendered _limit, with c as the starting
        // file, so it can move through the whole filtered set.
        Viewer.Open(Shown.Where(x => x.File.Kind == MediaKind.Photo).Select(x => x.File).ToList(), c.File);
    }
}
