/*
 * Renders the help page by hand with a RenderTreeBuilder: a header with tour and ask buttons, a
 * search box, and a grid of topic tiles drawn from AppGuide.Topics. Typing sets _query, and Shown
 * filters the topics on every read, so the page follows the box as it changes. A tile click goes
 * through Toggle, which sets _open, and OpenSection then picks the one tile whose panel is drawn
 * in the grid right after it. Each change to the grid clears _joined, so OnAfterRenderAsync asks
 * the page script to lay the grid out again after the next render.
 */
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Pages;

// The searchable help page. Topics come from Services/AppGuide. Tiles open and close in place,
// one at a time.
[Route("/help")]
public class HelpPage : ComponentBase
{
    /// <summary>
    /// Used only to call the page script that lays out the grid.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// The tour button hands its click straight to this service's Start.
    /// </summary>
    [Inject] private TourState Tour { get; set; } = null!;

    /// <summary>
    /// Never null: the input binder turns a null value into an empty string.
    /// </summary>
    private string _query = "";

    // Whether the script has laid out the grid since it last changed.
    private bool _joined = true;
    /// <summary>
    /// Tile accent colours, picked by a topic's position in the full topic list, so they repeat
    /// every ten topics.
    /// </summary>
    private static readonly string[] Colors =
        ["#8b5cf6", "#ec4899", "#f59e0b", "#10b981", "#3b82f6", "#f43f5e", "#06b6d4", "#84cc16", "#a855f7", "#f97316"];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants per call site, as Blazor's diffing expects; a tile
        // and its panel reuse the same numbers on every loop pass.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Help · Prinotor")));
        builder.CloseComponent();

        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "page-head");
        builder.AddMarkupContent(5, "<div><h1>Help</h1>\n        <span class=\"muted small\">How each part of Prinotor works. Can't find it? Ask Prinotor in your own words.</span></div>");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "head-actions");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "btn");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Tour.Start));
        builder.OpenComponent<Icon>(11);
        builder.AddComponentParameter(12, "Name", "run");
        builder.AddComponentParameter(13, "Size", 15);
        builder.CloseComponent();
        builder.AddContent(14, " Take the tour");
        builder.CloseElement();
        builder.AddMarkupContent(15, "<a class=\"btn primary\" href=\"prinotor\"><img class=\"help-ask-logo\" src=\"logo.svg?v=4\" alt> Ask Prinotor</a>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "help-search");
        builder.OpenComponent<Icon>(18);
        builder.AddComponentParameter(19, "Name", "search");
        builder.AddComponentParameter(20, "Size", 16);
        builder.CloseComponent();
        builder.OpenElement(21, "input");
        builder.AddAttribute(22, "type", "search");
        builder.AddAttribute(23, "placeholder", "Search help: subtitles, backup, faces…");
        builder.AddAttribute(24, "aria-label", "Search help");
        builder.AddAttribute(25, "value", BindConverter.FormatValue(_query));
        // Fires on every keystroke, not on change. Clearing _joined makes the script re-measure,
        // since the set of tiles may differ.
        builder.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            _query = value ?? "";
            _joined = false;
        }, _query));
        // Tells the renderer that this handler writes the value attribute, the same pairing that
        // generated @bind code uses.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The query goes in through AddContent, so it is shown as text and not parsed as markup.
        // The grid below is still opened, just with no tiles.
        if (Shown.Count == 0)
        {
            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "muted");
            builder.AddContent(29, "Nothing in Help matches \"");
            builder.AddContent(30, _query);
            builder.AddContent(31, "\". Try other words, or ");
            builder.AddMarkupContent(32, "<a href=\"prinotor\">ask Prinotor</a>.");
            builder.CloseElement();
        }

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "help-grid");
        // Index is the topic's place in the full list, not in the filtered one. A topic at index
        // 12 gets Colors[2] whether or not a search hides the topics before it.
        foreach (var (topic, index) in Shown)
        {
            var t = topic;
            var open = OpenSection == t.Section;
            var color = Colors[index % Colors.Length];

            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "class", "help-tile " + (open ? "open" : ""));
            builder.AddAttribute(37, "style", "--c:" + color);
            builder.AddAttribute(38, "aria-expanded", open);
            // t is a per-pass copy, so each tile's lambda keeps its own topic.
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(t.Section)));
            // Keys come from section names, so two sibling tiles with the same name would make
            // Blazor fail the render.
            builder.SetKey(t.Section);
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "help-icon");
            builder.OpenComponent<Icon>(42);
            builder.AddComponentParameter(43, "Name", IconFor(t.Section));
            builder.AddComponentParameter(44, "Size", 26);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(45, "strong");
            builder.AddContent(46, t.Section);
            builder.CloseElement();
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "help-peek");
            builder.AddContent(49, Peek(t.Text));
            builder.CloseElement();
            // The neck is only drawn on the open tile, linking it to the panel below.
            if (open) { builder.AddMarkupContent(50, "<span class=\"help-neck\"></span>"); }
            builder.CloseElement();

            if (open)
            {
                builder.OpenElement(51, "section");
                builder.AddAttribute(52, "class", "help-panel");
                builder.AddAttribute(53, "style", "--c:" + color);
                builder.AddAttribute(54, "aria-label", t.Section);
                // The panel sits in the grid beside its tile, so its key needs the suffix to
                // differ from the tile's key.
                builder.SetKey(t.Section + "#");
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "help-panel-head");
                builder.OpenElement(57, "h2");
                builder.AddContent(58, t.Section);
                builder.CloseElement();
                builder.OpenElement(59, "button");
                builder.AddAttribute(60, "class", "icon-btn");
                builder.AddAttribute(61, "title", "Close");
                builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(t.Section)));
                builder.OpenComponent<Icon>(63);
                builder.AddComponentParameter(64, "Name", "x");
                builder.AddComponentParameter(65, "Size", 16);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                // Each block is either one paragraph or one bulleted list, in the order they
                // appear in the topic text.
                foreach (var block in Blocks(t.Text))
                {
                    if (block.Items is { } items)
                    {
                        builder.OpenElement(66, "ul");
                        foreach (var item in items)
                        {
                            builder.OpenElement(67, "li");
                            builder.AddContent(68, item);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(69, "p");
                        builder.AddContent(70, block.Text);
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    // The icon on each tile, by section.
    private static string IconFor(string section) => section switch
    {
        "Prinotor in general" => "sparkles",
        "Photos & videos" => "image",
        "Photo viewer and editor" => "edit",
        "Info panel, tags, notes and fields" => "info",
        "Movies" => "film",
        "Music and playlists" => "music",
        "Documents" => "file",
        "Your own libraries" => "folder",
        "People" => "user",
        "Tags and AI" => "tag",
        "Duplicates" => "copy",
        "Tools" => "shrink",
        "Organize" => "move",
        "Downloads" => "download",
        "Phone import" => "phone",
        "Libraries" => "drive",
        "Getting started" => "plus",
        "Recently deleted" => "trash",
        "Move to a new PC" => "move",
        "Phones and tablets" => "phone",
        "Installing, add-ons and uninstalling" => "download",
        "Backup" => "archive",
        "Private vault" => "lock",
        "Profiles (Owner, Family and Kids)" => "heart",
        "Cloud AI: Claude or OpenAI (optional)" => "cloud",
        "Home Wi-Fi (phones)" => "wifi",
        "Cast to TV" => "cast",
        "Subtitles" => "subtitles",
        "Places" => "map",
        "More details in the info panel" => "list",
        "History" => "history",
        "Watched folders" => "clock",
        "Ask Prinotor" => "sparkles",
        "Background helper and album ideas" => "clock",
        "Notifications" => "bell",
        _ => "info",
    };

    /// <summary>
    /// A query made only of spaces counts as no search, so every topic is shown.
    /// </summary>
    private bool Searching => !string.IsNullOrWhiteSpace(_query);

    // Which tile the page is showing. A search result stays open on its own: there is only one.
    private string? OpenSection =>
        _open is { } o && Shown.Any(s => s.Topic.Section == o) ? o
        : Searching && Shown.Count == 1 ? Shown[0].Topic.Section
        : null;

    /// <summary>
    /// Compares against OpenSection rather than _open, so clicking a tile opened only because it
    /// was the single search result closes it.
    /// </summary>
    private void Toggle(string section)
    {
        _open = OpenSection == section ? null : section;
        // Without clearing the query, OpenSection would reopen the single result at once. Clearing
        // it brings back the full grid instead.
        if (_open == null && Searching && Shown.Count == 1) { _query = ""; }
        _joined = false;                // the open grid's height changed; measure again
    }

    // Asks the script to lay out the grid, on a repeat render only when it changed:
    // this is what keeps the grid, and the title area above it, still while the page redraws.
    // There is only ever one grid.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The first render always runs the layout; later renders skip it unless Toggle or typing
        // cleared _joined.
        if (_joined && !firstRender) { return; }
        // Set before the await, so a render that happens while the call is running does not start
        // a second one.
        _joined = true;
        try { await JS.InvokeVoidAsync("prinotor.helpJoin"); }
        catch (JSException) { /* the script is missing */ }
    }

    // The short line on a closed tile: the first paragraph, cut at a sentence end. A list entry
    // loses its dash.
    private static string Peek(string text)
    {
        // Blank lines are skipped, so leading empty lines in a topic do not give an empty peek.
        var first = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        if (first.StartsWith("- ")) { first = first[2..]; }

        // The first sentence ends at the first full stop that isn't part of e.g. or i.e.: the help
        // says those a lot, and cutting there would show half a sentence and read as finished.
        int cut = -1, at = first.IndexOf(". ", StringComparison.Ordinal);
        // Example: "Tag photos, e.g. beach. Then search." skips the stop after "e.g." and cuts
        // after "beach", giving "Tag photos, e.g. beach.".
        while (at >= 0)
        {
            var head = first[..(at + 1)];
            if (!head.EndsWith("e.g.", StringComparison.OrdinalIgnoreCase) && !head.EndsWith("i.e.", StringComparison.OrdinalIgnoreCase)) { cut = at; break; }
            at = first.IndexOf(". ", at + 1, StringComparison.Ordinal);
        }
        // With no qualifying stop, or one at position 0, the whole first line is shown.
        return cut > 0 ? first[..(cut + 1)] : first;
    }

    /// <summary>
    /// The section the user picked. It is kept while a search hides it, and OpenSection ignores it
    /// until the search is cleared, when that tile opens again.
    /// </summary>
    private string? _open;

    // Each line becomes its own paragraph; "- " lines become a bulleted list. Text is
    // markup-free, so what comes out is what was written.
    private static List<Block> Blocks(string text) =>
        text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)
            .Aggregate(new List<Block>(), (list, line) =>
            {
                if (line.StartsWith("- "))
                {
                    // A "- " line starts a new list only after a paragraph or at the start.
                    // Example: "Intro\n- a;\n- b\nEnd" gives a paragraph, a list of a and b, then
                    // a paragraph.
                    if (list.Count == 0 || list[^1].Items == null) { list.Add(new Block(null, [])); }
                    // The previous line guarantees the last block is a list here. A trailing
                    // semicolon is dropped from each entry.
                    list[^1].Items!.Add(line[2..].TrimEnd(';'));
                }
                else { list.Add(new Block(line)); }
                return list;
            });

    /// <summary>
    /// Items null marks a paragraph held in Text; a non-null Items marks a list and leaves Text
    /// null.
    /// </summary>
    private sealed record Block(string? Text, List<string>? Items = null);

    private List<(AppGuide.Topic Topic, int Index)> Shown
    {
        get
        {
            // Indexes are taken before filtering, which keeps tile colours the same while
            // searching.
            var all = Prinotor.Web.Services.AppGuide.Topics.Select((t, i) => (t, i));
            if (!Searching) { return all.ToList(); }
            // Splits on spaces only. With a query of "backup phone", a topic must contain both
            // words, each anywhere in its section, its text or one keyword, ignoring case.
            var words = _query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return all.Where(x => words.All(w =>
                x.t.Section.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                x.t.Text.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                x.t.Keywords.Any(k => k.Contains(w, StringComparison.OrdinalIgnoreCase)))).ToList();
        }
    }
}
