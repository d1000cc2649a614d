/*
 * Renders the app shell around every page: a sidebar, a mobile top bar, and the dialogs and
 * overlays that sit above the page body, all built by hand with a RenderTreeBuilder. What appears
 * depends on the profile (kids, family, owner, phone), private mode, licence features and device
 * mode, all read from injected services on each render. OnInitialized subscribes to the change
 * events of those services and Dispose removes each one. Each handler either repaints through
 * InvokeAsync or first refreshes a cached count (notices that need the user, out-of-date backups)
 * and repaints only when that count changed. Quitting sets a stopped flag that replaces the whole
 * shell before the host is told to stop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Prinotor.Core.Catalog;
using Prinotor.Core.Licensing;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Layout;

/// <summary>
/// Layout component written as a plain class, so the markup lives in BuildRenderTree and the state
/// lives in private fields. It implements IDisposable only to undo the event subscriptions made in
/// OnInitialized.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private LicenseService License { get; set; } = default!;
    [Inject] private NoticesPanelState NoticesPanel { get; set; } = default!;
    [Inject] private Notices Notices { get; set; } = default!;
    [Inject] private TourState Tour { get; set; } = default!;
    [Inject] private HomeWifiService Wifi { get; set; } = default!;
    [Inject] private ProfileService Profiles { get; set; } = default!;
    [Inject] private ProfileSession Who { get; set; } = default!;
    [Inject] private AppDataPaths Paths { get; set; } = default!;
    [Inject] private PrivateMode Private { get; set; } = default!;
    [Inject] private Prinotor.Core.Backup.MultiDiskBackup Backups { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AskContext Ask { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IHostApplicationLifetime Lifetime { get; set; } = default!;
    [Inject] private CatalogDb Catalog { get; set; } = default!;
    [Inject] private RootRegistry Roots { get; set; } = default!;
    [Inject] private JobService Jobs { get; set; } = default!;

    /// <summary>
    /// Opens the ProfileIconDialog at the end of the render tree. The avatar button sets it, and
    /// the dialog's OnClose clears it.
    /// </summary>
    private bool _iconOpen;
    private bool _aboutOpen;
    /// <summary>
    /// Cached count of notices that need this viewer, shown on the bell. It is written only by
    /// RefreshNoticesAsync, and it repaints only when the count differs from this value.
    /// </summary>
    private int _needsYou;

    /// <summary>
    /// Once true, BuildRenderTree draws only the stopped screen, so no other service is read while
    /// the host shuts down.
    /// </summary>
    private bool _stopped;

    /// <summary>
    /// Problem text from the AI runtime. It is set only when model files exist, and it stays null
    /// otherwise. Being dismissed is a field of this instance, so a fresh layout (a reload) shows
    /// the warning again.
    /// </summary>
    private string? _aiProblem;
    private bool _aiProblemDismissed;

    /// <summary>
    /// Number of backup sets that have disks and are out of date, drawn as the Backup badge. Zero
    /// draws no badge.
    /// </summary>
    private int _outdated;
    /// <summary>
    /// Job busy state seen at the previous job event. OnJobChanged compares it with the current
    /// state to catch the moment a job goes from busy to idle.
    /// </summary>
    private bool _wasBusy;

    /// <summary>Wraps the page body so a failed page can be recovered on the next navigation.</summary>
    private RefusalBoundary? _boundary;

    /// <summary>
    /// Mobile menu state. It is toggled by the menu button, closed by the backdrop, and closed on
    /// every navigation.
    /// </summary>
    private bool _navOpen;

    /// <summary>
    /// Starts as "dark" until the first render after connection reads the real theme from the
    /// browser script.
    /// </summary>
    private string _theme = "dark";
    /// <summary>
    /// Custom libraries from the catalog. They are filtered per profile at render time by Sees, and
    /// reloaded when roots change.
    /// </summary>
    private IReadOnlyList<CustomLibrary> _custom = Array.Empty<CustomLibrary>();

    /// <summary>
    /// Sequence numbers here are fixed literals, as Blazor's diffing requires. Helpers wrap their
    /// output in regions so they can restart at 0 without clashing with the numbers used here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A stopped server shows a closed window, whoever is signed in.
        if (_stopped)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "stopped");
            AddIcon(builder, 2, "power", 40);
            builder.AddMarkupContent(3, "<h1>Prinotor has stopped</h1><p>You can close this tab. Start it again from your shortcut.</p>");
            builder.CloseElement();
            return;
        }
        // A session that has no profile yet gets only the picker: none of the shell is built until
        // one is chosen.
        if (Who.NeedsPick)
        {
            builder.OpenComponent<ProfilePicker>(4);
            builder.CloseComponent();
            return;
        }

        // These style blocks only hide marked elements through CSS, so the markup is still sent to
        // the browser. Page access is checked separately further down with MayOpen.
        if (!Who.IsOwner)
            builder.AddMarkupContent(5, "<style>.owner-only { display: none !important; }</style>");
        if (!License.Has(Feature.WatchLater))
            builder.AddMarkupContent(6, "<style>.prem-later { display: none !important; }</style>");
        if (Who.IsPhone)
            builder.AddMarkupContent(7, "<style>.pc-only { display: none !important; }</style>");

        builder.OpenElement(8, "div");
        // Every state class is always written, even when empty, so the class string may contain
        // extra spaces. For example, a private, non-kids session with the menu closed gives "shell
        // private  ".
        builder.AddAttribute(9, "class", $"shell {(Private.IsOn ? "private" : "")} {(Who.IsKids ? "kids" : "")} {(_navOpen ? "nav-open" : "")}");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "nav-backdrop");
        // Clicking the dimmed backdrop behind the open mobile menu closes it.
        // EventCallback.Factory with this as receiver re-renders the layout after the lambda runs.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _navOpen = false));
        builder.CloseElement();

        builder.OpenElement(13, "aside");
        builder.AddAttribute(14, "class", "sidebar");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "brand");
        builder.AddMarkupContent(17, "<img class=\"brand-logo\" src=\"logo.svg?v=4\" alt=\"Prinotor\"><span>Prinotor</span>");
        // The bell is left out for kids and in private mode; the NoticesPanel and the mobile bell
        // follow the same rule.
        if (!Who.IsKids && !Private.IsOn)
        {
            builder.AddMarkupContent(18, "<span class=\"spacer\"></span>");
            builder.AddContent(19, Bell);
        }
        builder.CloseElement();

        if (Private.IsOn)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "private-banner");
            // Vault paths lose their trailing backslashes before joining, so a vault at "E:\" is
            // listed as "E:".
            builder.AddAttribute(22, "title", $"Everything here is kept on the vault ({string.Join(", ", Private.VaultPaths.Select(v => v.TrimEnd('\\')))}), encrypted with it");
            AddIcon(builder, 23, "lock", 15);
            builder.AddContent(24, " ");
            builder.AddMarkupContent(25, "<strong>Private</strong><span class=\"spacer\"></span><button class=\"btn small danger\" onclick=\"prinotor.privateLock()\">Lock</button>");
            builder.CloseElement();
        }

        // The kids menu is a reduced copy of the full one. It has no Documents entry, no premium
        // lock badges, no sort or add-files sections and no settings. It reuses the same CSS
        // classes so the styling matches.
        if (Who.IsKids)
        {
            // Kids: only the libraries to watch and listen to.
            builder.OpenElement(26, "nav");
            builder.AddAttribute(27, "class", "nav");
            // The empty href with NavLinkMatch.All makes Photos active only on the app root. The
            // default prefix match would light it up on every page.
            AddLink(builder, 28, "n-photos", "", "image", " Photos & videos", match: NavLinkMatch.All);
            AddLink(builder, 29, "n-movies", "movies", "film", " Movies");
            AddLink(builder, 30, "n-music", "music", "music", " Music", "Songs and playlists", NavLinkMatch.Prefix);
            AddCustomLibraries(builder, 31);
            AddLink(builder, 32, "n-later", "watch-later", "clock", " Watch later");
            AddLink(builder, 33, "n-history", "history", "history", " History");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(34, "nav");
            builder.AddAttribute(35, "class", "nav");
            AddLink(builder, 36, "n-photos", "", "image", " Photos & videos", match: NavLinkMatch.All);
            AddLink(builder, 37, "n-movies", "movies", "film", " Movies");
            AddLink(builder, 38, "n-music", "music", "music", " Music", "Songs and playlists", NavLinkMatch.Prefix);
            AddLink(builder, 39, "n-documents", "documents", "file", " Documents");
            AddCustomLibraries(builder, 40);
            // Lock returns a fragment that renders nothing when the feature is licensed, so the
            // link itself stays visible either way. Only the padlock badge changes.
            AddLink(builder, 41, "n-later", "watch-later", "clock", " Watch later ", extra: Lock(Feature.WatchLater));
            AddLink(builder, 42, "n-history", "history", "history", " History ", extra: Lock(Feature.History));

            builder.AddMarkupContent(43, "<div class=\"nav-section\">Sort &amp; find</div>");
            AddLink(builder, 44, "n-people", "people", "user", " People ", extra: Lock(Feature.People));
            AddLink(builder, 45, "n-tags", "tags", "tag", " Tags");
            if (Who.MayOpen("organize"))
                AddLink(builder, 46, "n-organize", "organize", "folder", " Organize", match: NavLinkMatch.Prefix);
            if (Who.IsOwner && Who.MayOpen("tools"))
                AddLink(builder, 47, "n-tools", "tools", "shrink", " Tools", "Duplicates, clean up, shrink videos and photos, collages, storage");

            if (Who.MayOpen("downloads"))
            {
                builder.AddMarkupContent(48, "<div class=\"nav-section\">Add files</div>");
                if (Who.IsOwner)
                    AddLink(builder, 49, "n-libraries", "libraries", "drive", " Libraries", "Your folders: Find my media, watched folders, and the folders each library uses");
                AddLink(builder, 50, "n-downloads", "downloads", "download", " Downloads", "Save videos from the web, and browse what you saved");
                // The phone link's extra content combines the lock badge with a named ModuleSlot.
                // The fragment uses its own sequence numbers from 0 because it is rendered inside
                // the NavLink's child content.
                AddLink(builder, 51, "n-phone", "import-phone", "phone", " Phone import ", "Copy photos and videos from an iPhone or Android phone",
                    extra: b =>
                    {
                        b.AddContent(0, Lock(Feature.PhoneImport));
                        b.AddContent(1, " ");
                        b.OpenComponent<ModuleSlot>(2);
                        b.AddComponentParameter(3, "Name", "nav.phone");
                        b.CloseComponent();
                    });
            }

            if (Who.IsOwner && Who.MayOpen("settings"))
            {
                builder.AddMarkupContent(52, "<div class=\"nav-divider\"></div>");
                AddLink(builder, 53, "n-backup", "backup", "archive", " Backup",
                    extra: b =>
                    {
                        // The title switches between singular and plural wording. An _outdated of
                        // 1 reads "A backup is out of date…", while 3 reads "3 backups are out of
                        // date…".
                        if (_outdated > 0)
                        {
                            b.OpenElement(0, "span");
                            b.AddAttribute(1, "class", "nav-badge");
                            b.AddAttribute(2, "title", (_outdated == 1 ? "A backup is" : $"{_outdated} backups are") + " out of date: your libraries changed since the last run");
                            b.AddContent(3, _outdated);
                            b.CloseElement();
                        }
                    });
                // Settings is a plain anchor, not a NavLink, because it must stay active on every
                // settings sub-page while its href points at just one of them. InSettings supplies
                // the active state instead.
                builder.OpenElement(54, "a");
                builder.AddAttribute(55, "class", "n-settings " + (InSettings ? "active" : ""));
                builder.AddAttribute(56, "href", SettingsHome);
                builder.AddAttribute(57, "title", "Profiles, AI models and Home Wi-Fi");
                AddIcon(builder, 58, "sliders");
                builder.AddContent(59, " Settings");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The job strip stays after a failure, so the failed status remains readable once the job
        // is no longer busy. The progress bar and Cancel button appear only while busy.
        if (!Who.IsKids && (Jobs.IsBusy || Jobs.LastFailed))
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "job " + (Jobs.LastFailed ? "failed" : ""));
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "job-text");
            builder.AddAttribute(64, "title", Jobs.Status);
            builder.AddContent(65, Jobs.Status);
            builder.CloseElement();
            if (Jobs.IsBusy)
            {
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "progress " + (Jobs.Progress is null ? "indeterminate" : ""));
                builder.OpenElement(68, "div");
                // An unknown progress draws a 30% bar with the indeterminate class. Known progress
                // such as 0.425 becomes "width:42.5%". The invariant culture keeps the decimal
                // point from turning into a comma under other server cultures.
                builder.AddAttribute(69, "style", "width:" + ((Jobs.Progress ?? 0.3) * 100).ToString(CultureInfo.InvariantCulture) + "%");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(70, "button");
                builder.AddAttribute(71, "class", "btn small");
                builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Jobs.Cancel));
                builder.AddContent(73, "Cancel");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (!Who.IsKids)
        {
            // A short way into the full Ask page, with past chats.
            builder.OpenComponent<NavLink>(74);
            builder.AddAttribute(75, "class", "ask-side");
            builder.AddAttribute(76, "href", "prinotor");
            builder.AddAttribute(77, "title", "Ask Prinotor, with all your past chats");
            builder.AddComponentParameter(78, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(0, "<img src=\"logo.svg?v=4\" alt=\"\"> Ask Prinotor")));
            builder.CloseComponent();
        }

        if (Who.HasProfiles || Who.IsPhone)
        {
            // Kids takes precedence over family; anything else is shown as owner. The same mapping
            // feeds RoleClass for the icon dialog.
            var role = Who.IsKids ? "kids" : Who.IsFamily ? "family" : "owner";
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "profile-chip " + role);
            // The picture: click it to change it.
            builder.OpenElement(81, "button");
            builder.AddAttribute(82, "class", "avatar-btn editable");
            builder.AddAttribute(83, "title", "Change your picture");
            builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _iconOpen = true));
            builder.OpenComponent<ProfileAvatar>(85);
            builder.AddComponentParameter(86, "Id", Who.Id);
            builder.AddComponentParameter(87, "Name", Who.Name);
            builder.CloseComponent();
            builder.OpenElement(88, "span");
            builder.AddAttribute(89, "class", "avatar-edit");
            AddIcon(builder, 90, "edit", 9);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(91, "span");
            builder.AddAttribute(92, "class", "ellipsis-inline");
            // AddContent writes the profile name as encoded text, unlike the AddMarkupContent
            // calls around it, so a name containing markup is shown literally.
            builder.AddContent(93, Who.Name);
            builder.CloseElement();
            builder.AddMarkupContent(94, "<span class=\"spacer\"></span>");
            builder.OpenElement(95, "button");
            builder.AddAttribute(96, "class", "btn ghost small");
            builder.AddAttribute(97, "title", "Switch to another profile");
            builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SwitchProfileAsync));
            AddIcon(builder, 99, "user", 14);
            builder.AddContent(100, " Switch");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Device mode shows only where the session offers it. When the owner has locked the mode,
        // the explanation changes and the toggle button is left out.
        if (Who.ModeAvailable)
        {
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "device-mode " + (Who.ViewOnly ? "view" : "edit"));
            AddIcon(builder, 103, Who.ViewOnly ? "play" : "edit", 15);
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "device-mode-text");
            builder.OpenElement(106, "strong");
            builder.AddContent(107, Who.ViewOnly ? "View only" : "Play & edit");
            builder.CloseElement();
            builder.OpenElement(108, "span");
            builder.AddAttribute(109, "class", "muted small");
            builder.AddContent(110, Who.ViewOnly
                ? (Who.ModeLocked ? "Set by the owner" : "Watch and browse; nothing changes by accident")
                : "You can change and delete things");
            builder.CloseElement();
            builder.CloseElement();
            if (!Who.ModeLocked)
            {
                builder.OpenElement(111, "button");
                builder.AddAttribute(112, "class", "btn ghost small");
                builder.AddAttribute(113, "title", Who.ViewOnly ? "Turn on changes: edit, tag, move and delete" : "Back to watching and browsing only");
                builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDeviceModeAsync));
                builder.AddContent(115, Who.ViewOnly ? "Edit" : "View only");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "sidebar-foot");
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "theme-toggle");
        builder.AddAttribute(120, "role", "group");
        builder.AddAttribute(121, "aria-label", "Theme");
        builder.OpenElement(122, "button");
        builder.AddAttribute(123, "class", _theme == "light" ? "on" : "");
        builder.AddAttribute(124, "title", "Light theme");
        builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetThemeAsync("light")));
        AddIcon(builder, 126, "sun", 15);
        builder.CloseElement();
        builder.OpenElement(127, "button");
        builder.AddAttribute(128, "class", _theme == "dark" ? "on" : "");
        builder.AddAttribute(129, "title", "Dark theme");
        builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetThemeAsync("dark")));
        AddIcon(builder, 131, "moon", 15);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(132, "<span class=\"spacer\"></span>");
        // The footer button depends on the session. Private mode gets Lock, handled in the browser
        // script. An owner on a PC gets Quit. Everyone else gets no button.
        if (Private.IsOn)
        {
            builder.OpenElement(133, "button");
            builder.AddAttribute(134, "class", "btn ghost small");
            builder.AddAttribute(135, "title", "Close private Prinotor");
            builder.AddAttribute(136, "onclick", "prinotor.privateLock()");
            AddIcon(builder, 137, "lock", 14);
            builder.AddContent(138, " Lock");
            builder.CloseElement();
        }
        else if (Who.IsOwner && !Who.IsPhone)
        {
            // A phone doesn't get a Quit button: closing the tab is all there is to it.
            builder.OpenElement(139, "button");
            builder.AddAttribute(140, "class", "btn ghost small");
            builder.AddAttribute(141, "title", "Stop the local server");
            builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, QuitAsync));
            AddIcon(builder, 143, "power", 14);
            builder.AddContent(144, " Quit");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(145, "div");
        builder.AddAttribute(146, "class", "sidebar-help");
        builder.OpenElement(147, "button");
        builder.AddAttribute(148, "class", "link-btn");
        builder.AddAttribute(149, "title", "A quick walk around Prinotor");
        builder.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Tour.Start));
        builder.AddContent(151, "Tour");
        builder.CloseElement();
        if (!Who.IsKids)
            builder.AddMarkupContent(152, "<span>·</span><a href=\"help\">Help</a>");
        builder.AddMarkupContent(153, "<span>·</span>");
        builder.OpenElement(154, "button");
        builder.AddAttribute(155, "class", "link-btn");
        builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _aboutOpen = true));
        builder.AddContent(157, "About");
        builder.CloseElement();
        builder.AddMarkupContent(158, "<span class=\"spacer\"></span>");
        builder.OpenElement(159, "span");
        builder.AddAttribute(160, "class", "muted");
        builder.AddMarkupContent(161, "© ");
        // The year comes from the server clock at render time.
        builder.AddContent(162, DateTime.Now.Year);
        builder.AddContent(163, " Prinotor");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement(); // aside

        builder.OpenElement(164, "main");
        // The page-specific class comes from PageKey, for example "content page-movies".
        builder.AddAttribute(165, "class", "content page-" + PageKey);
        builder.AddAttribute(166, "id", "content");

        builder.OpenElement(167, "div");
        builder.AddAttribute(168, "class", "mobile-bar");
        builder.OpenElement(169, "button");
        builder.AddAttribute(170, "class", "icon-btn");
        builder.AddAttribute(171, "title", "Menu");
        builder.AddAttribute(172, "aria-label", "Menu");
        builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _navOpen = !_navOpen));
        AddIcon(builder, 174, "list", 22);
        builder.CloseElement();
        builder.AddMarkupContent(175, "<img src=\"logo.svg?v=4\" alt=\"\"><strong>Prinotor</strong>");
        // In view-only mode the mobile bar gets a pill that opens the menu, where the Edit toggle
        // lives.
        if (Who.ViewOnly)
        {
            builder.OpenElement(176, "button");
            builder.AddAttribute(177, "class", "mode-pill");
            builder.AddAttribute(178, "title", "View only: open the menu to switch to Play & edit");
            builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _navOpen = true));
            AddIcon(builder, 180, "play", 11);
            builder.AddContent(181, " View only");
            builder.CloseElement();
        }
        if (!Who.IsKids && !Private.IsOn)
        {
            builder.AddMarkupContent(182, "<span class=\"spacer\"></span>");
            builder.AddContent(183, Bell);
        }
        // The mobile Ask button is hidden while the current section is already the Ask page.
        if (!Who.IsKids && Ask.Section != "Ask Prinotor")
        {
            builder.OpenElement(184, "button");
            builder.AddAttribute(185, "class", "mobile-ask");
            builder.AddAttribute(186, "title", "Ask Prinotor");
            builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Ask.Open));
            builder.AddMarkupContent(188, "<img src=\"logo.svg?v=4\" alt=\"\"> Ask");
            builder.CloseElement();
        }
        builder.CloseElement();

        // A model that will not load only switches off the AI features: say so once and keep the rest working.
        if (_aiProblem is not null && !_aiProblemDismissed)
        {
            builder.OpenElement(189, "div");
            builder.AddAttribute(190, "class", "callout warn ai-problem");
            AddIcon(builder, 191, "alert", 16);
            builder.OpenElement(192, "span");
            builder.AddMarkupContent(193, "<strong>AI features are off on this PC.</strong> ");
            builder.AddContent(194, _aiProblem);
            builder.AddContent(195, " Everything else in Prinotor works as usual.");
            builder.CloseElement();
            builder.OpenElement(196, "button");
            builder.AddAttribute(197, "class", "link-btn small");
            builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _aiProblemDismissed = true));
            builder.AddContent(199, "Hide");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The backup banner is left out in private mode, along with the bell and notices, which
        // are also off there.
        if (!Private.IsOn)
        {
            builder.OpenComponent<BackupStandInBanner>(200);
            builder.CloseComponent();
        }

        builder.OpenComponent<ModuleSlot>(201);
        builder.AddComponentParameter(202, "Name", "layout.banner");
        builder.CloseComponent();

        // The check uses the current address on every render, so a bookmarked or typed URL to a
        // page this profile may not open shows the blocked message instead of the page body.
        if (!Who.MayOpen(Nav.ToBaseRelativePath(Nav.Uri)))
        {
            // Kids and guests do not get the owner's pages, not even from a bookmark.
            builder.OpenElement(203, "div");
            builder.AddAttribute(204, "class", "empty kids-blocked");
            AddIcon(builder, 205, "lock", 32);
            if (Who.IsKids)
                builder.AddMarkupContent(206, "<h2>This part is for grown-ups</h2><p>Ask a grown-up to open it, or go back to <a href=\"\">Photos &amp; videos</a>.</p>");
            else
                builder.AddMarkupContent(207, "<h2>Only the owner can open this</h2><p>Go back to <a href=\"\">Photos &amp; videos</a>, or switch to the owner's profile.</p>");
            builder.CloseElement();
        }
        else
        {
            // The page body is wrapped in a RefusalBoundary, and its reference is captured so
            // OnLocationChanged can call Recover on the next navigation.
            builder.OpenComponent<RefusalBoundary>(208);
            builder.AddComponentParameter(209, "ChildContent", (RenderFragment)(b => b.AddContent(0, Body)));
            builder.AddComponentReferenceCapture(210, value => _boundary = (RefusalBoundary)value);
            builder.CloseComponent();
        }
        builder.CloseElement(); // main

        builder.OpenComponent<PlayerDock>(211);
        builder.CloseComponent();
        builder.CloseElement(); // shell

        // These overlays sit outside the shell element, so they are drawn over both the sidebar
        // and the main content rather than inside the scrolling page.
        builder.OpenComponent<PhotoViewer>(212);
        builder.CloseComponent();
        builder.OpenComponent<EditorView>(213);
        builder.CloseComponent();
        builder.OpenComponent<InfoPanel>(214);
        builder.CloseComponent();
        if (!Private.IsOn && !Who.IsKids)
        {
            builder.OpenComponent<PasscodePrompt>(215);
            builder.CloseComponent();
        }

        if (!Who.IsKids)
        {
            builder.OpenComponent<AskPrinotor>(216);
            builder.CloseComponent();
        }

        if (!Who.IsKids && !Private.IsOn)
        {
            builder.OpenComponent<Shared.NoticesPanel>(217);
            builder.CloseComponent();
        }

        builder.OpenComponent<PremiumDialog>(218);
        builder.CloseComponent();

        builder.OpenComponent<AppTour>(219);
        builder.CloseComponent();

        if (_aboutOpen)
        {
            builder.OpenComponent<AboutDialog>(220);
            builder.AddComponentParameter(221, "OnClose", EventCallback.Factory.Create(this, () => _aboutOpen = false));
            builder.CloseComponent();
        }

        // Blazor shows the element with id blazor-error-ui when the connection fails, so this
        // message must be present in every render of the shell.
        builder.AddMarkupContent(222, "<div id=\"blazor-error-ui\">The connection to Prinotor was lost. <a href=\"\" class=\"reload\">Reload</a></div>");

        if (_iconOpen)
        {
            builder.OpenComponent<ProfileIconDialog>(223);
            builder.AddComponentParameter(224, "Id", Who.Id);
            builder.AddComponentParameter(225, "Name", Who.Name);
            builder.AddComponentParameter(226, "RoleClass", Who.IsKids ? "kids" : Who.IsFamily ? "family" : "owner");
            builder.AddComponentParameter(227, "ManagePin", Who.IsFamily);
            // The dialog reports a bool on close, but the layout ignores it and only closes the
            // dialog.
            builder.AddComponentParameter(228, "OnClose", EventCallback.Factory.Create<bool>(this, _ => _iconOpen = false));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// A region gives the icon its own sequence space, so callers pass one sequence number and the
    /// inner numbers 0 to 2 can repeat at every call site. Size is set only when given, so the Icon
    /// default applies otherwise.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int? size = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        if (size is { } s) builder.AddComponentParameter(2, "Size", s);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds one menu link inside its own region. Match and title are added only when supplied.
    /// Extra content, such as a lock badge or a count badge, is drawn after the icon and text
    /// inside the link.
    /// </summary>
    private static void AddLink(RenderTreeBuilder builder, int sequence, string cssClass, string href, string icon, string text,
        string? title = null, NavLinkMatch? match = null, RenderFragment? extra = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<NavLink>(0);
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "href", href);
        if (match is { } m) builder.AddComponentParameter(3, "Match", m);
        if (title is not null) builder.AddAttribute(4, "title", title);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(b =>
        {
            AddIcon(b, 0, icon);
            b.AddContent(1, text);
            if (extra is not null) b.AddContent(2, extra);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// One NavLink per custom library that this profile may see. Every iteration reuses the same
    /// sequence numbers inside one region. No keys are set, so Blazor matches the links by their
    /// position in the list.
    /// </summary>
    private void AddCustomLibraries(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        foreach (var lib in _custom.Where(Sees))
        {
            builder.OpenComponent<NavLink>(0);
            builder.AddAttribute(1, "class", "n-custom");
            builder.AddAttribute(2, "href", $"library/{lib.Id}");
            // The colour is exposed as a CSS variable, so the stylesheet decides where it is used.
            builder.AddAttribute(3, "style", "--c:" + CustomColor(lib.Id));
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(b =>
            {
                AddIcon(b, 0, CustomIcon(lib.Content));
                b.AddContent(1, " ");
                b.OpenElement(2, "span");
                b.AddAttribute(3, "class", "ellipsis-inline");
                b.AddContent(4, lib.Name);
                b.CloseElement();
            }));
            builder.CloseComponent();
        }
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a fragment rather than markup so the licence is checked when the link content
    /// renders. A licence change followed by a repaint updates the padlocks.
    /// </summary>
    private RenderFragment Lock(Feature feature) => builder =>
    {
        if (!License.Has(feature))
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "nav-lock");
            builder.AddAttribute(2, "title", Prinotor.Core.Licensing.Edition.Name(feature) + " is part of Premium");
            builder.OpenComponent<Icon>(3);
            builder.AddComponentParameter(4, "Name", "lock");
            builder.AddComponentParameter(5, "Size", 12);
            builder.CloseComponent();
            builder.CloseElement();
        }
    };

    /// <summary>A licence change elsewhere repaints the locks here.</summary>
    private void OnLicenseChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// The bell is a property that returns a fresh fragment, so it can be placed in both the
    /// sidebar and the mobile bar. Each copy reads the current count, busy state and panel state
    /// when it renders.
    /// </summary>
    private RenderFragment Bell => builder =>
    {
        var busy = Jobs.IsBusy;
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", $"bell {(NoticesPanel.IsOpen ? "on" : "")}");
        builder.AddAttribute(2, "title", "Notifications" + (_needsYou > 0 ? $": {_needsYou} need you" : ""));
        builder.AddAttribute(3, "aria-label", "Notifications");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NoticesPanel.Toggle));
        builder.OpenComponent<Icon>(5);
        builder.AddComponentParameter(6, "Name", "bell");
        builder.AddComponentParameter(7, "Size", 18);
        builder.CloseComponent();
        // A count takes precedence over the busy dot. With 2 notices and a running job, the bell
        // shows "2" and no dot.
        if (_needsYou > 0)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "bell-count");
            builder.AddContent(2, _needsYou);
            builder.CloseElement();
        }
        else if (busy)
        {
            builder.AddMarkupContent(0, "<span class=\"bell-dot\"></span>");
        }
        builder.CloseElement();
    };

    /// <summary>Counts only; the panel itself is loaded when someone opens it.</summary>
    private async Task RefreshNoticesAsync()
    {
        // The count is skipped in the same sessions that have no bell. A session without change
        // rights keeps n at 0, so the badge clears for it.
        if (Who.IsKids || Who.NeedsPick || Private.IsOn) return;
        var role = Who.Viewer.Role;
        var n = 0;
        if (Who.CanChange) await ViewerScope.Run(() => { n = Notices.For(role).Count; });
        // Comparing with the cached count avoids a repaint on every notice event when nothing
        // visible changed.
        if (n == _needsYou) return;
        _needsYou = n;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Fire-and-forget: the event handler returns at once, and the refresh repaints later only if
    /// the count moved.
    /// </summary>
    private void OnNoticesChanged() => _ = RefreshNoticesAsync();

    /// <summary>Opening or closing the panel, from anywhere (a toast, a page).</summary>
    private void OnNoticesPanelChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Who.BindHere runs before anything else reads the session. Every handler attached here is
    /// detached in Dispose, so the two lists must be kept in step when one is added.
    /// </summary>
    protected override void OnInitialized()
    {
        Who.BindHere();
        Jobs.Changed += OnJobChanged;
        Roots.Changed += OnRootsChanged;
        Ask.Changed += OnAskChanged;
        Profiles.Changed += OnProfilesChanged;
        Nav.LocationChanged += OnLocationChanged;
        Notices.Changed += OnNoticesChanged;
        License.Changed += OnLicenseChanged;
        NoticesPanel.Changed += OnNoticesPanelChanged;
        _ = RefreshNoticesAsync();
        // Sets the Ask context from the starting address; later addresses arrive through
        // OnLocationChanged.
        Ask.FromAddress(Nav.ToBaseRelativePath(Nav.Uri));
        _custom = Catalog.GetCustomLibraries();
        _ = RefreshOutdatedAsync();

        // Only worth a word when there are models to load: then report why the AI runtime is off.
        try
        {
            // Path.Combine with a single argument returns it unchanged. The search is recursive,
            // so a model in any subfolder turns the AI warning on.
            var models = Path.Combine(Paths.ModelsFolder);
            if (Directory.Exists(models) && Directory.EnumerateFiles(models, "*.onnx", SearchOption.AllDirectories).Any())
                _aiProblem = Prinotor.Core.Ai.AiRuntime.Problem;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Counts the backup sets with disks whose libraries changed since the last run.</summary>
    private async Task RefreshOutdatedAsync()
    {
        // Libraries are worked out once per refresh and shared by every backup set that is
        // checked.
        List<Prinotor.Core.Model.LibraryRoot> libraries;
        try
        {
            libraries = Prinotor.Web.Components.Shared.BackupUi.Libraries(Roots.Roots.Values);
            // Only sets that have at least one disk are counted. A set with no disks is never
            // reported as out of date.
            var n = await ViewerScope.Run(() => Catalog.GetBackupSets()
                .Count(s => s.Disks.Count > 0 && Backups.Drift(s, libraries).OutOfDate));
            // A database or state error leaves the previous count and badge untouched, with no
            // message.
            if (n == _outdated) return;
            _outdated = n;
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { }
    }

    /// <summary>
    /// On each navigation, the Ask context follows the new address and the error boundary is reset
    /// so a page that failed earlier can render again. The mobile menu is closed if it was open.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        Ask.FromAddress(Nav.ToBaseRelativePath(e.Location));
        if (_boundary is { } boundary) _ = InvokeAsync(boundary.Recover);
        if (!_navOpen) return;
        _navOpen = false;
        // A repaint is only needed when the menu actually closed; Ask and the boundary repaint
        // through their own paths.
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnAskChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// With profiles turned off, the profiles settings page has nothing to show, so Settings opens
    /// on the AI page instead.
    /// </summary>
    private string SettingsHome => Profiles.Enabled ? "settings/profiles" : "settings/ai";

    /// <summary>
    /// The check is a case-insensitive prefix on the relative path, so "settings", "settings/ai"
    /// and "Settings/profiles" all mark the Settings link active.
    /// </summary>
    private bool InSettings => Nav.ToBaseRelativePath(Nav.Uri).StartsWith("settings", StringComparison.OrdinalIgnoreCase);

    /// <summary>The first path segment (or the settings sub-page), so each page gets its own colour.</summary>
    private string PageKey
    {
        get
        {
            // The query and fragment are dropped, slashes are trimmed and the result is
            // lower-cased. "Settings/AI?x=1" gives "ai", "movies/12" gives "movies", and the root
            // address gives an empty key, which becomes "photos".
            var path = Nav.ToBaseRelativePath(Nav.Uri).Split('?', '#')[0].Trim('/').ToLowerInvariant();
            var routes = path.Split('/');
            var key = routes[0] == "settings" && routes.Length > 1 ? routes[1] : routes[0];
            return key.Length == 0 ? "photos" : key;
        }
    }

    private Task ToggleDeviceModeAsync()
    {
        // Sessions without a device id have no mode to toggle.
        if (Who.DeviceId is not { } id) return Task.CompletedTask;
        // The current view-only flag is passed as the new editing flag: view only (true) turns
        // editing on, and editing turns it off. A kids-profile refusal is swallowed and the page
        // still reloads.
        try { Wifi.SetEditing(id, Who.ViewOnly); }
        catch (Prinotor.Core.Profiles.KidsProfileException) { }
        // A forced reload rebuilds the whole session, so every component picks up the new mode
        // rather than just this layout.
        Nav.NavigateTo(Nav.Uri, forceLoad: true);
        return Task.CompletedTask;
    }

    /// <summary>Leaving the profile is done by the browser script.</summary>
    private async Task SwitchProfileAsync()
    {
        try { await JS.InvokeVoidAsync("prinotor.leaveProfile"); } catch (JSException) { }
    }

    private async Task QuitAsync()
    {
        // Uses the browser's confirm dialog; cancelling leaves everything running.
        if (!await JS.InvokeAsync<bool>("confirm", "Stop Prinotor? Playback stops and this tab disconnects.")) return;
        // The order matters: the stopped screen is rendered, the short delay gives it time to be
        // sent, and only then is the host told to stop. Stopping first would leave the tab on a
        // dead connection.
        _stopped = true;
        StateHasChanged();
        // Let the stopped page reach the browser before the server goes down.
        await Task.Delay(300);
        Lifetime.StopApplication();
    }

    /// <summary>Eight colours, one per library by its id.</summary>
    private static string CustomColor(long id) => new[] { "#8b5cf6", "#0ea5e9", "#f43f5e", "#84cc16", "#eab308", "#6366f1", "#d946ef", "#06b6d4" }[(int)(id % 8)];

    /// <summary>
    /// Maps a library's content type to a menu icon. Everything shares the photo icon, and any type
    /// not listed falls back to a folder.
    /// </summary>
    private static string CustomIcon(LibraryContent content) => content switch
    {
        LibraryContent.Videos => "film",
        LibraryContent.Music => "music",
        LibraryContent.Photos or LibraryContent.Everything => "image",
        LibraryContent.Documents => "file",
        _ => "folder",
    };

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs once: the theme and private-mode setup need the browser script, which is only
        // reachable after the first interactive render.
        if (!firstRender) return;
        try
        {
            var theme = await JS.InvokeAsync<string>("prinotor.getTheme");
            _theme = theme;
            // In private mode the browser script is given the home address.
            if (Private.IsOn)
                await JS.InvokeVoidAsync("prinotor.privateMode", Private.HomeUrl);
            // Repaints so the theme buttons highlight the theme the browser reported rather than
            // the "dark" default.
            StateHasChanged();
        }
        catch (JSException) { } // prerendering: the script is not there yet
    }

    private async Task SetThemeAsync(string theme)
    {
        // The field is set before the script call, so the chosen button highlights even if the
        // call fails.
        _theme = theme;
        try
        {
            await JS.InvokeVoidAsync("prinotor.setTheme", theme);
        }
        catch (JSException) { }
    }

    /// <summary>
    /// Job events can come from any thread, so all the work runs through InvokeAsync on the
    /// renderer's dispatcher.
    /// </summary>
    private void OnJobChanged() => InvokeAsync(async () =>
    {
        StateHasChanged();
        // A finished job can leave backups out of date: recount then.
        if (_wasBusy && !Jobs.IsBusy) await RefreshOutdatedAsync();
        _wasBusy = Jobs.IsBusy;
    });

    /// <summary>Changed folders can change the custom libraries and the backup count.</summary>
    private void OnRootsChanged() => InvokeAsync(async () => { _custom = Catalog.GetCustomLibraries(); StateHasChanged(); await RefreshOutdatedAsync(); });

    /// <summary>What shows in the menu has to follow the profile; the catalog cannot decide alone.</summary>
    private bool Sees(CustomLibrary lib)
    {
        // No filter means the profile sees every library. Otherwise a library is shown only if one
        // of its roots passes the filter, so a library with no roots is hidden.
        var filter = Profiles.ContextOf(Who.Viewer)?.Filter;
        return filter is null || Roots.Roots.Values.Any(r => r.LibraryId == lib.Id && filter.AllowsRoot(r.Id));
    }

    /// <summary>Roster switches, take-back and passcode updates must repaint the shell even when
    /// nothing in the layout tree changed locally.</summary>
    private void OnProfilesChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Detaches every handler attached in OnInitialized. Without this, the services would keep
    /// references to this layout and keep calling it after it is gone.
    /// </summary>
    public void Dispose()
    {
        Jobs.Changed -= OnJobChanged;
        Roots.Changed -= OnRootsChanged;
        Ask.Changed -= OnAskChanged;
        Profiles.Changed -= OnProfilesChanged;
        Nav.LocationChanged -= OnLocationChanged;
        Notices.Changed -= OnNoticesChanged;
        License.Changed -= OnLicenseChanged;
        NoticesPanel.Changed -= OnNoticesPanelChanged;
    }
}
