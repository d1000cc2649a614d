/*
 * Renders the player's subtitle button and menu, but only when the license includes subtitles. On
 * first render and on every player change, it clears its state, fetches the current file's tracks
 * and picks one from the saved preference. It then has the page's script either show that track on
 * the shared video element or clear it. Picking a track saves the on/off choice and its language,
 * and each timing nudge re-sends the track URL with the new shift. OnInitialized subscribes to the
 * player's Changed event and Dispose unsubscribes.
 */
using Prinotor.Core.Licensing;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;

namespace Prinotor.Premium.Subtitles;

/// <summary>
/// The subtitle control for the player: pick a track, or shift the ones
/// you already have.
/// </summary>
public class SubtitleMenu : ComponentBase, IDisposable
{
    private const string PrefKey = "subtitles";
    private IReadOnlyList<SubtitleTrack> _tracks = [];
    private SubtitleTrack? _current;
    /// <summary>
    /// Seconds added to every cue time, positive meaning later. NudgeAsync keeps it rounded to one
    /// decimal place.
    /// </summary>
    private double _shift;
    private bool _open;
    private (long FileId, double Start)? _shownFor;

    [Inject] private LicenseService LicenseGate { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private UiPrefs Prefs { get; set; } = default!;
    [Inject] private SubtitleService Subs { get; set; } = default!;
    [Inject] private PlayerState Player { get; set; } = default!;
    [Inject] private ICastSession Cast { get; set; } = default!;

    /// <summary>The shared player's &lt;video&gt;, for showing and clearing.</summary>
    [Parameter] public ElementReference Video { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without the feature the component emits no markup at all, not even the wrapper.
        if (!LicenseGate.Has(Feature.Subtitles))
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "subs-wrap");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "icon-btn " + (_current is not null ? "active" : ""));
        builder.AddAttribute(4, "title", _tracks.Count == 0 ? "Subtitles (none found for this video)" : "Subtitles");
        builder.AddAttribute(5, "disabled", _tracks.Count == 0);
        // Only toggles the flag; the menu body also needs at least one track, so a disabled button
        // with no tracks never opens anything.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _open = !_open; }));
        builder.OpenComponent<Icon>(7);
        builder.AddComponentParameter(8, "Name", "subtitles");
        builder.CloseComponent();
        builder.CloseElement();

