/*
 * A Blazor component that builds its slideshow markup by hand and keeps the current position in
 * _index. Go moves that position, and Schedule then starts a cancellable delay that moves past a
 * photo or title card. A video slide instead moves on through its own ended or error event. Wake
 * restarts a three-second idle countdown that marks the view idle unless the pointer is over the
 * bar. After each render, a video slide is handed once to a JS helper and the root element takes
 * focus so that keys reach OnKey. Timer continuations run off the render thread and come back
 * through InvokeAsync before they touch state.
 */
using System.Globalization;
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ErrorEventArgs = Microsoft.AspNetCore.Components.Web.ErrorEventArgs;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// A walk through a list of things: the folder you are on, a search result, and so on.
/// Photos drift with a slow zoom (the "Ken Burns" look). Videos
/// play through and then on. Space pauses, the bar at the bottom goes back and
/// forth, and the little button goes full screen.
/// </summary>
public class Slideshow : ComponentBase, IDisposable
{
    /// <summary>
    /// Only VideoUrl reads this, to decide whether a transcoded stream can be offered.
    /// </summary>
    [Inject] private Ffmpeg Ffmpeg { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// This defaults to an empty array. Rendering and most methods return early when the count is
    /// zero, so _index is never used against an empty list.
    /// </summary>
    [Parameter] public IReadOnlyList<Slide> Slides { get; set; } = Array.Empty<Slide>();
    /// <summary>
    /// How long a photo stays, in seconds. It also feeds the --slide CSS variable, so the zoom runs
    /// as long as the photo is shown. Title cards use a fixed 2.5 s instead.
    /// </summary>
    [Parameter] public int Seconds { get; set; } = 5;
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// The position in Slides. It is reset to 0 for each new list, and Go keeps it in range.
    /// </summary>
    private int _index;
    private bool _paused;
    /// <summary>
    /// Set by the idle countdown and cleared by Wake. It adds the "idle" class to the root.
    /// </summary>
    private bool _idle;
    /// <summary>
    /// While this is true, an idle countdown that runs out does nothing.
    /// </summary>
    private bool _overBar;
    /// <summary>
    /// Asks the next after-render pass to focus the root. It starts true so the first render takes
    /// focus and key presses arrive.
    /// </summary>
    private bool _focus = true;
    private ElementReference _root, _video, _seek;
    /// <summary>
    /// Cancelling _timer drops a pending advance, and cancelling _idleTimer drops a pending idle
    /// switch.
    /// </summary>
    private CancellationTokenSource? _timer;
    private CancellationTokenSource? _idleTimer;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty list renders nothing at all, not even the controls.
        if (Slides.Count == 0) return;
        var slide = Slides[_index];

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "slideshow " + (_idle ? "idle" : ""));
        // tabindex 0 makes the div focusable, so onkeydown can fire on it.
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddAttribute(4, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, Wake));
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Wake));
        builder.AddElementReferenceCapture(6, r => _root = r);

        if (slide.File is { } file)
        {
            if (file.Kind == MediaKind.Video)
            {
                builder.OpenElement(7, "video");
                builder.AddAttribute(8, "class", "slide-media");
                builder.AddAttribute(9, "src", VideoUrl(file));
                builder.AddAttribute(10, "autoplay");
                builder.AddAttribute(11, "playsinline");
                // Both the end of a clip and a load error move on, so a clip that cannot play does
                // not stall the show.
                builder.AddAttribute(12, "onended", EventCallback.Factory.Create<EventArgs>(this, Next));
                builder.AddAttribute(13, "onerror", EventCallback.Factory.Create<ErrorEventArgs>(this, Next));
                // Keying by index makes Blazor replace the element on a slide change rather than
                // reuse it, so the new clip loads and a photo's zoom animation starts over.
                builder.SetKey(_index);
                builder.AddElementReferenceCapture(14, r => _video = r);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(15, "img");
                // Dropping the zoom class while paused takes the animation off the photo.
                builder.AddAttribute(16, "class", "slide-media " + (_paused ? "" : "zoom"));
                // For example, Seconds = 5 gives "--slide:5s".
                builder.AddAttribute(17, "style", $"--slide:{Seconds}s");
                // The ticks value changes the URL whenever the file's modified time changes, so a
                // browser cache keyed on the URL fetches the new preview.
                builder.AddAttribute(18, "src", $"/media/{file.Id}/preview?v={file.ModifiedUtc.Ticks}");
                builder.AddAttribute(19, "alt", "");
                // A photo that fails to load is skipped.
                builder.AddAttribute(20, "onerror", EventCallback.Factory.Create<ErrorEventArgs>(this, Next));
                builder.SetKey(_index);
                builder.CloseElement();
            }
        }
        else
        {
            // A title card.
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "slide-title");
            builder.SetKey(_index);
            builder.OpenElement(23, "h1");
            builder.AddContent(24, slide.Title);
            builder.CloseElement();
            if (slide.Subtitle is not null)
            {
                builder.OpenElement(25, "p");
                builder.AddContent(26, slide.Subtitle);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The next photo is loaded ahead, out of sight.
        if (NextPhoto() is { } next)
        {
            // This uses the same URL the photo branch will use, so the next photo can already be
            // in the browser cache when it is shown.
            builder.OpenElement(27, "img");
            builder.AddAttribute(28, "class", "slide-preload");
            builder.AddAttribute(29, "src", $"/media/{next.Id}/preview?v={next.ModifiedUtc.Ticks}");
            builder.AddAttribute(30, "alt");
            builder.CloseElement();
        }

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "slide-bar");
        // Clicks inside the bar do not bubble up to the root's onclick handler.
        builder.AddEventStopPropagationAttribute(33, "onclick", true);
        // The idle countdown reads this flag when it runs out.
        builder.AddAttribute(34, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _overBar = true; }));
        builder.AddAttribute(35, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, LeaveBar));

        if (slide.File is { Kind: MediaKind.Video })
        {
            // Only a video slide gets a seek bar. The markup here holds only starting values (0:00
            // and a 0–1000 range). The element is passed with the video to prinotor.slideVideo
            // after render.
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "slide-seek");
            builder.SetKey(_index);
            builder.AddElementReferenceCapture(38, r => _seek = r);
            builder.AddMarkupContent(39, "<span class=\"seek-cur\">0:00</span>\n<input type=\"range\" min=\"0\" max=\"1000\" step=\"1\" value=\"0\" aria-label=\"Seek\" title=\"Drag to move through the video (Shift+arrow keys: 10 seconds)\">\n");
            builder.AddMarkupContent(40, "<span class=\"seek-dur\">0:00</span>");
            builder.CloseElement();
        }

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "slide-caption");
        if (slide.Caption is not null)
        {
            builder.OpenElement(43, "strong");
            builder.AddContent(44, slide.Caption);
            builder.CloseElement();
        }
        builder.OpenElement(45, "span");
        // The position is shown 1-based, for example "3 / 10".
        builder.AddContent(46, _index + 1);
        builder.AddContent(47, " / ");
        builder.AddContent(48, Slides.Count);
        builder.CloseElement();
        builder.CloseElement();

        // Each button uses eight sequence numbers, seq to seq+7. That is why the calls step by 8
        // from 52 to 84, and the last one ends at 91, just before 92.
        void Button(int seq, string cls, string title, EventCallback<MouseEventArgs> onClick, string icon, int size)
        {
            builder.OpenElement(seq, "button");
            builder.AddAttribute(seq + 1, "class", cls);
            builder.AddAttribute(seq + 2, "title", title);
            builder.AddAttribute(seq + 3, "onclick", onClick);
            builder.OpenComponent<Icon>(seq + 4);
            builder.AddComponentParameter(seq + 5, "Name", icon);
            builder.AddComponentParameter(seq + 6, "Size", size);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(seq + 7, "\n");
        }

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "slide-controls");
        Button(52, "icon-btn", "Previous (←)", EventCallback.Factory.Create<MouseEventArgs>(this, Prev), "prev", 20);
        // Both the label and the icon follow _paused.
        Button(60, "icon-btn big", _paused ? "Play (space)" : "Pause (space)",
               EventCallback.Factory.Create<MouseEventArgs>(this, TogglePause), _paused ? "play" : "stop", 24);
        Button(68, "icon-btn", "Next (→)", EventCallback.Factory.Create<MouseEventArgs>(this, Next), "next", 20);
        Button(76, "icon-btn", "Full screen (F)", EventCallback.Factory.Create<MouseEventArgs>(this, FullScreen), "expand", 18);
        Button(84, "icon-btn", "Close (Esc)", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync), "x", 20);
        builder.CloseElement();

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "slide-progress");
        builder.OpenElement(94, "div");
        // For example, index 0 of 3 gives 100/3, which prints as "33.33" and so width:33.33%. The
        // invariant culture keeps a dot as the decimal mark that CSS needs.
        builder.AddAttribute(95, "style",
            "width:" + ((_index + 1) * 100d / Slides.Count).ToString("0.##", CultureInfo.InvariantCulture) + "%");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Only a new list instance restarts the show, even if its contents are equal. The same
        // instance passed again on a parent re-render keeps the position.
        if (ReferenceEquals(_started, Slides)) return;          // a parameter set with nothing new: stay put
        _started = Slides;
        _index = 0;
        _paused = false;
        _focus = true;
        // Starts both the slide timer and the idle countdown.
        Schedule();
        Wake();
    }
    private IReadOnlyList<Slide>? _started;
    /// <summary>
    /// The index of the video slide last handed to the JS helper, or -1 when none is bound.
    /// </summary>
    private int _boundVideo = -1;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only a video slide has a <video> to play, or a seek bar to drag.
        if (Slides.Count == 0) return;

        // Binding happens once per video slide, so later renders of the same slide (a pause, an
        // idle toggle) do not bind it again.
        if (Slides[_index].File is { Kind: MediaKind.Video } && _boundVideo != _index)
        {
            _boundVideo = _index;
            try { await JS.InvokeVoidAsync("prinotor.slideVideo", _video, _seek); }
            catch (JSException) { }
        }

        // Off a video, the next one is bound afresh.
        if (Slides[_index].File is not { Kind: MediaKind.Video }) _boundVideo = -1;

        // Focus is taken only once for each start of a list.
        if (!_focus) return;
        _focus = false;
        // Any failure to focus is ignored.
        try { await _root.FocusAsync(); }
        catch { }
    }

    private bool OnVideo => Slides.Count > 0 && Slides[_index].File?.Kind is MediaKind.Video;

    private async Task SeekBy(double seconds)
    {
        // Reached from Shift+arrow keys. It does nothing when the current slide is not a video.
        if (OnVideo) try { await JS.InvokeVoidAsync("prinotor.slideVideoSeek", _video, seconds); }
            catch (JSException) { }
    }

    private void LeaveBar()
    {
        _overBar = false;
        // Restarts the three-second countdown, because a countdown that ran out while the pointer
        // was over the bar was ignored.
        Wake();
    }

    private string VideoUrl(MediaFile f)
    {
        // A clip the browser cannot play itself (and ffmpeg can fix) is transcoded on the fly.
        if (!WebMedia.BrowserCanTryPlaying(f.Extension) && Ffmpeg.IsAvailable)
            return $"/media/{f.Id}/transcode?start=0";
        // The fallback, for playable clips or when ffmpeg is not available.
        return $"/media/{f.Id}/file";
    }

    /// <summary>
    /// Looks only one slide ahead and does not wrap. It gives null when the next slide is a title
    /// card or a video.
    /// </summary>
    private MediaFile? NextPhoto()
        => _index + 1 < Slides.Count && Slides[_index + 1].File is { Kind: MediaKind.Photo } p ? p : null;

    private void Schedule()
    {
        // The old delay is cancelled first, so a pause or a manual step cannot leave a pending
        // jump behind.
        _timer?.Cancel();
        if (_paused || Slides.Count == 0) return;

        var slide = Slides[_index];
        // A text slide or a photo is timed; a video runs on its own and moves on when it ends.
        if (slide.File is { Kind: MediaKind.Video }) return;

        _ = _timer = new CancellationTokenSource();
        var seconds = Seconds;
        // A title card waits 2.5 s and a photo waits Seconds, read when the delay is scheduled. A
        // cancelled delay skips Go. InvokeAsync brings the call back to the component's context.
        _ = Task.Delay(slide.File is null ? TimeSpan.FromSeconds(2.5) : TimeSpan.FromSeconds(seconds), _timer.Token)
                .ContinueWith(t => { if (!t.IsCanceled) _ = InvokeAsync(() => Go(1, fromTimer: true)); },
                              TaskScheduler.Default);
    }

    /// <summary>
    /// A step past the end wraps to 0 when the user asked for it. From the timer, the show stops
    /// paused on the last slide. A step before the start wraps to the last slide. For example, with
    /// 4 slides at index 3, Next gives 0, while the timer leaves it at 3, paused.
    /// </summary>
    private void Go(int step, bool fromTimer = false)
    {
        if (Slides.Count == 0) return;
        var i = _index + step;
        if (i >= Slides.Count)
        {
            // Schedule is skipped here, since a paused show has no timer.
            if (fromTimer) { _paused = true; _index = Slides.Count - 1; StateHasChanged(); return; }
            i = 0;
        }
        if (i < 0) i = Slides.Count - 1;
        _index = i;
        Schedule();
        StateHasChanged();
    }

    private void Next() => Go(+1);
    private void Prev() => Go(-1);

    private void TogglePause()
    {
        _paused = !_paused;
        // On a video the pause goes to the JS helper, and the ContinueWith absorbs any fault.
        if (OnVideo)
            _ = JS.InvokeVoidAsync("prinotor.slideVideoPause", _video, _paused).AsTask()
                .ContinueWith(_ => { }, TaskScheduler.Default);
        else
        {
            // Resuming at the last slide starts again from the first. Schedule also cancels the
            // timer when pausing.
            if (!_paused && _index == Slides.Count - 1) _index = 0;      // play again from the start
            Schedule();
        }
    }

    private void Wake()
    {
        _idle = false;
        _idleTimer?.Cancel();
        _ = _idleTimer = new CancellationTokenSource();
        // The _overBar check happens when the 3000 ms run out, not when they start.
        _ = Task.Delay(3000, _idleTimer.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled && !_overBar) _ = InvokeAsync(() => { _idle = true; StateHasChanged(); });
        }, TaskScheduler.Default);
    }

    private async Task FullScreen()
    {
        try { await JS.InvokeVoidAsync("prinotor.fullscreen", _root); }
        catch (JSException) { }
    }

    private async Task OnKey(KeyboardEventArgs e)
    {
        // Any key counts as activity and keeps the controls shown.
        Wake();
        switch (e.Key)
        {
            case "Escape": await CloseAsync(); break;
            // The Shift cases come before the plain arrow cases, because the switch takes the
            // first match. Shift+arrow therefore seeks instead of changing the slide.
            case "ArrowRight" when e.ShiftKey: await SeekBy(10); break;
            case "ArrowLeft" when e.ShiftKey: await SeekBy(-10); break;
            case "ArrowRight" or "PageDown": Next(); break;
            case "ArrowLeft" or "PageUp": Prev(); break;
            case " " or "k": TogglePause(); break;
            case "f" or "F": await FullScreen(); break;
        }
    }

    private async Task CloseAsync()
    {
        // The timer is cancelled first, so no advance fires while the show leaves full screen and
        // the parent is told to close.
        _timer?.Cancel();
        try { await JS.InvokeVoidAsync("prinotor.exitFullscreen"); }
        catch (JSException) { }
        await OnClose.InvokeAsync();
    }

    public void Dispose()
    {
        // A cancelled delay makes each continuation skip its InvokeAsync call, so nothing runs
        // after disposal.
        _timer?.Cancel();
        _idleTimer?.Cancel();
    }

    /// <param name="File">What to show. Without one this is a title card.</param>
    public sealed record Slide(MediaFile? File, string? Title = null, string? Subtitle = null, string? Caption = null);
}
