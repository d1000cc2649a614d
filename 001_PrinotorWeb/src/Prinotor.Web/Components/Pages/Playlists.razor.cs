/*
 * Renders the music playlists page as a hand-built Blazor render tree and handles every edit made
 * on it. All display comes from a few fields: the loaded playlists, the selected playlist and its
 * entries, the chosen auto list with its songs, and flags for renaming, adding and dragging. Each
 * edit writes through Db.Catalog and then calls Reload, which re-reads the playlists and the
 * selected playlist's entries so the next render matches the store. The two auto lists are
 * computed in SelectAuto from the catalog and this viewer's history. OnInitialized subscribes to
 * Player.Changed and loads the data, and Dispose removes that subscription.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
namespace Prinotor.Web.Components.Pages;

/// <summary>
/// Both routes render this same component with the same state handling.
/// </summary>
[Route("/playlists")]
[Route("/music/playlists")]
public class Playlists : RootAwarePage
{
    /// <summary>
    /// Supplies this viewer's play records, used only to rank the "most played" auto list.
    /// </summary>
    [Inject] private HistoryService History { get; set; } = default!;
    [Inject] private ProfileSession Who { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Plays lists of songs and reports the current song; its Changed event triggers a re-render so
    /// the playing row is marked.
    /// </summary>
    [Inject] private PlayerState Player { get; set; } = default!;
    /// <summary>
    /// Used only by the Download button to save the selected playlist's songs as one zip.
    /// </summary>
    [Inject] private Downloader Dl { get; set; } = default!;

    /// <summary>
    /// Rebuilt by Reload from Db.Catalog after every edit; it holds user playlists only, never the
    /// auto lists.
    /// </summary>
    private IReadOnlyList<Playlist> _playlists = [];
    /// <summary>
    /// Entries of _current in stored order; row indexes in RenderTracks, PlayFrom and DropOn all
    /// refer to positions in this list.
    /// </summary>
    private IReadOnlyList<PlaylistEntry> _entries = [];
    /// <summary>
    /// The selected user playlist, or null only when no playlists exist. It stays set while an auto
    /// list is open, but _auto takes precedence when rendering.
    /// </summary>
    private Playlist? _current;
    /// <summary>
    /// Bound to the new-playlist input; the create button stays disabled while this is blank or
    /// whitespace.
    /// </summary>
    private string _newName = "";
    /// <summary>
    /// When true, the playlist title is replaced by an input bound to _renameText.
    /// </summary>
    private bool _renaming;
    private string _renameText = "";

    // The two lists made automatically from the library, not something you build.
    private static readonly (string Key, string Name, string Icon)[] AutoLists =
    {
        ("most", "Most played", "play"),
        ("recent", "Recently added", "clock"),
    };
    /// <summary>
    /// Whether the add-songs panel is open under the hero of the selected playlist.
    /// </summary>
    private bool _adding;
    private string _songSearch = "";
    /// <summary>
    /// Search results for the add-songs panel, capped at 100 by SearchSongsAsync.
    /// </summary>
    private IReadOnlyList<MediaFile> _songResults = [];
    /// <summary>
    /// Songs of the open auto list in display and play order, at most 50.
    /// </summary>
    private System.Collections.Generic.List<MediaFile> _autoSongs = [];
    /// <summary>
    /// Media id to play count from this viewer's history; filled only when "most played" is
    /// selected.
    /// </summary>
    private Dictionary<long, int> _plays = [];
    /// <summary>
    /// Index in _entries of the row being dragged; set on dragstart and cleared on drop or dragend.
    /// </summary>
    private int? _dragFrom;
    /// <summary>
    /// Index of the row the drag is over, used only to add the drag-over class.
    /// </summary>
    private int? _dragOver;
    /// <summary>
    /// Key of the open auto list from AutoLists, or null when a user playlist or the placeholder is
    /// shown.
    /// </summary>
    private string? _auto;
    /// <summary>
    /// Token source of the pending debounced search; each keystroke cancels and replaces it.
    /// </summary>
    private CancellationTokenSource? _debounce;

    /// <summary>
    /// Sequence numbers are constants fixed to each place in the code, not counters, so the
    /// renderer can match frames between renders. The helper methods use their own ranges (the side
    /// panel 17 to 80, the main area 84 and up), so no two places share a number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Playlists · Music · Prinotor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "page-head");
        builder.AddMarkupContent(6, "<h1>Music</h1>\n    ");
        builder.OpenComponent<MusicTabs>(7);
        builder.AddComponentParameter(8, "Active", "playlists");
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\n    ");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "muted");
        // Counts user playlists only; the two auto lists are not included.
        builder.AddContent(12, _playlists.Count);
        builder.AddContent(13, " playlist(s)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n\n");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "pl-layout");
        RenderSide(builder);
        builder.AddMarkupContent(81, "\n\n    ");

        builder.OpenElement(82, "section");
        builder.AddAttribute(83, "class", "pl-main");
        // An open auto list wins over a user playlist. The placeholder shows only when no auto
        // list is open and Reload found no playlists at all.
        if (_auto != null) RenderAuto(builder, _auto);
        else if (_current == null) RenderPlaceholder(builder);
        else RenderPlaylist(builder, _current);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses seq up to seq + 3, so callers leave the next three sequence numbers free, or four when
    /// a class is passed (for example 143 is followed by 147).
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int seq, string name, int size, string? cls = null)
    {
        builder.OpenComponent<Icon>(seq);
        builder.AddComponentParameter(seq + 1, "Name", name);
        builder.AddComponentParameter(seq + 2, "Size", size);
        if (cls != null) builder.AddComponentParameter(seq + 3, "Class", cls);
        builder.CloseComponent();
    }

    private void RenderSide(RenderTreeBuilder builder)
    {
        builder.OpenElement(17, "aside");
        builder.AddAttribute(18, "class", "pl-side");

        builder.OpenElement(19, "div");
        // For viewers who can't change playlists the box is only hidden by a CSS class;
        // CreateAsync still refuses on its own check.
        builder.AddAttribute(20, "class", "pl-new " + (!Who.CanChange ? "hidden" : ""));
        builder.OpenElement(21, "input");
        builder.AddAttribute(22, "placeholder", "New playlist name");
        builder.AddAttribute(23, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnNewKey));
        builder.AddAttribute(24, "value", BindConverter.FormatValue(_newName));
        // The binder writes _newName on every input event, so the button's disabled state follows
        // the text as it is typed, not only on blur.
        builder.AddAttribute(25, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _newName = value, _newName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n            ");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", "btn primary");
        builder.AddAttribute(29, "disabled", string.IsNullOrWhiteSpace(_newName));
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
        builder.AddAttribute(31, "title", "Create playlist");
        AddIcon(builder, 32, "plus", 16);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n        ");

        builder.AddMarkupContent(36, "<div class=\"pl-side-label\">Made by Prinotor</div>");
        // Auto list buttons come first; each one selects by its key, and the highlight compares
        // that key with _auto.
        foreach (var (key, name, icon) in AutoLists)
        {
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "pl-item " + (_auto == key ? "active" : ""));
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAuto(key)));
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "pl-cover auto");
            AddIcon(builder, 42, icon, 18);
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n                ");
            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "class", "pl-item-text");
            builder.OpenElement(48, "strong");
            builder.AddContent(49, name);
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n                    ");
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "muted small");
            // Any key other than "most" gets the newest-songs subtitle.
            builder.AddContent(53, key == "most" ? "What you play most" : "The newest songs");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(54, "<div class=\"pl-side-label\">Yours</div>");
        // The empty hint appears when there are no user playlists; the loop below then renders
        // nothing.
        if (_playlists.Count == 0)
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "pl-empty-side");
            AddIcon(builder, 57, "playlist", 28);
            builder.AddMarkupContent(60, "\n                ");
            builder.AddMarkupContent(61, "<p>Name your first playlist above, then add songs.</p>");
            builder.CloseElement();
        }

        foreach (var p in _playlists)
        {
            // A user playlist is highlighted only while no auto list is open, so the two sections
            // never show an active item at once.
            var active = _auto == null && p.Id == _current?.Id;
            builder.OpenElement(62, "button");
            builder.AddAttribute(63, "class", "pl-item " + (active ? "active" : ""));
            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(p.Id)));
            builder.OpenElement(65, "span");
            builder.AddAttribute(66, "class", "pl-cover");
            // The cover hue is computed from the playlist id by the static helper on
            // AddToPlaylistDialog, so a playlist gets the same colour wherever that helper is
            // used.
            builder.AddAttribute(67, "style", "--h:" + AddToPlaylistDialog.PlaylistHue(p.Id));
            AddIcon(builder, 68, "music", 18);
            builder.CloseElement();
            builder.AddMarkupContent(71, "\n                ");
            builder.OpenElement(72, "span");
            builder.AddAttribute(73, "class", "pl-item-text");
            builder.OpenElement(74, "strong");
            builder.AddContent(75, p.Name);
            builder.CloseElement();
            builder.AddMarkupContent(76, "\n                    ");
            builder.OpenElement(77, "span");
            builder.AddAttribute(78, "class", "muted small");
            builder.AddContent(79, p.ItemCount);
            builder.AddContent(80, " song(s)");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the open auto list: hero with Play, Shuffle and Save buttons, then either an empty
    /// message or the numbered song list.
    /// </summary>
    private void RenderAuto(RenderTreeBuilder builder, string auto)
    {
        // First throws if the key is not in AutoLists; _auto is only ever set from those buttons.
        var (_, title, icon) = AutoLists.First(a => a.Key == auto);

        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "pl-hero");
        builder.AddAttribute(86, "style", "--h:30");
        builder.OpenElement(87, "span");
        builder.AddAttribute(88, "class", "pl-cover big auto");
        AddIcon(builder, 89, icon, 44);
        builder.CloseElement();
        builder.AddMarkupContent(92, "\n                ");
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "pl-hero-text");
        builder.AddMarkupContent(95, "<span class=\"sheet-kicker\">Made by Prinotor</span>\n                    ");
        builder.OpenElement(96, "h2");
        builder.AddAttribute(97, "class", "pl-title");
        builder.AddContent(98, title);
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n                    ");
        builder.OpenElement(100, "span");
        builder.AddAttribute(101, "class", "muted");
        // The "up to 50" in both texts matches the Take(50) in SelectAuto.
        builder.AddContent(102, auto == "most"
            ? "The songs you've played most, from your History (up to 50). It keeps itself up to date."
            : "The 50 songs that came into Prinotor last. It keeps itself up to date.");
        builder.CloseElement();
        builder.AddMarkupContent(103, "\n                    ");

        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "toolbar");
        builder.AddAttribute(106, "style", "margin:12px 0 0");
        builder.OpenElement(107, "button");
        builder.AddAttribute(108, "class", "btn primary big");
        builder.AddAttribute(109, "disabled", _autoSongs.Count == 0);
        // Plays _autoSongs as it stands at click time, starting from the first song.
        builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Player.Play(_autoSongs, 0)));
        AddIcon(builder, 111, "play", 16);
        builder.AddContent(114, " Play");
        builder.CloseElement();
        builder.AddMarkupContent(115, "\n                        ");
        builder.OpenElement(116, "button");
        builder.AddAttribute(117, "class", "btn");
        builder.AddAttribute(118, "disabled", _autoSongs.Count < 2);
        builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Player.Play(_autoSongs.OrderBy(_ => Random.Shared.Next()).ToList(), 0)));
        AddIcon(builder, 120, "shuffle", 16);
        builder.AddContent(123, " Shuffle");
        builder.CloseElement();
        // The save button is left out entirely for viewers who can't change playlists.
        if (Who.CanChange)
        {
            builder.OpenElement(124, "button");
            builder.AddAttribute(125, "class", "btn");
            builder.AddAttribute(126, "disabled", _autoSongs.Count == 0);
            builder.AddAttribute(127, "title", "Keep these songs as a playlist of your own, as they are now");
            builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAutoAsync));
            AddIcon(builder, 129, "plus", 16);
            builder.AddContent(132, " Save as a playlist");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // With no songs, a message chosen by key is shown and the method returns, so no empty list
        // element is rendered.
        if (_autoSongs.Count == 0)
        {
            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "pl-empty");
            builder.OpenElement(135, "p");
            builder.AddContent(136, auto == "most"
                ? "Nothing played yet. Songs show up here once they've played for a little while."
                : "No songs yet. Add a Music folder in Libraries.");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(137, "ol");
        builder.AddAttribute(138, "class", "pl-tracks");
        for (var i = 0; i < _autoSongs.Count; i++)
        {
            // A copy of i is needed because the for loop shares one variable across iterations;
            // without it every click would see the final value, _autoSongs.Count, and play from
            // past the end.
            var index = i;
            var song = _autoSongs[i];
            var playing = Player.Current?.Id == song.Id;

            builder.OpenElement(139, "li");
            builder.AddAttribute(140, "class", "pl-track " + (playing ? "playing" : ""));
            // Keyed by the song id so rows keep their elements when the list is refreshed or
            // reordered.
            builder.SetKey(song.Id);
            builder.OpenElement(141, "span");
            builder.AddAttribute(142, "class", "pl-num");
            if (playing) AddIcon(builder, 143, "play", 12, "accent");
            else builder.AddContent(147, index + 1);
            builder.CloseElement();
            builder.AddMarkupContent(148, "\n                            ");
            builder.OpenElement(149, "button");
            builder.AddAttribute(150, "class", "pl-track-title");
            builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Player.Play(_autoSongs, index)));
            builder.OpenElement(152, "strong");
            builder.AddContent(153, Path.GetFileNameWithoutExtension(song.FileName));
            builder.CloseElement();
            builder.AddMarkupContent(154, "\n                                ");
            builder.OpenElement(155, "span");
            builder.AddAttribute(156, "class", "muted small");
            // Play counts appear only in the "most" list. _plays can still hold counts from an
            // earlier most-played load, so the key check keeps them out of the recent list. Three
            // plays prints "Played 3 times · ", one play prints "Played 1 time · ".
            var plays = auto == "most" ? _plays.GetValueOrDefault(song.Id) : 0;
            builder.AddContent(157, plays > 0 ? $"Played {plays} time{(plays == 1 ? "" : "s")} · " : "");
            builder.AddContent(158, Roots.Location(song));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Shown when the viewer has no playlists and no auto list is open; it only explains how to
    /// start.
    /// </summary>
    private static void RenderPlaceholder(RenderTreeBuilder builder)
    {
        builder.OpenElement(159, "div");
        builder.AddAttribute(160, "class", "pl-placeholder");
        builder.OpenElement(161, "span");
        builder.AddAttribute(162, "class", "pl-cover big");
        builder.AddAttribute(163, "style", "--h:280");
        AddIcon(builder, 164, "playlist", 44);
        builder.CloseElement();
        builder.AddMarkupContent(167, "\n                ");
        builder.AddMarkupContent(168, "<h2>Make a playlist</h2>\n                ");
        builder.OpenElement(169, "p");
        builder.AddAttribute(170, "class", "muted");
        builder.AddContent(171, "Type a name on the left and press Enter. Then add songs here, or click ");
        AddIcon(builder, 172, "plus", 13);
        builder.AddContent(175, " next to any song on the Music page.");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderPlaylist(RenderTreeBuilder builder, Playlist current)
    {
        builder.OpenElement(176, "div");
        builder.AddAttribute(177, "class", "pl-hero");
        // The hero background and the big cover share the playlist's hue.
        builder.AddAttribute(178, "style", "--h:" + AddToPlaylistDialog.PlaylistHue(current.Id));
        builder.OpenElement(179, "span");
        builder.AddAttribute(180, "class", "pl-cover big");
        builder.AddAttribute(181, "style", "--h:" + AddToPlaylistDialog.PlaylistHue(current.Id));
        AddIcon(builder, 182, "music", 44);
        builder.CloseElement();
        builder.AddMarkupContent(185, "\n                ");
        builder.OpenElement(186, "div");
        builder.AddAttribute(187, "class", "pl-hero-text");
        builder.AddMarkupContent(188, "<span class=\"sheet-kicker\">Playlist</span>");
        // In rename mode Enter or leaving the input saves through SaveRenameAsync, and Escape
        // leaves rename mode.
        if (_renaming)
        {
            builder.OpenElement(189, "input");
            builder.AddAttribute(190, "class", "pl-rename");
            builder.AddAttribute(191, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnRenameKey));
            builder.AddAttribute(192, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, SaveRenameAsync));
            builder.AddAttribute(193, "autofocus");
            builder.AddAttribute(194, "value", BindConverter.FormatValue(_renameText));
            builder.AddAttribute(195, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _renameText = value, _renameText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(196, "h2");
            builder.AddAttribute(197, "class", "pl-title");
            builder.AddAttribute(198, "title", "Click to rename");
            builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartRename));
            builder.AddContent(200, current.Name);
            builder.CloseElement();
        }
        builder.OpenElement(201, "span");
        builder.AddAttribute(202, "class", "muted");
        builder.AddContent(203, _entries.Count);
        builder.AddContent(204, " song(s)");
        builder.CloseElement();
        builder.AddMarkupContent(205, "\n                    ");

        builder.OpenElement(206, "div");
        builder.AddAttribute(207, "class", "toolbar");
        builder.AddAttribute(208, "style", "margin:12px 0 0");
        builder.OpenElement(209, "button");
        builder.AddAttribute(210, "class", "btn primary big");
        // Play starts at the first entry; disabled for an empty playlist, as is Shuffle below two
        // entries.
        builder.AddAttribute(211, "disabled", _entries.Count == 0);
        builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PlayFrom(0)));
        AddIcon(builder, 213, "play", 16);
        builder.AddContent(216, " Play");
        builder.CloseElement();
        builder.AddMarkupContent(217, "\n                        ");
        builder.OpenElement(218, "button");
        builder.AddAttribute(219, "class", "btn");
        builder.AddAttribute(220, "disabled", _entries.Count < 2);
        builder.AddAttribute(221, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Shuffle));
        AddIcon(builder, 222, "shuffle", 16);
        builder.AddContent(225, " Shuffle");
        builder.CloseElement();
        if (Who.CanChange)
        {
            builder.OpenElement(226, "button");
            builder.AddAttribute(227, "class", "btn " + (_adding ? "active" : ""));
            builder.AddAttribute(228, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAdding));
            AddIcon(builder, 229, "plus", 16);
            builder.AddContent(232, " Add songs");
            builder.CloseElement();
            builder.AddMarkupContent(233, "\n                        ");
            builder.OpenElement(234, "button");
            builder.AddAttribute(235, "class", "btn");
            builder.AddAttribute(236, "disabled", _entries.Count == 0);
            builder.AddAttribute(237, "title", "Save a copy of the songs to your Downloads folder, as one zip");
            // RenderPlaylist runs only with _current set, hence the null-forgiving _current. The
            // zip is named after the playlist and takes the entries' media in playlist order.
            builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Dl.QuietAsync(_entries.Select(e => e.Media), _current!.Name)));
            AddIcon(builder, 239, "download", 16);
            builder.AddContent(242, " Download");
            builder.CloseElement();
            builder.AddMarkupContent(243, "\n                        <span class=\"spacer\"></span>\n                        ");
            builder.OpenElement(244, "button");
            builder.AddAttribute(245, "class", "icon-btn");
            builder.AddAttribute(246, "title", "Rename");
            builder.AddAttribute(247, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartRename));
            AddIcon(builder, 248, "edit", 16);
            builder.CloseElement();
            builder.AddMarkupContent(251, "\n                        ");
            builder.OpenElement(252, "button");
            builder.AddAttribute(253, "class", "icon-btn");
            builder.AddAttribute(254, "title", "Delete playlist");
            builder.AddAttribute(255, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
            AddIcon(builder, 256, "trash", 16);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The add panel sits between the hero and the track list while _adding is true.
        if (_adding) RenderAddSongs(builder);

        // Three states follow: empty and not adding shows the empty message; any entries show the
        // hint and the list; empty while adding shows only the add panel.
        if (_entries.Count == 0 && !_adding)
        {
            builder.OpenElement(292, "div");
            builder.AddAttribute(293, "class", "pl-empty");
            builder.AddMarkupContent(294, "<p>This playlist is empty.</p>\n                    ");
            builder.OpenElement(295, "button");
            // Non-editors see the message, but the button is hidden by its class.
            builder.AddAttribute(296, "class", "btn primary " + (!Who.CanChange ? "hidden" : ""));
            builder.AddAttribute(297, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAdding));
            AddIcon(builder, 298, "plus", 16);
            builder.AddContent(301, " Add songs");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_entries.Count > 0)
        {
            builder.OpenElement(302, "p");
            builder.AddAttribute(303, "class", "muted small hint");
            builder.AddContent(304, "Drag ");
            AddIcon(builder, 305, "grip", 13);
            builder.AddMarkupContent(308, " to reorder · click a song to play from there");
            builder.CloseElement();
            builder.AddMarkupContent(309, "\n                ");
            RenderTracks(builder);
        }
    }

    /// <summary>
    /// Search box plus result list; each result has its own add button, and a song already in the
    /// playlist can be added again.
    /// </summary>
    private void RenderAddSongs(RenderTreeBuilder builder)
    {
        builder.OpenElement(259, "div");
        builder.AddAttribute(260, "class", "pl-add");
        builder.OpenElement(261, "label");
        builder.AddAttribute(262, "class", "search");
        AddIcon(builder, 263, "search", 16);
        builder.AddMarkupContent(266, "\n                        ");
        builder.OpenElement(267, "input");
        builder.AddAttribute(268, "placeholder", "Search your music");
        // The value is set plainly rather than bound; OnSongSearch stores the typed text and
        // debounces the search.
        builder.AddAttribute(269, "value", _songSearch);
        builder.AddAttribute(270, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSongSearch));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(271, "\n                    ");

        builder.OpenElement(272, "ul");
        builder.AddAttribute(273, "class", "pl-add-list");
        foreach (var s in _songResults)
        {
            // Checks the current entries for this song so the button reads "Add again" with a
            // check icon instead of a primary "Add".
            var already = _entries.Any(e => e.Media.Id == s.Id);
            builder.OpenElement(274, "li");
            builder.OpenElement(275, "span");
            builder.AddAttribute(276, "class", "pl-add-name");
            builder.AddContent(277, Path.GetFileNameWithoutExtension(s.FileName));
            builder.CloseElement();
            builder.AddMarkupContent(278, "\n                                ");
            builder.OpenElement(279, "span");
            builder.AddAttribute(280, "class", "muted small ellipsis-inline");
            builder.AddContent(281, Roots.Location(s));
            builder.CloseElement();
            builder.AddMarkupContent(282, "\n                                ");
            builder.OpenElement(283, "button");
            builder.AddAttribute(284, "class", "btn small " + (already ? "" : "primary"));
            builder.AddAttribute(285, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddSong(s)));
            AddIcon(builder, 286, already ? "check" : "plus", 14);
            builder.AddContent(289, " ");
            builder.AddContent(290, already ? "Add again" : "Add");
            builder.CloseElement();
            builder.CloseElement();
        }
        // The same message serves both an empty library and a search with no matches.
        if (_songResults.Count == 0)
            builder.AddMarkupContent(291, "<li class=\"muted small\">No songs found. Add a Music folder in Libraries.</li>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each row is draggable and a drop target; dropping one row on another calls DropOn, which
    /// writes the new order.
    /// </summary>
    private void RenderTracks(RenderTreeBuilder builder)
    {
        builder.OpenElement(310, "ol");
        builder.AddAttribute(311, "class", "pl-tracks");
        for (var i = 0; i < _entries.Count; i++)
        {
            var index = i;
            var e = _entries[i];
            // Any availability other than Online dims the row and shows the availability value as
            // a warning badge.
            var availability = Roots.AvailabilityOf(e.Media);
            var playing = Player.Current?.Id == e.Media.Id;
            var unavailable = availability != Availability.Online;

            builder.OpenElement(312, "li");
            builder.AddAttribute(313, "class", "pl-track " + (playing ? "playing" : "") + " "
                + (unavailable ? "unavailable" : "") + " " + (_dragOver == index ? "drag-over" : ""));
            builder.AddAttribute(314, "draggable", "true");
            // dragstart records the source index and dragenter the hovered index; the copied index
            // keeps each handler tied to its own row.
            builder.AddAttribute(315, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => _dragFrom = index));
            builder.AddAttribute(316, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => _dragOver = index));
            // Browsers fire drop only on elements whose dragover default is prevented, so without
            // this no row would accept a drop.
            builder.AddEventPreventDefaultAttribute(317, "ondragover", true);
            builder.AddAttribute(318, "data-drop");
            builder.AddAttribute(319, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropOn(index)));
            // dragend clears both indexes when a drag ends anywhere, including outside all rows,
            // so no row keeps the drag-over class.
            builder.AddAttribute(320, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragFrom = _dragOver = null; }));
            // Keyed by the entry id, not the media id, because one song can appear in a playlist
            // more than once.
            builder.SetKey(e.EntryId);

            builder.OpenElement(321, "span");
            builder.AddAttribute(322, "class", "pl-grip");
            builder.AddAttribute(323, "title", "Drag to reorder");
            AddIcon(builder, 324, "grip", 16);
            builder.CloseElement();
            builder.AddMarkupContent(327, "\n                            ");
            builder.OpenElement(328, "span");
            builder.AddAttribute(329, "class", "pl-num");
            if (playing) AddIcon(builder, 330, "play", 12, "accent");
            else builder.AddContent(334, index + 1);
            builder.CloseElement();
            builder.AddMarkupContent(335, "\n                            ");
            builder.OpenElement(336, "button");
            builder.AddAttribute(337, "class", "pl-track-title");
            builder.AddAttribute(338, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PlayFrom(index)));
            builder.OpenElement(339, "strong");
            builder.AddContent(340, Path.GetFileNameWithoutExtension(e.Media.FileName));
            builder.CloseElement();
            builder.AddMarkupContent(341, "\n                                ");
            builder.OpenElement(342, "span");
            builder.AddAttribute(343, "class", "muted small");
            builder.AddContent(344, Roots.Location(e.Media));
            builder.CloseElement();
            builder.CloseElement();
            if (unavailable)
            {
                builder.OpenElement(345, "span");
                builder.AddAttribute(346, "class", "badge warn");
                builder.AddContent(347, availability);
                builder.CloseElement();
            }
            builder.OpenElement(348, "button");
            // Hidden only by class for non-editors; Remove checks permission again.
            builder.AddAttribute(349, "class", "icon-btn small " + (!Who.CanChange ? "hidden" : ""));
            builder.AddAttribute(350, "title", "Remove from playlist");
            builder.AddAttribute(351, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(e.EntryId)));
            AddIcon(builder, 352, "x", 15);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The page renders once at the first await, showing the newly chosen list with the previous
    /// _autoSongs, and again when this method finishes with the new songs.
    /// </summary>
    private async Task SelectAuto(string key)
    {
        _auto = key;
        _renaming = false;
        _adding = false;

        // Asked fresh each time, so these always show what the library holds right now: the songs
        // that came in last, and the songs you have played most. Limited to what this person can
        // see, exactly like a playlist's own songs.
        var q = new Prinotor.Core.Catalog.CatalogDb.MediaQuery { Library = LibraryKind.Music, IncludeMissing = false };
        // Only audio files are kept, since the Music library query may return other kinds.
        var songs = await ViewerScope.Run(() =>
            Db.Catalog.QueryMedia(q).Where(f => f.Kind == MediaKind.Audio).ToList());

        if (key == "recent")
        {
            // Highest ids first, taking the first 50 after filtering.
            _autoSongs = songs.OrderByDescending(f => f.Id).Take(50).ToList();
            return;
        }

        // Most played: count the plays in this person's history for each of these songs.
        var allowed = songs.ToDictionary(f => f.Id);
        var history = await ViewerScope.Run(() => History.List(false));

        // Counts every history record per media id, including songs not in allowed; those never
        // reach the list.
        _plays = history.GroupBy(r => r.Media.Id)
            .ToDictionary(g => g.Key, g => g.Count());
        // Most recent start time per song, used only to break ties between equal play counts.
        var last = history.GroupBy(r => r.Media.Id)
            .ToDictionary(g => g.Key, g => g.Max(r => r.StartedUtc));

        // Example: C played 5 times, A and B 3 times each with B's last play later than A's, gives
        // C, B, A. Songs with no history never appear, and at most 50 are kept.
        _autoSongs = _plays.Keys.Where(allowed.ContainsKey)
            .OrderByDescending(id => _plays[id])
            .ThenByDescending(id => last[id])
            .Take(50).Select(id => allowed[id]).ToList();
    }

    /// <summary>
    /// Copies the open auto list, as it is now, into a new user playlist and then selects that
    /// playlist.
    /// </summary>
    private async Task SaveAutoAsync()
    {
        if (!Who.CanChange || _auto == null || _autoSongs.Count == 0) return;
        // The browser prompt suggests the list name, a middle dot, then the abbreviated month and
        // year from DateTime.Now. A cancelled prompt returns null, which the blank check below
        // turns away.
        var name = await JS.InvokeAsync<string?>("prompt", "Name the playlist:",
            $"{AutoLists.First(a => a.Key == _auto).Name} · {DateTime.Now:MMM yyyy}");
        if (string.IsNullOrWhiteSpace(name)) return;
        // The songs are added once, in their current order; the new playlist does not follow later
        // changes to the auto list.
        var p = Db.Catalog.CreatePlaylist(name);
        Db.Catalog.AddToPlaylist(p.Id, _autoSongs.Select(s => s.Id).ToList());
        // Leaving the auto view first lets the main area show the new playlist that Reload
        // selects.
        _auto = null;
        Reload(p.Id);
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Subscribed here and removed in Dispose, so the playing marker updates while the page is
        // open.
        Player.Changed += OnPlayerChanged;
        Reload();
    }

    /// <summary>
    /// The event may be raised outside this component's render context; InvokeAsync runs
    /// StateHasChanged on the component's dispatcher.
    /// </summary>
    private void OnPlayerChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Picks the playlist with id select, else the one with the current id, else the first one.
    /// After deleting playlist 5 with select null, no playlist matches 5 and the first remaining
    /// one is chosen; with no playlists _current becomes null and _entries empty.
    /// </summary>
    private void Reload(long? select = null)
    {
        _playlists = Db.Catalog.GetPlaylists();
        _current = _playlists.FirstOrDefault(p => p.Id == (select ?? _current?.Id)) ?? _playlists.FirstOrDefault();
        _entries = _current == null ? [] : Db.Catalog.GetPlaylistEntries(_current.Id);
    }

    /// <summary>
    /// Opening a user playlist closes the auto view, rename mode and the add panel before
    /// reloading.
    /// </summary>
    private void Select(long id)
    {
        _auto = null;
        _renaming = false;
        _adding = false;
        Reload(id);
    }

    /// <summary>
    /// After creating, the new playlist is selected and the add panel opens with search results
    /// already loaded, so songs can be added at once.
    /// </summary>
    private async Task CreateAsync()
    {
        if (!Who.CanChange || string.IsNullOrWhiteSpace(_newName)) return;
        var p = Db.Catalog.CreatePlaylist(_newName);
        _newName = "";
        _auto = null;
        Reload(p.Id);
        _adding = true;
        await SearchSongsAsync();
    }

    /// <summary>
    /// Enter in the name box acts like the create button; CreateAsync ignores a blank name.
    /// </summary>
    private async Task OnNewKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await CreateAsync();
    }

    /// <summary>
    /// Seeds the input with the current name so editing starts from it.
    /// </summary>
    private void StartRename()
    {
        if (_current == null || !Who.CanChange) return;
        _renameText = _current.Name;
        _renaming = true;
    }

    private async Task OnRenameKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await SaveRenameAsync();
        if (e.Key == "Escape") _renaming = false;
    }

    /// <summary>
    /// Saves only when the text is not blank and differs from the current name after trimming;
    /// otherwise it just leaves rename mode. Reached from both Enter and blur.
    /// </summary>
    private Task SaveRenameAsync()
    {
        if (_current != null && Who.CanChange && !string.IsNullOrWhiteSpace(_renameText) && _renameText.Trim() != _current.Name)
        {
            Db.Catalog.RenamePlaylist(_current.Id, _renameText);
            Reload(_current.Id);
        }
        _renaming = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks the browser confirm dialog first; cancelling returns without changes.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (_current == null || !Who.CanChange) return;
        var ok = await JS.InvokeAsync<bool>("confirm",
            $"Delete the playlist \"{_current.Name}\"?\n\nOnly the playlist is deleted. Your music files are not touched.");
        if (!ok) return;
        Db.Catalog.DeletePlaylist(_current.Id);
        // Cleared before Reload so it picks the first remaining playlist, or none.
        _current = null;
        Reload();
    }

    /// <summary>
    /// Queues the whole playlist in order and starts at index, which matches the row number since
    /// rows come from _entries.
    /// </summary>
    private void PlayFrom(int index) => Player.Play(_entries.Select(e => e.Media).ToList(), index);

    /// <summary>
    /// Queues every entry in a random order without a start index.
    /// </summary>
    private void Shuffle() => Player.Play(_entries.Select(e => e.Media).OrderBy(_ => Random.Shared.Next()).ToList());

    /// <summary>
    /// Removes by entry id, so only that one occurrence goes when a song appears twice.
    /// </summary>
    private void Remove(long entryId)
    {
        if (_current == null || !Who.CanChange) return;
        Db.Catalog.RemoveFromPlaylist(_current.Id, new[] { entryId });
        Reload(_current.Id);
    }

    /// <summary>
    /// Moves the dragged entry to the drop position and stores the full new order.
    /// </summary>
    private void DropOn(int target)
    {
        // The source index is read, then both drag indexes are cleared before any early return, so
        // the highlight never lingers.
        var from = _dragFrom;
        _dragFrom = _dragOver = null;
        // from is null when the drag did not start on one of these rows; dropping a row on itself
        // changes nothing.
        if (_current == null || !Who.CanChange || from == null || from == target) return;

        // Example: ids [a, b, c, d], from 0, target 2. Removing gives [b, c, d]; inserting at 2
        // gives [b, c, a, d], so the moved entry ends at the target position.
        var ids = _entries.Select(e => e.EntryId).ToList();
        var moving = ids[from.Value];
        ids.RemoveAt(from.Value);
        ids.Insert(target, moving);

        Db.Catalog.ReorderPlaylist(_current.Id, ids);
        Reload(_current.Id);
    }

    /// <summary>
    /// Opening the panel runs a search with the current text, so the results are fresh each time it
    /// opens.
    /// </summary>
    private async Task ToggleAdding()
    {
        _adding = !_adding;
        if (_adding) await SearchSongsAsync();
    }

    /// <summary>
    /// Debounces typing: each call cancels the previous delay and waits 200 ms. Typing "a" then "b"
    /// quickly cancels the first wait, its OperationCanceledException is swallowed, and only the
    /// second call searches.
    /// </summary>
    private async Task OnSongSearch(ChangeEventArgs e)
    {
        _songSearch = e.Value?.ToString() ?? "";
        _debounce?.Cancel();
        var ct = _debounce = new CancellationTokenSource();
        try
        {
            await Task.Delay(200, ct.Token);
            await SearchSongsAsync();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Searches audio in the Music library by _songSearch and keeps the first 100 matches.
    /// </summary>
    private async Task SearchSongsAsync()
    {
        // Songs from the Music library only.
        var q = new CatalogDb.MediaQuery { Library = LibraryKind.Music, Search = _songSearch, IncludeMissing = false };
        var items = await ViewerScope.Run(() => Db.Catalog.QueryMedia(q).Where(f => f.Kind == MediaKind.Audio).ToList());
        _songResults = items.Take(100).ToList();
    }

    /// <summary>
    /// Always adds a new entry, even when the song is already in the playlist, then reloads so the
    /// list and counts update.
    /// </summary>
    private void AddSong(MediaFile s)
    {
        if (_current == null || !Who.CanChange) return;
        Db.Catalog.AddToPlaylist(_current.Id, new[] { s.Id });
        Reload(_current.Id);
    }

    /// <summary>
    /// Removes the Player.Changed handler; otherwise Player would keep calling into this page after
    /// it has gone.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        Player.Changed -= OnPlayerChanged;
    }
}