        if (_open && _tracks.Count > 0)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "subs-menu");
            // Clicks inside the menu stop here, so they do not bubble to click handlers on
            // enclosing elements.
            builder.AddEventStopPropagationAttribute(11, "onclick", true);

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "subs-head");
            builder.OpenComponent<Icon>(14);
            builder.AddComponentParameter(15, "Name", "subtitles");
            builder.AddComponentParameter(16, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(17, " Subtitles");
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n");

            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", "subs-item " + (_current is null ? "on" : ""));
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(null)));
            builder.AddContent(22, "Off");
            builder.CloseElement();

            foreach (var t in _tracks)
            {
                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "class", "subs-item " + (_current?.Id == t.Id ? "on" : ""));
                // Each iteration's foreach variable is fresh, so every button's lambda picks its
                // own track rather than the last one.
                builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(t)));
                builder.AddContent(26, t.Label);
                if (t.Inside)
                {
                    builder.AddMarkupContent(27, "<span class=\"muted small\">· inside the video</span>");
                }
                builder.CloseElement();
            }

            if (_current is not null)
            {
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "subs-timing");
                builder.AddMarkupContent(30, "<span class=\"muted small\">Timing</span>\n");

                builder.OpenElement(31, "button");
                builder.AddAttribute(32, "class", "btn small");
                builder.AddAttribute(33, "title", "Show them half a second earlier");
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NudgeAsync(-0.5)));
                builder.AddContent(35, "Earlier");
                builder.CloseElement();
                builder.AddMarkupContent(36, "\n");

                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "subs-shift");
                builder.AddContent(39, _shift == 0 ? "On time"
                    : _shift > 0 ? $"{_shift:0.0} s later"
                    : $"{-_shift:0.0} s earlier");
                builder.CloseElement();
                builder.AddMarkupContent(40, "\n");

                builder.OpenElement(41, "button");
                builder.AddAttribute(42, "class", "btn small");
                builder.AddAttribute(43, "title", "Show them half a second later");
                builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NudgeAsync(0.5)));
                builder.AddContent(45, "Later");
                builder.CloseElement();

                if (_shift != 0)
                {
                    builder.OpenElement(46, "button");
                    builder.AddAttribute(47, "class", "link-btn small");
                    // Nudging by the negative of the current shift brings it back to exactly zero,
                    // for example 1.5 + (-1.5) = 0.
                    builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NudgeAsync(-_shift)));
                    builder.AddContent(49, "Reset");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized() => Player.Changed += OnPlayerChanged;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Tracks are fetched only after the first render, because the script call needs the
            // rendered page and a live JS runtime.
            await RefreshAsync();
        }
    }

    /// <summary>
    /// The same &lt;video&gt; plays the next episode of a season; the subtitles
    /// were the previous one's. Start that episode's own rather than
    /// letting the old cues talk over it.
    /// </summary>
    private void OnPlayerChanged() => _ = InvokeAsync(RefreshAsync);

    /// <summary>
    /// Resetting first means a track, shift or selection from the previous file never carries over
    /// to the new one. When there is no license, no file, or the player is casting, the menu is
    /// left empty.
    /// </summary>
    private async Task RefreshAsync()
    {
        _tracks = [];
        _current = null;
        _shift = 0;
        _shownFor = null;
        if (!LicenseGate.Has(Feature.Subtitles) || Player.Current is not { } file
            || Cast.IsCastingPlayer)
        {
            StateHasChanged();
            return;
        }

        _tracks = await Subs.TracksAsync(file);
        var pref = Prefs.Load<SubsPref?>(PrefKey, null);
        // With a saved preference of On and "eng", the first track whose language resolves to the
        // same name wins, falling back to the first track. With Off or no preference, nothing is
        // selected.
        _current = pref is { On: true } p
            ? _tracks.FirstOrDefault(t => SameLanguage(t.Language, p.Language)) ?? _tracks.FirstOrDefault()
            : null;
        StateHasChanged();
        // With no track selected, ShowAsync clears whatever was showing.
        await ShowAsync();
    }

    private async Task PickAsync(SubtitleTrack? t)
    {
        _current = t;
        _open = false;
        // No track = "Off", remembered, so the next video does not
        // start talking under itself.
        var language = Prefs.Load<SubsPref?>(PrefKey, null)?.Language;
        Prefs.Save(PrefKey, new SubsPref(t is not null, t?.Language ?? language));
        await ShowAsync();
    }

    private async Task NudgeAsync(double by)
    {
        // Rounding to tenths stops floating-point residue from building up over repeated steps.
        // Three Earlier clicks from zero give -1.5, shown as "1.5 s earlier".
        _shift = Math.Round(_shift + by, 1);
        await ShowAsync();
    }

    private async Task ShowAsync()
    {
        // Both a selected track and a playing file are required; if either is missing, the video's
        // subtitles are cleared instead.
        if ((_current, Player.Current) is not ({ } track, { } file))
        {
            await ClearAsync();
            return;
        }

        // A transcode starts partway in, so a cue's time in the file is
        // not its position in this <video>.
        var shift = _shift - (Player.IsTranscoding ? Player.TranscodeStart : 0);
        var url = $"/media/{file.Id}/subtitles/{track.Id}.vtt?shift={shift.ToString("0.###", CultureInfo.InvariantCulture)}";
        try
        {
            // A script error is swallowed, so the menu keeps its own state even if the video was
            // not updated.
            await JS.InvokeVoidAsync("prinotor.subs.show", Video, url, track.Label, track.Language ?? "");
        }
        catch (JSException)
        {
        }
    }

    private async Task ClearAsync()
    {
        try
        {
            // Besides script errors, this also absorbs a lost connection or a runtime that can no
            // longer make calls.
            await JS.InvokeVoidAsync("prinotor.subs.clear", Video);
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException)
        {
            // The page may already be gone.
        }
    }

    /// <summary>
    /// `eng` and `en` are the same language. The probe and the folder
    /// names disagree, so compare the names rather than the codes.
    /// </summary>
    private static bool SameLanguage(string? a, string? b) => a is not null && b is not null
        && MediaProbe.LanguageName(a).Equals(MediaProbe.LanguageName(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unsubscribing stops the player's event from calling into this component after it has been
    /// disposed.
    /// </summary>
    public void Dispose() => Player.Changed -= OnPlayerChanged;

    /// <summary>
    /// The shape stored under PrefKey: whether subtitles are on, and the last chosen language.
    /// </summary>
    private sealed record SubsPref(bool On, string? Language);
}
