/*
 * Runs the downloads page as a Blazor component built by hand in BuildRenderTree: until a
 * Downloads library exists it shows only a folder setup form, and after that it shows one of three
 * tabs. The tabs are a link box with the live queue, a saved-for-later list, and the library's
 * file list. Pasted text is re-parsed into links on every read of _parsed, and the Download and
 * Save-for-later buttons hand those links to the injected services, then empty the box. The
 * component subscribes to change events from the download, later-list and root services in
 * OnInitialized. Each event re-renders the page, and Dispose must remove the same handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Prinotor.Core.Catalog;
using Prinotor.Core.Downloads;
using Prinotor.Core.Model;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;

namespace Prinotor.Web.Components.Pages;

/// <summary>
/// Get files from the web instead of copying them in. Paste links: photos, videos, music, documents, a stream
/// (.m3u8 / .mpd) or a page with a video on it, such as YouTube, Vimeo or a news site. Every one is kept in a dedicated
/// Downloads library, so it is browsed, played, tagged and filtered like every other library. Video pages go through
/// yt-dlp (a free tool this page points you at); streams go through FFmpeg and are saved as MP4.
/// </summary>
[Route("/downloads")]
public class Downloads : ComponentBase, IDisposable
{
    /// <summary>
    /// Shown as the textarea placeholder; the newline makes it display as two lines, matching the
    /// one-link-per-line input.
    /// </summary>
    private const string Example = "https://example.com/holiday.jpg\nhttps://example.com/clip.mp4";

    /// <summary>
    /// Opens a specific part ("files"); with no explicit view the page remembers the tab you last worked in.
    /// </summary>
    [SupplyParameterFromQuery(Name = "view")] public string? View { get; set; }

    /// <summary>
    /// Null means no Downloads library is set up yet. BuildRenderTree then renders only the header
    /// and the setup form, and the Later and Downloaded tabs are disabled.
    /// </summary>
    private LibraryRoot? _library;
    /// <summary>
    /// Holds the error text from the last setup attempt and is shown as a warning callout under the
    /// folder input; null after a successful attempt.
    /// </summary>
    private string? _setupError;
    private string _text = "";
    private string _folder = "";
    /// <summary>
    /// Recomputed from _text on every access, so each caller reads it once into a local and works
    /// on that snapshot.
    /// </summary>
    private (IReadOnlyList<Uri> Links, IReadOnlyList<string> Ignored) _parsed => DownloadRules.ParseLinks(_text);
    /// <summary>
    /// Drives the FolderPicker's Visible parameter; set by the Browse button and reset in OnPicked.
    /// </summary>
    private bool _picking;
    private string _setupPath = "";
    /// <summary>Which part is showing: "get" (downloading), "later" (saved for later) or "files" (the library).</summary>
    private string _tab = "get";
    /// <summary>
    /// One-off confirmation message shown under the link box; Start sets it back to null so an old
    /// note does not stay beside a new download.
    /// </summary>
    private string? _note;

    protected override void OnInitialized()
    {
        _setupPath = Dl.SuggestedFolder();
        _library   = Dl.DownloadsLibrary();
        // View "files" opens the library tab, and no view restores the saved tab, defaulting to
        // "get". Any other view, or a missing library, leaves "get".
        if (View == "files" && _library is not null) _tab = "files";
        else if (View is null && _library is not null) _tab = Prefs.Load("downloads.tab", "get");
        // These handlers are removed in Dispose; otherwise the services would keep calling into a
        // component that is gone.
        Dl.Changed   += OnChanged;
        Later.Changed += OnChanged;
        Roots.Changed += OnRootsChanged;
    }

    private void SetTab(string tab)
    {
        _tab = tab;
        // Persists the choice under the same key OnInitialized reads, so the page reopens on this
        // tab when no view is requested.
        Prefs.Save("downloads.tab", tab);
    }

    private void SaveForLater()
    {
        var links = _parsed.Links;
        if (links.Count == 0) return;
        // The count returned by Later.Add is compared with the parsed count. For example, 3 links
        // with 2 added gives "Saved 2; 1 were already on the Later list."
        var added = Later.Add(links, _folder);
        _text = "";
        _note = added == links.Count
            ? $"Saved {added} link{(added == 1 ? "" : "s")} for later."
            : $"Saved {added}; {links.Count - added} were already on the Later list.";
    }

    private void DownloadLater(IReadOnlyCollection<string>? ids)
    {
        // The "Download all" button passes null for ids; the page switches to the download tab
        // only when at least one link was actually queued.
        if (Later.DownloadNow(ids) > 0) SetTab("get");
    }

    private async Task ClearLater()
    {
        // Uses the browser's confirm dialog through JS interop and clears only when the user
        // answers yes.
        if (await JS.InvokeAsync<bool>("confirm", "Remove every link from the Later list? Nothing is downloaded or deleted."))
            Later.Clear();
    }

    private void LaterFromFailed(DownloadItem d)
    {
        // Keeps the item's folder so a later download lands in the same place, then drops the item
        // from the download list.
        Later.Add(new[] { d.Url }, d.Folder);
        Dl.Remove(d.Id);
    }

    private static string ShortUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? Short(u) : url;

    private static string LaterIcon(LaterLink l)
    {
        // A URL that does not parse, or an extension that classifies as none of the four kinds,
        // falls back to the generic download icon.
        if (!Uri.TryCreate(l.Url, UriKind.Absolute, out var uri)) return "download";
        var kind = MediaTypes.Classify(Path.GetExtension(uri.AbsolutePath));
        return kind switch
        {
            MediaKind.Photo    => "image",
            MediaKind.Video    => "film",
            MediaKind.Audio    => "music",
            MediaKind.Document => "file",
            _                  => "download",
        };
    }

    private void Start()
    {
        _note = null;
        var links = _parsed.Links;
        if (links.Count == 0) return;
        // The null second argument is passed as is; the target folder is whatever the "Into
        // folder" box holds, which may be empty for the top level.
        Dl.Add(links, null, _folder);
        _text = "";
    }

    private void CreateLibrary()
    {
        var known = Roots.Guarded();
        // The private-mode check runs first, and creation is attempted only when it returns null.
        // Either step's non-null string becomes the shown error.
        _setupError = Roots.PrivateModeProblem(_setupPath)
                   ?? Dl.CreateDownloadsLibrary(_setupPath, Paths.DataFolder, known);
        // On success the library is read back from the service instead of being built here, so the
        // page uses the same object the service holds.
        if (_setupError is null)
            _library = Dl.DownloadsLibrary();
    }

    private void OnPicked(string? path)
    {
        _picking = false;
        // A null or blank path, as from closing the picker without choosing, keeps the folder that
        // was typed before.
        if (!string.IsNullOrWhiteSpace(path)) _setupPath = path;
    }

    /// <summary>
    /// Service events may arrive off the renderer's thread, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Roots changing can create or remove the Downloads library, so it is looked up again before
    /// rendering.
    /// </summary>
    private void OnRootsChanged() => InvokeAsync(() => { _library = Dl.DownloadsLibrary(); StateHasChanged(); });

    /// <summary>
    /// Failed items always show the alert icon. Otherwise the extension comes from the saved file
    /// name when known, or from the URL path.
    /// </summary>
    private static string IconFor(DownloadItem d) => d.State switch
    {
        DownloadState.Failed       => "alert",
        _                          => MediaTypes.Classify(Path.GetExtension(d.FileName ?? d.Url.AbsolutePath)) switch
        {
            MediaKind.Photo    => "image",
            MediaKind.Video    => "film",
            MediaKind.Audio    => "music",
            MediaKind.Document => "file",
            _                  => "download",
        },
    };

    private static string Short(Uri u)
    {
        var s = u.Host + u.AbsolutePath;
        // Keeps at most 90 characters. A 120-character host plus path becomes its first 87
        // characters plus "…".
        return s.Length <= 90 ? s : s[..87] + "…";
    }

    private static double? FractionOf(DownloadItem d) =>
        d.Fraction ?? (d.Total is > 0 ? Math.Clamp((double)d.Received / d.Total.Value, 0, 1) : null);

    /// <summary>
    /// Invariant culture keeps a dot in the CSS width, so 0.1234 gives "12.3%". With no fraction,
    /// the fixed 30% matches the indeterminate bar class that RenderItem adds when bytes have
    /// arrived.
    /// </summary>
    private static string Pct(DownloadItem d) => FractionOf(d) is { } f
        ? (100 * f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%"
        : (d.Received > 0 ? "30%" : "0%");

    private static string Summary(IReadOnlyList<DownloadItem> items)
    {
        // For example, 2 active, 3 done and 0 failed gives "2 downloading · 3 done"; zero counts
        // are left out entirely.
        var active = items.Count(i => i.IsActive);
        var done   = items.Count(i => i.State == DownloadState.Done);
        var failed = items.Count(i => i.State == DownloadState.Failed);
        var parts = new List<string>();
        if (active > 0) parts.Add($"{active} downloading");
        if (done > 0)   parts.Add($"{done} done");
        if (failed > 0) parts.Add($"{failed} failed");
        return parts.Count > 0 ? string.Join(" · ", parts) : "Nothing to download";
    }

    private static string ProgressText(DownloadItem d)
    {
        // For the "Video page" method, part 1 is labelled as picture and any other part as sound.
        var text = d.Method == "Video page" ? (d.Part == 1 ? "Picture · " : "Sound · ") : "";
        text += Format.Size(d.Received);
        if (d.Total is { } total) text += " of " + Format.Size(total);
        // The time position is shown only when both a fraction and a duration are known, as
        // fraction times duration.
        if (d.Fraction is { } fraction && d.Duration is { } duration)
            text += " · " + SceneTimeline.Format(fraction * duration) + " of " + SceneTimeline.Format(duration);
        if (d.BytesPerSecond > 0) text += " · " + Format.Size((long)d.BytesPerSecond) + "/s";
        return text;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "Downloads · Prinotor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        RenderHeader(builder);

        // Without a library no tab content can render, because RenderAdd reads _library.Path.
        if (_library is null)
        {
            RenderSetup(builder);
            return;
        }

        // "files" and "later" render their own views and return; any other tab value falls through
        // to the link box and queue.
        switch (_tab)
        {
            case "files":
                builder.OpenComponent<LibraryList>(90);
                builder.AddComponentParameter(91, "Library", LibraryKind.Downloads);
                builder.AddComponentParameter(92, "ShowHeader", false);
                builder.CloseComponent();
                return;
            case "later":
                RenderLater(builder);
                return;
        }

        RenderAdd(builder);
        RenderQueue(builder);
    }

    private void RenderHeader(RenderTreeBuilder b)
    {
        b.OpenElement(10, "header");
        b.AddAttribute(11, "class", "page-head");
        b.AddMarkupContent(12, "<h1>Downloads</h1>\n");
        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "segmented");
        b.AddAttribute(15, "role", "tablist");
        // Each button takes sequence numbers seq through seq+8 inside AddButton, so callers space
        // them 20 apart here to keep every number unique.
        AddButton(b, 20, _tab == "get" ? "active" : "", "download", 14, " Download", Click(() => SetTab("get")));
        b.AddMarkupContent(30, "\n");
        var saved = Later.Items.Count;
        // The count is appended only when the Later list has items, as in " Later (4)".
        AddButton(b, 40, _tab == "later" ? "active" : "", "list", 14, " Later" + (saved > 0 ? $" ({saved})" : ""),
            Click(() => SetTab("later")), disabled: _library is null);
        b.AddMarkupContent(50, "\n");
        AddButton(b, 60, _tab == "files" ? "active" : "", "folder", 14, " Downloaded",
            Click(() => SetTab("files")), disabled: _library is null);
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderSetup(RenderTreeBuilder b)
    {
        b.OpenElement(100, "section");
        b.AddAttribute(101, "class", "card dl-setup");
        b.OpenElement(102, "h2");
        AddIcon(b, 103, "folder", 18);
        b.AddContent(106, " Where should downloads go?");
        b.CloseElement();
        b.AddMarkupContent(107, "\n<p class=\"muted\">Everything you download is kept together in a <strong>Downloads</strong> library: a folder of your choice. You can browse, play, tag and filter it like your other libraries.</p>\n");
        b.OpenElement(108, "div");
        b.AddAttribute(109, "class", "form-row");
        b.OpenElement(110, "input");
        b.AddAttribute(111, "class", "grow");
        // The placeholder repeats the suggested folder, so clearing the box still shows what the
        // default would be.
        b.AddAttribute(112, "placeholder", Dl.SuggestedFolder());
        b.AddAttribute(113, "value", BindConverter.FormatValue(_setupPath));
        // Binds on input, so _setupPath follows each keystroke and the picker opens at what is
        // typed.
        b.AddAttribute(114, "oninput", EventCallback.Factory.CreateBinder(this, value => _setupPath = value, _setupPath));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.AddMarkupContent(115, "\n");
        AddButton(b, 120, "btn", "folder", 14, " Browse…", Click(() => _picking = true));
        b.AddMarkupContent(130, "\n");
        AddButton(b, 140, "btn primary", "check", 14, " Use this folder", Click(CreateLibrary));
        b.CloseElement();
        if (_setupError is not null)
            AddCallout(b, 150, "callout warn", "alert", " " + _setupError);
        b.CloseElement();
        b.AddMarkupContent(160, "\n");

        b.OpenComponent<FolderPicker>(170);
        b.AddComponentParameter(171, "Visible", _picking);
        b.AddComponentParameter(172, "Title", "Folder for downloads");
        b.AddComponentParameter(173, "StartPath", _setupPath);
        // The picker reports its result through OnPicked, which both closes it and takes the
        // chosen path.
        b.AddComponentParameter(174, "OnClose", EventCallback.Factory.Create<string>(this, OnPicked));
        b.CloseComponent();
    }

    private void RenderLater(RenderTreeBuilder b)
    {
        var links = Later.Items;
        b.AddMarkupContent(200, "<p class=\"muted lead\">Links you saved to download later. They stay here, even after Prinotor restarts, until you download or remove them.</p>");
        if (links.Count == 0)
        {
            b.AddMarkupContent(201, "<div class=\"empty\">Nothing saved yet. On <strong>Download</strong>, paste links and press <em>Save for later</em>.</div>");
            return;
        }

        b.OpenElement(202, "div");
        b.AddAttribute(203, "class", "toolbar");
        b.OpenElement(204, "strong");
        b.AddContent(205, $"{links.Count} link{(links.Count == 1 ? "" : "s")} saved");
        b.CloseElement();
        b.AddMarkupContent(206, "\n<span class=\"spacer\"></span>\n");
        AddButton(b, 210, "btn small", null, 0, "Clear list", Click(ClearLater));
        b.AddMarkupContent(219, "\n");
        AddButton(b, 220, "btn primary small", "download", 13, " Download all", Click(() => DownloadLater(null)));
        b.CloseElement();
        b.AddMarkupContent(229, "\n");

        b.OpenElement(230, "div");
        b.AddAttribute(231, "class", "dl-list");
        // LINQ Reverse yields the list in reverse order without changing Later.Items. Each foreach
        // iteration has its own link variable, so every row's buttons act on that row's id.
        foreach (var link in links.Reverse())
        {
            b.OpenElement(240, "div");
            b.AddAttribute(241, "class", "dl-row");
            // Keying rows by id keeps the diff matching rows to links when one is removed, instead
            // of shifting content between rows.
            b.SetKey(link.Id);
            b.OpenElement(242, "span");
            b.AddAttribute(243, "class", "dl-icon");
            AddIcon(b, 244, LaterIcon(link), 18);
            b.CloseElement();
            b.OpenElement(250, "div");
            b.AddAttribute(251, "class", "dl-main");
            b.OpenElement(252, "div");
            b.AddAttribute(253, "class", "dl-name");
            b.OpenElement(254, "span");
            b.AddAttribute(255, "class", "ellipsis-inline");
            b.AddAttribute(256, "title", link.Url);
            b.AddContent(257, ShortUrl(link.Url));
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(258, "div");
            b.AddAttribute(259, "class", "dl-sub muted small");
            // The saved time is converted to the server's local time before formatting; the folder
            // part appears only when one was stored.
            b.AddContent(260, "Saved " + link.AddedUtc.ToLocalTime().ToString("d MMM yyyy, HH:mm")
                             + (link.Folder is { } folder ? " · into " + folder : ""));
            b.CloseElement();
            b.CloseElement();
            AddButton(b, 270, "btn small", "download", 13, " Download", Click(() => DownloadLater(new[] { link.Id })));
            AddButton(b, 280, "icon-btn small", "x", 15, null, Click(() => Later.Remove(link.Id)), "Remove from the list");
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderAdd(RenderTreeBuilder b)
    {
        var (links, ignored) = _parsed;

        b.OpenElement(300, "p");
        b.AddAttribute(301, "class", "muted lead");
        b.AddContent(302, "Paste links, one per line: files (photos, videos, music, documents), streaming video links, or pages with a video on them. They're saved into your ");
        b.AddMarkupContent(303, "<strong>Downloads</strong> library (");
        // The null-forgiving operator relies on BuildRenderTree returning before this method when
        // no library exists.
        b.AddContent(304, _library!.Path);
        b.AddContent(305, ") and show up under ");
        b.AddMarkupContent(306, "<em>Downloaded</em>.");
        b.CloseElement();

        b.OpenElement(310, "section");
        b.AddAttribute(311, "class", "card dl-add");
        b.OpenElement(312, "textarea");
        b.AddAttribute(313, "rows", "4");
        b.AddAttribute(314, "placeholder", Example);
        b.AddAttribute(315, "value", BindConverter.FormatValue(_text));
        // Binds on input so the link count, the button labels and the ignored-lines warning update
        // while typing.
        b.AddAttribute(316, "oninput", EventCallback.Factory.CreateBinder(this, value => _text = value, _text));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.AddMarkupContent(317, "\n");

        b.OpenElement(320, "div");
        b.AddAttribute(321, "class", "form-row");
        b.OpenElement(322, "label");
        b.AddAttribute(323, "class", "dl-label");
        b.AddContent(324, "Into folder ");
        b.OpenElement(325, "input");
        b.AddAttribute(326, "placeholder", "(top level)");
        b.AddAttribute(327, "title", "Optional: a folder inside your Downloads library, e.g. Trips/Paris");
        b.AddAttribute(328, "value", BindConverter.FormatValue(_folder));
        // Binds on change rather than input, so the folder value is committed when the field loses
        // focus.
        b.AddAttribute(329, "onchange", EventCallback.Factory.CreateBinder(this, value => _folder = value, _folder));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(332, "\n<span class=\"spacer\"></span>\n");
        // Both action buttons are disabled when no valid link was parsed, matching the early
        // returns in SaveForLater and Start.
        AddButton(b, 340, "btn", "list", 14, " Save for later", Click(SaveForLater),
            "Keep these links on the Later list and download them another time", links.Count == 0);
        b.AddMarkupContent(349, "\n");
        AddButton(b, 350, "btn primary", "download", 14,
            " Download" + (links.Count > 0 ? $" {links.Count} link{(links.Count == 1 ? "" : "s")}" : ""),
            Click(Start), disabled: links.Count == 0);
        b.CloseElement();

        if (_note is not null)
            AddCallout(b, 360, "callout", "check", " " + _note);
        // Lists at most three ignored lines; for example, 5 ignored lines show three and then "
        // and 2 more".
        if (ignored.Count > 0)
            AddCallout(b, 370, "callout warn", "alert", " Not a link, ignored: " + string.Join(", ", ignored.Take(3))
                                                       + (ignored.Count > 3 ? $" and {ignored.Count - 3} more" : ""));

        b.OpenElement(380, "div");
        b.AddAttribute(381, "class", "dl-kinds");
        b.OpenElement(382, "div");
        b.AddAttribute(383, "class", "dl-kind ok");
        AddIcon(b, 384, "check", 14);
        b.AddContent(387, " ");
        b.AddMarkupContent(388, "<strong>Files</strong> <span class=\"muted\">direct links to photos, videos, music, PDFs…</span>");
        b.CloseElement();
        b.AddMarkupContent(389, "\n");

        // The stream and video-page rows read the downloader's capability flags on each render and
        // switch between the "ok" and "off" styles.
        var streams = Streams.CanSaveStreams;
        b.OpenElement(390, "div");
        b.AddAttribute(391, "class", "dl-kind " + (streams ? "ok" : "off"));
        AddIcon(b, 392, streams ? "check" : "x", 14);
        b.AddContent(395, " ");
        b.AddMarkupContent(396, "<strong>Streams</strong>\n");
        b.OpenElement(397, "span");
        b.AddAttribute(398, "class", "muted");
        b.AddContent(399, ".m3u8 / .mpd links " + (streams ? "· saved as MP4 with FFmpeg" : "· install FFmpeg to enable"));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(400, "\n");

        var pages = Streams.CanSavePages;
        b.OpenElement(401, "div");
        b.AddAttribute(402, "class", "dl-kind " + (pages ? "ok" : "off"));
        AddIcon(b, 403, pages ? "check" : "x", 14);
        b.AddContent(406, " ");
        b.AddMarkupContent(407, "<strong>Video pages</strong>");
        if (pages)
            b.AddMarkupContent(408, "<span class=\"muted\">YouTube, Vimeo, news sites and many more · with yt-dlp, up to 1080p</span>");
        else
            b.AddMarkupContent(409, "<span class=\"muted\">YouTube, Vimeo… needs the free yt-dlp tool: run <code>winget install yt-dlp.yt-dlp</code> in a terminal, then restart Prinotor.</span>");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(410, "\n");
        b.AddMarkupContent(411, "<p class=\"muted small\">Only save videos you're allowed to keep: your own, public-domain or Creative Commons, or where the site permits downloads. Copy-protected (DRM) video, such as Netflix or paid rentals, is never downloaded.</p>");
        b.CloseElement();
    }

    private void RenderQueue(RenderTreeBuilder b)
    {
        // An empty queue renders nothing, leaving just the link box.
        var items = Dl.Items;
        if (items.Count == 0) return;

        b.OpenElement(500, "div");
        b.AddAttribute(501, "class", "toolbar");
        b.OpenElement(502, "strong");
        b.AddContent(503, Summary(items));
        b.CloseElement();
        b.AddMarkupContent(504, "\n<span class=\"spacer\"></span>");
        // Cancel all appears only if something is active, and Clear finished only if something is
        // not.
        if (items.Any(i => i.IsActive))
            AddButton(b, 510, "btn small", null, 0, "Cancel all", Click(Dl.CancelAll));
        if (items.Any(i => !i.IsActive))
            AddButton(b, 520, "btn small", null, 0, "Clear finished", Click(Dl.ClearFinished));
        b.CloseElement();
        b.AddMarkupContent(529, "\n");

        b.OpenElement(530, "div");
        b.AddAttribute(531, "class", "dl-list");
        foreach (var d in items.Reverse())
            RenderItem(b, d);
        b.CloseElement();
    }

    private void RenderItem(RenderTreeBuilder b, DownloadItem d)
    {
        b.OpenElement(540, "div");
        // The lower-cased state is added as a class, such as "dl-row failed", so rows can be
        // styled by state.
        b.AddAttribute(541, "class", "dl-row " + d.State.ToString().ToLowerInvariant());
        b.SetKey(d.Id);
        b.OpenElement(542, "span");
        b.AddAttribute(543, "class", "dl-icon");
        AddIcon(b, 544, IconFor(d), 18);
        b.CloseElement();

        b.OpenElement(550, "div");
        b.AddAttribute(551, "class", "dl-main");
        b.OpenElement(552, "div");
        b.AddAttribute(553, "class", "dl-name");
        b.OpenElement(554, "span");
        b.AddAttribute(555, "class", "ellipsis-inline");
        b.AddAttribute(556, "title", d.Url);
        b.AddContent(557, d.FileName ?? Short(d.Url));
        b.CloseElement();
        if (d.Method is { } method)
        {
            b.OpenElement(558, "span");
            b.AddAttribute(559, "class", "pill");
            b.AddContent(560, method);
            b.CloseElement();
        }
        b.CloseElement();

        // The bar appears only while downloading. Without a known fraction it gets the
        // indeterminate class once bytes have arrived, and the percentage label is left out.
        if (d.State == DownloadState.Downloading)
        {
            var fraction = FractionOf(d);
            b.OpenElement(570, "div");
            b.AddAttribute(571, "class", "dl-bar");
            b.OpenElement(572, "div");
            b.AddAttribute(573, "class", "progress " + (fraction is null && d.Received > 0 ? "indeterminate" : ""));
            b.OpenElement(574, "div");
            b.AddAttribute(575, "style", "width:" + Pct(d));
            b.CloseElement();
            b.CloseElement();
            if (fraction is { } f)
            {
                b.OpenElement(576, "strong");
                b.AddAttribute(577, "class", "dl-pct");
                b.AddContent(578, f.ToString("P0"));
                b.CloseElement();
            }
            b.CloseElement();
        }

        b.OpenElement(590, "div");
        b.AddAttribute(591, "class", "dl-sub muted small");
        switch (d.State)
        {
            case DownloadState.Queued:
                b.AddMarkupContent(592, "<span>Waiting…</span>");
                break;
            // The guarded case is listed before the plain Downloading case, so a download with
            // zero bytes shows "Getting ready…" rather than an empty progress line.
            case DownloadState.Downloading when d.Received == 0:
                b.AddMarkupContent(593, "<span>Getting ready…</span>");
                break;
            case DownloadState.Downloading:
                b.OpenElement(594, "span");
                b.AddContent(595, ProgressText(d));
                b.CloseElement();
                break;
            case DownloadState.Done:
                b.OpenElement(596, "span");
                b.AddAttribute(597, "class", "dl-ok");
                AddIcon(b, 598, "check", 12);
                b.AddContent(601, " " + Format.Size(d.Received) + " · saved to " + d.SavedTo);
                b.CloseElement();
                break;
            case DownloadState.Failed:
                b.OpenElement(602, "span");
                b.AddAttribute(603, "class", "dl-err");
                b.AddContent(604, d.Error);
                b.CloseElement();
                break;
            case DownloadState.Cancelled:
                b.AddMarkupContent(605, "<span>Cancelled</span>");
                break;
        }
        b.CloseElement();
        b.CloseElement();

        // Active items can only be cancelled. Failed or cancelled ones can also move to Later or
        // retry, and every inactive item, including done ones, gets a remove button.
        if (d.IsActive)
        {
            AddButton(b, 620, "icon-btn small", "x", 15, null, Click(() => Dl.Cancel(d.Id)), "Cancel");
        }
        else if (d.State is DownloadState.Failed or DownloadState.Cancelled)
        {
            AddButton(b, 630, "btn small", "list", 13, " Later", Click(() => LaterFromFailed(d)),
                "Put it on the Later list and take it off this one");
            b.AddMarkupContent(639, "\n");
            AddButton(b, 640, "btn small", "refresh", 13, " Retry", Click(() => Dl.Retry(d.Id)));
        }
        if (!d.IsActive)
            AddButton(b, 650, "icon-btn small", "x", 15, null, Click(() => Dl.Remove(d.Id)),
                "Remove from this list (a downloaded file stays in your library)");
        b.CloseElement();
    }

    /// <summary>
    /// Using this component as the receiver means Blazor re-renders it after the handler runs; the
    /// Func&lt;Task&gt; overload lets async handlers such as ClearLater complete first.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);
    private EventCallback<MouseEventArgs> Click(Func<Task> action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

    private static void AddIcon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenComponent<Icon>(seq);
        // An icon takes three sequence numbers, seq to seq+2; callers leave room for them.
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    private static void AddButton(RenderTreeBuilder b, int seq, string css, string? icon, int iconSize, string? label,
        EventCallback<MouseEventArgs> onClick, string? title = null, bool disabled = false)
    {
        b.OpenElement(seq, "button");
        b.AddAttribute(seq + 1, "class", css);
        // The title slot is skipped when absent but keeps its fixed offset, so the sequence
        // numbers stay stable between renders.
        if (title is not null) b.AddAttribute(seq + 2, "title", title);
        // A false boolean attribute is omitted from the rendered button, so only true makes it
        // disabled.
        b.AddAttribute(seq + 3, "disabled", disabled);
        b.AddAttribute(seq + 4, "onclick", onClick);
        // The icon fills seq+5 to seq+7, which is why the label sits at seq+8.
        if (icon is not null) AddIcon(b, seq + 5, icon, iconSize);
        if (label is not null) b.AddContent(seq + 8, label);
        b.CloseElement();
    }

    private static void AddCallout(RenderTreeBuilder b, int seq, string css, string icon, string text)
    {
        b.OpenElement(seq, "div");
        b.AddAttribute(seq + 1, "class", css);
        // The icon uses seq+2 to seq+4 and the text seq+5; callers space callouts 10 apart.
        AddIcon(b, seq + 2, icon, 14);
        b.AddContent(seq + 5, text);
        b.CloseElement();
    }

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private DownloadLater Later { get; set; } = default!;
    [Inject] private UiPrefs Prefs { get; set; } = default!;
    [Inject] private AppDataPaths Paths { get; set; } = default!;
    [Inject] private StreamDownloader Streams { get; set; } = default!;
    [Inject] private RootRegistry Roots { get; set; } = default!;
    [Inject] private DownloadService Dl { get; set; } = default!;

    public void Dispose()
    {
        // Each subscription made in OnInitialized is removed here, with the same handler that was
        // added.
        Dl.Changed    -= OnChanged;
        Later.Changed -= OnChanged;
        Roots.Changed -= OnRootsChanged;
    }
}
