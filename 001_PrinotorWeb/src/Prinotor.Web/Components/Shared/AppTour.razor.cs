/*
 * Renders the first-run tour as an overlay card over the page, one stop at a time, whenever the
 * shared TourState says a tour is running. The first render starts the tour unless private mode is
 * on or the "tour.done" preference is already set, and Tour.Changed then resets it to the first
 * stop of the list for the viewer's role. Moving between stops sets a flag that the next
 * OnAfterRenderAsync reads to call script that positions the spotlight. A DotNetObjectReference
 * passed to that script lets it call Next, Back and Close. Finishing saves the preference, stops
 * the tour and may navigate home or to the welcome page.
 */
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// The walk-through shown on a first run. It doesn't try to be a reference for the
/// interface, it shows the handful of places a new person should look first, in the
/// order they'll meet them.
///
/// Each stop is placed over the thing it's about by a small piece of JS.
/// </summary>
public class AppTour : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private RootRegistry Roots { get; set; } = default!;
    [Inject] private PrivateMode Private { get; set; } = default!;
    [Inject] private ProfileSession Who { get; set; } = default!;
    [Inject] private UiPrefs Prefs { get; set; } = default!;
    [Inject] private TourState Tour { get; set; } = default!;

    /// <summary>
    /// Stops for the current viewer's role, loaded at start-up and reloaded whenever a tour starts
    /// again.
    /// </summary>
    private IReadOnlyList<TourStop> _stops = Array.Empty<TourStop>();
    /// <summary>
    /// Index of the stop on screen. GoAsync only ever sets it within the bounds of _stops.
    /// </summary>
    private int _at;
    /// <summary>
    /// Set when a stop changes and cleared in OnAfterRenderAsync, so placement runs after the new
    /// card exists in the page.
    /// </summary>
    private bool _place;
    /// <summary>
    /// Whether "prinotor.tour.init" has succeeded. UnwireAsync clears it, so the next tour
    /// initialises the script again.
    /// </summary>
    private bool _wired;
    /// <summary>
    /// Created once, reused across later wirings and released only in Dispose.
    /// </summary>
    private DotNetObjectReference<AppTour>? _self;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty stop list renders nothing, which also keeps _stops[_at] below from reading an
        // empty list.
        if (!Tour.Running || _stops.Count == 0) return;

        var stop = _stops[_at];
        var last = _at == _stops.Count - 1;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tour-layer");
        builder.AddAttribute(2, "id", "tour-layer");
        builder.AddAttribute(3, "role", "dialog");
        builder.AddAttribute(4, "aria-modal", "true");
        builder.AddAttribute(5, "aria-label", "Tour of Prinotor");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "tour-spot");
        builder.AddAttribute(8, "id", "tour-spot");
        builder.AddAttribute(9, "style", "--c:" + stop.Color);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "tour-card center");
        builder.AddAttribute(13, "id", "tour-card");
        builder.AddAttribute(14, "style", "--c:" + stop.Color);
        // Keying the card by stop index makes Blazor replace the element on each step instead of
        // patching the old one in place.
        builder.SetKey(_at);

        // Top row: the stop's icon, where we are, and a way out.
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "tour-top");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "tour-icon");
        builder.OpenComponent<Icon>(19);
        builder.AddComponentParameter(20, "Name", stop.Icon);
        builder.AddComponentParameter(21, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "tour-count");
        // Shown one-based, so with _at = 2 and five stops the count reads "3 of 5".
        builder.AddContent(25, _at + 1);
        builder.AddContent(26, " of ");
        builder.AddContent(27, _stops.Count);
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n");
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "class", "icon-btn small");
        builder.AddAttribute(31, "title", "End the tour (Esc)");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FinishAsync));
        builder.OpenComponent<Icon>(33);
        builder.AddComponentParameter(34, "Name", "x");
        builder.AddComponentParameter(35, "Size", 15);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n");

        builder.OpenElement(37, "h3");
        builder.AddContent(38, stop.Title);
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n");
        builder.OpenElement(40, "p");
        builder.AddContent(41, stop.Text);
        builder.CloseElement();

        if (last && NeedsFiles)
        {
            builder.OpenElement(42, "p");
            builder.AddAttribute(43, "class", "tour-tip");
            builder.OpenComponent<Icon>(44);
            builder.AddComponentParameter(45, "Name", "folder");
            builder.AddComponentParameter(46, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(47, " Next: Prinotor helps you bring in your photos, videos and music, step by step.");
            builder.CloseElement();
        }

        // One dot per stop; any of them jumps there.
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "tour-dots");
        builder.AddAttribute(50, "aria-hidden", "true");
        for (var i = 0; i < _stops.Count; i++)
        {
            // The for variable i is shared across iterations, so without this copy every dot's
            // lambda would see the final value _stops.Count, which GoAsync rejects.
            var index = i;
            builder.OpenElement(51, "button");
            // With _at = 2, dots 0 and 1 get "seen", dot 2 gets "on" and the rest get no class.
            builder.AddAttribute(52, "class", index == _at ? "on" : index < _at ? "seen" : "");
            builder.AddAttribute(53, "tabindex", "-1");
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoAsync(index)));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n");

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "tour-actions");
        // The first stop has nothing to go back to, so it offers a way out instead.
        if (_at == 0)
        {
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "class", "btn ghost small");
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FinishAsync));
            builder.AddContent(61, "Skip the tour");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(62, "button");
            builder.AddAttribute(63, "class", "btn small");
            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoAsync(_at - 1)));
            builder.OpenComponent<Icon>(65);
            builder.AddComponentParameter(66, "Name", "left");
            builder.AddComponentParameter(67, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(68, " Back");
            builder.CloseElement();
        }
        builder.AddMarkupContent(69, "<span class=\"spacer\"></span>");
        // On the last stop, the primary button either leads to bringing in files or just ends the
        // tour.
        if (!last)
        {
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "class", "btn primary small");
            builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoAsync(_at + 1)));
            builder.AddContent(73, _at == 0 ? "Show me around" : "Next");
            builder.AddContent(74, " ");
            builder.OpenComponent<Icon>(75);
            builder.AddComponentParameter(76, "Name", "right");
            builder.AddComponentParameter(77, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (NeedsFiles)
        {
            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "class", "btn primary small");
            builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddFoldersAsync));
            builder.OpenComponent<Icon>(81);
            builder.AddComponentParameter(82, "Name", "image");
            builder.AddComponentParameter(83, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(84, " Bring in my photos");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "class", "btn primary small");
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FinishAsync));
            builder.OpenComponent<Icon>(88);
            builder.AddComponentParameter(89, "Name", "check");
            builder.AddComponentParameter(90, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(91, " Done");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Tour.Changed += OnTourChanged;
        _stops = TourState.For(Who.Viewer.Role);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Offered once, the first time someone gets in, and never in private mode.
        if (firstRender && !Private.IsOn && !Tour.Running && !Prefs.Load("tour.done", false))
        {
            // Returning here leaves wiring to a later render. OnTourChanged, when the tour reports
            // a change, sets _place and re-renders.
            Tour.Start();
            return;
        }
        if (!Tour.Running) return;

        // Script failures and a lost connection are swallowed, so a missing script or closed
        // circuit doesn't break rendering.
        try
        {
            if (!_wired)
            {
                // The same reference is reused if the tour is unwired and started again.
                _self ??= DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("prinotor.tour.init", _self);
                // Set only after init succeeds, so a failed init is retried on the next render.
                _wired = true;
            }
            if (_place)
            {
                // Cleared before the call, so a placement that throws is not retried on every
                // later render.
                _place = false;
                await JS.InvokeVoidAsync("prinotor.tour.place", _stops[_at].Target);
            }
        }
        catch (JSException) { }
        catch (JSDisconnectedException) { }
    }

    private void OnTourChanged()
    {
        // The event can fire outside this component's render context. InvokeAsync runs the update
        // on the renderer, and the returned task is deliberately discarded.
        _ = InvokeAsync(() =>
        {
            if (Tour.Running)
            {
                // Restart, in case it was running and you opened another one.
                _stops = TourState.For(Who.Viewer.Role);
                _at = 0;
                _place = true;
            }
            else UnwireAsync();
            // Re-renders in both cases: a running tour shows stop one, and a stopped tour renders
            // nothing.
            StateHasChanged();
        });
    }

    private Task GoAsync(int index)
    {
        // Out-of-range requests are ignored, for example Back on the first stop asks for -1 and
        // changes nothing.
        if (index < 0 || index >= _stops.Count) return Task.CompletedTask;
        _at = index;

        // Take them to the page the stop is about, if it has one and they may open it.
        // (If they may not, the stop stays on the page they're on.)
        var href = _stops[_at].Href;
        if (href is not null && Who.MayOpen(href))
        {
            // Reduces the current address to a bare path for comparison, e.g.
            // "photos/?sort=date#top" becomes "photos". Navigation happens only when that differs,
            // ignoring case, from the stop's href.
            var here = Nav.ToBaseRelativePath(Nav.Uri).Split('?', '#')[0].TrimEnd('/');
            if (!string.Equals(here, href, StringComparison.OrdinalIgnoreCase))
                Nav.NavigateTo(href);
        }

        // Placement is requested after any navigation, so the spotlight is positioned on the page
        // the stop belongs to.
        _place = true;
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called from script. On the last stop, Next finishes the tour instead of asking GoAsync for
    /// an index it would reject.
    /// </summary>
    [JSInvokable] public Task Next() => InvokeAsync(() => _at == _stops.Count - 1 ? FinishAsync() : GoAsync(_at + 1));
    [JSInvokable] public Task Back() => InvokeAsync(() => GoAsync(_at - 1));
    [JSInvokable] public Task Close() => InvokeAsync(FinishAsync);

    private Task FinishAsync()
    {
        // Skipped or finished, the tour is done and doesn't come back by itself.
        var firstRun = !Prefs.Load("tour.done", false);
        // firstRun must be read before this save, which would otherwise always make it false.
        Prefs.Save("tour.done", true);
        Tour.Stop();

        // Only a first run redirects. A repeat tour leaves the person where they are.
        if (firstRun && NeedsFiles)
            // Nothing to browse yet — go straight to bringing files in.
            Nav.NavigateTo("welcome");
        else if (firstRun && Nav.ToBaseRelativePath(Nav.Uri).Split('?', '#')[0].TrimEnd('/').Length > 0)
            // A first tour ends back on the home screen.
            Nav.NavigateTo("");
        // Every branch is synchronous, so a completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// True for the owner outside private mode when no registered root is anything but music, e.g.
    /// with no roots at all or only music roots.
    /// </summary>
    private bool NeedsFiles
        => Who.IsOwner && !Private.IsOn && !Roots.Roots.Values.Any(r => r.Kind != Prinotor.Core.Model.LibraryKind.Music);

    /// <summary>The last stop's button can be the whole point, so it goes straight there.</summary>
    private async Task AddFoldersAsync()
    {
        // On a first run FinishAsync may already have gone to "welcome". The explicit navigation
        // covers repeat tours, where it doesn't.
        await FinishAsync();
        Nav.NavigateTo("welcome");
    }

    private async Task UnwireAsync()
    {
        // Does nothing if init never succeeded. Clearing the flag first means a second call won't
        // repeat the script call.
        if (!_wired) return;
        _wired = false;
        try { await JS.InvokeVoidAsync("prinotor.tour.done"); }
        catch (JSException) { }
        catch (JSDisconnectedException) { }
    }

    public void Dispose()
    {
        // Unsubscribes so the shared TourState no longer calls into a disposed component.
        Tour.Changed -= OnTourChanged;
        // Releases the handle the script held for calling Next, Back and Close.
        _self?.Dispose();
    }
}
