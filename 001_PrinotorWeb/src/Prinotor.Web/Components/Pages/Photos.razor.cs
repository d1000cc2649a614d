/*
 * Builds the render trees for the Photos page's filter panel and its photo grid, and holds the
 * small handlers those trees and the slideshow setup call. RenderFilterSections draws chip buttons
 * from the option lists. Each chip flips its id in a selection set (_kinds, _roots, _peopleSel,
 * _tagSel) or calls a toggle handler. RenderRow draws one row of tiles from state kept elsewhere
 * in the partial class: selection (_selected, _selecting), favorites, watch-later ids, playback
 * progress, notes and people names, all keyed by file id. Sequence numbers passed to the builder
 * are fixed per call site, so items drawn in a loop reuse the same numbers.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Components.Shared;
using static Prinotor.Web.Components.Shared.MultiSelect;
using static Prinotor.Web.Components.Shared.Slideshow;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Pages;

public partial class Photos : RootAwarePage
{
    /// <summary>
    /// Clears the album and both place fields before navigating with null arguments, so the page no
    /// longer holds any of these filters afterwards.
    /// </summary>
    void OnClickRoot() { _album = null; _placeCountry = _placeCity = null; Navigate(null, null); }

    // the photo/video slideshow's fullscreen cycle
    bool _slideSetup;
    /// <summary>
    /// Null means no slideshow is running; ClearSlides resets it to null.
    /// </summary>
    IReadOnlyList<Slide>? _slides;

    /// <summary>
    /// Writes five sections in order: Show, Library, People, Tags and Custom fields. Library is the
    /// only one that can be skipped, and People and Tags show a hint paragraph instead of chips
    /// when they have no options.
    /// </summary>
    void RenderFilterSections(RenderTreeBuilder builder)
    {
        builder.OpenElement(103, "section");
        builder.AddMarkupContent(104, "<h3>Show</h3>\n            ");
        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "filter-chips");
        foreach (var o in KindOptions)
        {
            builder.OpenElement(107, "button");
            builder.AddAttribute(108, "type", "button");
            // A chip gets the "on" class while its id is in the matching selection set; otherwise
            // the class string ends in a bare space.
            builder.AddAttribute(109, "class", "pick-chip " + (_kinds.Contains(o.Id) ? "on" : ""));
            // The foreach variable is fresh on each pass, so each lambda flips its own option's id
            // rather than the last one's.
            builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Flip(_kinds, o.Id)));
            builder.OpenComponent<Icon>(111);
            // An option id of 0 gets the image icon; any other id gets the film icon.
            builder.AddComponentParameter(112, "Name", o.Id == 0L ? "image" : "film");
            builder.AddComponentParameter(113, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(114, " ");
            builder.AddContent(115, o.Text);
            builder.CloseElement();
        }

        builder.OpenElement(116, "button");
        builder.AddAttribute(117, "type", "button");
        // Unlike the kind chips, the three chips below are single flags switched by their own
        // toggle methods rather than ids in a set.
        builder.AddAttribute(118, "class", "pick-chip fav " + (_favOnly ? "on" : ""));
        builder.AddAttribute(119, "title", "Show favorites only");
        builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFavOnly));
        builder.OpenComponent<Icon>(121);
        builder.AddComponentParameter(122, "Name", "heart");
        builder.AddComponentParameter(123, "Size", 13);
        builder.AddComponentParameter(124, "Class", _favOnly ? "filled" : "");
        builder.CloseComponent();
        builder.AddContent(125, " Favorites");
        builder.CloseElement();
        builder.AddMarkupContent(126, "\n                ");

        builder.OpenElement(127, "button");
        builder.AddAttribute(128, "type", "button");
        builder.AddAttribute(129, "class", "pick-chip " + (_watching ? "on" : ""));
        builder.AddAttribute(130, "title", "Videos you started and haven't finished");
        builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleWatching));
        builder.OpenComponent<Icon>(132);
        builder.AddComponentParameter(133, "Name", "play");
        builder.AddComponentParameter(134, "Size", 13);
        builder.CloseComponent();
        builder.AddContent(135, " Watching (in progress)");
        builder.CloseElement();
        builder.AddMarkupContent(136, "\n                ");

        builder.OpenElement(137, "button");
        builder.AddAttribute(138, "type", "button");
        builder.AddAttribute(139, "class", "pick-chip " + (_laterOnly ? "on" : ""));
        builder.AddAttribute(140, "title", "Videos you saved to watch later");
        builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLaterOnly));
        builder.OpenComponent<Icon>(142);
        builder.AddComponentParameter(143, "Name", "clock");
        builder.AddComponentParameter(144, "Size", 13);
        builder.CloseComponent();
        builder.AddContent(145, " Watch later");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Shown when there is more than one root to choose from, or when any root is still
        // selected. A selected root therefore stays visible and can be turned off even if only one
        // option remains.
        if (RootOptions.Count > 1 || _roots.Count > 0)
        {
            builder.OpenElement(146, "section");
            builder.AddMarkupContent(147, "<h3>Library</h3>\n                ");
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "filter-chips");
            foreach (var o in RootOptions)
            {
                builder.OpenElement(150, "button");
                builder.AddAttribute(151, "type", "button");
                builder.AddAttribute(152, "class", "pick-chip " + (_roots.Contains(o.Id) ? "on" : ""));
                builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Flip(_roots, o.Id)));
                builder.AddContent(154, o.Text);
                // Library chips render the hint span only when a hint exists. The people and tag
                // chips below always emit the span.
                if (o.Hint != null)
                {
                    builder.OpenElement(155, "span");
                    builder.AddAttribute(156, "class", "muted");
                    builder.AddContent(157, o.Hint);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(158, "section");
        builder.AddMarkupContent(159, "<h3>People</h3>");
        // With no people options, a link to the People page replaces the chip list.
        if (PeopleOptions.Count == 0)
        {
            builder.AddMarkupContent(160, "<p class=\"muted small\">Name people on the <a href=\"people\">People</a> page first.</p>");
        }
        else
        {
            builder.OpenElement(161, "div");
            builder.AddAttribute(162, "class", "filter-chips scroll");
            foreach (var o in PeopleOptions)
            {
                builder.OpenElement(163, "button");
                builder.AddAttribute(164, "type", "button");
                builder.AddAttribute(165, "class", "pick-chip " + (_peopleSel.Contains(o.Id) ? "on" : ""));
                builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Flip(_peopleSel, o.Id)));
                builder.OpenComponent<Icon>(167);
                builder.AddComponentParameter(168, "Name", "user");
                builder.AddComponentParameter(169, "Size", 13);
                builder.CloseComponent();
                builder.AddContent(170, " ");
                builder.AddContent(171, o.Text);
                builder.AddContent(172, " ");
                builder.OpenElement(173, "span");
                builder.AddAttribute(174, "class", "muted");
                builder.AddContent(175, o.Hint);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(176, "\n        ");

        builder.OpenElement(177, "section");
        builder.AddMarkupContent(178, "<h3>Tags <a class=\"small\" href=\"tags\">Manage</a></h3>");
        // Tag options come from the _tagOptions field, while people come from the PeopleOptions
        // member; both use the same chip layout.
        if (_tagOptions.Count == 0)
        {
            builder.AddMarkupContent(179, "<p class=\"muted small\">No tags yet: add some from a file's ⓘ panel.</p>");
        }
        else
        {
            builder.OpenElement(180, "div");
            builder.AddAttribute(181, "class", "filter-chips scroll");
            foreach (var o in _tagOptions)
            {
                builder.OpenElement(182, "button");
                builder.AddAttribute(183, "type", "button");
                builder.AddAttribute(184, "class", "pick-chip " + (_tagSel.Contains(o.Id) ? "on" : ""));
                builder.AddAttribute(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Flip(_tagSel, o.Id)));
                builder.OpenComponent<Icon>(186);
                builder.AddComponentParameter(187, "Name", "tag");
                builder.AddComponentParameter(188, "Size", 12);
                builder.CloseComponent();
                builder.AddContent(189, " ");
                builder.AddContent(190, o.Text);
                builder.AddContent(191, " ");
                builder.OpenElement(192, "span");
                builder.AddAttribute(193, "class", "muted");
                builder.AddContent(194, o.Hint);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(195, "\n        ");

        builder.OpenElement(196, "section");
        builder.AddMarkupContent(197, "<h3>Custom fields</h3>\n            ");
        builder.OpenComponent<FieldFilter>(198);
        // FieldFilter receives only the number of active field terms; new terms come back through
        // OnAdd into AddFieldTerm.
        builder.AddComponentParameter(199, "Active", _fieldTerms.Count);
        builder.AddComponentParameter(200, "OnAdd", EventCallback.Factory.Create<FieldTerm>(this, AddFieldTerm));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// True only for a video whose id is in the current selection; photos and documents in the
    /// selection give false.
    /// </summary>
    bool IsSelectedVideo(MediaFile f) => f.Kind == MediaKind.Video && _selected.Contains(f.Id);

    void ClearSelection() => _selected.Clear();

    void CaptureGrid(ElementReference value) => _grid = value;

    /// <summary>
    /// Returns a fragment that draws one row of tiles, each a button that passes the click and its
    /// mouse event to Click. The overlay buttons inside it stop propagation so that clicking them
    /// does not also trigger Click.
    /// </summary>
    RenderFragment RenderRow(MediaFile[] row) => builder =>
    {
        builder.OpenElement(482, "div");
        builder.AddAttribute(483, "class", "photo-row");
        foreach (var f in row)
        {
            // Availability decides two things below: whether a thumbnail image is requested at
            // all, and whether a warning badge is shown.
            var availability = Roots.AvailabilityOf(f);
            bool isSelected = _selected.Contains(f.Id);
            builder.OpenElement(484, "button");
            builder.AddAttribute(485, "class", "tile " + (isSelected ? "selected" : ""));
            // The tile's position comes from _indexOf; a file missing from that map gets 0.
            builder.AddAttribute(486, "data-i", _indexOf.GetValueOrDefault(f.Id));
            builder.AddAttribute(487, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => Click(f, e)));
            builder.AddAttribute(488, "title", Tooltip(f));
            // Keying by file id lets the diff match tiles by file rather than by position when
            // rows are rebuilt or reordered.
            builder.SetKey(f.Id);

            builder.OpenElement(489, "div");
            builder.AddAttribute(490, "class", "thumb");
            // The placeholder icon is always drawn. It shows through when no image is added or
            // when the image removes itself on a load error.
            builder.OpenComponent<Icon>(491);
            builder.AddComponentParameter(492, "Name", f.Kind switch
            {
                MediaKind.Video => "film",
                MediaKind.Document => "file",
                _ => "image",
            });
            builder.AddComponentParameter(493, "Size", 36);
            builder.AddComponentParameter(494, "Class", "placeholder");
            builder.CloseComponent();

            if (f.Kind == MediaKind.Document)
            {
                builder.OpenElement(495, "span");
                builder.AddAttribute(496, "class", "doc-ext");
                // The extension is shown without its dot and in upper case, so ".pdf" becomes
                // "PDF".
                builder.AddContent(497, f.Extension.TrimStart('.').ToUpperInvariant());
                builder.CloseElement();
            }

            // Only online files request a thumbnail; other states keep the placeholder and get the
            // badge below.
            if (availability == Availability.Online)
            {
                builder.OpenElement(498, "img");
                builder.AddAttribute(499, "loading", "lazy");
                // The version parameter is the modified time in ticks. The URL changes whenever
                // the file's modified time changes, so a browser cache keyed on the URL fetches
                // the new thumbnail.
                builder.AddAttribute(500, "src", "/media/" + f.Id + "/thumb?v=" + f.ModifiedUtc.Ticks);
                builder.AddAttribute(501, "alt");
                // On a failed load the img element deletes itself, leaving the placeholder icon
                // visible instead of a broken image.
                builder.AddAttribute(502, "onerror", "this.remove()");
                builder.CloseElement();
            }

            if (f.Kind == MediaKind.Video)
            {
                builder.OpenElement(503, "span");
                builder.AddAttribute(504, "class", "video-badge");
                builder.OpenComponent<Icon>(505);
                builder.AddComponentParameter(506, "Name", "play");
                builder.AddComponentParameter(507, "Size", 11);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // The watch-later button is hidden in selection mode so that every click on the tile
            // goes to selection.
            if (f.Kind == MediaKind.Video && !_selecting)
            {
                bool saved = _later.Contains(f.Id);
                builder.OpenElement(508, "span");
                builder.AddAttribute(509, "class", "prem-later later-btn " + (saved ? "on" : ""));
                builder.AddAttribute(510, "role", "button");
                builder.AddAttribute(511, "title", saved ? "Saved to Watch later (click to take it off)" : "Watch later");
                builder.AddAttribute(512, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Later.Toggle(f)));
                // Stops the click from reaching the tile button, so toggling watch later does not
                // also run Click on the tile.
                builder.AddEventStopPropagationAttribute(513, "onclick", true);
                builder.OpenComponent<Icon>(514);
                builder.AddComponentParameter(515, "Name", "clock");
                builder.AddComponentParameter(516, "Size", 15);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // The bar is drawn only when _progress has a non-null entry for this file; a missing
            // key yields the default value and fails the pattern.
            if (_progress.GetValueOrDefault(f.Id) is { } progress)
            {
                builder.OpenElement(517, "span");
                builder.AddAttribute(518, "class", "tile-progress");
                builder.AddAttribute(519, "title", "Stopped at " + SceneTimeline.Format(progress.Position));
                builder.OpenElement(520, "span");
                builder.AddAttribute(521, "style", "width:" + LibraryList.WatchedPct(progress));
                builder.CloseElement();
                builder.CloseElement();
            }

            // Any state other than online is written into the badge through the enum value's text.
            if (availability != Availability.Online)
            {
                builder.OpenElement(522, "span");
                builder.AddAttribute(523, "class", "badge warn corner");
                builder.AddContent(524, availability);
                builder.CloseElement();
            }

            // The info button needs both that selection mode is off and that Who.CanChange is
            // true.
            if (!_selecting && Who.CanChange)
            {
                bool hasNotes = _notes.ContainsKey(f.Id);
                builder.OpenElement(525, "span");
                // "on" marks a file that has notes, and "active" marks the file currently open in
                // the info panel; the two can appear together.
                builder.AddAttribute(526, "class", "note-btn " + (hasNotes ? "on" : "") + " " + (Info.File?.Id == f.Id ? "active" : ""));
                builder.AddAttribute(527, "role", "button");
                builder.AddAttribute(528, "title", hasNotes ? "Info (has notes)" : "Info");
                builder.AddAttribute(529, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Info.Toggle(f)));
                // Same as the other overlay buttons: propagation is stopped so the tile's own
                // click handler does not run.
                builder.AddEventStopPropagationAttribute(530, "onclick", true);
                builder.OpenComponent<Icon>(531);
                builder.AddComponentParameter(532, "Name", "info");
                builder.AddComponentParameter(533, "Size", 15);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // The favorite heart is shown for every kind of file, but only while selection mode is
            // off.
            if (!_selecting)
            {
                bool isFav = _favs.Contains(f.Id);
                builder.OpenElement(534, "span");
                builder.AddAttribute(535, "class", "fav-btn " + (isFav ? "on" : ""));
                builder.AddAttribute(536, "role", "button");
                builder.AddAttribute(537, "title", isFav ? "Remove from favorites" : "Add to favorites");
                builder.AddAttribute(538, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFav(f)));
                builder.AddEventStopPropagationAttribute(539, "onclick", true);
                builder.OpenComponent<Icon>(540);
                builder.AddComponentParameter(541, "Name", "heart");
                builder.AddComponentParameter(542, "Size", 16);
                builder.AddComponentParameter(543, "Class", isFav ? "filled" : "");
                builder.CloseComponent();
                builder.CloseElement();
            }

            // In selection mode the mark span is always present, but the check icon appears only
            // for selected files.
            if (_selecting)
            {
                builder.OpenElement(544, "span");
                builder.AddAttribute(545, "class", "select-mark");
                if (isSelected)
                {
                    builder.OpenComponent<Icon>(546);
                    builder.AddComponentParameter(547, "Name", "check");
                    builder.AddComponentParameter(548, "Size", 14);
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(549, "\n                    ");

            builder.OpenElement(550, "div");
            builder.AddAttribute(551, "class", "tile-name");
            // The caption shows the people names joined with commas; a missing or empty list falls
            // back to the file name.
            var people = _names.GetValueOrDefault(f.Id);
            builder.AddContent(552, people is { Count: > 0 } ? string.Join(", ", people) : f.FileName);
            builder.CloseElement();
            builder.AddMarkupContent(553, "\n                    ");

            builder.OpenElement(554, "div");
            builder.AddAttribute(555, "class", "tile-date");
            // The date line uses DateOf rather than a raw file field.
            builder.AddContent(556, DateOf(f).ToString("yyyy-MM-dd"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Sets the same flag as EndSlideSetup; both close the setup panel without touching _slides.
    /// </summary>
    void CancelSlideSetup() => _slideSetup = false;

    void EndSlideSetup() => _slideSetup = false;

    /// <summary>
    /// Videos becomes true only when the event value is the boolean true; any other value,
    /// including null, gives false.
    /// </summary>
    void OnSlideVideosChanged(ChangeEventArgs e) => _slideOpts = _slideOpts with { Videos = e.Value is true };

    void ClearSlides() => _slides = null;

    void CancelAdding() => _adding = false;

    /// <summary>
    /// Prefers the first photo in the group and falls back to the first item of any kind. For an
    /// empty group, First throws InvalidOperationException, so callers must pass at least one file.
    /// </summary>
    internal static MediaFile CoverOf(IEnumerable<MediaFile> group) =>
        group.FirstOrDefault(x => x.Kind == MediaKind.Photo) ?? group.First();

    /// <summary>
    /// Date with an abbreviated month name, then the last segment of the relative folder after a
    /// dot separator; a folder "Trips/Rome" adds "Rome", and an empty folder adds nothing.
    /// </summary>
    string SlideCaption(MediaFile f) =>
        DateOf(f).ToString("d MMM yyyy") + (f.RelativeFolder.Length > 0 ? " · " + System.IO.Path.GetFileName(f.RelativeFolder) : "");

    private sealed partial record Folder(
        string Key,
        string Name,
        int Count,
        MediaFile Cover,
        string? Hint,
        long? Root = null,
        string? Path = null,
        long? Album = null,
        string? Country = null,
        string? City = null);
}
