/*
 * Lets the user set, replace or clear the genre tag on one or more media files, offering known
 * genres alongside those the library already uses. OnInitialized runs first: it reads every file's
 * current genres from the injected MediaInfoService, keeps only those all the files share as the
 * starting picks, and builds the suggestion list. Chips, the typed box and the suggestion buttons
 * then edit the in-memory pick list through Toggle and AddTyped. Nothing is written until Save or
 * Clear calls SetGenre for every file at once and reports back through OnClose, which Cancel and
 * Escape call with null instead of a message.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// Sets the genre of a file or a group of files. Pick any number, type
/// your own, or clear the tag when the file's own genre was enough.
public class GenreDialog : ComponentBase
{
    /// <summary>
    /// The known set offered for music; movie files take MediaInfoService.MovieGenres instead, and
    /// each list also filters the other out of library suggestions.
    /// </summary>
    public static readonly string[] MusicGenres =
    [
        "Pop", "Rock", "Hip-Hop", "R&B", "Jazz", "Classical", "Electronic", "Dance", "Country", "Folk", "Blues",
        "Soul", "Metal", "Reggae", "Latin", "Indie", "Soundtrack", "Devotional", "Instrumental", "Kids", "World", "Podcast"
    ];

    [Inject] private MediaInfoService Details { get; set; } = null!;

    /// <summary>
    /// Every file here gets the same genre on Save or Clear; with more than one, the picks start
    /// from only what they all share.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<MediaFile> Files { get; set; } = Array.Empty<MediaFile>();
    [Parameter] public bool IsMusic { get; set; } = true;
    [Parameter] public string? Name { get; set; }
    /// <summary>
    /// The files whose genres feed the suggestions; when null, every entry MediaInfoService holds
    /// is used, minus the other kind's known genres.
    /// </summary>
    [Parameter] public IEnumerable<MediaFile>? Pool { get; set; }
    /// <summary>
    /// Gets the closing message after Save or Clear, and null on Cancel or Escape.
    /// </summary>
    [Parameter] public EventCallback<string?> OnClose { get; set; }

    // The genres chosen so far (an ID3 genre string can carry several:
    // "Rock; Pop").
    private List<string> _picked = new();

    /// The genres the library uses most, followed by the known list for
    /// this kind of file.
    private List<string> Suggestions = new();

    /// Typed-in genres.
    private string _typed = "";

    /// Whether a tag already exists, so Clear is worth offering.
    private bool _hadAny;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop over-viewer");
        // A click on the dimmed backdrop cancels, as the X and Cancel buttons do.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal genre-sheet");
        // Stops clicks inside the sheet from bubbling up to the backdrop, which would otherwise
        // cancel the dialog on any tap.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "modal-head");
        builder.OpenComponent<Icon>(9);
        builder.AddComponentParameter(10, "Name", "tag");
        builder.AddComponentParameter(11, "Size", 16);
        builder.AddComponentParameter(12, "Class", "accent");
        builder.CloseComponent();
        builder.AddMarkupContent(13, " ");
        builder.OpenElement(14, "strong");
        builder.AddAttribute(15, "class", "ellipsis-inline");
        builder.AddContent(16, "Genre for ");
        builder.AddContent(17, What);
        builder.CloseElement();
        builder.AddMarkupContent(18, " ");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "class", "icon-btn");
        builder.AddAttribute(21, "title", "Close (Esc)");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.OpenComponent<Icon>(23);
        builder.AddComponentParameter(24, "Name", "x");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, " ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "genre-body");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "genre-picked");
        if (_picked.Count == 0)
            builder.AddMarkupContent(30, "<span class=\"muted small\">No genre yet. Tap one below or type your own.</span>");
        foreach (var g in _picked)
        {
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "tag-chip mine");
            builder.AddContent(33, g);
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "type", "button");
            builder.AddAttribute(36, "title", "Remove");
            // Removes this exact stored string; the loop variable is captured per chip, so each X
            // removes its own genre.
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _picked.Remove(g); }));
            builder.OpenComponent<Icon>(38);
            builder.AddComponentParameter(39, "Name", "x");
            builder.AddComponentParameter(40, "Size", 11);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(41, " ");

        builder.OpenElement(42, "form");
        builder.AddAttribute(43, "class", "form-row");
        builder.AddAttribute(44, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, AddTyped));
        // Keeps the browser from submitting the form and reloading the page when Enter is pressed,
        // so Enter runs AddTyped only.
        builder.AddEventPreventDefaultAttribute(45, "onsubmit", true);
        builder.OpenElement(46, "input");
        builder.AddAttribute(47, "class", "grow");
        builder.AddAttribute(48, "placeholder", "Type a genre, e.g. Jazz");
        builder.AddAttribute(49, "maxlength", "40");
        // Ties the box to the datalist below, so the browser offers the same suggestions while
        // typing.
        builder.AddAttribute(50, "list", "genre-known");
        builder.AddAttribute(51, "value", _typed);
        // Updates _typed on every keystroke rather than on change, so the Add button's disabled
        // state follows the text as it is typed.
        builder.AddAttribute(52, "oninput", EventCallback.Factory.CreateBinder(this, value => _typed = value ?? "", _typed));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(53, " ");
        builder.OpenElement(54, "datalist");
        builder.AddAttribute(55, "id", "genre-known");
        foreach (var s in Suggestions)
        {
            builder.OpenElement(56, "option");
            builder.AddAttribute(57, "value", s);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(58, " ");
        builder.OpenElement(59, "button");
        builder.AddAttribute(60, "class", "btn small");
        builder.AddAttribute(61, "type", "submit");
        builder.AddAttribute(62, "disabled", string.IsNullOrWhiteSpace(_typed));
        builder.OpenComponent<Icon>(63);
        builder.AddComponentParameter(64, "Name", "plus");
        builder.AddComponentParameter(65, "Size", 13);
        builder.CloseComponent();
        builder.AddContent(66, " Add");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(67, " ");

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "genre-choices");
        foreach (var g in Suggestions)
        {
            // Matched case-insensitively, so a picked "rock" lights up the "Rock" chip and Toggle
            // on it removes "rock".
            var on = _picked.Contains(g, StringComparer.OrdinalIgnoreCase);
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "type", "button");
            builder.AddAttribute(72, "class", "chip " + (on ? "active" : ""));
            builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(g)));
            builder.AddContent(74, g);
            builder.CloseElement();
        }
        builder.CloseElement();
        if (Files.Count > 1)
        {
            builder.OpenElement(75, "p");
            builder.AddAttribute(76, "class", "muted small");
            builder.AddContent(77, "All ");
            builder.AddContent(78, Files.Count.ToString("N0"));
            builder.AddContent(79, " ");
            builder.AddContent(80, IsMusic ? "songs" : "files");
            builder.AddContent(81, " get these genres. Pick two or more for a file that fits several.");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(82, " ");

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "modal-foot");
        // Only offered when at least one of the files had a genre to begin with; with none there
        // is nothing to clear.
        if (_hadAny)
        {
            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "class", "btn ghost danger-hover");
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAsync));
            builder.AddAttribute(88, "title", "Remove the genre (the file's own genre comes back when it has one)");
            builder.OpenComponent<Icon>(89);
            builder.AddComponentParameter(90, "Name", "trash");
            builder.AddComponentParameter(91, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(92, " Clear");
            builder.CloseElement();
        }
        builder.AddMarkupContent(93, "<span class=\"spacer\"></span> ");
        builder.OpenElement(94, "button");
        builder.AddAttribute(95, "class", "btn ghost");
        builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.AddContent(97, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(98, " ");
        builder.OpenElement(99, "button");
        builder.AddAttribute(100, "class", "btn primary");
        builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.OpenComponent<Icon>(102);
        builder.AddComponentParameter(103, "Name", "check");
        builder.AddComponentParameter(104, "Size", 14);
        builder.CloseComponent();
        builder.AddContent(105, " Save");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Picks start as what every file already shares. For example, ["Rock","Pop"] and
        // ["pop","Jazz"] intersect to ["Pop"], keeping the first file's spelling. No files gives
        // an empty list.
        var info = Details.All();
        var lists = Files
            .Select(f => info.GetValueOrDefault(f.Id)?.Genres ?? Array.Empty<string>())
            .ToList();
        // True when any single file has a genre, even if the files share none and the picks start
        // empty.
        _hadAny = lists.Any(g => g.Count > 0);
        // What every file you picked already has. Picking across mixed genres
        // replaces the mix rather than piling the tags up.
        _picked = lists.Count == 0
            ? new List<string>()
            : lists.Skip(1).Aggregate(lists[0].AsEnumerable(), (acc, g) => acc.Intersect(g, StringComparer.OrdinalIgnoreCase)).ToList();

        // The kind of file being edited decides the known set: a movie gets
        // movie genres, a song gets music ones.
        var known = IsMusic ? MusicGenres : MediaInfoService.MovieGenres;
        // Your own library, one pool at a time: editing the movies offers the
        // genres the movies have, and so on.
        var pool = Pool == null ? info.Values : Pool.Select(f => info.GetValueOrDefault(f.Id)).OfType<MediaInfo>();
        // The other kind's known genres that aren't also in this kind's list. A genre in both
        // lists, should one exist, is never filtered out.
        var other = (IsMusic ? MediaInfoService.MovieGenres : MusicGenres).Except(known, StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Genres this library has used before, most-tagged first.
        var used = pool.SelectMany(i => i.Genres)
            .Where(g => Pool != null || !other.Contains(g))
            .GroupBy(g => g, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).Select(g => g.First()).Take(30);
        // Library genres come first and Distinct keeps the first spelling, so a library's
        // "hip-hop" hides the known "Hip-Hop" rather than listing both.
        Suggestions = used.Concat(known).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private void Toggle(string g)
    {
        // Looks for the pick case-insensitively and removes the stored spelling, so toggling
        // "Jazz" removes a picked "jazz"; otherwise it adds g as given.
        var at = _picked.FirstOrDefault(p => p.Equals(g, StringComparison.OrdinalIgnoreCase));
        if (at == null) _picked.Add(g); else _picked.Remove(at);
    }

    /// Picks up the typed ones (';' or ',' splits them) with this library's
    /// own spelling for any that are already there ("jazz" becomes "Jazz").
    private void AddTyped()
    {
        // For example, "jazz, Lo-fi;" splits into "jazz" and "Lo-fi" with blanks dropped. "jazz"
        // takes the suggestion's spelling "Jazz" if one matches, "Lo-fi" is kept as typed, and any
        // already picked is skipped.
        foreach (var raw in _typed.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var g = Suggestions.FirstOrDefault(s => s.Equals(raw, StringComparison.OrdinalIgnoreCase)) ?? raw;
            if (!_picked.Contains(g, StringComparer.OrdinalIgnoreCase)) _picked.Add(g);
        }
        _typed = "";
    }

    private async Task SaveAsync()
    {
        // Text left in the box counts as picked, so Save without pressing Add doesn't lose it.
        if (!string.IsNullOrWhiteSpace(_typed)) AddTyped();
        // Saving with nothing picked is the same as Clear: the tag is removed rather than set to
        // an empty string.
        if (_picked.Count == 0) { await ClearAsync(); return; }
        // Several genres are stored as one "; "-joined string, so ["Rock","Pop"] becomes "Rock;
        // Pop", while the closing message lists them with ", ".
        Details.SetGenre(Files.Select(f => f.Id), string.Join("; ", _picked));
        await OnClose.InvokeAsync($"Genre set to {string.Join(", ", _picked)} for {What}");
    }

    private async Task ClearAsync()
    {
        // Null removes the tag from every file; per the button's title, a file's own genre then
        // shows again where it has one.
        Details.SetGenre(Files.Select(f => f.Id), null);
        await OnClose.InvokeAsync($"Cleared the genre of {What}");
    }
    private Task CancelAsync() => OnClose.InvokeAsync(null);
    private async Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") await CancelAsync();
    }

    /// What the sentence is about: that song, that movie, or how many.
    private string What => Name ?? (Files.Count == 1 ? $"“{Path.GetFileNameWithoutExtension(Files[0].FileName)}”" : $"{Files.Count:N0} {(IsMusic ? "songs" : "files")}");
}
