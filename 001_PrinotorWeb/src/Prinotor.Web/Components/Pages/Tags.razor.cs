/*
 * Renders the tags page as a hand-built Blazor render tree. It shows the user's own tags with
 * per-library usage links, the AI-generated tags, and an AI analysis panel, and it hosts an add-on
 * slot for the "Find with AI" dialog. The lists `_mine`, `_ai` and `_pending` are filled only by
 * LoadAsync. LoadAsync runs at start-up, whenever the tag service raises Changed, and when a
 * background job goes from busy to idle. Every action handler (create, rename, delete, hide,
 * download, analyse) calls a service and relies on those reloads to show fresh data. The event
 * subscriptions made in OnInitializedAsync are removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Pages;

[Route("/tags")]
public class TagsPage : ComponentBase, IDisposable
{
    [Inject] private ICloudCaptions Cloud { get; set; } = null!;
    [Inject] private ProfileSession Who { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private Ffmpeg Ffmpeg { get; set; } = null!;
    [Inject] private JobService Jobs { get; set; } = null!;
    [Inject] private ISmartSearch Ai { get; set; } = null!;
    [Inject] private TagService Tags { get; set; } = null!;
    [Inject] private Downloader Dl { get; set; } = null!;
    [Inject] private CatalogDb Catalog { get; set; } = null!;

    /// <summary>
    /// Snapshots replaced as a whole by LoadAsync; they start empty so the first render, before
    /// loading finishes, shows the "No tags yet" texts and zero counts instead of failing on null.
    /// </summary>
    private IReadOnlyList<UserTag> _mine = Array.Empty<UserTag>();
    private IReadOnlyList<AiTagInfo> _ai = Array.Empty<AiTagInfo>();
    private string _newName = "";
    private string _renameText = "";

    // "Find with AI" dialog
    private bool _finderOpen;
    private string? _finderStart;
    /// <summary>
    /// Opening the finder clears any earlier flash message, so a stale confirmation is not shown
    /// alongside the dialog; a null tag opens it without a starting term.
    /// </summary>
    private void OpenFinder(string? tag) { _finderStart = tag; _finderOpen = true; _flash = null; }
    private void OnFinderClosed(string? message)
    {
        // The dialog reports back through OnClose; a null message closes it silently, while any
        // text replaces the flash callout at the top of the page.
        _finderOpen = false;
        if (message is not null) _flash = message;
    }
    private string? _flash, _error;
    /// <summary>
    /// Id of the single tag row currently in inline-edit mode, or null when no row is being
    /// renamed; comparing it with each row's Id decides which row renders the rename form.
    /// </summary>
    private long? _renaming;
    private ElementReference _renameBox;
    /// <summary>
    /// Set by StartRename and consumed once in OnAfterRenderAsync, because the rename input only
    /// exists after the next render.
    /// </summary>
    private bool _focusRename;
    /// <summary>
    /// Number of items waiting for analysis; it stays 0 when the AI model is not installed, which
    /// also keeps the Analyse button disabled.
    /// </summary>
    private int _pending;
    /// <summary>
    /// Last seen Jobs.IsBusy value, used to detect the busy-to-idle transition in OnJobChanged.
    /// </summary>
    private bool _wasBusy;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        // PageTitle takes its text as ChildContent, so the title is passed as a small render
        // fragment, not a plain parameter.
        b.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Tags · Prinotor")));
        b.CloseComponent();

        b.OpenElement(3, "header");
        b.AddAttribute(4, "class", "page-head");
        b.AddMarkupContent(5, "<h1>Tags</h1>");
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "head-actions");
        b.OpenElement(8, "span");
        b.AddAttribute(9, "class", "muted");
        b.AddContent(10, _mine.Count);
        b.AddContent(11, " of yours · ");
        // Hidden AI tags are still listed below but are left out of this header count, so a list
        // of 5 with 2 hidden reads "3 from the AI".
        b.AddContent(12, _ai.Count(a => !a.Hidden));
        b.AddContent(13, " from the AI");
        b.CloseElement();
        if (Who.CanChange)
        {
            b.OpenElement(14, "button");
            b.AddAttribute(15, "class", "btn primary");
            b.AddAttribute(16, "title", "Describe something and let the AI find the photos that show it");
            b.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFinder(null)));
            // Each AddIcon call uses three sequence numbers (seq, seq+1, seq+2), which is why the
            // next literal jumps from 18 to 21; new icons must leave the same gap.
            AddIcon(b, 18, "sparkles", 14);
            b.AddContent(21, " Find with AI");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        if (Who.CanChange)
        {
            b.OpenElement(22, "p");
            b.AddAttribute(23, "class", "muted lead");
            b.AddContent(24, "Tag files from their ");
            AddIcon(b, 25, "info", 13);
            b.AddContent(28, " panel (Edit), or select several and choose ");
            b.AddMarkupContent(29, "<strong>Tag…</strong>. Then filter by tag on any library page. Tags live only in Prinotor; your files are never changed.");
            b.CloseElement();
        }

        if (_flash is not null)
        {
            b.OpenElement(30, "div");
            b.AddAttribute(31, "class", "callout");
            AddIcon(b, 32, "check", 14);
            b.AddContent(35, " ");
            b.AddContent(36, _flash);
            b.CloseElement();
        }

        b.OpenElement(37, "section");
        b.AddAttribute(38, "class", "card");
        b.OpenElement(39, "h2");
        AddIcon(b, 40, "tag", 18);
        b.AddContent(43, " Your tags");
        b.CloseElement();

        if (Who.CanChange)
        {
            b.OpenElement(44, "form");
            b.AddAttribute(45, "class", "form-row");
            b.AddAttribute(46, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Create));
            // Stops the browser's own form submission so Enter or the submit button only runs
            // Create, without a page reload.
            b.AddEventPreventDefaultAttribute(47, "onsubmit", true);
            b.OpenElement(48, "input");
            b.AddAttribute(49, "class", "grow");
            b.AddAttribute(50, "maxlength", 40);
            b.AddAttribute(51, "placeholder", "New tag, e.g. Beach trip 2024");
            b.AddAttribute(52, "value", BindConverter.FormatValue(_newName));
            // Together with the value attribute above, this binds the text box to `_newName` on
            // every keystroke, so the disabled state of the Create button updates while typing.
            b.AddAttribute(53, "oninput", EventCallback.Factory.CreateBinder(this, value => _newName = value ?? "", _newName));
            // Tells the renderer that the oninput handler updates the value attribute, so its
            // diffing keeps the browser's current text in step with `_newName`.
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.OpenElement(54, "button");
            b.AddAttribute(55, "class", "btn primary");
            b.AddAttribute(56, "type", "submit");
            // A false boolean makes Blazor omit the disabled attribute; blank or whitespace-only
            // names keep the button disabled.
            b.AddAttribute(57, "disabled", string.IsNullOrWhiteSpace(_newName));
            AddIcon(b, 58, "plus", 14);
            b.AddContent(61, " Create tag");
            b.CloseElement();
            b.CloseElement();
        }

        if (_error is not null)
        {
            b.OpenElement(62, "p");
            b.AddAttribute(63, "class", "error");
            b.AddContent(64, _error);
            b.CloseElement();
        }

        if (_mine.Count == 0)
        {
            b.OpenElement(65, "p");
            b.AddAttribute(66, "class", "muted");
            b.AddContent(67, "No tags yet.");
            b.AddContent(68, Who.CanChange ? " Create one above, or add one to a file from its ⓘ panel." : "");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(69, "div");
            b.AddAttribute(70, "class", "tag-table");
            foreach (var t in _mine)
            {
                b.OpenElement(71, "div");
                b.AddAttribute(72, "class", "tag-row");
                // Keys rows by tag id so that, after a reload reorders or removes tags, the
                // existing DOM rows (including an open rename input) stay matched to the right
                // tag.
                b.SetKey(t.Id);
                b.OpenElement(73, "span");
                b.AddAttribute(74, "class", "tag-dot");
                b.AddAttribute(75, "style", "--tag:" + TagService.ColorOf(t.Name));
                b.CloseElement();
                if (_renaming == t.Id)
                {
                    b.OpenElement(76, "form");
                    b.AddAttribute(77, "class", "tag-rename");
                    b.AddAttribute(78, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, () => RenameAsync(t)));
                    b.AddEventPreventDefaultAttribute(79, "onsubmit", true);
                    b.OpenElement(80, "input");
                    b.AddAttribute(81, "maxlength", 40);
                    b.AddAttribute(82, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnRenameKey));
                    b.AddAttribute(83, "value", BindConverter.FormatValue(_renameText));
                    b.AddAttribute(84, "oninput", EventCallback.Factory.CreateBinder(this, value => _renameText = value ?? "", _renameText));
                    b.SetUpdatesAttributeName("value");
                    // Captures the rename input so OnAfterRenderAsync can focus it; `_renameBox`
                    // is only valid while a row is in rename mode.
                    b.AddElementReferenceCapture(85, r => _renameBox = r);
                    b.CloseElement();
                    b.AddMarkupContent(86, "<button class=\"btn small primary\" type=\"submit\">Save</button>");
                    b.OpenElement(87, "button");
                    b.AddAttribute(88, "class", "btn small ghost");
                    b.AddAttribute(89, "type", "button");
                    // Cancel only leaves edit mode; `_renameText` keeps its value but is
                    // overwritten the next time StartRename runs.
                    b.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _renaming = null));
                    b.AddContent(91, "Cancel");
                    b.CloseElement();
                    b.CloseElement();
                }
                else
                {
                    b.OpenElement(92, "strong");
                    b.AddAttribute(93, "class", "tag-name");
                    b.AddContent(94, t.Name);
                    b.CloseElement();
                    b.OpenElement(95, "span");
                    b.AddAttribute(96, "class", "tag-uses");
                    if (t.Total == 0)
                        b.AddMarkupContent(97, "<span class=\"muted small\">not used yet</span>");
                    // One link per library kind the tag is used in, in enum order of the kind;
                    // each shows a count and a singular or plural word from KindWord.
                    foreach (var (kind, n) in t.Counts.OrderBy(c => c.Key))
                    {
                        b.OpenElement(98, "a");
                        b.AddAttribute(99, "class", "small");
                        b.AddAttribute(100, "href", Link(kind, t.Name));
                        b.AddContent(101, n);
                        b.AddContent(102, " ");
                        b.AddContent(103, KindWord(kind, n));
                        b.CloseElement();
                    }
                    b.CloseElement();
                    b.AddMarkupContent(104, "<span class=\"spacer\"></span>");
                    if (Who.CanChange)
                    {
                        b.OpenElement(105, "button");
                        b.AddAttribute(106, "class", "icon-btn small");
                        b.AddAttribute(107, "title", "Find more photos for this tag with AI");
                        b.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFinder(t.Name)));
                        AddIcon(b, 109, "sparkles", 15);
                        b.CloseElement();
                        // The download button appears only for tags attached to at least one file,
                        // so DownloadTagAsync is never offered for an unused tag.
                        if (t.Total > 0)
                        {
                            b.OpenElement(112, "button");
                            b.AddAttribute(113, "class", "icon-btn small");
                            b.AddAttribute(114, "title", "Download everything tagged “" + t.Name + "” (one zip, to your Downloads folder)");
                            b.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadTagAsync(t)));
                            AddIcon(b, 116, "download", 15);
                            b.CloseElement();
                        }
                        b.OpenElement(119, "button");
                        b.AddAttribute(120, "class", "icon-btn small");
                        b.AddAttribute(121, "title", "Rename (or merge into another tag)");
                        b.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartRename(t)));
                        AddIcon(b, 123, "edit", 15);
                        b.CloseElement();
                        b.OpenElement(126, "button");
                        b.AddAttribute(127, "class", "icon-btn small");
                        b.AddAttribute(128, "title", "Delete tag");
                        b.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(t)));
                        AddIcon(b, 130, "trash", 15);
                        b.CloseElement();
                    }
                }
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();

        // AI tags
        b.OpenElement(133, "section");
        b.AddAttribute(134, "class", "card");
        b.OpenElement(135, "h2");
        AddIcon(b, 136, "sparkles", 18);
        b.AddContent(139, " AI tags");
        b.CloseElement();
        b.OpenElement(140, "p");
        b.AddAttribute(141, "class", "muted small");
        b.AddContent(142, "Added automatically to analysed photos and videos. Click one to see its files.");
        b.AddContent(143, Who.CanChange ? " Hide a tag you don't find useful; it disappears everywhere (and can be shown again). To fix a single wrong tag, remove it in that file's ⓘ panel." : "");
        b.CloseElement();

        if (_ai.Count == 0)
        {
            b.OpenElement(144, "p");
            b.AddAttribute(145, "class", "muted");
            b.AddContent(146, "No AI tags yet.");
            if (Who.CanChange)
            {
                b.AddContent(147, " Set up the AI below and press ");
                b.AddMarkupContent(148, "<strong>Analyse</strong>.");
            }
            b.CloseElement();
        }
        else
        {
            b.OpenElement(149, "div");
            b.AddAttribute(150, "class", "ai-tag-grid");
            foreach (var a in _ai)
            {
                b.OpenElement(151, "div");
                b.AddAttribute(152, "class", "ai-tag " + (a.Hidden ? "hidden-tag" : ""));
                // AI tags have no id here, so rows are keyed by name.
                b.SetKey(a.Name);
                AddIcon(b, 153, "sparkles", 13);
                // Hidden AI tags are shown as plain text without a link, so they can still be
                // found here and shown again.
                if (a.Hidden)
                {
                    b.OpenElement(156, "span");
                    b.AddContent(157, a.Name);
                    b.CloseElement();
                }
                else
                {
                    b.OpenElement(158, "a");
                    b.AddAttribute(159, "href", Link(LibraryKind.PersonalMedia, a.Name));
                    b.AddContent(160, a.Name);
                    b.CloseElement();
                }
                b.OpenElement(161, "span");
                b.AddAttribute(162, "class", "muted small");
                b.AddContent(163, a.Count);
                b.CloseElement();
                if (Who.CanChange)
                {
                    b.OpenElement(164, "button");
                    b.AddAttribute(165, "class", "link-btn small");
                    // Toggles the hidden flag to the opposite of its current value; the list is
                    // not reloaded here, so the new state appears only after the next LoadAsync.
                    b.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tags.SetAiHidden(a.Name, !a.Hidden)));
                    b.AddContent(167, a.Hidden ? "Show" : "Hide");
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();

        if (Who.CanChange)
        {
            b.OpenElement(168, "section");
            b.AddAttribute(169, "class", "card");
            b.AddAttribute(170, "id", "ai");
            b.OpenElement(171, "div");
            b.AddAttribute(172, "class", "card-head");
            b.OpenElement(173, "h2");
            AddIcon(b, 174, "sparkles", 17);
            b.AddContent(177, " AI");
            b.CloseElement();
            b.OpenElement(178, "span");
            b.AddAttribute(179, "class", "muted small");
            if (Ai.IsInstalledCurrent)
            {
                b.AddContent(180, Ai.ModelName);
                b.AddContent(181, " model on this PC");
            }
            else
            {
                b.AddContent(182, "Not set up yet");
            }
            // The note appears only when the cloud service reports at least one described item.
            if (Cloud.DescribedCount > 0)
                b.AddContent(183, " · cloud AI descriptions on");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(184, "div");
            b.AddAttribute(185, "class", "toolbar");
            if (Ai.IsInstalledCurrent)
            {
                b.OpenElement(186, "button");
                b.AddAttribute(187, "class", "btn primary");
                // Disabled while any job runs or when nothing is pending, e.g. with `_pending` at
                // 0 after a finished analysis.
                b.AddAttribute(188, "disabled", Jobs.IsBusy || _pending == 0);
                b.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Analyze));
                AddIcon(b, 190, "sparkles", 14);
                b.AddContent(193, " Analyse ");
                // Formatted with the "N0" pattern, so 12345 shows with group separators and no
                // decimals.
                b.AddContent(194, _pending.ToString("N0"));
                b.AddContent(195, " new photo(s) & video(s)");
                b.CloseElement();
            }
            if (Who.IsOwner)
            {
                b.OpenElement(196, "a");
                b.AddAttribute(197, "class", "btn " + (Ai.IsInstalledCurrent ? "" : "primary"));
                b.AddAttribute(198, "href", "settings/ai");
                AddIcon(b, 199, "sliders", 14);
                b.AddContent(202, " ");
                b.AddContent(203, Ai.IsInstalledCurrent ? "Change AI models" : "Set up the AI");
                b.CloseElement();
            }
            b.AddMarkupContent(204, "<span class=\"muted small\">Models, downloads and the optional cloud AI (Claude or OpenAI) are in Settings › AI models.</span>");
            b.CloseElement();
            b.CloseElement();
        }

        // Dashboard add-on: "Find with AI"
        b.OpenComponent<ModuleSlot>(205);
        b.AddComponentParameter(206, "Name", "ai.finder");
        // The parameter dictionary is rebuilt on every render, so the add-on always receives the
        // current visibility and starting term, plus a callback bound to this page.
        b.AddComponentParameter(207, "Parameters", (IDictionary<string, object?>)new Dictionary<string, object?>
        {
            ["Visible"] = _finderOpen,
            ["Start"] = _finderStart,
            ["OnClose"] = EventCallback.Factory.Create<string?>(this, OnFinderClosed),
        });
        b.CloseComponent();
    }

    /// <summary>
    /// Adds an Icon component using sequence numbers seq through seq+2; callers must leave those
    /// three numbers free in the surrounding code.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscriptions are made before the first load so that changes during loading still
        // trigger a refresh; Dispose removes both.
        Tags.Changed += OnChanged;
        Jobs.Changed += OnJobChanged;
        await LoadAsync();
    }

    /// <summary>
    /// Reads the user's tags, the AI tags and the pending count inside ViewerScope.Run and assigns
    /// all three at once through tuple deconstruction; PendingAnalysisCount is called only when the
    /// model is installed, otherwise 0 is used.
    /// </summary>
    private async Task LoadAsync() => (_mine, _ai, _pending) = await Prinotor.Core.Profiles.ViewerScope.Run(() =>
        (Tags.Mine(), Tags.AiTags(), Ai.IsInstalledCurrent ? Ai.PendingAnalysisCount() : 0));

    /// <summary>
    /// Service events are marshalled through InvokeAsync so state changes and rendering run on the
    /// component's dispatcher, whatever thread raised the event.
    /// </summary>
    private void OnJobChanged() => InvokeAsync(async () =>
    {
        // Reloads only on the edge from busy to idle. For example, a first event with IsBusy true
        // does no reload and records true; a later event with IsBusy false then reloads once.
        // Progress events in between just re-render.
        if (_wasBusy && !Jobs.IsBusy) await LoadAsync();
        _wasBusy = Jobs.IsBusy;
        StateHasChanged();
    });

    private void Analyze()
    {
        // The Analyse button is disabled while a job is busy, but any result from TryStart is not
        // checked here.
        Jobs.TryStart("Analysing photos", async ct =>
        {
            // Progress is i/n when n is non-zero, e.g. 25 of 100 gives 0.25; with n at 0 a null
            // fraction is reported to avoid dividing by zero.
            await Ai.AnalyzeAsync((i, n, name) => Jobs.Report($"Analysing {i:N0} of {n:N0}: {name}",
                n != 0 ? (double)i / n : null), ct);
            Jobs.Report("Analysis finished. AI tags and suggestions are up to date.", done: true);
        });
    }

    /// <summary>
    /// Any tag change reloads both tag lists and the pending count, then re-renders.
    /// </summary>
    private void OnChanged() => InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus is applied only after a render that followed StartRename, because the input
        // element does not exist before then.
        if (!_focusRename) return;
        // The flag is cleared before awaiting, so later renders do not steal focus back to the
        // rename box.
        _focusRename = false;
        // Focus failures are swallowed, for example when the row left edit mode before the JS call
        // ran.
        try { await _renameBox.FocusAsync(); } catch { }
    }

    private void Create()
    {
        try
        {
            // Validation problems surface as ArgumentException and are shown in the error line;
            // the input is cleared only on success.
            Tags.Create(_newName);
            _newName = "";
            _error = null;
        }
        catch (ArgumentException e) { _error = e.Message; }
    }

    private void StartRename(UserTag t)
    {
        _renaming = t.Id;
        // The edit box starts with the current name, and any earlier error is cleared.
        _renameText = t.Name;
        _focusRename = true;
        _error = null;
    }

    private void OnRenameKey(KeyboardEventArgs e)
    {
        // Escape leaves edit mode without saving; other keys are left to the input.
        if (e.Key == "Escape") _renaming = null;
    }

    private async Task RenameAsync(UserTag t)
    {
        try
        {
            // The name is cleaned first so that the duplicate check and the rename both use the
            // same normalised text; an invalid name throws ArgumentException into the error line.
            var clean = TagRules.Clean(_renameText);
            // Compares case-insensitively against every other tag, skipping this tag itself, so
            // changing only the case of a name ("beach" to "Beach") is not treated as a merge.
            var existing = _mine.FirstOrDefault(o => o.Id != t.Id
                                                     && o.Name.Equals(clean, StringComparison.OrdinalIgnoreCase));
            // If the user declines the merge prompt, the method returns with edit mode still open
            // so the name can be changed.
            if (existing is not null
                && !await JS.InvokeAsync<bool>("confirm",
                    $"A tag called “{existing.Name}” already exists.\n\n" +
                    $"Merge “{t.Name}” into it? Files tagged with either will have “{existing.Name}”."))
                return;

            // The same Rename call runs whether or not a merge was confirmed; edit mode ends only
            // when it does not throw.
            Tags.Rename(t.Id, clean);
            _renaming = null;
            _error = null;
        }
        catch (ArgumentException e) { _error = e.Message; }
    }

    private async Task DeleteAsync(UserTag t)
    {
        // The prompt mentions the affected file count only when the tag is in use, e.g. "removed
        // from 3 file(s)".
        var message = t.Total == 0
            ? "Delete the tag “" + t.Name + "”?"
            : $"Delete the tag “{t.Name}”?\n\nIt is removed from {t.Total} file(s). The files themselves are not touched.";
        if (!await JS.InvokeAsync<bool>("confirm", message)) return;
        Tags.Delete(t.Id);
    }

    /// <summary>
    /// Builds a library link filtered by tag, choosing "?" or "&amp;" by whether the page already
    /// has a query. For example, Downloads with "Beach trip" gives
    /// "downloads?view=files&amp;tag=Beach%20trip", and any other kind gives just
    /// "?tag=Beach%20trip".
    /// </summary>
    private static string Link(LibraryKind kind, string tag)
    {
        var page = kind switch
        {
            LibraryKind.Movies => "movies",
            LibraryKind.Music => "music",
            LibraryKind.Downloads => "downloads?view=files",
            _ => "",
        };
        return page + (page.Contains('?') ? "&" : "?") + "tag=" + Uri.EscapeDataString(tag);
    }

    /// <summary>
    /// Singular only when n is exactly 1, e.g. 1 gives "track" and 0 or 2 give "tracks"; kinds not
    /// listed fall back to the photo/video wording.
    /// </summary>
    private static string KindWord(LibraryKind kind, int n) => kind switch
    {
        LibraryKind.Movies => n == 1 ? "movie" : "movies",
        LibraryKind.Music => n == 1 ? "track" : "tracks",
        LibraryKind.Downloads => n == 1 ? "download" : "downloads",
        _ => n == 1 ? "photo/video" : "photos & videos",
    };

    public void Dispose()
    {
        // Unsubscribing keeps the long-lived services from calling into a disposed page.
        Tags.Changed -= OnChanged;
        Jobs.Changed -= OnJobChanged;
    }

    private async Task DownloadTagAsync(UserTag t)
    {
        // Tag assignments are fetched as a map keyed by media id; an entry matches when its
        // own-tag names contain this tag's name case-insensitively.
        var all = Tags.All();
        var ids = all.Where(kv => kv.Value.Mine.Contains(t.Name, StringComparer.OrdinalIgnoreCase))
            .Select(kv => kv.Key).ToList();
        // Hidden files are left out and the rest are ordered by file name before being handed to
        // the downloader.
        var files = Catalog.GetMediaByIds(ids).Where(f => !f.IsHidden).OrderBy(f => f.FileName).ToList();
        // The downloader's returned text becomes the flash message shown in the callout at the top
        // of the page.
        _flash = await Dl.ManyAsync(files, t.Name);
    }
}
