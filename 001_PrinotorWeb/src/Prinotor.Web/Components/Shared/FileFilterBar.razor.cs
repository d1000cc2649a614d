/*
 * Renders the filter toolbar for a list of FilterItem values, writing every choice straight into
 * the Filter parameter and then raising Changed so the parent can re-filter its list.
 * OnParametersSet builds the chip options from the current Items, with counts: library roots,
 * types and years, plus people and tags when media filters are on. It rebuilds them only when a
 * different Items instance arrives or the media lookups are missing. In that media case it also
 * stores a FilterLookups snapshot on the Filter itself. The option chips are drawn by
 * RenderOptions, which is passed to FiltersButton as its child content.
 */
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// The filter strip above any list of files: type, size, year and which library
/// root they came from, plus favorites, people and tags for media.
/// </summary>
public class FileFilterBar : ComponentBase
{
    /// <summary>
    /// The full, unfiltered list that the option counts and the "of N" total come from. Options are
    /// rebuilt only when a different instance is passed in, so a list changed in place keeps its
    /// old chips unless the Filter has no Lookups.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<FilterItem> Items { get; set; } = Array.Empty<FilterItem>();
    /// <summary>
    /// Must be supplied. The component never replaces it; every handler mutates this same object in
    /// place.
    /// </summary>
    [Parameter, EditorRequired] public FileFilter Filter { get; set; } = null!;

    /// <summary>The view choice belongs to the strips that show thumbnails.</summary>
    [Parameter] public bool AllowThumbs { get; set; } = true;

    /// <summary>
    /// Favorites, people and tags only apply to media.
    /// </summary>
    [Parameter] public bool MediaFilters { get; set; } = true;
    /// <summary>
    /// Raised with no argument after each change to Filter; it is the only way the parent hears
    /// about changes.
    /// </summary>
    [Parameter] public EventCallback Changed { get; set; }

    /// <summary>
    /// Favs, TagsSvc and Faces are read only in OnParametersSet, and only when MediaFilters is on.
    /// </summary>
    [Inject] FavoriteService Favs { get; set; } = null!;
    [Inject] TagService TagsSvc { get; set; } = null!;
    [Inject] IPeople Faces { get; set; } = null!;
    /// <summary>
    /// Supplies the display labels for the root ids found in Items.
    /// </summary>
    [Inject] RootRegistry Roots { get; set; } = null!;

    /// <summary>
    /// Each entry is a root id, its label and how many items come from it, ordered by label.
    /// </summary>
    List<(long RootId, string Label, int N)> _rootOptions = new();
    List<(string Type, int N)> _typeOptions = new();
    List<(int Year, int N)> _yearOptions = new();
    List<(string Name, int N)> _peopleOptions = new();
    // A handful of files can carry hundreds of tags, so the strip is the
    // most common ones rather than all of them.
    List<(string Name, int N)> _tagOptions = new();

    /// <summary>
    /// The Items instance the options were last built from. It is compared by reference, not by
    /// content.
    /// </summary>
    IReadOnlyList<FilterItem>? _builtFor;

    /// <summary>
    /// Runs Filter.Matches over every item on each render where a filter is active.
    /// </summary>
    int Shown => Items.Count(Filter.Matches);

