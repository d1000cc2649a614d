/*
 * A first-run Blazor page, built by hand with RenderTreeBuilder, that walks the owner through
 * steps held in _step. The steps are Start, then Find, Folder or Phone, then Reading and Done.
 * BuildRenderTree picks one Render method per step, and click handlers move between steps through
 * Go, with Blazor re-rendering after each EventCallback. A chosen folder passes through Add, which
 * runs the private-mode and RootPolicy checks against GuardedRoots before writing the root to
 * Db.Catalog. Read then starts a scan, and Finish turns per-root counts into per-kind cards. Job
 * changes arrive through Jobs.Changed, which OnInitialized subscribes and Dispose removes, and the
 * _waiting flag lets Finish build the Done view once per read.
 */
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Pages;

/// <summary>
/// First launch. Says what Prinotor is, finds the kinds people actually have and
/// puts them where they live. A new user should reach their own files with
/// almost no choices.
/// </summary>
[Route("/welcome")]
public class Welcome : RootAwarePage
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AppDataPaths Paths { get; set; } = default!;
    /// <summary>
    /// IsOwner decides whether the steps render at all, and IsPhone switches the Wi-Fi card's link.
    /// </summary>
    [Inject] private ProfileSession Who { get; set; } = default!;

    /// <summary>
    /// Default home for phone photos is a "From my phone" folder under the user's Pictures folder.
    /// OnPickedPhone replaces it and MakePhoneFolder creates it on disk.
    /// </summary>
    private string _phoneFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "From my phone");

    /// <summary>
    /// Display data for one library kind. Page is a relative href to that kind's page; it is empty
    /// for photos and videos, which leads to the base address.
    /// </summary>
    private sealed record KindChoice(
        LibraryKind Kind, string Name, string Icon, string Color, string Unit, string Page);

    /// <summary>
    /// The order here sets both the order of the kind buttons in RenderFolder and the order of the
    /// cards on Done, because Finish projects Kinds in sequence.
    /// </summary>
    private static readonly KindChoice[] Kinds =
    [
        new(LibraryKind.PersonalMedia, "Photos & videos", "image", "#ec4899", "photos and videos", ""),
        new(LibraryKind.Movies, "Movies", "film", "#f59e0b", "movies", "movies"),
        new(LibraryKind.Music, "Music", "music", "#10b981", "songs", "music"),
        new(LibraryKind.Documents, "Documents", "file", "#3b82f6", "documents", "documents"),
    ];

    /// <summary>
    /// One card on the Done step: a kind's display fields plus its file count summed over every
    /// root of that kind.
    /// </summary>
    private sealed record Ready(string Name, string Icon, string Color, string Unit, string Page, int Files);

    /// <summary>
    /// Starts as Step.Start, the enum's first member.
    /// </summary>
    private Step _step;
    /// <summary>
    /// Null until the picker returns a non-blank path. While it is null the kind buttons are hidden
    /// and the Add button is disabled.
    /// </summary>
    private string? _folder;
    /// <summary>
    /// Guess resets this on each pick; the kind buttons in RenderFolder can then override it before
    /// adding.
    /// </summary>
    private LibraryKind _kind = LibraryKind.PersonalMedia;
    /// <summary>
    /// Visible flag of the general FolderPicker, set by the choose button and cleared in OnPicked.
    /// </summary>
    private bool _picking;
    /// <summary>
    /// Visible flag of the phone-folder picker, set by Change… and cleared in OnPickedPhone.
    /// </summary>
    private bool _pickingPhone;
    /// <summary>
    /// Message from the last failed add or folder creation. It is rendered on the Folder and Phone
    /// steps, and Go clears it on every step change.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Set by Read and cleared by the first Finish to run, so the scan callback and the
    /// Jobs.Changed path cannot both build the Done view.
    /// </summary>
    private bool _waiting;
    /// <summary>
    /// Filled only by Finish; an empty list makes Done show the "nothing found" text and a Close
    /// button.
    /// </summary>
    private List<Ready> _ready = new();

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // OnJob runs for every Jobs.Changed event, not only for scans this page started; Dispose
        // removes the handler.
        Jobs.Changed += OnJob;
    }

    /// <summary>The three dots at the top: finding, picking and phone share the middle one.</summary>
    private string StepClass(int n)
    {
        // Maps six steps onto three dots. For example, in Step.Folder at is 2, so StepClass(1)
        // gives "done", StepClass(2) gives "on" and StepClass(3) gives "".
        var at = _step switch
        {
            Step.Start => 1,
            Step.Reading or Step.Done => 3,
            _ => 2,
        };
        return n == at ? "on" : n < at ? "done" : "";
    }

    /// <summary>
    /// Every step change goes through here, so a warning raised on one step does not carry over to
    /// the next.
    /// </summary>
    private void Go(Step step)
    {
        _error = null;
        _step = step;
    }

    private void StartFind() => Go(Step.Find);

    private void StartPhone() => Go(Step.Phone);

    /// <summary>
    /// An empty URI navigates to the app's base address.
    /// </summary>
    private void Later() => Nav.NavigateTo("");

    /// <summary>Where the phone's photos are expected to land: the first managed photo folder.</summary>
    private LibraryRoot? PhotoFolder => Roots.Roots.Values
        .Where(r => r.Kind == LibraryKind.PersonalMedia)
        .OrderByDescending(r => r.Path.Contains("phone", StringComparison.OrdinalIgnoreCase)
            || r.Path.Contains("Pictures", StringComparison.OrdinalIgnoreCase)
            || r.Path.Contains("DCIM", StringComparison.OrdinalIgnoreCase))
        .FirstOrDefault();

    /// <summary>
    /// A phone is already where it needs to be, so there the Wi-Fi card leads home
    /// instead of to the pairing settings.
    /// </summary>
    private string WifiHref => Who.IsPhone ? "" : "settings/home-wifi";

    // ---------------------------------------------------------------- page

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle takes its text as a ChildContent fragment.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Getting started · Prinotor")));
        builder.CloseComponent();

        // Sequence numbers are fixed per call site so Blazor's diff can match frames across
        // renders. Helpers use offsets from a base number, so each base must leave room for the
        // helper's whole range; for example, AddOption at 41 uses 41 through 54, and the next call
        // starts at 55.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "welcome-wrap");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "welcome-card");
        // Non-owners get only a short note with no steps or options, though the two pickers below
        // are still added to the tree.
        if (!Who.IsOwner)
        {
            RenderNotOwner(builder);
        }
        else
        {
            RenderSteps(builder);
            switch (_step)
            {
                case Step.Start: RenderStart(builder); break;
                case Step.Find: RenderFind(builder); break;
                case Step.Folder: RenderFolder(builder); break;
                case Step.Phone: RenderPhone(builder); break;
                case Step.Reading: RenderReading(builder); break;
                case Step.Done: RenderDone(builder); break;
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        // Both pickers always stay in the tree and are shown through their Visible flags, so
        // opening one only flips a bool and re-renders.
        builder.OpenComponent<FolderPicker>(325);
        builder.AddComponentParameter(326, "Visible", _picking);
        builder.AddComponentParameter(327, "Title", "Where are they?");
        // Reopens at the last chosen folder, or with null before the first pick.
        builder.AddComponentParameter(328, "StartPath", _folder);
        builder.AddComponentParameter(329, "OnClose", EventCallback.Factory.Create<string>(this, OnPicked));
        builder.CloseComponent();

        builder.OpenComponent<FolderPicker>(331);
        builder.AddComponentParameter(332, "Visible", _pickingPhone);
        builder.AddComponentParameter(333, "Title", "Where should your phone's photos go?");
        // Starts at the current phone folder, which is the Pictures default until the user changes
        // it.
        builder.AddComponentParameter(334, "StartPath", _phoneFolder);
        builder.AddComponentParameter(335, "OnClose", EventCallback.Factory.Create<string>(this, OnPickedPhone));
        builder.CloseComponent();
    }

    private static void RenderNotOwner(RenderTreeBuilder builder)
    {
        // The hero takes sequence numbers 8 to 12, so the heading starts at 14.
        AddHero(builder, 8, "welcome-hero", "folder");
        builder.AddMarkupContent(14, "<h1>Nothing here yet</h1>");
        builder.AddMarkupContent(15, "<p class=\"welcome-lead\">Ask the person who set up Prinotor to bring in the photos, movies and music.</p>");
        builder.AddMarkupContent(16, "<div class=\"welcome-foot\"><a class=\"btn primary\" href>OK</a></div>");
    }

    private void RenderSteps(RenderTreeBuilder builder)
    {
        builder.OpenElement(17, "ol");
        builder.AddAttribute(18, "class", "welcome-steps");
        builder.AddAttribute(19, "aria-label", "Steps");
        AddStep(builder, 20, 1, "Where");
        AddStep(builder, 24, 2, "Choose");
        AddStep(builder, 28, 3, "Enjoy");
        builder.CloseElement();
    }

    private void RenderStart(RenderTreeBuilder builder)
    {
        AddHero(builder, 31, "welcome-hero", "sparkles");
        builder.AddMarkupContent(37, "<h1>Let's bring in your memories</h1>");
        builder.AddMarkupContent(38, "<p class=\"welcome-lead\">Prinotor shows the photos, videos, movies and music you already have, right where they are. Nothing is moved or uploaded. Where are yours?</p>");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "welcome-options");
        // The automatic search option is offered only when Roots.PrivateVault is null; the manual
        // and phone options always show.
        if (Roots.PrivateVault == null)
        {
            AddOption(builder, 41, "button", "onclick", Click(StartFind), "#8b5cf6", "search",
                "<span class=\"welcome-option-text\"><strong>Find them for me <span class=\"pill ok\">Easiest</span></strong> "
                + "<span>Prinotor looks in Pictures, Videos, Music, Documents and your other drives, and shows what it found.</span></span>");
        }
        // Skips Find and goes straight to the manual folder step.
        AddOption(builder, 55, "button", "onclick", Click(() => Go(Step.Folder)), "#f59e0b", "folder",
            "<span class=\"welcome-option-text\"><strong>I know where they are</strong> "
            + "<span>Pick the folder yourself, on this PC or an external drive.</span></span>");
        AddOption(builder, 70, "button", "onclick", Click(StartPhone), "#ec4899", "phone",
            "<span class=\"welcome-option-text\"><strong>They're on my phone</strong> "
            + "<span>Copy them from an iPhone or Android phone with a cable, or send them over your home Wi-Fi.</span></span>");
        builder.CloseElement();

        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "welcome-foot");
        builder.OpenElement(87, "button");
        builder.AddAttribute(88, "class", "link-btn welcome-later");
        builder.AddAttribute(89, "onclick", Click(Later));
        builder.AddContent(90, "Not now, I'll do it later");
        builder.CloseElement();
        builder.AddMarkupContent(92, "<a class=\"link-btn welcome-later\" href=\"settings/move\" title=\"Bring your libraries, tags, people and albums from Prinotor on your old PC\">Coming from another PC?</a>");
        builder.CloseElement();
    }

    private void RenderFind(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(93, "<h1>Here's what Prinotor found</h1>");
        builder.OpenElement(94, "p");
        builder.AddAttribute(95, "class", "welcome-lead");
        // The lead text follows Jobs.IsBusy, and OnJob re-renders the page when that changes.
        if (Jobs.IsBusy)
        {
            builder.AddMarkupContent(96, "Looking around this PC… this takes a minute.");
        }
        else
        {
            builder.AddContent(97, "Tick the folders you want in Prinotor, then press ");
            builder.AddMarkupContent(98, "<strong>Add</strong> at the bottom. Not sure? Keep the ticks Prinotor chose.");
        }
        builder.CloseElement();

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "welcome-finder");
        builder.OpenComponent<MediaFinderCard>(102);
        // Passed as a delegate so the card can ask for the current guarded list; roots it adds
        // come back through Added into Read.
        builder.AddComponentParameter(103, "Guarded", (Func<List<LibraryRoot>>)GuardedRoots);
        builder.AddComponentParameter(104, "OnAdded", EventCallback.Factory.Create<IReadOnlyList<LibraryRoot>>(this, Added));
        builder.AddComponentParameter(105, "AutoStart", true);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "welcome-foot");
        // Back returns to Start and clears any warning.
        AddBack(builder, 109);
        builder.AddMarkupContent(116, "<span class=\"spacer\"></span>");
        builder.OpenElement(117, "button");
        builder.AddAttribute(118, "class", "link-btn");
        builder.AddAttribute(119, "onclick", Click(() => Go(Step.Folder)));
        builder.AddContent(120, "Pick a folder myself instead");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFolder(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(121, "<h1>Which folder?</h1>");
        builder.AddMarkupContent(122, "<p class=\"welcome-lead\">Choose the folder that holds them. Subfolders come along too.</p>");

        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "welcome-pick");
        builder.OpenElement(125, "button");
        // The button is primary until a folder is chosen, then turns plain with the label "Choose
        // another…".
        builder.AddAttribute(126, "class", "btn " + (_folder == null ? "primary" : ""));
        builder.AddAttribute(127, "onclick", Click(() => _picking = true));
        AddIcon(builder, 128, "folder", 15);
        builder.AddContent(131, " ");
        builder.AddContent(132, _folder == null ? "Choose a folder…" : "Choose another…");
        builder.CloseElement();
        if (_folder != null)
        {
            builder.OpenElement(133, "span");
            builder.AddAttribute(134, "class", "mono welcome-path");
            builder.AddContent(135, _folder);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Kind choice appears only after a folder is picked, with the button for the guessed kind
        // marked "on".
        if (_folder != null)
        {
            builder.AddMarkupContent(136, "<p class=\"welcome-q\">What's in it?</p>");
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "welcome-kinds");
            foreach (var kind in Kinds)
            {
                builder.OpenElement(139, "button");
                builder.AddAttribute(140, "class", "welcome-kind " + (_kind == kind.Kind ? "on" : ""));
                builder.AddAttribute(141, "style", "--c:" + kind.Color);
                // foreach gives each iteration its own variable, so each button's lambda sets its
                // own kind.
                builder.AddAttribute(142, "onclick", Click(() => _kind = kind.Kind));
                AddIcon(builder, 143, kind.Icon, 20);
                builder.AddContent(146, " ");
                builder.AddContent(147, kind.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // AddWarning uses 148 to 155, so the footer starts at 156.
        if (_error != null) AddWarning(builder, 148, _error);

        builder.OpenElement(156, "div");
        builder.AddAttribute(157, "class", "welcome-foot");
        AddBack(builder, 158);
        builder.AddMarkupContent(165, "<span class=\"spacer\"></span>");
        builder.OpenElement(166, "button");
        builder.AddAttribute(167, "class", "btn primary");
        // Disabled while no folder is chosen or while any job is running.
        builder.AddAttribute(168, "disabled", _folder == null || Jobs.IsBusy);
        builder.AddAttribute(169, "onclick", Click(AddFolder));
        AddIcon(builder, 170, "plus", 14);
        builder.AddContent(173, " Add this folder");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderPhone(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(174, "<h1>From your phone</h1>");
        // With no PersonalMedia root yet, the step first offers to create one; otherwise it shows
        // where photos will go and the two ways to send them.
        var photos = PhotoFolder;
        if (photos is null)
        {
            builder.AddMarkupContent(175, "<p class=\"welcome-lead\">First, a home for them on this PC. Prinotor will keep your phone's photos and videos here:</p>");
            builder.OpenElement(176, "div");
            builder.AddAttribute(177, "class", "welcome-pick");
            builder.OpenElement(178, "span");
            builder.AddAttribute(179, "class", "mono welcome-path");
            builder.AddContent(180, _phoneFolder);
            builder.CloseElement();
            builder.OpenElement(182, "button");
            builder.AddAttribute(183, "class", "btn small");
            builder.AddAttribute(184, "onclick", Click(() => _pickingPhone = true));
            builder.AddMarkupContent(185, "Change…");
            builder.CloseElement();
            builder.CloseElement();

            if (_error != null) AddWarning(builder, 186, _error);

            builder.OpenElement(194, "div");
            builder.AddAttribute(195, "class", "welcome-foot");
            AddBack(builder, 196);
            builder.AddMarkupContent(203, "<span class=\"spacer\"></span>");
            builder.OpenElement(204, "button");
            builder.AddAttribute(205, "class", "btn primary");
            builder.AddAttribute(206, "onclick", Click(MakePhoneFolder));
            AddIcon(builder, 207, "check", 14);
            builder.AddContent(210, " Use this folder");
            builder.CloseElement();
            builder.CloseElement();
            // Returns early so the send options appear only once a photo root exists.
            return;
        }

        builder.OpenElement(211, "p");
        builder.AddAttribute(212, "class", "welcome-lead");
        builder.AddContent(213, "They'll go in ");
        builder.OpenElement(214, "span");
        builder.AddAttribute(215, "class", "mono");
        builder.AddContent(216, photos.Path);
        builder.CloseElement();
        builder.AddContent(217, ". How would you like to send them?");
        builder.CloseElement();

        builder.OpenElement(219, "div");
        builder.AddAttribute(220, "class", "welcome-options");
        // Passed as an "a" tag with "href", so the option's target is a plain URL string rather
        // than a callback.
        AddOption(builder, 221, "a", "href", "import-phone", "#3b82f6", "phone",
            "<span class=\"welcome-option-text\"><strong>With a cable</strong> "
            + "<span>iPhone or Android: plug it into this PC and Prinotor copies the new photos and videos. Best for lots of them.</span></span>");
        // On a phone this href is empty and leads to the base address; elsewhere it leads to the
        // home Wi-Fi settings.
        AddOption(builder, 236, "a", "href", WifiHref, "#10b981", "wifi",
            "<span class=\"welcome-option-text\"><strong>Any phone, over home Wi-Fi</strong> "
            + "<span class=\"on-pc on-tablet\">Turn on Home Wi-Fi and pair your phone. Then on the phone open Photos &amp; videos, tap <b>Add</b> and pick them.</span> "
            + "<span class=\"on-phone\">You're on your phone now, so you're set: open Photos &amp; videos, tap <b>Add</b> and pick them.</span></span>");
        builder.CloseElement();

        builder.OpenElement(251, "div");
        builder.AddAttribute(252, "class", "welcome-foot");
        AddBack(builder, 253);
        builder.CloseElement();
    }

    private static void RenderReading(RenderTreeBuilder builder)
    {
        AddHero(builder, 260, "welcome-hero spin-slow", "refresh");
        builder.AddMarkupContent(266, "<h1>Prinotor is reading your files</h1>");
        builder.AddMarkupContent(267, "<p class=\"welcome-lead\">Big folders take a few minutes. You can start looking already: they appear as Prinotor goes.</p>");
        builder.OpenComponent<JobProgress>(268);
        // A fixed one-item title list shared by all renders.
        builder.AddComponentParameter(269, "Titles", ReadJobs);
        builder.CloseComponent();
        // The bare href leads to the base address, so the user can browse while the scan
        // continues.
        builder.AddMarkupContent(271, "<div class=\"welcome-foot\"><span class=\"spacer\"></span> <a class=\"btn\" href>Start looking now</a></div>");
    }

    private void RenderDone(RenderTreeBuilder builder)
    {
        AddHero(builder, 272, "welcome-hero party", "check");
        builder.OpenElement(278, "h1");
        // _ready is empty when no kind counted any files, including when the scan finished without
        // finding anything.
        builder.AddContent(279, _ready.Count > 0 ? "Your files are in Prinotor" : "Nothing found in there yet");
        builder.CloseElement();

        if (_ready.Count > 0)
        {
            builder.AddMarkupContent(280, "<p class=\"welcome-lead\">Here's what's in your libraries now. Pick one to start.</p>");
            builder.OpenElement(281, "div");
            builder.AddAttribute(282, "class", "welcome-ready");
            foreach (var ready in _ready)
            {
                builder.OpenElement(283, "a");
                builder.AddAttribute(284, "class", "welcome-ready-item");
                builder.AddAttribute(285, "style", "--c:" + ready.Color);
                builder.AddAttribute(286, "href", ready.Page);
                AddIcon(builder, 287, ready.Icon, 22);
                builder.OpenElement(291, "strong");
                // "N0" adds group separators and no decimals; 12345 shows as "12,345" under an
                // en-US culture.
                builder.AddContent(292, ready.Files.ToString("N0"));
                builder.CloseElement();
                builder.OpenElement(294, "span");
                builder.AddContent(295, ready.Unit);
                builder.AddContent(296, " in ");
                builder.AddContent(297, ready.Name);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(299, "p");
            builder.AddAttribute(300, "class", "muted small welcome-tip");
            AddIcon(builder, 301, "sparkles", 13);
            builder.AddContent(304, " Tip: Prinotor keeps an eye on these folders. Files you add to them later show up by themselves.");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(305, "<p class=\"welcome-lead\">Prinotor didn't find photos, videos or music in that folder. Try another one, or let Prinotor look for you.</p>");
        }

        builder.OpenElement(306, "div");
        builder.AddAttribute(307, "class", "welcome-foot");
        builder.OpenElement(308, "button");
        builder.AddAttribute(309, "class", "btn");
        builder.AddAttribute(310, "onclick", Click(() => Go(Step.Start)));
        AddIcon(builder, 311, "plus", 14);
        builder.AddContent(314, " Add more");
        builder.CloseElement();
        builder.AddMarkupContent(315, "<span class=\"spacer\"></span>");
        builder.OpenElement(316, "a");
        builder.AddAttribute(317, "class", "btn primary");
        // Links to the first card's page, or to the base address when nothing was found.
        builder.AddAttribute(318, "href", _ready.FirstOrDefault()?.Page ?? "");
        builder.AddContent(319, _ready.Count > 0 ? "Show me" : "Close");
        builder.AddContent(320, " ");
        AddIcon(builder, 321, "right", 14);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Creating the callback with this as receiver makes Blazor re-render this page after the
    /// action runs, which is how step changes reach the screen.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action action) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>
    /// Uses seq, seq+1 and seq+2, so callers reserve three numbers for each icon.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int seq, string name, int size)
    {
        builder.OpenComponent<Icon>(seq);
        builder.AddComponentParameter(seq + 1, "Name", name);
        builder.AddComponentParameter(seq + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses seq through seq+4 because the icon starts at seq+2.
    /// </summary>
    private static void AddHero(RenderTreeBuilder builder, int seq, string css, string icon)
    {
        builder.OpenElement(seq, "span");
        builder.AddAttribute(seq + 1, "class", css);
        AddIcon(builder, seq + 2, icon, 34);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses seq through seq+2; the steps sit at 20, 24 and 28.
    /// </summary>
    private void AddStep(RenderTreeBuilder builder, int seq, int n, string label)
    {
        builder.OpenElement(seq, "li");
        builder.AddAttribute(seq + 1, "class", StepClass(n));
        builder.AddMarkupContent(seq + 2, $"<span>{n}</span> {label}");
        builder.CloseElement();
    }

    /// <summary>A big choice card; <paramref name="target"/> is an onclick callback or an href.</summary>
    private static void AddOption(RenderTreeBuilder builder, int seq, string tag, string targetName, object target,
        string color, string icon, string text)
    {
        // Uses seq through seq+13, since the trailing icon starts at seq+11. The text parameter is
        // inserted as raw markup.
        builder.OpenElement(seq, tag);
        builder.AddAttribute(seq + 1, "class", "welcome-option");
        builder.AddAttribute(seq + 2, "style", "--c:" + color);
        builder.AddAttribute(seq + 3, targetName, target);
        builder.OpenElement(seq + 4, "span");
        builder.AddAttribute(seq + 5, "class", "welcome-option-icon");
        AddIcon(builder, seq + 6, icon, 24);
        builder.CloseElement();
        builder.AddMarkupContent(seq + 10, text);
        AddIcon(builder, seq + 11, "right", 18);
        builder.CloseElement();
    }

    private static void AddWarning(RenderTreeBuilder builder, int seq, string message)
    {
        // Uses seq through seq+7.
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "callout warn small");
        AddIcon(builder, seq + 2, "alert", 14);
        builder.AddContent(seq + 5, " ");
        builder.OpenElement(seq + 6, "span");
        builder.AddContent(seq + 7, message);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void AddBack(RenderTreeBuilder builder, int seq)
    {
        // Uses seq through seq+6; the callers leave room up to the next spacer.
        builder.OpenElement(seq, "button");
        builder.AddAttribute(seq + 1, "class", "btn");
        builder.AddAttribute(seq + 2, "onclick", Click(() => Go(Step.Start)));
        AddIcon(builder, seq + 3, "left", 14);
        builder.AddContent(seq + 6, " Back");
        builder.CloseElement();
    }

    // ---------------------------------------------------------------- choosing

    private void OnPicked(string? path)
    {
        // Closed first so the picker hides even when the user cancels.
        _picking = false;
        // A null or blank path means cancel, so the previous folder and kind stay as they were.
        if (string.IsNullOrWhiteSpace(path)) return;
        _folder = path;
        _error = null;
        // Re-guessed on every pick, which replaces a kind the user chose for an earlier folder.
        _kind = Guess(path);
    }

    /// <summary>Picking where the phone's photos live.</summary>
    private void OnPickedPhone(string? path)
    {
        _pickingPhone = false;
        if (!string.IsNullOrWhiteSpace(path)) _phoneFolder = path;
    }

    private static LibraryKind Guess(string path)
    {
        // The trailing backslash is trimmed because GetFileName returns an empty string for a path
        // ending in a separator. For example, "D:\Music\" becomes "music" and is guessed as Music.
        // Music words are tested before movie words, so a name holding both counts as Music.
        var name = Path.GetFileName(path.TrimEnd('\\')).ToLowerInvariant();
        if (name.Contains("music") || name.Contains("songs") || name.Contains("itunes"))
            return LibraryKind.Music;
        if (name.Contains("movie") || name.Contains("films"))
            return LibraryKind.Movies;
        if (name.Contains("document")) return LibraryKind.Documents;
        return LibraryKind.PersonalMedia;
    }

    private void AddFolder()
    {
        // Guards against a click while no folder is set, even though the button is disabled then.
        if (_folder is null) return;
        var root = Add(_kind, _folder, requireExists: true);
        // Only a successfully added root is scanned. On failure Add has set _error, which the
        // Folder step shows.
        if (root is not null) Read([root]);
    }

    /// <summary>
    /// Creates "From my phone" if needed and adds it as a photo library.
    /// </summary>
    private void MakePhoneFolder()
    {
        try
        {
            // CreateDirectory succeeds without change when the folder already exists.
            Directory.CreateDirectory(_phoneFolder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _error = $"Couldn't make that folder: {ex.Message}";
            return;
        }
        // On success the page stays on the Phone step, and the next render evaluates PhotoFolder
        // again over Roots.Roots.
        if (Add(LibraryKind.PersonalMedia, _phoneFolder, requireExists: true) is not null) Roots.Reload();
    }

    /// <summary>
    /// Adds a root of one kind after the private mode and root policy checks, so a private
    /// vault or a backup can't be picked by accident.
    /// </summary>
    private LibraryRoot? Add(LibraryKind kind, string path, bool requireExists)
    {
        // The private-mode check runs first, and RootPolicy.Validate runs only when it returns
        // null, through ??. Either non-null message stops the add.
        _error = Roots.PrivateModeProblem(path) ?? RootPolicy.Validate(path, GuardedRoots(), Paths.DataFolder,
            requireExists: requireExists);
        if (_error is not null) return null;

        // For example, " D:\Photos\ " is stored as "D:\Photos" and named "Photos". When the name
        // comes out empty, the stored path itself is used as the name.
        var stored = StoredPath(path);
        var name = Path.GetFileName(stored.TrimEnd('\\'));
        var root = Db.Catalog.AddRoot(kind, stored, name is { Length: > 0 } ? name : stored);
        // Reloaded right after the catalog write so PhotoFolder and Finish see the new root.
        Roots.Reload();
        return root;
    }

    /// <summary>
    /// Roots added by the finder card go through the same scan and summary path as a manual folder.
    /// </summary>
    private void Added(IReadOnlyList<LibraryRoot> added) => Read(added);

    // ---------------------------------------------------------------- reading

    private void Read(IReadOnlyList<LibraryRoot> roots)
    {
        // Set before the scan starts, so a completion callback that fires during Start still finds
        // it set.
        _waiting = true;
        Go(Step.Reading);
        // When Start returns true, Finish is passed in as the completion callback. When it returns
        // false with no job busy, Finish runs at once so the page does not sit on Reading; when it
        // returns false while another job is busy, OnJob calls Finish once Jobs goes idle.
        if (!LibraryScanJob.Start(Jobs, Db.Catalog, Roots, roots, Finish) && !Jobs.IsBusy) Finish();
    }

    private static readonly string[] ReadJobs = ["Checking folders"];

    /// <summary>Show what there is once, so the user knows what Prinotor found for them.</summary>
    private void Finish()
    {
        // Marshalled through InvokeAsync because Finish can be called from job callbacks rather
        // than from the renderer's context.
        InvokeAsync(() =>
        {
            // The first caller builds the view, and later calls from the callback or from OnJob
            // return here.
            if (!_waiting) return;
            _waiting = false;
            // Counts are per root, looked up by id. For example, two Music roots with 120 and 30
            // files make one Music card with 150, and a kind whose total is 0 gets no card.
            var stats = Db.Catalog.GetRootStats();
            _ready = Kinds
                .Select(k => new Ready(k.Name, k.Icon, k.Color, k.Unit, k.Page,
                    Roots.Roots.Values.Where(r => r.Kind == k.Kind)
                        .Sum(r => stats.GetValueOrDefault(r.Id).Count)))
                .Where(r => r.Files > 0)
                .ToList();
            _step = Step.Done;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Re-renders on every job change so the Find text and the Add button follow Jobs.IsBusy, and
    /// it ends a pending read once no job is busy.
    /// </summary>
    private void OnJob() => InvokeAsync(() =>
    {
        if (_waiting && !Jobs.IsBusy) Finish();
        StateHasChanged();
    });

    /// <summary>
    /// Roots whose backups must never show up in a library: the defaults, a dedicated backup
    /// folder, and each backup set's disks.
    /// </summary>
    private List<LibraryRoot> GuardedRoots()
    {
        // Extends the list from Roots.Guarded with backup locations from the catalog settings.
        var roots = Roots.Guarded();
        var target = Db.Catalog.GetSetting("backup.target");
        if (!string.IsNullOrEmpty(target))
            roots.Add(new LibraryRoot(-1, LibraryKind.Reserved, target, "Backup folder", DateTime.UtcNow));
        foreach (var set in Db.Catalog.GetBackupSets())
            foreach (var disk in set.Disks)
                roots.Add(new LibraryRoot(-1, LibraryKind.Reserved, disk.Path, $"{set.Name} · {disk.Label}", DateTime.UtcNow));
        return roots;
    }

    /// <summary>
    /// A drive root typed without its backslash ("E:") is relative and resolves against the
    /// working directory, so a scan would wander past the drive. "E:\" is the drive.
    /// </summary>
    private static string StoredPath(string path)
    {
        // Leading and trailing spaces and any trailing backslash are removed. For example, "E:\"
        // becomes "E:", which has length 2 with a colon, so the backslash is put back;
        // "D:\Photos\" becomes "D:\Photos".
        var full = Path.GetFullPath(path.Trim()).TrimEnd('\\');
        return full.Length == 2 && full[1] == ':' ? full + '\\' : full;
    }

    public override void Dispose()
    {
        // Unsubscribing stops job events from reaching a page that has been disposed.
        base.Dispose();
        Jobs.Changed -= OnJob;
    }

    /// <summary>
    /// Start must stay the first member, because _step starts at the enum's default value.
    /// </summary>
    private enum Step { Start, Find, Folder, Phone, Reading, Done }
}
