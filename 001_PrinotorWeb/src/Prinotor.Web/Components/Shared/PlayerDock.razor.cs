/*
 * Renders the application-wide player: a video stage, a bottom bar with transport, cast and seek
 * controls, a collapsible queue and a save-to-playlist dialog. The markup is rebuilt from
 * PlayerState and ICastSession on every render. Playback runs in two browser media elements driven
 * through JS interop: after each render a key built from the player's version, the current file id
 * and the cast state is compared, and only when it differs is one element cleared and the other
 * started. The script reports back through a DotNetObjectReference, those reports flow into
 * PlayerState, and its Changed event comes back to OnChanged. Event subscriptions made in
 * OnInitialized are removed in Dispose.
 */
using System.Globalization;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// The application-wide player. It lives in the layout, so the queue keeps going as you
/// move around the UI, and <see cref="PlayerState"/> keeps the queue and the player apart.
///
/// Two elements exist once, a video on the stage and an audio in the bar, and the right
/// one is driven while the other is cleared. The stage is small, and grows to fill the
/// page when you expand a video.
/// </summary>
public class PlayerDock : ComponentBase, IDisposable
{
    /// <summary>
    /// PlayerState holds the queue, the current file and playback state; ICastSession holds
    /// everything about playing on a TV. Most of what this component shows is read from these two
    /// on each render.
    /// </summary>
    [Inject] private PlayerState Player { get; set; } = default!;
    [Inject] private RootRegistry Roots { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private FileLog Log { get; set; } = default!;
    [Inject] private ProgressService Progress { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private DeleteService Deleter { get; set; } = default!;
    [Inject] private InfoPanelState Info { get; set; } = default!;
    [Inject] private WatchLaterService Later { get; set; } = default!;
    [Inject] private ProfileSession Who { get; set; } = default!;
    [Inject] private ICastSession Cast { get; set; } = default!;

    /// <summary>
    /// Filled in by AddElementReferenceCapture during rendering. Both elements are always rendered
    /// and only hidden by class, so the references exist after the first render, when the script is
    /// attached to them.
    /// </summary>
    private ElementReference _video;
    private ElementReference _audio;
    /// <summary>
    /// Created once on the first render and handed to the script so it can call the JSInvokable
    /// methods below. It stays null until then, and that also keeps playback from being started
    /// before the script is attached.
    /// </summary>
    private DotNetObjectReference<PlayerDock>? _ref;
    /// <summary>
    /// The number of queue rows rendered, counted from the first row shown. It grows by 120 with
    /// each Show more and goes back to 120 whenever the queue panel is toggled.
    /// </summary>
    private int _queueLimit = 120;

    // The player's version when last seen. When it moves, playback was reloaded, so the
    // slider's position starts again from where the new stream begins.
    private int _lastVersion = -1;
    private bool _showQueue;
    /// <summary>
    /// The converted-stream slider position in absolute seconds within the song, meaning
    /// TranscodeStart plus the element's own time. It is set by OnTime, OnSeek and OnChanged.
    /// </summary>
    private double _position;
    /// <summary>
    /// The id of the current song as of the last OnChanged. It tells whether the info panel was
    /// showing the song that has just stopped being current.
    /// </summary>
    private long? _infoTrack;

    /// <summary>
    /// The file the renderer was last asked to play, by version and cast state. Playback
    /// is restarted only when the file or the output actually changes.
    /// </summary>
    private string? _startedKey;

    /// <summary>The song a follow-on cast is for, so the stepping does not restart on its own echo.</summary>
    private long? _castTarget;
    /// <summary>
    /// When the TV's position was last saved. It starts at DateTime.MinValue, so the first change
    /// that qualifies saves at once.
    /// </summary>
    private DateTime _castSaved;
    /// <summary>
    /// When the browser element's position was last saved by OnTime. It throttles those saves in
    /// the same way _castSaved does.
    /// </summary>
    private DateTime _lastSaved;

    /// <summary>
    /// The dialog's state. _saveIds is a list built when the dialog opens, so later edits to the
    /// queue do not change what will be saved.
    /// </summary>
    private bool _saveOpen;
    private IReadOnlyList<long> _saveIds = Array.Empty<long>();

    /// <summary>
    /// A hand-written render tree. Each sequence number is a fixed constant for its source position
    /// so Blazor's diff can match elements between renders. The loop's rows reuse the same numbers
    /// on every pass, and any new element needs its own distinct, fixed number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var current = Player.Current;
        var invariant = CultureInfo.InvariantCulture;

        // A video with a current file gets "minimized" if minimized, whatever Expanded says, then
        // "expanded", otherwise "mini". Audio or no file gives "hidden". The section is always
        // emitted so the video element is always present.
        var stage = Player.IsVideo && current is not null
            ? Player.Minimized ? "minimized" : Player.Expanded ? "expanded" : "mini"
            : "hidden";

        // The video stage.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "video-stage " + stage);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "stage-head");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "stage-title");
        builder.AddContent(6, current?.FileName);
        builder.CloseElement();
        if (Player.IsTranscoding)
        {
            builder.AddMarkupContent(7, "<span class=\"pill\">Converted on the fly</span>");
        }
        // ResumedFrom is set only when playback picked up from a saved position. It brings up the
        // note and the Start over button.
        if (Player.ResumedFrom is { } resumedAt)
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "resume-note");
            builder.AddContent(10, "Resumed from ");
            builder.AddContent(11, SceneTimeline.Format(resumedAt));
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n");
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "class", "btn small");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartOverAsync));
            builder.AddContent(16, "Start over");
            builder.CloseElement();
        }
        builder.AddMarkupContent(17, "<span class=\"spacer\"></span>");

        // The Watch later, info and cast buttons need a file to act on, so the stage header has
        // them only while something is current.
        if (current is { } shown)
        {
            var onLater = Later.Contains(shown.Id);
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "prem-later icon-btn " + (onLater ? "later-on" : ""));
            builder.AddAttribute(20, "title", onLater ? "On Watch later (click to take it off)" : "Watch later: finish it another time");
            // The lambda captures the file shown at render time, so a click acts on that file even
            // if the queue has moved on since.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Later.Toggle(shown)));
            AddIcon(builder, 22, "clock");
            builder.CloseElement();

            // The info button is offered only to a profile that may make changes.
            if (Who.CanChange)
            {
                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "class", "icon-btn " + (Info.File?.Id == shown.Id ? "active" : ""));
                builder.AddAttribute(25, "title", "Info: details and notes");
                builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Info.Toggle(shown)));
                AddIcon(builder, 27, "info");
                builder.CloseElement();
            }

            // The stage's cast menu always casts a video, so Remote is fixed to "video".
            builder.OpenComponent<CastMenu>(28);
            builder.AddComponentParameter(29, "Where", "stage");
            builder.AddComponentParameter(30, "Remote", "video");
            builder.AddComponentParameter(31, "OnPick", EventCallback.Factory.Create<CastDevice>(this, CastToAsync));
            builder.AddComponentParameter(32, "OnStop", EventCallback.Factory.Create(this, StopCastingAsync));
            builder.CloseComponent();
        }

        // Extension buttons are rendered into a named slot and get the video element reference in
        // a parameter dictionary.
        builder.OpenComponent<ModuleSlot>(33);
        builder.AddComponentParameter(34, "Name", "player.buttons");
        builder.AddComponentParameter(35, "Parameters", (IDictionary<string, object>)new Dictionary<string, object> { ["Video"] = _video });
        builder.CloseComponent();
        builder.AddMarkupContent(36, "\n");

        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "class", "icon-btn");
        builder.AddAttribute(39, "title", "Minimize: hide the video, keep playing");
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Minimize));
        AddIcon(builder, 41, "minimize");
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n");

        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "class", "icon-btn");
        builder.AddAttribute(45, "title", Player.Expanded ? "Shrink to corner" : "Expand");
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleExpanded));
        AddIcon(builder, 47, Player.Expanded ? "shrink" : "expand");
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n");

        builder.OpenElement(49, "button");
        builder.AddAttribute(50, "class", "icon-btn");
        builder.AddAttribute(51, "title", "Stop");
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopAsync));
        AddIcon(builder, 53, "x");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n");

        // The single video element. It is never removed, only covered or hidden by the stage
        // class, so the script's hooks stay attached across songs.
        builder.OpenElement(55, "video");
        builder.AddAttribute(56, "controls");
        builder.AddAttribute(57, "playsinline");
        builder.AddAttribute(58, "preload", "auto");
        builder.AddAttribute(59, "x-webkit-airplay", "allow");
        builder.AddElementReferenceCapture(60, element => _video = element);
        builder.CloseElement();

        // While the TV plays the player's video, a cover naming the device sits over the local
        // video element.
        if (Cast.IsCastingPlayer && Player.IsVideo)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "cast-cover");
            AddIcon(builder, 63, "tv", 40);
            builder.AddMarkupContent(64, "\n");
            builder.OpenElement(65, "span");
            builder.AddContent(66, "Playing on ");
            builder.OpenElement(67, "b");
            builder.AddContent(68, Cast.Device?.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The scenes component gets the same element reference and the expanded state, so it can
        // size itself to the stage.
        builder.OpenComponent<VideoScenes>(69);
        builder.AddComponentParameter(70, "Video", _video);
        builder.AddComponentParameter(71, "Expanded", Player.Expanded);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(72, "\n");

        // The bar at the bottom.
        builder.OpenElement(73, "footer");
        // The bar is marked idle only when there is nothing current and no cast, so a cast started
        // from elsewhere still keeps the bar visible.
        builder.AddAttribute(74, "class", "player-bar " + (current is null && !Cast.IsCasting ? "idle" : ""));

        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "transport");

        builder.OpenElement(77, "button");
        builder.AddAttribute(78, "class", "icon-btn");
        builder.AddAttribute(79, "title", "Previous");
        // A false bool value makes Blazor leave the disabled attribute out, so Previous and Next
        // are enabled whenever a file is current.
        builder.AddAttribute(80, "disabled", current is null);
        builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Player.Previous));
        AddIcon(builder, 82, "prev");
        builder.CloseElement();
        builder.AddMarkupContent(83, "\n");

        builder.OpenElement(84, "button");
        builder.AddAttribute(85, "class", "icon-btn");
        builder.AddAttribute(86, "title", "Next");
        builder.AddAttribute(87, "disabled", current is null);
        builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Player.Next));
        AddIcon(builder, 89, "next");
        builder.CloseElement();
        builder.AddMarkupContent(90, "\n");

        // Any mode other than Off lights the button. The title describes both the current mode and
        // what a click moves it to.
        var repeating = Player.Repeat != PlayerState.RepeatMode.Off;
        var repeatTitle = Player.Repeat switch
        {
            PlayerState.RepeatMode.All => "Repeat all: the queue starts over at the end (click for repeat one)",
            PlayerState.RepeatMode.One => "Repeat one: this song plays again (click to turn repeat off)",
            _ => "Repeat: off (click to repeat the queue)",
        };
        builder.OpenElement(91, "button");
        builder.AddAttribute(92, "class", "icon-btn repeat-btn " + (repeating ? "on" : ""));
        builder.AddAttribute(93, "aria-pressed", repeating);
        builder.AddAttribute(94, "title", repeatTitle);
        builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Player.CycleRepeat));
        AddIcon(builder, 96, "repeat");
        // Repeat one adds a small "1" on the icon, the only visible difference from Repeat all.
        if (Player.Repeat == PlayerState.RepeatMode.One)
        {
            builder.AddMarkupContent(97, "<span class=\"repeat-one\">1</span>");
        }
        builder.CloseElement();
        builder.CloseElement();

        // A second info button in the bar, with the same profile rule as the stage one. It is
        // marked active when the panel shows this file.
        if (current is { } playing && Who.CanChange)
        {
            builder.OpenElement(98, "button");
            builder.AddAttribute(99, "class", "icon-btn now-info " + (Info.File?.Id == playing.Id ? "active" : ""));
            builder.AddAttribute(100, "title", "Info: details and notes");
            builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Info.Toggle(playing)));
            AddIcon(builder, 102, "info");
            builder.CloseElement();
        }

        // The bar's cast menu appears for audio, for a minimized video, or while casting. In those
        // cases the stage is not showing as a normal window.
        if (current is not null && (!Player.IsVideo || Player.Minimized || Cast.IsCasting))
        {
            builder.OpenComponent<CastMenu>(103);
            builder.AddComponentParameter(104, "Where", "bar");
            builder.AddComponentParameter(105, "Up", true);
            // The Remote kind follows the current file, so audio is offered as audio.
            builder.AddComponentParameter(106, "Remote", Player.IsVideo ? "video" : "audio");
            builder.AddComponentParameter(107, "OnPick", EventCallback.Factory.Create<CastDevice>(this, CastToAsync));
            builder.AddComponentParameter(108, "OnStop", EventCallback.Factory.Create(this, StopCastingAsync));
            builder.CloseComponent();
        }

        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "now");
        if (current is { } now)
        {
            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "now-title");
            builder.AddAttribute(113, "title", now.FileName);
            builder.AddContent(114, Path.GetFileNameWithoutExtension(now.FileName));
            builder.CloseElement();
            builder.AddMarkupContent(115, "\n");
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "now-sub");
            // The second line shows where the file lives, as RootRegistry words it.
            builder.AddContent(118, Roots.Location(now));
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(119, "<div class=\"now-title muted\">Nothing playing</div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(120, "\n");

        builder.OpenElement(121, "div");
        builder.AddAttribute(122, "class", "bar-main");

        builder.OpenElement(123, "audio");
        // The audio element is always present, and visible only while local audio is playing and
        // not on the TV.
        builder.AddAttribute(124, "class", current is not null && !Player.IsVideo && !Cast.IsCastingPlayer ? "" : "hidden");
        builder.AddAttribute(125, "controls");
        builder.AddAttribute(126, "preload", "auto");
        builder.AddElementReferenceCapture(127, element => _audio = element);
        builder.CloseElement();

        // The cast strip appears for any cast, including one of media that is not the player's
        // current file.
        if (Cast.IsCasting)
        {
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "cast-strip");

            builder.OpenElement(130, "span");
            builder.AddAttribute(131, "class", "cast-badge");
            builder.AddAttribute(132, "title", Cast.Media?.FileName);
            AddIcon(builder, 133, "cast", 14);
            builder.AddContent(134, " Casting to ");
            builder.OpenElement(135, "b");
            builder.AddContent(136, Cast.Device?.Name);
            builder.CloseElement();
            builder.CloseElement();

            // The pattern is true when Media is null or its Kind is not Other. So play, pause and
            // seek are offered unless the TV is known to hold an Other item.
            if (Cast.Media is not { Kind: MediaKind.Other })
            {
                builder.OpenElement(137, "button");
                builder.AddAttribute(138, "class", "icon-btn");
                builder.AddAttribute(139, "title", Cast.IsPlaying ? "Pause" : "Play");
                builder.AddAttribute(140, "disabled", Cast.Busy);
                builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cast.TogglePauseAsync));
                AddIcon(builder, 142, Cast.IsPlaying ? "pause" : "play");
                builder.CloseElement();
                builder.AddMarkupContent(143, "\n");

                builder.OpenElement(144, "div");
                builder.AddAttribute(145, "class", "seek");
                builder.AddAttribute(146, "title", Cast.Converted ? "Converted for the TV: it restarts from the position you pick" : "Jump to a position");
                builder.OpenElement(147, "span");
                builder.AddAttribute(148, "class", "muted small");
                // The TV's position is shown even when its length is not yet known.
                builder.AddContent(149, Format.Duration(Cast.Position));
                builder.CloseElement();
                // A slider needs a length, so without one the strip shows a status word from
                // CastStateText instead.
                if (Cast.Duration is { } castLength)
                {
                    builder.OpenElement(150, "input");
                    builder.AddAttribute(151, "type", "range");
                    builder.AddAttribute(152, "min", "0");
                    // "0" rounds to whole seconds using the invariant culture. For example, a
                    // length of 187.6 gives "188", with no culture-specific separators for the
                    // browser to misread.
                    builder.AddAttribute(153, "max", castLength.ToString("0", invariant));
                    builder.AddAttribute(154, "step", "1");
                    builder.AddAttribute(155, "value", Cast.Position.ToString("0", invariant));
                    builder.AddAttribute(156, "disabled", Cast.Busy);
                    // A range input's change event fires when the thumb is released, so a drag
                    // sends one seek to the TV, not one per step.
                    builder.AddAttribute(157, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCastSeek));
                    builder.CloseElement();
                    builder.AddMarkupContent(158, "\n");
                    builder.OpenElement(159, "span");
                    builder.AddAttribute(160, "class", "muted small");
                    builder.AddContent(161, Format.Duration(castLength));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(162, "span");
                    builder.AddAttribute(163, "class", "muted small cast-state");
                    builder.AddContent(164, CastStateText);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (Cast.CanSetVolume)
            {
                // The TV volume is a fraction from 0 to 1, taken as 0.5 while unknown, and shown
                // on a 0–100 slider. For example, 0.37 becomes 37.
                var volume = (int)Math.Round((Cast.Status.Volume ?? 0.5) * 100);
                builder.OpenElement(165, "span");
                builder.AddAttribute(166, "class", "cast-volume");
                builder.AddAttribute(167, "title", "TV volume");
                AddIcon(builder, 168, "volume", 14);
                builder.AddMarkupContent(169, "\n");
                builder.OpenElement(170, "input");
                builder.AddAttribute(171, "type", "range");
                builder.AddAttribute(172, "min", "0");
                builder.AddAttribute(173, "max", "100");
                builder.AddAttribute(174, "step", "1");
                builder.AddAttribute(175, "value", volume.ToString(invariant));
                builder.AddAttribute(176, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCastVolume));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(177, "button");
            builder.AddAttribute(178, "class", "btn small");
            builder.AddAttribute(179, "title", "Stop the TV and carry on here");
            builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopCastingAsync));
            AddIcon(builder, 181, "stop", 14);
            builder.AddContent(182, " Stop casting");
            builder.CloseElement();

            // Cast errors appear inside the strip, next to the controls they concern.
            if (Cast.Error is { } castError)
            {
                builder.OpenElement(183, "span");
                builder.AddAttribute(184, "class", "bar-error");
                builder.AddAttribute(185, "title", castError);
                AddIcon(builder, 186, "alert", 14);
                builder.AddContent(187, " ");
                builder.AddContent(188, castError);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The view buttons only make sense while the video plays locally, so they are left out
        // while the TV plays the player's file.
        if (!Cast.IsCastingPlayer)
        {
            // Minimized offers Show video and a direct jump to full size. A small window offers
            // Expand and Minimize. An expanded video shows neither here, since its stage header
            // has the shrink button.
            if (Player.IsVideo && current is not null && Player.Minimized)
            {
                builder.OpenElement(189, "button");
                builder.AddAttribute(190, "class", "btn small");
                builder.AddAttribute(191, "title", "Bring the video back in a small window");
                builder.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowVideo));
                AddIcon(builder, 193, "film", 14);
                builder.AddContent(194, " Show video");
                builder.CloseElement();
                builder.AddMarkupContent(195, "\n");
                builder.OpenElement(196, "button");
                builder.AddAttribute(197, "class", "icon-btn small");
                builder.AddAttribute(198, "title", "Show the video big");
                // Goes straight from minimized to expanded, skipping the small window.
                builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Player.SetView(true, false)));
                AddIcon(builder, 200, "expand", 14);
                builder.CloseElement();
            }
            else if (Player.IsVideo && current is not null && !Player.Expanded)
            {
                builder.OpenElement(201, "button");
                builder.AddAttribute(202, "class", "btn small");
                builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleExpanded));
                AddIcon(builder, 204, "expand", 14);
                builder.AddContent(205, " Expand");
                builder.CloseElement();
                builder.AddMarkupContent(206, "\n");
                builder.OpenElement(207, "button");
                builder.AddAttribute(208, "class", "btn small");
                builder.AddAttribute(209, "title", "Hide the video, keep playing");
                builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Minimize));
                AddIcon(builder, 211, "minimize", 14);
                builder.AddContent(212, " Minimize");
                builder.CloseElement();
            }
        }

        // A converted stream's element only spans its own segment, so this slider covers the whole
        // song, from 0 to Duration. It is hidden while the TV plays the file.
        if (Player.IsTranscoding && Player.Duration is { } length && !Cast.IsCastingPlayer)
        {
            builder.OpenElement(213, "div");
            builder.AddAttribute(214, "class", "seek");
            builder.AddAttribute(215, "title", "Converted streams restart from the position you pick");
            builder.OpenElement(216, "span");
            builder.AddAttribute(217, "class", "muted small");
            // _position is absolute, so with TranscodeStart at 600 and 30 seconds played, the
            // label reads 630 seconds.
            builder.AddContent(218, Format.Duration(_position));
            builder.CloseElement();
            builder.AddMarkupContent(219, "\n");
            builder.OpenElement(220, "input");
            builder.AddAttribute(221, "type", "range");
            builder.AddAttribute(222, "min", "0");
            builder.AddAttribute(223, "max", length.ToString("0", invariant));
            builder.AddAttribute(224, "step", "1");
            builder.AddAttribute(225, "value", _position.ToString("0", invariant));
            builder.AddAttribute(226, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSeek));
            builder.CloseElement();
            builder.AddMarkupContent(227, "\n");
            builder.OpenElement(228, "span");
            builder.AddAttribute(229, "class", "muted small");
            builder.AddContent(230, Format.Duration(length));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Playback errors show in the bar. The external-player fallback is only offered when there
        // is a current file to open.
        if (Player.Error is { } error)
        {
            builder.OpenElement(231, "div");
            builder.AddAttribute(232, "class", "bar-error");
            builder.AddAttribute(233, "title", error);
            AddIcon(builder, 234, "alert", 14);
            builder.AddContent(235, " ");
            builder.AddContent(236, error);
            if (current is not null)
            {
                builder.OpenElement(237, "button");
                // The "pc-only" class marks the button as meant for desktop layouts.
                builder.AddAttribute(238, "class", "btn small pc-only");
                builder.AddAttribute(239, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenExternally));
                AddIcon(builder, 240, "external", 14);
                builder.AddContent(241, " Open in system player");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(242, "\n");

        // The queue.
        var queue = Player.Queue;
        builder.OpenElement(243, "div");
        builder.AddAttribute(244, "class", "queue-wrap");
        builder.OpenElement(245, "button");
        builder.AddAttribute(246, "class", "btn small " + (_showQueue ? "active" : ""));
        // Every open or close of the panel starts the listing at one page again.
        builder.AddAttribute(247, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            _showQueue = !_showQueue;
            _queueLimit = 120;
        }));
        builder.AddAttribute(248, "disabled", queue.Count == 0);
        AddIcon(builder, 249, "playlist", 14);
        builder.AddContent(250, " Queue ");
        // The label is one-based. With CurrentIndex 4 in a queue of 12, it reads "(5/12)".
        builder.AddContent(251, queue.Count > 0 ? $"({Player.CurrentIndex + 1}/{queue.Count})" : "");
        builder.CloseElement();

        if (_showQueue && queue.Count > 0)
        {
            builder.OpenElement(252, "div");
            builder.AddAttribute(253, "class", "queue");

            builder.OpenElement(254, "div");
            builder.AddAttribute(255, "class", "queue-head");
            builder.AddMarkupContent(256, "<strong>Up next</strong>\n<span class=\"spacer\"></span>");
            // Saving as a playlist is offered only when the queue holds at least one audio item,
            // since only those are saved.
            if (queue.Any(q => q.Kind == MediaKind.Audio))
            {
                builder.OpenElement(257, "button");
                builder.AddAttribute(258, "class", "btn small");
                builder.AddAttribute(259, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSaveQueue));
                AddIcon(builder, 260, "playlist", 14);
                builder.AddContent(261, " Save as playlist");
                builder.CloseElement();
            }
            builder.OpenElement(262, "button");
            builder.AddAttribute(263, "class", "btn small ghost");
            builder.AddAttribute(264, "title", "Empty the queue and close the player");
            builder.AddAttribute(265, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearQueue));
            AddIcon(builder, 266, "x", 14);
            builder.AddContent(267, " Clear");
            builder.CloseElement();
            builder.CloseElement();

            // Shows from a little before the current song, a page at a time.
            var first = Math.Max(0, Player.CurrentIndex - 10);
            var end = Math.Min(queue.Count, first + _queueLimit);
            if (first > 0)
            {
                builder.OpenElement(268, "div");
                builder.AddAttribute(269, "class", "queue-more muted small");
                // "N0" formats with the current culture's thousands separator and no decimals.
                builder.AddContent(270, first.ToString("N0"));
                builder.AddContent(271, " earlier");
                builder.CloseElement();
            }

            for (var i = first; i < end; i++)
            {
                // A for loop's variable is shared by every closure made in the loop. Without this
                // copy, each button's lambda would see the final value of i.
                var index = i;
                var item = queue[i];
                // Anything other than Online counts as missing. The row is dimmed and the
                // availability value itself is shown as a badge.
                var availability = Roots.AvailabilityOf(item);
                var isCurrent = index == Player.CurrentIndex;
                var missing = availability != Availability.Online;

                builder.OpenElement(272, "div");
                builder.AddAttribute(273, "class", $"queue-row {(isCurrent ? "current" : "")} {(missing ? "unavailable" : "")}");

                builder.OpenElement(274, "button");
                builder.AddAttribute(275, "class", "queue-play");
                // Clicking a row plays that index, passing false for PlayAt's second argument.
                builder.AddAttribute(276, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Player.PlayAt(index, false)));
                if (isCurrent)
                {
                    AddIcon(builder, 277, "play", 12);
                }
                else
                {
                    builder.OpenElement(278, "span");
                    builder.AddAttribute(279, "class", "num");
                    builder.AddContent(280, index + 1);
                    builder.CloseElement();
                }
                builder.OpenElement(281, "span");
                builder.AddAttribute(282, "class", "queue-name");
                builder.AddContent(283, Path.GetFileNameWithoutExtension(item.FileName));
                builder.CloseElement();
                if (missing)
                {
                    builder.OpenElement(284, "span");
                    builder.AddAttribute(285, "class", "badge warn");
                    builder.AddContent(286, availability);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(287, "\n");

                builder.OpenElement(288, "button");
                builder.AddAttribute(289, "class", "icon-btn small");
                builder.AddAttribute(290, "title", "Move up");
                // Move up is disabled on the first row of the whole queue and Move down on the
                // last, not on the edges of the page shown.
                builder.AddAttribute(291, "disabled", index == 0);
                builder.AddAttribute(292, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Player.Move(index, -1)));
                AddIcon(builder, 293, "up", 14);
                builder.CloseElement();
                builder.AddMarkupContent(294, "\n");

                builder.OpenElement(295, "button");
                builder.AddAttribute(296, "class", "icon-btn small");
                builder.AddAttribute(297, "title", "Move down");
                builder.AddAttribute(298, "disabled", index == queue.Count - 1);
                builder.AddAttribute(299, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Player.Move(index, 1)));
                AddIcon(builder, 300, "down", 14);
                builder.CloseElement();
                builder.AddMarkupContent(301, "\n");

                builder.OpenElement(302, "button");
                builder.AddAttribute(303, "class", "icon-btn small");
                builder.AddAttribute(304, "title", "Remove from queue");
                builder.AddAttribute(305, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Player.Remove(index)));
                AddIcon(builder, 306, "x", 14);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Both counts are measured from first, so earlier rows are not counted. For example,
            // 120 shown of 260 remaining.
            builder.OpenComponent<ShowMore>(307);
            builder.AddComponentParameter(308, "Shown", end - first);
            builder.AddComponentParameter(309, "Total", queue.Count - first);
            // Raising the limit is enough: an EventCallback re-renders this component after the
            // handler runs.
            builder.AddComponentParameter(310, "OnMore", EventCallback.Factory.Create(this, () => _queueLimit += 120));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(311, "\n");

        // The dialog is always in the tree and shown or hidden by Visible. Its close callback's
        // string argument is ignored, and closing only clears _saveOpen.
        builder.OpenComponent<AddToPlaylistDialog>(312);
        builder.AddComponentParameter(313, "Visible", _saveOpen);
        builder.AddComponentParameter(314, "MediaIds", _saveIds);
        builder.AddComponentParameter(315, "Subject", $"{_saveIds.Count} song(s) in the queue");
        builder.AddComponentParameter(316, "OnClose", EventCallback.Factory.Create<string>(this, () => _saveOpen = false));
        builder.CloseComponent();
    }

    /// <summary>
    /// OpenRegion gives each icon its own sequence-number space, so the 0–2 used inside never clash
    /// with the caller's. The caller's sequence number must still be unique where it is used.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int? size = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        // Size is passed only when given, so Icon keeps its own default otherwise.
        if (size is { } px)
        {
            builder.AddComponentParameter(2, "Size", px);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each of these six subscriptions is undone in Dispose.
    /// </summary>
    protected override void OnInitialized()
    {
        Player.Changed += OnChanged;
        Nav.LocationChanged += OnNavigated;
        Deleter.Deleted += OnDeleted;
        Later.Changed += OnLaterChanged;
        Cast.Changed += OnCastChanged;
        Cast.Finished += OnCastFinished;
    }

    /// <summary>
    /// InvokeAsync runs the re-render on the component's dispatcher, wherever the event was raised.
    /// </summary>
    private void OnLaterChanged() => InvokeAsync(StateHasChanged);

    /// <summary>A deleted song leaves the queue; the player carries on from its place.</summary>
    private void OnDeleted(IReadOnlyCollection<long> ids) => InvokeAsync(() =>
    {
        // Runs on the dispatcher, so the queue changes in step with rendering.
        Player.RemoveDeleted(ids);
    });

    /// <summary>A new page gives an expanded video's space back to the page.</summary>
    private void OnNavigated(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
    {
        // Only an expanded, visible video is shrunk. A small or minimized video, or audio, is left
        // as it is when the page changes.
        if (!Player.IsVideo || !Player.Expanded || Player.Minimized)
        {
            return;
        }
        // The video keeps playing in its small window.
        Player.SetView(expanded: false, minimized: false);
        // SetView is followed by an explicit re-render here because this handler is not a UI event
        // callback.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The first render attaches the script to the elements. Every render after that compares the
    /// start key and drives the elements only when it has changed.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Created before the script calls so they can register this object for callbacks.
            _ref = DotNetObjectReference.Create(this);

            try
            {
                // Attaches both elements and sets up the escape key, back-to-top and
                // remote-playback watching. A JSException from any call is logged and skips the
                // calls after it.
                await JS.InvokeVoidAsync("prinotor.attachPlayer", _video, _ref);
                await JS.InvokeVoidAsync("prinotor.attachPlayer", _audio, _ref);
                await JS.InvokeVoidAsync("prinotor.initPlayerEscape", _ref);
                await JS.InvokeVoidAsync("prinotor.initBackToTop");
                await JS.InvokeVoidAsync("prinotor.remoteWatch", _video, _audio, _ref);
            }
            catch (JSException ex)
            {
                Log.Error(ex, "Attaching player events (app.js not loaded?)");
            }

            // Runs once on the first render, after the script calls, whether they succeeded or
            // not.
            Player.Restore();
        }

        // For example, "7:42:False". A new version, a different current id, or a change in whether
        // the TV has the player's file each gives a new key. Other re-renders leave the media
        // elements alone.
        var startedKey = Player.Version + ":" + Player.Current?.Id + ":" + Cast.IsCastingPlayer;
        if (_ref is not null && startedKey != _startedKey)
        {
            // The key is recorded before the script calls, so a start that throws is not retried
            // on every following render.
            _startedKey = startedKey;
            try
            {
                // No current file, no source, or the TV playing it: both elements are emptied and
                // nothing starts locally.
                if (Player.Current is null || Player.Source is null || Cast.IsCastingPlayer)
                {
                    // Nothing to play here, or the TV is playing it.
                    await JS.InvokeVoidAsync("prinotor.clear", _video);
                    await JS.InvokeVoidAsync("prinotor.clear", _audio);
                    return;
                }

                // The element of the other kind is cleared first, so audio and video never play at
                // the same time.
                await JS.InvokeVoidAsync("prinotor.clear", Player.IsVideo ? _audio : _video);
                // Starts the right element with the player's source, native start offset and
                // autoplay flag.
                await JS.InvokeVoidAsync("prinotor.start",
                    Player.IsVideo ? _video : _audio,
                    Player.Source,
                    Player.NativeStartAt,
                    Player.AutoPlay);
            }
            catch (JSException ex)
            {
                Log.Error(ex, "Starting playback");
            }
        }
    }

    /// <summary>
    /// Runs on every PlayerState change. It keeps the slider, the info panel and the TV in step
    /// with the player, then re-renders.
    /// </summary>
    private void OnChanged()
    {
        // A new version means a new stream, so the slider jumps to TranscodeStart, the absolute
        // second where that stream begins.
        if (Player.Version != _lastVersion)
        {
            _lastVersion = Player.Version;
            _position = Player.TranscodeStart;
        }

        // An info panel showing the song that was playing follows playback to the next one.
        var current = Player.Current;
        // For example, if the panel shows song 5, 5 was the last current song, and song 6 is now
        // current, the panel switches to 6. A panel showing some other song is left alone.
        if (Info.File is { } shown && _infoTrack is { } was && shown.Id == was
            && current is not null && current.Id != was)
        {
            Info.Open(current, false);
        }
        _infoTrack = current?.Id;

        // Called on every change. FollowOnTv itself returns early unless the TV has the player's
        // file.
        FollowOnTv(current);
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// When the song on prinotor is playing on the TV, the TV follows when prinotor steps
    /// through the list.
    /// </summary>
    private void FollowOnTv(MediaFile? now)
    {
        // Following only applies while the TV plays the player's file and a device is known.
        if (!Cast.IsCastingPlayer || Cast.Device is not { } device)
        {
            return;
        }

        if (now is null)
        {
            // The list ran out, so the TV stops too.
            if (Cast.Media is not { Kind: MediaKind.Other })
            {
                _castTarget = null;
                // The stop is not awaited and its returned position is not used here.
                Cast.StopAsync();
            }
            return;
        }

        // This guard makes the stepping ignore its own echo. A song the TV already has, or one
        // whose cast was already requested, is not cast again when Changed fires again.
        if (now.Id == Cast.Media?.Id || now.Id == _castTarget)
        {
            return;
        }

        _castTarget = now.Id;
        // A converted stream's start is its TranscodeStart; a native one's is NativeStartAt. Both
        // are absolute seconds into the song.
        var at = Player.IsTranscoding ? Player.TranscodeStart : Player.NativeStartAt;
        // The cast runs through InvokeAsync on the dispatcher and is not awaited here.
        InvokeAsync(() => Cast.CastAsync(device, now, at, false));
    }

    /// <summary>
    /// Casts what prinotor is playing, from the menu on the dock, starting where this
    /// device had got to.
    /// </summary>
    private async Task CastToAsync(CastDevice device)
    {
        // Casting needs a current file.
        if (Player.Current is not { } cur)
        {
            return;
        }

        double at;
        try
        {
            // The element's own time, made absolute for a converted stream. For example,
            // TranscodeStart 600 plus 42.5 local seconds gives 642.5.
            var local = await JS.InvokeAsync<double>("prinotor.time", Player.IsVideo ? _video : _audio);
            at = (Player.IsTranscoding ? Player.TranscodeStart : 0) + local;
        }
        catch (JSException)
        {
            // If the script cannot be asked, the cast starts from the player's native start
            // offset.
            at = Player.NativeStartAt;
        }

        // Set before awaiting, so Changed events raised while the cast starts find the target and
        // FollowOnTv does not cast again.
        _castTarget = cur.Id;
        await Cast.CastAsync(device, cur, at, false);
    }

    /// <summary>
    /// Stopping a cast picks the song back up here, where the TV had got to.
    /// </summary>
    private async Task StopCastingAsync()
    {
        // Read before stopping, so the song that was on the TV is still known afterwards.
        var media = Cast.Media;
        var position = await Cast.StopAsync();
        _castTarget = null;

        // A cast with no media or of an Other item has no position to carry on from here.
        if (media is null || media.Kind == MediaKind.Other)
        {
            return;
        }

        if (Player.Current is { } cur)
        {
            // If the TV had the current song, playback carries on at the TV's position. Otherwise
            // it goes from the player's native start offset.
            Player.ContinueAt(cur.Id == media.Id ? position : Player.NativeStartAt);
        }
    }

    /// <summary>
    /// While the TV plays what's up in the player, its position is saved at most every
    /// five seconds, as the browser's own playback does.
    /// </summary>
    private void OnCastChanged()
    {
        // The position is saved only while casting the current song, once it is at least one
        // second in, and at most once every five seconds. A re-render happens on every cast
        // change, saved or not.
        InvokeAsync(() =>
        {
            if (Cast.IsCasting && Cast.Media is { } media
                && media.Id == Player.Current?.Id
                && media.Kind != MediaKind.Other
                && Cast.Position >= 1
                && DateTime.UtcNow - _castSaved > TimeSpan.FromSeconds(5))
            {
                _castSaved = DateTime.UtcNow;
                Player.ReportPosition(Cast.Position, Cast.Duration);
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// A cast that ran out is the signal to carry on, only when the song that finished
    /// is the one that's up.
    /// </summary>
    private void OnCastFinished()
    {
        InvokeAsync(() =>
        {
            // Only a finished cast of the player's current song moves the queue on, so a cast
            // started from elsewhere ending does not skip songs.
            if (Cast.Media?.Id == Player.Current?.Id)
            {
                Player.Ended();
            }
        });
    }

    private Task OnCastSeek(ChangeEventArgs e)
    {
        // The slider value is parsed with the invariant culture. A value that cannot be parsed
        // sends no seek.
        return double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var to)
            ? Cast.SeekAsync(to)
            : Task.CompletedTask;
    }

    private Task OnCastVolume(ChangeEventArgs e)
    {
        // The 0–100 slider value is turned into a fraction, so 65 becomes 0.65. A value that
        // cannot be parsed changes nothing.
        return double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var pct)
            ? Cast.SetVolumeAsync(pct / 100)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Busy takes priority over any reported state. States not listed, including unknown ones, read
    /// as "Stopped".
    /// </summary>
    private string CastStateText => Cast.Busy ? "Starting…" : Cast.Status.State switch
    {
        CastPlayState.Playing => "Playing",
        CastPlayState.Paused => "Paused",
        CastPlayState.Loading or CastPlayState.Buffering => "Loading…",
        CastPlayState.Finished => "Finished",
        _ => "Stopped",
    };

    /// <summary>Whether the browser can cast its media itself, reported from the script.</summary>
    [JSInvokable]
    public void OnRemoteAvailable(bool available) => Cast.SetBrowserRemote(available);

    /// <summary>
    /// Called by the script when the local element finishes. The player decides what plays next.
    /// </summary>
    [JSInvokable]
    public void OnEnded() => Player.Ended();

    /// <summary>
    /// Escape closes the info panel first. Only when it is closed does escape stop the player, and
    /// it does nothing when neither applies.
    /// </summary>
    [JSInvokable]
    public void OnEscape()
    {
        InvokeAsync(() =>
        {
            if (Info.IsOpen)
            {
                Info.Close();
            }
            else if (Player.Current is not null)
            {
                StopAsync();
            }
        });
    }

    /// <summary>
    /// The player handles a failed local playback; its Error then shows in the bar.
    /// </summary>
    [JSInvokable]
    public void OnError() => Player.PlaybackFailed();

    /// <summary>
    /// Reports the element's position, along with the source it was playing. For a
    /// converted stream the position counts from where that stream started.
    /// </summary>
    [JSInvokable]
    public void OnTime(double seconds, double? duration, bool force, string? src)
    {
        // A report from a source other than the current one is stale and does nothing.
        if (src is null || src != Player.Source)
        {
            // Compared with the player's current Source, so timings from a stream that has just
            // been replaced cannot move the saved position.
            return;
        }

        // Made absolute the same way as in CastToAsync: TranscodeStart 600 plus 30 reported
        // seconds gives 630.
        var at = (Player.IsTranscoding ? Player.TranscodeStart : 0) + seconds;

        // The saved position: at most every five seconds unless forced, and only once
        // playback has really started.
        if (seconds >= 1 && (force || DateTime.UtcNow - _lastSaved > TimeSpan.FromSeconds(5)))
        {
            // The stamp moves only when a save happens, so the next one is at least five seconds
            // later unless forced.
            _lastSaved = DateTime.UtcNow;
            // A converted stream's renderer only knows the length of its own segment, so
            // the length is left to the player.
            Player.ReportPosition(at, Player.IsTranscoding ? null : duration);
        }

        // A native stream uses the element's own seek bar, so no re-render is needed for the
        // custom slider.
        if (!Player.IsTranscoding)
        {
            return;
        }

        // Moves the converted stream's slider and re-renders to show it.
        _position = at;
        InvokeAsync(StateHasChanged);
    }

    private async Task StartOverAsync()
    {
        // This playback's saved position has to go as well, or the song would resume
        // there again later.
        if (Player.Current is { } song)
        {
            // The saved progress is cleared only when a song is current.
            Progress.Clear(song.Id);
        }

        // Also drops the "Resumed from" note in the stage header.
        Player.ForgetResume();

        // A converted stream restarts from zero through the player, and the script seek is
        // skipped.
        if (Player.IsTranscoding)
        {
            Player.SeekTranscoded(0);
            return;
        }

        try
        {
            // The Start over button is only in the video stage's header, so the video element is
            // seeked. A script failure is ignored.
            await JS.InvokeVoidAsync("prinotor.sceneSeek", _video, 0);
        }
        catch (JSException)
        {
        }
    }

    /// <summary>Seeking a converted stream restarts the transcode at the chosen position.</summary>
    private void OnSeek(ChangeEventArgs e)
    {
        // _position is set at once, so the slider shows the chosen second before the restarted
        // stream reports its time.
        if (double.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var to))
        {
            _position = to;
            Player.SeekTranscoded(to);
        }
    }

    /// <summary>Switches the video between the small window and the full page.</summary>
    private void ToggleExpanded()
    {
        // Leaving or entering full size always ends the minimized state.
        Player.SetView(!Player.Expanded, minimized: false);
        StateHasChanged();
    }

    /// <summary>Hides the video; playback carries on.</summary>
    private void Minimize()
    {
        Player.SetView(expanded: false, minimized: true);
        StateHasChanged();
    }

    /// <summary>Back to the small window, from the bottom bar's button.</summary>
    private void ShowVideo()
    {
        Player.SetView(expanded: false, minimized: false);
        StateHasChanged();
    }

    /// <summary>
    /// Synchronous despite its name; it only tells the player to stop.
    /// </summary>
    private void StopAsync()
    {
        Player.Stop();
    }

    private void ClearQueue()
    {
        // The panel is closed first, since an empty queue would leave it with nothing to list.
        _showQueue = false;
        Player.ClearQueue();
    }

    /// <summary>The queue as it stands, playlistable. Songs only: a playlist is music.</summary>
    private void OpenSaveQueue()
    {
        // Only audio ids are taken, in queue order, and ToList fixes the list at this moment.
        // Video items in the queue are dropped.
        _saveIds = Player.Queue
            .Where(q => q.Kind == MediaKind.Audio)
            .Select(q => q.Id)
            .ToList();
        // The queue panel closes as the dialog opens.
        _showQueue = false;
        _saveOpen = true;
    }

    /// <summary>
    /// Opens the song that's playing in the system's own player: the fallback for when a
    /// browser won't render it.
    /// </summary>
    private void OpenExternally()
    {
        // Opening externally needs a current file.
        if (Player.Current is not { } media)
        {
            return;
        }

        // The file is opened only when RootRegistry resolves it to a full path. Otherwise nothing
        // happens.
        if (Roots.TryResolve(media, out var path) is { } full)
        {
            Shell.OpenWithDefaultApp(full);
        }
    }

    /// <summary>
    /// Removes the same six handlers added in OnInitialized and disposes the script's reference, so
    /// its calls no longer reach this component.
    /// </summary>
    public void Dispose()
    {
        Player.Changed -= OnChanged;
        Nav.LocationChanged -= OnNavigated;
        Deleter.Deleted -= OnDeleted;
        Later.Changed -= OnLaterChanged;
        Cast.Changed -= OnCastChanged;
        Cast.Finished -= OnCastFinished;
        _ref?.Dispose();
    }
}