    /// <summary>
    /// Sequence numbers are fixed literals that do not repeat across this method and RenderOptions;
    /// when editing, keep them constant rather than computed so the renderer can match frames
    /// between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "toolbar tool-filter-bar");
        // The List/Thumbnails switch appears only when AllowThumbs is set; the button matching
        // Filter.Thumbs gets the "active" class.
        if (AllowThumbs)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "segmented");
            builder.AddAttribute(4, "role", "tablist");
            builder.AddAttribute(5, "aria-label", "View");
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", Filter.Thumbs ? "" : "active");
            builder.AddAttribute(8, "title", "List");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetThumbs(false)));
            builder.OpenComponent<Icon>(10);
            builder.AddComponentParameter(11, "Name", "list");
            builder.AddComponentParameter(12, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(13, " List");
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n            ");
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", Filter.Thumbs ? "active" : "");
            builder.AddAttribute(17, "title", "Thumbnails");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetThumbs(true)));
            builder.OpenComponent<Icon>(19);
            builder.AddComponentParameter(20, "Name", "grid");
            builder.AddComponentParameter(21, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(22, " Thumbnails");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(23, "label");
        builder.AddAttribute(24, "class", "search grow-search");
        builder.OpenComponent<Icon>(25);
        builder.AddComponentParameter(26, "Name", "search");
        builder.AddComponentParameter(27, "Size", 16);
        builder.CloseComponent();
        builder.AddMarkupContent(28, "\n        ");
        builder.OpenElement(29, "input");
        builder.AddAttribute(30, "placeholder", "Search names and folders");
        // The value is set one way from Filter.Search, and oninput fires on every keystroke, so
        // Changed is raised once per character typed.
        builder.AddAttribute(31, "value", Filter.Search);
        builder.AddAttribute(32, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearch));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n    ");

        // FiltersButton receives the number of active filters and the clear handler. The chips are
        // supplied as ChildContent, so they reflect Filter's current state whenever it renders
        // them.
        builder.OpenComponent<FiltersButton>(34);
        builder.AddComponentParameter(35, "Count", Filter.Count);
        builder.AddComponentParameter(36, "OnClear", EventCallback.Factory.Create(this, ClearAsync));
        builder.AddComponentParameter(37, "Title", "Library, type, year, size, favorites, people and tags");
        builder.AddComponentParameter(38, "ChildContent", (RenderFragment)RenderOptions);
        builder.CloseComponent();

        // The count line and Clear link show only while a filter is on. "N0" adds group separators
        // in the current culture, for example 1234 becomes "1,234" under English.
        if (Filter.IsOn)
        {
            builder.OpenElement(140, "span");
            builder.AddAttribute(141, "class", "muted small");
            builder.AddContent(142, "Showing ");
            builder.AddContent(143, Shown.ToString("N0"));
            builder.AddContent(144, " of ");
            builder.AddContent(145, Items.Count.ToString("N0"));
            builder.CloseElement();
            builder.AddMarkupContent(146, "\n        ");
            builder.OpenElement(147, "button");
            builder.AddAttribute(148, "class", "link-btn small");
            builder.AddAttribute(149, "type", "button");
            builder.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAsync));
            builder.AddContent(151, "Clear");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The Library section shows when the items span more than one root, or when a root is already
    /// selected. The second case keeps a selection visible and undoable after the list narrows to
    /// one root. Items all from a single root with nothing selected hide it.
    /// </summary>
    void RenderOptions(RenderTreeBuilder builder)
    {
        if (_rootOptions.Count > 1 || Filter.Roots.Count > 0)
        {
            builder.OpenElement(39, "section");
            builder.AddMarkupContent(40, "<h3>Library</h3>\n                ");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "filter-chips");
            foreach (var (id, label, n) in _rootOptions)
            {
                builder.OpenElement(43, "button");
                builder.AddAttribute(44, "type", "button");
                builder.AddAttribute(45, "class", "pick-chip " + (Filter.Roots.Contains(id) ? "on" : ""));
                // Passes the filter's own set, so a click toggles that id in Filter.Roots
                // directly. The foreach variable is fresh on each pass, so each lambda keeps its
                // own id.
                builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FlipAsync(Filter.Roots, id)));
                builder.AddContent(47, label);
                builder.AddContent(48, " ");
                builder.OpenElement(49, "span");
                builder.AddAttribute(50, "class", "muted");
                builder.AddContent(51, n);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(52, "section");
        builder.AddMarkupContent(53, "<h3>Type</h3>\n            ");
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "filter-chips");
        // Type and Year sections are always drawn, even when their option lists are empty.
        foreach (var (type, n) in _typeOptions)
        {
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "type", "button");
            builder.AddAttribute(58, "class", "pick-chip " + (Filter.Types.Contains(type) ? "on" : ""));
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FlipAsync(Filter.Types, type)));
            builder.AddContent(60, type);
            builder.AddContent(61, " ");
            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "class", "muted");
            builder.AddContent(64, n);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n        ");

        builder.OpenElement(66, "section");
        builder.AddMarkupContent(67, "<h3>Year</h3>\n            ");
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "filter-chips scroll");
        foreach (var (year, n) in _yearOptions)
        {
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "type", "button");
            builder.AddAttribute(72, "class", "pick-chip " + (Filter.Years.Contains(year) ? "on" : ""));
            builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FlipAsync(Filter.Years, year)));
            builder.AddContent(74, year);
            builder.AddContent(75, " ");
            builder.OpenElement(76, "span");
            builder.AddAttribute(77, "class", "muted");
            builder.AddContent(78, n);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(79, "\n        ");

        builder.OpenElement(80, "section");
        builder.AddMarkupContent(81, "<h3>Size</h3>\n            ");
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "filter-chips");
        // Size is a single choice: a chip is "on" when Filter.MinBytes equals its step. Clicking
        // the selected chip sets the same value again rather than turning it off.
        foreach (var (bytes, label) in FileFilter.SizeSteps)
        {
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "type", "button");
            builder.AddAttribute(86, "class", "pick-chip " + (Filter.MinBytes == bytes ? "on" : ""));
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSizeAsync(bytes)));
            builder.AddContent(88, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Everything after this is media-only: favorites, people and tags.
        if (!MediaFilters) return;

        builder.OpenElement(89, "section");
        builder.AddMarkupContent(90, "<h3>Show</h3>\n                ");
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "filter-chips");
        builder.OpenElement(93, "button");
        builder.AddAttribute(94, "type", "button");
        builder.AddAttribute(95, "class", "pick-chip fav " + (Filter.FavoritesOnly ? "on" : ""));
        // Favorites is a plain on/off flag rather than a set, so it uses its own toggle instead of
        // FlipAsync.
        builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFavAsync));
        builder.OpenComponent<Icon>(97);
        builder.AddComponentParameter(98, "Name", "heart");
        builder.AddComponentParameter(99, "Size", 13);
        builder.AddComponentParameter(100, "Class", Filter.FavoritesOnly ? "filled" : "");
        builder.CloseComponent();
        builder.AddContent(101, " Favorites");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(102, "\n            ");

        builder.OpenElement(103, "section");
        builder.AddMarkupContent(104, "<h3>People</h3>");
        // With no names found, a note replaces the chip row.
        if (_peopleOptions.Count == 0)
        {
            builder.AddMarkupContent(105, "<p class=\"muted small\">Nobody named in these files.</p>");
        }
        else
        {
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "filter-chips scroll");
            foreach (var (name, n) in _peopleOptions)
            {
                builder.OpenElement(108, "button");
                builder.AddAttribute(109, "type", "button");
                builder.AddAttribute(110, "class", "pick-chip " + (Filter.People.Contains(name) ? "on" : ""));
                builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FlipAsync(Filter.People, name)));
                builder.OpenComponent<Icon>(112);
                builder.AddComponentParameter(113, "Name", "user");
                builder.AddComponentParameter(114, "Size", 13);
                builder.CloseComponent();
                builder.AddContent(115, " ");
                builder.AddContent(116, name);
                builder.AddContent(117, " ");
                builder.OpenElement(118, "span");
                builder.AddAttribute(119, "class", "muted");
                builder.AddContent(120, n);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(121, "\n            ");

        builder.OpenElement(122, "section");
        builder.AddMarkupContent(123, "<h3>Tags</h3>");
        // Same layout as People, built from the capped _tagOptions list.
        if (_tagOptions.Count == 0)
        {
            builder.AddMarkupContent(124, "<p class=\"muted small\">No tags on these files.</p>");
        }
        else
        {
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "filter-chips scroll");
            foreach (var (name, n) in _tagOptions)
            {
                builder.OpenElement(127, "button");
                builder.AddAttribute(128, "type", "button");
                builder.AddAttribute(129, "class", "pick-chip " + (Filter.Tags.Contains(name) ? "on" : ""));
                builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FlipAsync(Filter.Tags, name)));
                builder.OpenComponent<Icon>(131);
                builder.AddComponentParameter(132, "Name", "tag");
                builder.AddComponentParameter(133, "Size", 12);
                builder.CloseComponent();
                builder.AddContent(134, " ");
                builder.AddContent(135, name);
                builder.AddContent(136, " ");
                builder.OpenElement(137, "span");
                builder.AddAttribute(138, "class", "muted");
                builder.AddContent(139, n);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Root, type and year options are recomputed together with the media lists, so all chips stay
    /// consistent with one Items instance.
    /// </summary>
    protected override void OnParametersSet()
    {
        // The options belong to what is actually here, so they have to follow
        // whatever the page just loaded.
        if (ReferenceEquals(_builtFor, Items) && (Filter.Lookups is not null || !MediaFilters))
            return;
        _builtFor = Items;

        // Items without a RootId are left out. A root the registry does not return is labelled
        // "Library".
        _rootOptions = Items.Where(i => i.RootId is not null)
            .GroupBy(i => i.RootId!.Value)
            .Select(g => (g.Key, Roots.Get(g.Key)?.Label ?? "Library", g.Count()))
            .OrderBy(x => x.Item2).ToList();
        // Types are grouped with exact, case-sensitive string equality and ordered by count, most
        // common first: 40 jpg and 12 mp4 list jpg first.
        _typeOptions = Items.GroupBy(i => i.Type).Select(g => (g.Key, g.Count()))
            .OrderByDescending(x => x.Item2).ToList();
        // Years are ordered newest first, not by count.
        _yearOptions = Items.GroupBy(i => i.Year).Select(g => (g.Key, g.Count()))
            .OrderByDescending(x => x.Key).ToList();

        // In non-media mode, people and tags are left as they were and Lookups is not touched;
        // RenderOptions does not draw them.
        if (!MediaFilters) return;

        // Snapshots, not singletons — picking a chip is the act that changes
        // what is on the list, so the counts must not move underneath it.
        Filter.Lookups = new FilterLookups(Favs.All(), Faces.NamesByMedia(), TagsSvc.All());

        // Only items with a MediaId contribute to the people and tag counts.
        var mediaIds = Items.Where(i => i.MediaId is not null).Select(i => i.MediaId!.Value).ToList();

        // Names are counted once per occurrence and grouped case-insensitively. The chip shows the
        // first spelling met: "Ana" on 3 files then "ana" on 1 gives one chip, "Ana 4". Media with
        // no entry add nothing.
        _peopleOptions = mediaIds.SelectMany(id => Filter.Lookups.People.GetValueOrDefault(id) ?? Array.Empty<string>())
            .GroupBy(n => n, StringComparer.OrdinalIgnoreCase).Select(g => (g.Key, g.Count()))
            .OrderByDescending(x => x.Item2).ToList();
        // The tag list is cut to the 80 most used. The sort is stable, so tags with equal counts
        // keep the order they were first met.
        _tagOptions = mediaIds.SelectMany(id => Filter.Lookups.Tags.GetValueOrDefault(id)?.All ?? Array.Empty<string>())
            .GroupBy(n => n, StringComparer.OrdinalIgnoreCase).Select(g => (g.Key, g.Count()))
            .OrderByDescending(x => x.Item2).Take(80).ToList();
    }

    /// <summary>
    /// SetThumbs, OnSearch, SetSizeAsync and ToggleFavAsync each change one field on Filter and
    /// then raise Changed. The mutation happens first, so the parent always sees the new value. A
    /// null input value becomes an empty search.
    /// </summary>
    Task SetThumbs(bool on) { Filter.Thumbs = on; return Changed.InvokeAsync(); }
    Task OnSearch(ChangeEventArgs e) { Filter.Search = e.Value?.ToString() ?? ""; return Changed.InvokeAsync(); }

    /// <summary>
    /// Toggles membership with a single lookup. Remove returns false when the value was absent, and
    /// only then is it added. It works for any of the filter's sets.
    /// </summary>
    Task FlipAsync<T>(HashSet<T> set, T value)
    {
        if (!set.Remove(value)) set.Add(value);
        return Changed.InvokeAsync();
    }

    Task SetSizeAsync(long bytes) { Filter.MinBytes = bytes; return Changed.InvokeAsync(); }
    Task ToggleFavAsync() { Filter.FavoritesOnly = !Filter.FavoritesOnly; return Changed.InvokeAsync(); }

    /// <summary>
    /// Shared by the FiltersButton clear action and the Clear link. The Filter resets itself, and
    /// the parent is then told once.
    /// </summary>
    Task ClearAsync()
    {
        Filter.Clear();
        return Changed.InvokeAsync();
    }
}
