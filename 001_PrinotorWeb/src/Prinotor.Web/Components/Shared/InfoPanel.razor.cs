/*
 * Builds the side panel that shows one media file's details, notes, tags, people, scenes and
 * actions, and keeps it in step with the rest of the app. The shared InfoPanelState decides which
 * file is shown and whether the panel is open or in edit mode. OnInfoChanged reacts to that state:
 * Load reads the quick per-file data at once, and LoadExtrasAsync reads tags, people, the cloud
 * description and embedded metadata off the page. Change events from the tag, note, scene,
 * progress, favorite, watch-later and delete services are subscribed in OnInitialized and removed
 * in Dispose. Each handler marshals back through InvokeAsync before it touches state or redraws.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Prinotor.Core.Catalog;
using Prinotor.Core.Licensing;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// The information panel: the details, notes, tags and actions of one file. It opens through InfoPanelState
/// and loads its own data (a note, a video's scenes, tags, people) for the file it shows.
/// </summary>
public class InfoPanel : ComponentBase, IDisposable
{
    [Inject] private ViewerState Viewer { get; set; } = default!;
    [Inject] private ProfileSession Who { get; set; } = default!;
    [Inject] private LicenseService License { get; set; } = default!;
    [Inject] private MusicLookup Songs { get; set; } = default!;
    [Inject] private MovieLookup Movies { get; set; } = default!;
    [Inject] private IPlaces Places { get; set; } = default!;
    [Inject] private FileMetaService Meta { get; set; } = default!;
    [Inject] private MediaInfoService Details { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private DeleteService Deleter { get; set; } = default!;
    [Inject] private CatalogDb Catalog { get; set; } = default!;
    [Inject] private PlayerState Player { get; set; } = default!;
    [Inject] private IPeople Faces { get; set; } = default!;
    [Inject] private ICloudCaptions Cloud { get; set; } = default!;
    [Inject] private TagService Tags { get; set; } = default!;
    [Inject] private ProgressService Progress { get; set; } = default!;
    [Inject] private SceneService Scenes { get; set; } = default!;
    [Inject] private WatchLaterService Later { get; set; } = default!;
    [Inject] private FavoriteService Favs { get; set; } = default!;
    [Inject] private AnnotationService Notes { get; set; } = default!;
    [Inject] private RootRegistry Roots { get; set; } = default!;
    /// <summary>
    /// The shared panel state: IsOpen, Editing and File are read from it, and Close and SetEditing
    /// are called on it. Its Changed event is what loads a new file into this component.
    /// </summary>
    [Inject] private InfoPanelState Info { get; set; } = default!;
    [Inject] private Downloader Dl { get; set; } = default!;

    /// <summary>
    /// Per-file data filled by Load. The empty defaults let the panel render safely before any file
    /// has been loaded.
    /// </summary>
    private MediaAnnotation _note = MediaAnnotation.Empty;
    private IReadOnlyList<VideoScene> _scenes = Array.Empty<VideoScene>();
    /// <summary>
    /// Tags, embedded metadata and people are filled by LoadExtrasAsync. They are reset to empty
    /// when a different file is opened, so one file's extras never appear under another.
    /// </summary>
    private FileTags _fileTags = FileTags.Empty;
    private IReadOnlyList<MetaLine> _meta = Array.Empty<MetaLine>();
    private IReadOnlyList<string> _people = Array.Empty<string>();

    /// <summary>
    /// Captured during render and used by OnAfterRenderAsync to move keyboard focus into the panel.
    /// </summary>
    private ElementReference _panel;
    /// <summary>
    /// The file being rendered. It stays set after the panel closes, because closing only clears
    /// _shownId, so the hidden aside still holds the last file's content.
    /// </summary>
    private MediaFile? _file;
    private bool _fav;
    private PlaybackProgress? _progress;
    private CloudDescription? _cloud;
    /// <summary>
    /// The document text preview from the catalog. It is null when the file is not a document or
    /// its text has not been read yet. A non-null Note is shown in place of the preview.
    /// </summary>
    private (string Preview, int Length, string? Note)? _docText;
    /// <summary>
    /// When set, a GenreDialog for this file is rendered after the aside. The dialog's OnClose sets
    /// it back to null.
    /// </summary>
    private MediaFile? _genreFor;
    /// <summary>
    /// Set when a file is opened and consumed once in OnAfterRenderAsync, so focus moves only on
    /// opening and not on every redraw.
    /// </summary>
    private bool _focus;
    /// <summary>
    /// Id of the file last opened through InfoPanelState, or 0 after a close. Because a close
    /// resets it to 0, reopening a file with a non-zero id counts as another file, and the stale
    /// extras are cleared.
    /// </summary>
    private long _shownId;

    /// <summary>
    /// The render tree is written by hand. Each sequence number must stay fixed to its place in the
    /// code so the Blazor diff can match frames between renders. When inserting elements, give them
    /// new unique numbers rather than renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The aside is always rendered and is only shown or hidden through the "open" class and
        // aria-hidden. This keeps the element reference valid across open and close.
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "info-panel " + (Info.IsOpen ? "open" : ""));
        // tabindex -1 lets the aside take focus from code without entering the tab order, so Esc
        // key presses reach OnKey.
        builder.AddAttribute(2, "tabindex", "-1");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddAttribute(4, "aria-hidden", !Info.IsOpen);
        builder.AddAttribute(5, "aria-label", "File info");
        builder.AddElementReferenceCapture(6, r => _panel = r);

        var f = _file;
        if (f is not null)
        {
            // Availability drives which parts are active: the thumbnail, the play button, the
            // system-player, download and reveal buttons, and the Status line.
            var availability = Roots.AvailabilityOf(f);
            var canChange    = Who.CanChange;
            // Edit mode needs both the state flag and change rights, so a profile without rights
            // never gets the editor, even if Info.Editing is true.
            var editing      = Info.Editing && canChange;

            // --- Head ---
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "info-head");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "info-kicker");
            builder.OpenComponent<Icon>(11);
            builder.AddComponentParameter(12, "Name", "info");
            builder.AddComponentParameter(13, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(14, " ");
            builder.AddContent(15, editing ? "Edit notes & fields" : "File info");
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n            <span class=\"spacer\"></span>\n            ");
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "class", "icon-btn");
            builder.AddAttribute(19, "title", "Close (Esc)");
            // Close on InfoPanelState is passed as a method group; the button's click just closes
            // the shared state.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Info.Close));
            builder.OpenComponent<Icon>(21);
            builder.AddComponentParameter(22, "Name", "x");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "info-scroll");

            // --- Preview ---
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "info-preview " + f.Kind.ToString().ToLowerInvariant());
            builder.OpenComponent<Icon>(27);
            builder.AddComponentParameter(28, "Name", KindIcon(f.Kind));
            builder.AddComponentParameter(29, "Size", 40);
            builder.AddComponentParameter(30, "Class", "placeholder");
            builder.CloseComponent();
            // The icon above is always drawn as a placeholder. The thumbnail is added only for
            // online photos and videos. If it fails to load, onerror removes the img so the
            // placeholder shows instead.
            if (availability == Availability.Online && f.Kind is MediaKind.Photo or MediaKind.Video)
            {
                builder.OpenElement(31, "img");
                // The v query carries the modified time in ticks, so the URL changes whenever the
                // file is modified and a cached thumbnail is not reused. For id 42 this gives
                // "/media/42/thumb?v=" followed by the tick count.
                builder.AddAttribute(32, "src", "/media/" + f.Id.ToString() + "/thumb?v=" + f.ModifiedUtc.Ticks.ToString());
                builder.AddAttribute(33, "alt");
                builder.AddAttribute(34, "onerror", "this.remove()");
                builder.CloseElement();
            }
            // This reads as (Kind is Video or Audio) && online; `is` binds tighter than &&.
            if (f.Kind is MediaKind.Video or MediaKind.Audio && availability == Availability.Online)
            {
                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "class", "info-play");
                builder.AddAttribute(37, "title", "Play");
                // The lambda captures f from this render, so Play receives the file that was shown
                // when the button was drawn.
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Player.Play(f)));
                builder.OpenComponent<Icon>(39);
                builder.AddComponentParameter(40, "Name", "play");
                builder.AddComponentParameter(41, "Size", 20);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n\n            ");

            builder.OpenElement(43, "h2");
            builder.AddAttribute(44, "class", "info-title");
            builder.AddAttribute(45, "title", f.FileName);
            builder.AddContent(46, f.FileName);
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n            ");

            // --- Actions ---
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "info-actions");
            builder.OpenElement(50, "button");
            // _fav is loaded by Load, updated by ToggleFav, and refreshed by OnFavChanged when
            // favorites change elsewhere.
            builder.AddAttribute(51, "class", "icon-btn " + (_fav ? "fav-on" : ""));
            builder.AddAttribute(52, "title", _fav ? "Remove from favorites" : "Add to favorites");
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFav));
            builder.OpenComponent<Icon>(54);
            builder.AddComponentParameter(55, "Name", "heart");
            builder.AddComponentParameter(56, "Class", _fav ? "filled" : "");
            builder.CloseComponent();
            builder.CloseElement();
            if (f.Kind == MediaKind.Video)
            {
                // Watch later applies only to videos. Contains is asked on every render, and
                // OnLaterChanged redraws when the list changes.
                var later = Later.Contains(f.Id);
                builder.OpenElement(57, "button");
                builder.AddAttribute(58, "class", "prem-later icon-btn " + (later ? "later-on" : ""));
                builder.AddAttribute(59, "title", later ? "Saved to Watch later (click to take it off)" : "Watch later");
                builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Later.Toggle(f)));
                builder.OpenComponent<Icon>(61);
                builder.AddComponentParameter(62, "Name", "clock");
                builder.CloseComponent();
                builder.CloseElement();
            }
            // The system-player, download, reveal and delete actions appear only for profiles that
            // can change things. The first three are also disabled while the file is not online.
            if (canChange)
            {
                builder.OpenElement(63, "button");
                builder.AddAttribute(64, "class", "icon-btn pc-only");
                builder.AddAttribute(65, "title", "Open in system player");
                builder.AddAttribute(66, "disabled", availability != Availability.Online);
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenExternally(f)));
                builder.OpenComponent<Icon>(68);
                builder.AddComponentParameter(69, "Name", "external");
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(70, "\n                ");
                builder.OpenElement(71, "button");
                builder.AddAttribute(72, "class", "icon-btn");
                builder.AddAttribute(73, "title", "Download: save a copy to your Downloads folder");
                builder.AddAttribute(74, "disabled", availability != Availability.Online);
                builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Dl.FileAsync(f)));
                builder.OpenComponent<Icon>(76);
                builder.AddComponentParameter(77, "Name", "download");
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(78, "\n                ");
                builder.OpenElement(79, "button");
                builder.AddAttribute(80, "class", "icon-btn pc-only");
                builder.AddAttribute(81, "title", "Show in Explorer");
                builder.AddAttribute(82, "disabled", availability != Availability.Online);
                builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reveal(f)));
                builder.OpenComponent<Icon>(84);
                builder.AddComponentParameter(85, "Name", "folder");
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(86, "\n                ");
                builder.OpenElement(87, "button");
                builder.AddAttribute(88, "class", "icon-btn danger-hover");
                builder.AddAttribute(89, "title", "Delete (moves it to Recently deleted)");
                builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(f)));
                builder.OpenComponent<Icon>(91);
                builder.AddComponentParameter(92, "Name", "trash");
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.AddMarkupContent(93, "<span class=\"spacer\"></span>");
            // The Edit button is shown only outside edit mode and only with change rights; the
            // editor itself sets edit mode off again.
            if (!editing && canChange)
            {
                builder.OpenElement(94, "button");
                builder.AddAttribute(95, "class", "btn small primary");
                builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Info.SetEditing(true)));
                builder.OpenComponent<Icon>(97);
                builder.AddComponentParameter(98, "Name", "edit");
                builder.AddComponentParameter(99, "Size", 14);
                builder.CloseComponent();
                builder.AddContent(100, " Edit");
                builder.CloseElement();
            }
            builder.CloseElement();

            if (editing)
            {
                // With the notes feature licensed, a module slot named "info.notes" gets the file
                // and the callbacks as Parameters. It also gets an AnnotationEditor with the same
                // file and callbacks as its child content. Both saving and cancelling simply leave
                // edit mode.
                if (License.Has(Feature.NotesAndFields))
                {
                    builder.OpenComponent<ModuleSlot>(101);
                    builder.AddComponentParameter(102, "Name", "info.notes");
                    builder.AddComponentParameter(103, "Parameters", new Dictionary<string, object>
                    {
                        ["File"]     = f,
                        ["OnSaved"]  = EventCallback.Factory.Create(this, () => Info.SetEditing(false)),
                        ["OnCancel"] = EventCallback.Factory.Create(this, () => Info.SetEditing(false))
                    });
                    builder.AddAttribute(104, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenComponent<AnnotationEditor>(105);
                        content.AddComponentParameter(106, "File", f);
                        content.AddComponentParameter(107, "OnSaved", EventCallback.Factory.Create(this, () => Info.SetEditing(false)));
                        content.AddComponentParameter(108, "OnCancel", EventCallback.Factory.Create(this, () => Info.SetEditing(false)));
                        content.CloseComponent();
                    }));
                    builder.CloseComponent();
                }
                else
                {
                    // Without the license, the plain AnnotationEditor is rendered directly with
                    // the same file and callbacks.
                    builder.OpenComponent<AnnotationEditor>(109);
                    builder.AddComponentParameter(110, "File", f);
                    builder.AddComponentParameter(111, "OnSaved", EventCallback.Factory.Create(this, () => Info.SetEditing(false)));
                    builder.AddComponentParameter(112, "OnCancel", EventCallback.Factory.Create(this, () => Info.SetEditing(false)));
                    builder.CloseComponent();
                }
            }
            else
            {
                // The "info.similar" slot is offered only to profiles that can change things. It
                // receives just the file.
                if (canChange)
                {
                    builder.OpenComponent<ModuleSlot>(113);
                    builder.AddComponentParameter(114, "Name", "info.similar");
                    builder.AddComponentParameter(115, "Parameters", new Dictionary<string, object> { ["File"] = f });
                    builder.CloseComponent();
                }
                // The faces slot needs the People feature. It is told to be read-only when the
                // profile cannot change things.
                if (License.Has(Feature.People))
                {
                    builder.OpenComponent<ModuleSlot>(116);
                    builder.AddComponentParameter(117, "Name", "info.faces");
                    builder.AddComponentParameter(118, "Parameters", new Dictionary<string, object>
                    {
                        ["File"]     = f,
                        ["ReadOnly"] = !Who.CanChange
                    });
                    builder.CloseComponent();
                }

                // --- Notes ---
                builder.OpenElement(119, "section");
                builder.AddAttribute(120, "class", "info-section");
                builder.AddMarkupContent(121, "<h3>Notes</h3>");
                // Order of cases: an existing note is always shown, whatever the license.
                // Otherwise a profile without rights sees plain text, a licensed editor gets an
                // "Add one" link into edit mode, and an unlicensed editor sees the premium gate.
                if (_note.Note.Length > 0)
                {
                    builder.OpenElement(122, "p");
                    builder.AddAttribute(123, "class", "info-note");
                    builder.AddContent(124, _note.Note);
                    builder.CloseElement();
                }
                else if (!canChange)
                {
                    builder.AddMarkupContent(125, "<p class=\"muted small\">No notes yet.</p>");
                }
                else if (License.Has(Feature.NotesAndFields))
                {
                    builder.OpenElement(126, "p");
                    builder.AddAttribute(127, "class", "muted small");
                    builder.AddContent(128, "No notes yet. ");
                    builder.OpenElement(129, "button");
                    builder.AddAttribute(130, "class", "link-btn");
                    builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Info.SetEditing(true)));
                    builder.AddContent(132, "Add one");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenComponent<PremiumGate>(133);
                    builder.AddComponentParameter(134, "Feature", Feature.NotesAndFields);
                    builder.AddComponentParameter(135, "Inline", true);
                    builder.AddComponentParameter(136, "Label", "Notes and your own fields");
                    builder.CloseComponent();
                }
                // Custom fields are listed whenever there are any, even when the note text is
                // empty.
                if (_note.Fields.Count > 0)
                {
                    builder.OpenElement(137, "dl");
                    builder.AddAttribute(138, "class", "info-fields");
                    foreach (var field in _note.Fields)
                    {
                        builder.OpenElement(139, "dt");
                        builder.AddContent(140, field.Name);
                        builder.CloseElement();
                        builder.OpenElement(141, "dd");
                        builder.AddContent(142, field.Value);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();

                // --- Details ---
                builder.OpenElement(143, "section");
                builder.AddAttribute(144, "class", "info-section");
                builder.AddMarkupContent(145, "<h3>Details</h3>\n                    ");
                builder.OpenElement(146, "dl");
                builder.AddAttribute(147, "class", "info-list");
                builder.AddMarkupContent(148, "<dt>Type</dt>");
                builder.OpenElement(149, "dd");
                builder.AddContent(150, f.Kind);
                builder.AddMarkupContent(151, " · ");
                // The extension is shown without its leading dot and in upper case, so ".mp4"
                // becomes "MP4".
                builder.AddContent(152, f.Extension.TrimStart('.').ToUpperInvariant());
                builder.CloseElement();

                if (f.Kind is MediaKind.Video or MediaKind.Audio)
                {
                    // Media info is looked up by id in the full map from Details.All(). It may be
                    // null, so every use below goes through ?. or a null check.
                    var info = Details.All().GetValueOrDefault(f.Id);
                    if (info?.Artist is { Length: > 0 } artist)
                    {
                        builder.AddMarkupContent(153, "<dt>Artist</dt>");
                        builder.OpenElement(154, "dd");
                        builder.AddContent(155, artist);
                        builder.CloseElement();
                    }
                    if (info?.Album is { Length: > 0 } album)
                    {
                        builder.AddMarkupContent(156, "<dt>Album</dt>");
                        builder.OpenElement(157, "dd");
                        builder.AddContent(158, album);
                        builder.CloseElement();
                    }
                    builder.AddMarkupContent(159, "<dt>Genre</dt>\n                            ");
                    builder.OpenElement(160, "dd");
                    // Genres are joined with commas, or "None" when the list is missing or empty.
                    // A source label follows when the genre came from the AI or the web.
                    builder.AddContent(161, info?.Genres is { Count: > 0 } genres ? string.Join(", ", genres) : "None");
                    if (info is not null && info.GenreFrom == GenreSource.Ai)
                        builder.AddMarkupContent(162, "<span class=\"muted small\" title=\"Guessed by the AI\"> (guessed)</span>");
                    if (info is not null && info.GenreFrom == GenreSource.Web)
                        builder.AddMarkupContent(163, "<span class=\"muted small\" title=\"From Wikipedia\"> (from Wikipedia)</span>");
                    if (Who.CanChange)
                    {
                        builder.OpenElement(164, "button");
                        builder.AddAttribute(165, "class", "link-btn small info-change");
                        builder.AddAttribute(166, "title", "Set or correct the genre (yours always wins over the file's or the AI's)");
                        // "Change" only records the file in _genreFor; the GenreDialog itself is
                        // rendered at the end of BuildRenderTree.
                        builder.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _genreFor = f; }));
                        builder.AddContent(168, "Change");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // The song lookup is asked for any kind of file, not only audio, so any file with
                // a stored match shows this block.
                var song = Songs.Of(f.Id);
                if (song is not null)
                {
                    // The year for a song comes from the media info map, not from the song match.
                    if (Details.All().GetValueOrDefault(f.Id)?.Year is { } year)
                    {
                        builder.AddMarkupContent(169, "<dt>Year</dt>");
                        builder.OpenElement(170, "dd");
                        builder.AddContent(171, year);
                        builder.CloseElement();
                    }
                    // The empty dt keeps the dt/dd pairs of the list aligned for this attribution
                    // line.
                    builder.AddMarkupContent(172, "<dt></dt>\n                            ");
                    builder.OpenElement(173, "dd");
                    builder.AddAttribute(174, "class", "small");
                    builder.OpenElement(175, "span");
                    builder.AddAttribute(176, "class", "muted");
                    builder.AddMarkupContent(177, "Filled in from MusicBrainz as “");
                    builder.AddContent(178, song.Title);
                    builder.AddMarkupContent(179, "” by ");
                    builder.AddContent(180, song.Artist);
                    builder.AddContent(181, ".");
                    builder.CloseElement();
                    if (song.Link is { } songLink)
                    {
                        builder.OpenElement(182, "a");
                        builder.AddAttribute(183, "href", songLink);
                        builder.AddAttribute(184, "target", "_blank");
                        builder.AddAttribute(185, "rel", "noopener");
                        builder.AddContent(186, "See it");
                        builder.CloseElement();
                    }
                    // "Look up again" is shown only to the owner profile that can also change
                    // things. It calls Songs.Forget for this file's id.
                    if (Who.IsOwner && canChange)
                    {
                        builder.OpenElement(187, "button");
                        builder.AddAttribute(188, "class", "link-btn small");
                        builder.AddAttribute(189, "title", "Wrong song? Rename the file or fix its tags, then look it up again");
                        builder.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Songs.Forget(f.Id)));
                        builder.AddContent(191, "Look up again");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                if (f.Kind == MediaKind.Video)
                {
                    var movie = Movies.Of(f.Id);
                    if (movie is not null)
                    {
                        if (movie.Year is { } movieYear)
                        {
                            builder.AddMarkupContent(192, "<dt>Year</dt>");
                            builder.OpenElement(193, "dd");
                            builder.AddContent(194, movieYear);
                            builder.CloseElement();
                        }
                        if (movie.Directors.Count > 0)
                        {
                            builder.AddMarkupContent(195, "<dt>Directed by</dt>");
                            builder.OpenElement(196, "dd");
                            builder.AddAttribute(197, "class", "wrap");
                            builder.AddContent(198, string.Join(", ", movie.Directors));
                            builder.CloseElement();
                        }
                        if (movie.Cast.Count > 0)
                        {
                            builder.AddMarkupContent(199, "<dt>Starring</dt>");
                            builder.OpenElement(200, "dd");
                            builder.AddAttribute(201, "class", "wrap");
                            // At most the first six cast names are shown.
                            builder.AddContent(202, string.Join(", ", movie.Cast.Take(6)));
                            builder.CloseElement();
                        }
                        if (movie.About is { Length: > 0 } about)
                        {
                            builder.AddMarkupContent(203, "<dt>About</dt>");
                            builder.OpenElement(204, "dd");
                            builder.AddAttribute(205, "class", "wrap");
                            builder.AddContent(206, about);
                            builder.CloseElement();
                        }
                        builder.AddMarkupContent(207, "<dt></dt>\n                            ");
                        builder.OpenElement(208, "dd");
                        builder.AddAttribute(209, "class", "small");
                        builder.OpenElement(210, "span");
                        builder.AddAttribute(211, "class", "muted");
                        builder.AddMarkupContent(212, "Found on Wikipedia as “");
                        builder.AddContent(213, movie.Title);
                        builder.AddMarkupContent(214, "”.");
                        builder.CloseElement();
                        if (movie.Link is { } movieLink)
                        {
                            builder.OpenElement(215, "a");
                            builder.AddAttribute(216, "href", movieLink);
                            builder.AddAttribute(217, "target", "_blank");
                            builder.AddAttribute(218, "rel", "noopener");
                            builder.AddContent(219, "Read more");
                            builder.CloseElement();
                        }
                        if (Who.IsOwner && canChange)
                        {
                            builder.OpenElement(220, "button");
                            builder.AddAttribute(221, "class", "link-btn small");
                            builder.AddAttribute(222, "title", "Wrong film? Rename the file, then look it up again");
                            builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Movies.Forget(f.Id)));
                            builder.AddContent(224, "Look up again");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                }

                builder.AddMarkupContent(225, "<dt>Size</dt>");
                builder.OpenElement(226, "dd");
                builder.AddContent(227, Format.Size(f.Size));
                builder.CloseElement();
                builder.AddMarkupContent(228, "\n                        ");
                builder.AddMarkupContent(229, "<dt>Modified</dt>");
                builder.OpenElement(230, "dd");
                builder.AddContent(231, Format.Date(f.ModifiedUtc));
                builder.CloseElement();
                builder.AddMarkupContent(232, "\n                        ");
                builder.AddMarkupContent(233, "<dt>Path</dt>");
                builder.OpenElement(234, "dd");
                builder.AddAttribute(235, "class", "wrap");
                // The path line shows Roots.FolderPath for the file rather than a full file path.
                builder.AddContent(236, Roots.FolderPath(f));
                builder.CloseElement();

                var place = Places.Of(f.Id);
                if (place is not null)
                {
                    builder.AddMarkupContent(237, "<dt>Place</dt>\n                            ");
                    builder.OpenElement(238, "dd");
                    builder.OpenElement(239, "a");
                    // The place links to the Places view through PlaceLink; the visible text comes
                    // from PlaceText.Label.
                    builder.AddAttribute(240, "href", PlaceLink(place));
                    builder.AddAttribute(241, "title", "See everything from here in Photos › Places");
                    builder.OpenComponent<Icon>(242);
                    builder.AddComponentParameter(243, "Name", "map");
                    builder.AddComponentParameter(244, "Size", 12);
                    builder.CloseComponent();
                    builder.AddContent(245, " ");
                    builder.AddContent(246, PlaceText.Label(place));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Status appears only when the file is not online, and it shows the availability
                // value as text.
                if (availability != Availability.Online)
                {
                    builder.AddMarkupContent(247, "<dt>Status</dt>");
                    builder.OpenElement(248, "dd");
                    builder.AddAttribute(249, "class", "warn");
                    builder.AddContent(250, availability);
                    builder.CloseElement();
                }
                // _progress is set only for videos by Load, so this block never appears for other
                // kinds.
                if (_progress is { } progress)
                {
                    builder.AddMarkupContent(251, "<dt>Watched</dt>\n                            ");
                    builder.OpenElement(252, "dd");
                    builder.AddMarkupContent(253, "\n                                Up to ");
                    builder.AddContent(254, SceneTimeline.Format(progress.Position));
                    // The total is added only when the duration is positive. With duration 0 the
                    // line reads just "Up to" and the position.
                    builder.AddContent(255, progress.Duration > 0d ? " of " + SceneTimeline.Format(progress.Duration) : "");
                    if (canChange)
                    {
                        builder.OpenElement(256, "button");
                        builder.AddAttribute(257, "class", "link-btn small");
                        builder.AddAttribute(258, "title", "Forget where you stopped: it leaves “In progress” and plays from the start");
                        builder.AddAttribute(259, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Progress.Clear(f.Id)));
                        builder.AddContent(260, "Reset");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                // --- Embedded metadata ---
                if (_meta.Count > 0)
                {
                    builder.OpenElement(261, "details");
                    builder.AddAttribute(262, "class", "info-section info-meta");
                    builder.AddMarkupContent(263, "<summary><h3>More details</h3></summary>");
                    foreach (var group in _meta.GroupBy(m => m.Group))
                    {
                        builder.OpenElement(264, "h4");
                        builder.AddContent(265, group.Key);
                        builder.CloseElement();
                        builder.AddMarkupContent(266, "\n                            ");
                        builder.OpenElement(267, "dl");
                        builder.AddAttribute(268, "class", "info-list");
                        foreach (var line in group)
                        {
                            builder.OpenElement(269, "dt");
                            builder.AddContent(270, line.Label);
                            builder.CloseElement();
                            builder.OpenElement(271, "dd");
                            builder.AddAttribute(272, "class", "wrap");
                            builder.AddContent(273, line.Value);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // --- Document text ---
                if (f.Kind == MediaKind.Document)
                {
                    builder.OpenElement(274, "section");
                    builder.AddAttribute(275, "class", "info-section");
                    builder.AddMarkupContent(276, "<h3>What's inside</h3>");
                    // There are three states. With no preview yet, the text is still being read.
                    // With a note, that note is shown instead. Otherwise the preview and the
                    // character count are shown.
                    if (_docText is not { } doc)
                    {
                        builder.AddMarkupContent(277, "<p class=\"muted small\">Not read yet. Its text is being read in the background, so it can be searched soon.</p>");
                    }
                    else if (doc.Note is not null)
                    {
                        builder.OpenElement(278, "p");
                        builder.AddAttribute(279, "class", "muted small");
                        builder.AddContent(280, doc.Note);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(281, "p");
                        builder.AddAttribute(282, "class", "doc-preview");
                        builder.AddContent(283, doc.Preview);
                        // The ellipsis marks a cut-off preview. With a 200-character preview and a
                        // Length of 5000, it adds "…" and then reports "5,000 characters"; the N0
                        // separators follow the current culture.
                        builder.AddContent(284, doc.Length > doc.Preview.Length ? "…" : "");
                        builder.CloseElement();
                        builder.AddMarkupContent(285, "\n                            ");
                        builder.OpenElement(286, "p");
                        builder.AddAttribute(287, "class", "muted small");
                        builder.AddContent(288, doc.Length.ToString("N0"));
                        builder.AddMarkupContent(289, " characters of text · searchable on the Documents page");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // --- Tags ---
                builder.OpenElement(290, "section");
                builder.AddAttribute(291, "class", "info-section");
                builder.AddMarkupContent(292, "<h3>Tags</h3>");
                // The cloud description is shown only when its caption is non-empty. Any text the
                // model read in the file follows, in quotes.
                if (_cloud is { } cloud && cloud.Caption is { Length: > 0 })
                {
                    builder.OpenElement(293, "p");
                    builder.AddAttribute(294, "class", "cloud-caption small");
                    builder.AddAttribute(295, "title", "Described by " + CloudName(cloud.Model));
                    builder.OpenComponent<Icon>(296);
                    builder.AddComponentParameter(297, "Name", "cloud");
                    builder.AddComponentParameter(298, "Size", 12);
                    builder.CloseComponent();
                    builder.AddContent(299, " ");
                    builder.AddContent(300, cloud.Caption);
                    builder.CloseElement();
                    if (cloud.Text.Length > 0)
                    {
                        builder.OpenElement(301, "p");
                        builder.AddAttribute(302, "class", "muted small cloud-text");
                        builder.AddAttribute(303, "title", "Text the cloud AI read in it");
                        builder.AddMarkupContent(304, "“");
                        builder.AddContent(305, cloud.Text);
                        builder.AddMarkupContent(306, "”");
                        builder.CloseElement();
                    }
                }
                // "No tags yet" appears only when both the user's tags and the AI tags are empty.
                if (_fileTags.Mine.Count == 0 && _fileTags.Ai.Count == 0)
                {
                    builder.OpenElement(307, "p");
                    builder.AddAttribute(308, "class", "muted small");
                    builder.AddContent(309, "No tags yet. ");
                    if (canChange)
                    {
                        builder.OpenElement(310, "button");
                        builder.AddAttribute(311, "class", "link-btn");
                        builder.AddAttribute(312, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Info.SetEditing(true)));
                        builder.AddContent(313, "Add some");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(314, "div");
                    builder.AddAttribute(315, "class", "tag-edit");
                    foreach (var tag in _fileTags.Mine)
                    {
                        builder.OpenElement(316, "a");
                        builder.AddAttribute(317, "class", "tag-chip mine");
                        // Each user tag gets its own colour through the --tag CSS variable from
                        // TagService.ColorOf; AI chips get no colour and carry a sparkles icon
                        // instead.
                        builder.AddAttribute(318, "style", "--tag:" + TagService.ColorOf(tag));
                        builder.AddAttribute(319, "href", TagLink(tag));
                        // The chip keeps its href and also runs FollowTag on click. The browser
                        // follows the link while the viewer and the panel close over it.
                        builder.AddAttribute(320, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FollowTag));
                        builder.AddAttribute(321, "title", "Show everything tagged “" + tag + "”");
                        builder.AddContent(322, tag);
                        builder.CloseElement();
                    }
                    foreach (var tag in _fileTags.Ai)
                    {
                        builder.OpenElement(323, "a");
                        builder.AddAttribute(324, "class", "tag-chip ai");
                        builder.AddAttribute(325, "href", TagLink(tag));
                        builder.AddAttribute(326, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FollowTag));
                        builder.AddAttribute(327, "title", "Added by the AI · show everything tagged “" + tag + "”");
                        builder.OpenComponent<Icon>(328);
                        builder.AddComponentParameter(329, "Name", "sparkles");
                        builder.AddComponentParameter(330, "Size", 11);
                        builder.CloseComponent();
                        builder.AddContent(331, " ");
                        builder.AddContent(332, tag);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();

                // --- People ---
                if (_people.Count > 0)
                {
                    builder.OpenElement(333, "section");
                    builder.AddAttribute(334, "class", "info-section");
                    builder.AddMarkupContent(335, "<h3>People</h3>\n                        ");
                    builder.OpenElement(336, "div");
                    builder.AddAttribute(337, "class", "tags");
                    foreach (var person in _people)
                    {
                        builder.OpenElement(338, "span");
                        builder.AddAttribute(339, "class", "tag person");
                        builder.OpenComponent<Icon>(340);
                        builder.AddComponentParameter(341, "Name", "user");
                        builder.AddComponentParameter(342, "Size", 11);
                        builder.CloseComponent();
                        builder.AddContent(343, " ");
                        builder.AddContent(344, person);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // --- Marked scenes ---
                if (_scenes.Count > 0)
                {
                    builder.OpenElement(345, "section");
                    builder.AddAttribute(346, "class", "info-section");
                    builder.AddMarkupContent(347, "<h3>Marked scenes</h3>");
                    foreach (var scene in _scenes)
                    {
                        builder.OpenElement(348, "div");
                        builder.AddAttribute(349, "class", "info-scene");
                        builder.OpenElement(350, "span");
                        // The dot's CSS class comes from the scene kind in lower case, for example
                        // "kind-" followed by the kind name.
                        builder.AddAttribute(351, "class", "scene-dot kind-" + scene.Kind.ToString().ToLowerInvariant());
                        builder.CloseElement();
                        builder.AddMarkupContent(352, "\n                                ");
                        builder.AddContent(353, SceneTimeline.Format(scene.Start));
                        builder.AddMarkupContent(354, "–");
                        builder.AddContent(355, SceneTimeline.Format(scene.End));
                        builder.AddMarkupContent(356, " · ");
                        builder.AddContent(357, SceneTimeline.Label(scene.Kind));
                        // A scene's note is appended after a separator only when it is non-empty.
                        builder.AddContent(358, scene.Note.Length > 0 ? " · " + scene.Note : "");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // The genre dialog is rendered outside the aside, after it closes, and only while
        // _genreFor is set.
        if (_genreFor is { } genreFor)
        {
            IReadOnlyList<MediaFile> files = [genreFor];
            builder.OpenComponent<GenreDialog>(359);
            builder.AddComponentParameter(360, "Files", files);
            // The dialog is told whether the file is music by its Audio kind.
            builder.AddComponentParameter(361, "IsMusic", genreFor.Kind == MediaKind.Audio);
            // The dialog's string result is ignored here; closing only clears _genreFor so the
            // dialog disappears on the next render.
            builder.AddComponentParameter(362, "OnClose", EventCallback.Factory.Create<string>(this, _ => { _genreFor = null; }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Every subscription made here has a matching unsubscribe in Dispose. Add any new one in both
    /// places, or the services keep calling back into a disposed component.
    /// </summary>
    protected override void OnInitialized()
    {
        // Tags change elsewhere too, so the panel refreshes the file it is showing.
        Tags.Changed += OnTagsChanged;
        Deleter.Deleted += OnDeleted;
        Info.Changed += OnInfoChanged;
        Notes.Changed += OnDataChanged;
        Scenes.Changed += OnDataChanged;
        Progress.Changed += OnDataChanged;
        Favs.Changed += OnFavChanged;
        Later.Changed += OnLaterChanged;
    }

    /// <summary>Watch later changed: redraw so the button shows it.</summary>
    private void OnLaterChanged() => InvokeAsync(StateHasChanged);

    /// <summary>The display name of the cloud model that described the file.</summary>
    private string CloudName(string id) => Cloud.ModelName(id);

    /// <summary>
    /// The places view of Photos, filtered to the country and, when there is one, the city.
    /// </summary>
    private static string PlaceLink(MediaPlace p)
    {
        // Country and city are URL-escaped, and the city is added only when present. Country "New
        // Zealand" with no city gives "/?view=places&country=New%20Zealand".
        var country = Uri.EscapeDataString(p.Country);
        var city    = p.City;
        return $"/?view=places&country={country}" + (city is null ? "" : $"&city={Uri.EscapeDataString(city)}");
    }

    /// <summary>Following a tag opens the tagged page itself: so close whatever sits over it, otherwise the
    /// navigation happens behind the panel.</summary>
    private void FollowTag()
    {
        // Both the media viewer and the panel are closed, so the tagged page the link opens is not
        // left covered.
        Viewer.Close();
        Info.Close();
    }

    /// <summary>
    /// A tag links to the page that lists this kind of file, filtered by the tag.
    /// </summary>
    private string TagLink(string tag)
    {
        var f = _file;

        // Documents always link to "documents". Other files pick a page from their root's library
        // kind. Custom libraries use their library id, and any other or missing root gives an
        // empty page.
        var page = f is null ? "" : f.Kind switch
        {
            MediaKind.Document => "documents",
            _ => Roots.Get(f.RootId)?.Kind switch
            {
                LibraryKind.Movies => "movies",
                LibraryKind.Music  => "music",
                LibraryKind.Downloads => "downloads?view=files",
                LibraryKind.Custom => $"library/{Roots.Get(f.RootId)?.LibraryId}",

                _ => ""
            }
        };

        // The separator depends on whether the page already has a query. "downloads?view=files"
        // with tag "x y" gives "downloads?view=files&tag=x%20y", "movies" gives
        // "movies?tag=x%20y", and an empty page gives just "?tag=x%20y".
        return $"{page}{(page.Contains('?') ? "&" : "?")}tag={Uri.EscapeDataString(tag)}";
    }

    /// <summary>Files were deleted elsewhere: close the panel if it shows one of them.</summary>
    private void OnDeleted(IReadOnlyCollection<long> removed) => InvokeAsync(() =>
    {
        // The check uses the file in the shared state, not _file, because _file keeps the last
        // file even after the panel closes.
        var shown = Info.File;

        // The thing whose information this panel shows, has just gone.
        if (shown is not null && removed.Contains(shown.Id)) Info.Close();
    });

    /// <summary>A tag was added or removed somewhere else: refresh.</summary>
    private void OnTagsChanged() => InvokeAsync(async () =>
    {
        // A tag change reloads only the extras (tags, people, cloud, metadata) for the file on
        // show; notes and progress are left as they are.
        if (_file is { } f) await LoadExtrasAsync(f);
    });

    private void OnInfoChanged() => InvokeAsync(async () =>
    {
        if (Info.File is { } f)
        {
            // Opening another file without closing: the old file's tags and people must not sit over the one
            // you are now looking at.
            var other   = f.Id != _shownId;

            _file   = f;
            _shownId = f.Id;
            // Load is synchronous, so notes, favorite state, progress, scenes and the document
            // preview are correct in the very next render.
            Load(_file);

            // Extras are cleared only when switching files. Reopening or refreshing the same file
            // keeps the old extras on screen until LoadExtrasAsync replaces them.
            if (other)
            {
                _fileTags = FileTags.Empty;
                _people   = Array.Empty<string>();
                _cloud    = null;
                _meta     = Array.Empty<MetaLine>();
            }
            // Not awaited: the panel draws right away with the quick data, and LoadExtrasAsync
            // redraws on its own once the slower data arrives.
            _ = LoadExtrasAsync(_file);
            _focus   = true;
        }
        else _shownId = 0;
        // The redraw runs in both cases, because the open class and aria-hidden depend on
        // Info.IsOpen.
        StateHasChanged();

        await Task.CompletedTask;
    });

    /// <summary>
    /// Events for other files are dropped before marshalling, so only changes to the file on show
    /// cause a reload.
    /// </summary>
    private void OnDataChanged(long id)
    {
        if (_file?.Id != id) return;
        InvokeAsync(() => { Load(_file); StateHasChanged(); });
    }

    private void OnFavChanged(long id, bool fav)
    {
        if (_file?.Id != id) return;
        // The state is read back from Favs instead of trusting the event's flag, so the heart
        // matches the stored favorite.
        InvokeAsync(() => { _fav = Favs.IsFavorite(id); StateHasChanged(); });
    }

    /// <summary>
    /// Reads the quick per-file data. Progress and scenes are read only for videos and the text
    /// preview only for documents; other kinds get null or empty.
    /// </summary>
    private void Load(MediaFile f)
    {
        _note     = Notes.Get(f.Id);
        _fav      = Favs.IsFavorite(f.Id);
        _progress = f.Kind == MediaKind.Video ? Progress.Get(f.Id) : null;
        _scenes   = f.Kind == MediaKind.Video ? Scenes.Get(f.Id) : Array.Empty<VideoScene>();

        // A document's stored text preview, if its text has been read yet.
        _docText = f.Kind == MediaKind.Document ? Catalog.GetDocumentPreview(f.Id) : null;
    }

    private async Task LoadExtrasAsync(MediaFile f)
    {
        // The user's own tags, the people recognised in it and what a cloud AI has read: one pass, off the page.
        try
        {
            // The three lookups run together through ViewerScope.Run and are awaited. People are
            // read only for photos and videos, and only when face recognition is installed. A file
            // with no entry gets an empty list.
            var (tags, people, cloud) = await ViewerScope.Run(() => (
                Tags.Of(f.Id),
                f.Kind is MediaKind.Photo or MediaKind.Video && Faces.IsInstalled
                    ? Faces.NamesByMedia().GetValueOrDefault(f.Id) ?? Array.Empty<string>()
                    : Array.Empty<string>(),
                Cloud.Of(f.Id)));

            // Another file was opened while this was being read
            if (_file?.Id != f.Id) return;

            // Embedded metadata is read after the stale-file check; the tags, people and cloud
            // results are assigned only after a second check further down.
            var meta = await Meta.ReadAsync(f);
            _meta = meta;
            if (_file?.Id != f.Id) return;

            _fileTags = tags; _cloud = cloud; _people = people;
            // The continuation may not run on the renderer's context, so the redraw is marshalled
            // through InvokeAsync.
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Move the keyboard focus into the panel when it opens, so Esc closes it. Only when it opens, not on
        // every render while it stays open.
        if (_focus && Info.IsOpen && !Info.Editing)
        {
            // Cleared before the await so that a render during the focus call does not try to
            // focus again.
            _focus = false;
            // FocusAsync goes through JavaScript interop and can fail if the element is already
            // gone, for example when the panel closes right after opening.
            try { await _panel.FocusAsync(); }
            catch { /* the panel is closing again */ }
        }
    }

    private void OnKey(KeyboardEventArgs e)
    {
        // Esc works in steps: in edit mode the first press leaves editing, and a second press
        // closes the panel.
        if (e.Key != "Escape") return;
        if (Info.Editing) Info.SetEditing(false); else Info.Close();
    }

    // --- File actions ---------------------------------------------------------------------------

    /// <summary>
    /// Deletes a file after asking: it goes to Recently deleted, and its notes and tags in Prinotor go with it.
    /// </summary>
    private async Task DeleteAsync(MediaFile f)
    {
        // The browser's confirm dialog blocks until answered; cancelling returns false and nothing
        // is deleted.
        var ok = await JS.InvokeAsync<bool>("confirm",
            $"Delete “{f.FileName}”?\n\nIt goes to Recently deleted (in Settings), so you can restore it. Its notes, tags and other details in Prinotor are removed.");
        if (!ok) return;

        // The file is passed as a one-element batch. Only the first reported problem is shown in
        // an alert.
        var result = Deleter.Delete([f]);
        if (result.Problems.Count > 0)
            await JS.InvokeVoidAsync("alert", "Not deleted: " + result.Problems[0]);
    }

    private void ToggleFav()
    {
        if (_file is null) return;
        // The toggle returns the new state, which is stored at once; the button's event callback
        // then redraws the heart.
        _fav = Favs.Toggle(_file.Id);
    }

    private void OpenExternally(MediaFile f)
    {
        // TryResolve gives the file's path or null. When no path resolves, the click does nothing.
        if (Roots.TryResolve(f, out _) is { } path) Shell.OpenWithDefaultApp(path);
    }

    private void Reveal(MediaFile f)
    {
        if (Roots.TryResolve(f, out _) is { } path) Shell.RevealInExplorer(path);
    }

    /// <summary>
    /// Videos, audio and documents have their own icons; photos and any other kind fall back to
    /// "image".
    /// </summary>
    private static string KindIcon(MediaKind k) => k switch
    {
        MediaKind.Video    => "film",
        MediaKind.Audio    => "music",
        MediaKind.Document => "file",
        _                  => "image"
    };

    /// <summary>
    /// Detaches every handler attached in OnInitialized, so the shared services stop calling into
    /// this component once it is gone.
    /// </summary>
    public void Dispose()
    {
        Info.Changed        -= OnInfoChanged;
        Tags.Changed        -= OnTagsChanged;
        Deleter.Deleted     -= OnDeleted;
        Notes.Changed       -= OnDataChanged;
        Scenes.Changed      -= OnDataChanged;
        Progress.Changed    -= OnDataChanged;
        Favs.Changed        -= OnFavChanged;
        Later.Changed -= OnLaterChanged;
    }
}
