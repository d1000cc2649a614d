/*
 * Draws a cast button and, only in the instance whose Where matches the session's open menu, a
 * dropdown of found devices, built by hand with RenderTreeBuilder. Everything shown is read from
 * the shared ICastSession: owning menu, device list, search and busy flags, current device and
 * error. The component re-renders whenever the session raises Changed. Refresh, toggle and close
 * go straight to the session, while picking a device or stopping only invokes the parent's OnPick
 * and OnStop. It subscribes in OnInitialized and must unsubscribe in Dispose.
 */
using System.Text.Json;
using Prinotor.Core.Licensing;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// The cast button and its picker: it lists the TVs and Chromecasts that were
/// found, lets you look again, pick one or stop casting.
///
/// And when no TV is there, it says what to check: that the TV is on and on the
/// same Wi-Fi, that Windows treats the network as Private, and that the
/// firewall lets TVs reach Prinotor.
/// </summary>
public class CastMenu : ComponentBase, IDisposable
{
    /// The page's own identity — only one picker is open at a time.
    [Parameter, EditorRequired] public string Where { get; set; } = "";
    /// <summary>
    /// Receives the device whose row was clicked. This component never starts casting itself, so a
    /// parent that leaves it unbound makes rows do nothing.
    /// </summary>
    [Parameter] public EventCallback<CastDevice> OnPick { get; set; }
    [Parameter] public EventCallback OnStop { get; set; }

    /// When set, it also offers the browser's own cast / AirPlay.
    [Parameter] public string? Remote { get; set; }

    /// Opens upward — right for a button down in a control bar.
    [Parameter] public bool Up { get; set; }

    /// Icon size. A library page wants it a little smaller than the player's.
    [Parameter] public int Size { get; set; } = 18;

    /// <summary>
    /// One session shared by every picker on the page. Its MenuAt value decides which instance
    /// shows the dropdown.
    /// </summary>
    [Inject] private ICastSession Cast { get; set; } = null!;
    [Inject] private LicenseService LicenseGate { get; set; } = null!;

    /// <summary>
    /// Subscribes once per instance. Dispose removes the same handler, so the session no longer
    /// calls back into a component that has left the page.
    /// </summary>
    protected override void OnInitialized() => Cast.Changed += OnChanged;
    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, whatever thread raised
    /// Changed.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => Cast.Changed -= OnChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning before opening any element renders nothing at all. A later license or
        // availability change shows up on the next re-render.
        if (!LicenseGate.Has(Feature.Cast) || !Cast.Available)
            return;

        // With two pickers, Where "player" and "library", only the one equal to MenuAt gets
        // menuOpen true, so one dropdown shows at a time.
        var menuOpen = Cast.MenuAt == Where;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cast-wrap");

        builder.OpenElement(2, "button");
        // Casting with the menu open gives classes "icon-btn casting active". With neither flag
        // set, only "icon-btn" applies.
        builder.AddAttribute(3, "class", "icon-btn " + (Cast.IsCasting ? "casting" : "") + " " + (menuOpen ? "active" : ""));
        builder.AddAttribute(4, "title", Cast.IsCasting ? "Casting to " + Cast.Device?.Name : "Cast to TV");
        // Toggling goes through the session with this instance's Where, so opening here changes
        // MenuAt and re-renders every picker.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cast.ToggleMenu(Where)));
        builder.OpenComponent<Icon>(6);
        builder.AddComponentParameter(7, "Name", "cast");
        builder.AddComponentParameter(8, "Size", Size);
        builder.CloseComponent();
        builder.CloseElement();

        if (menuOpen)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "cast-menu " + (Up ? "up" : ""));

            // Header: title, refresh and close.
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "cast-head");
            builder.AddMarkupContent(13, "<strong>Cast to</strong>\n                    <span class=\"spacer\"></span>\n                    ");

            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "btn small ghost");
            builder.AddAttribute(16, "title", "Look for TVs again");
            // Bound to Searching, so refresh cannot start a second search while one is running.
            builder.AddAttribute(17, "disabled", Cast.Searching);
            // The lambda returns SearchAsync's task. The event callback awaits it, so the
            // component re-renders again once the search finishes.
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cast.SearchAsync(true)));
            builder.OpenComponent<Icon>(19);
            builder.AddComponentParameter(20, "Name", "refresh");
            builder.AddComponentParameter(21, "Size", 14);
            builder.AddComponentParameter(22, "Class", Cast.Searching ? "spin" : "");
            builder.CloseComponent();
            builder.AddMarkupContent(23, " Refresh\n                    ");
            builder.CloseElement();

            builder.AddMarkupContent(24, "\n                    ");

            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "icon-btn small");
            builder.AddAttribute(27, "title", "Close");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cast.CloseMenu));
            builder.OpenComponent<Icon>(29);
            builder.AddComponentParameter(30, "Name", "x");
            builder.AddComponentParameter(31, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            // The spinner row appears only while a search runs. It sits above the list, so devices
            // already found stay visible.
            if (Cast.Searching)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "cast-searching muted small");
                builder.OpenComponent<Icon>(34);
                builder.AddComponentParameter(35, "Name", "spinner");
                builder.AddComponentParameter(36, "Size", 14);
                builder.AddComponentParameter(37, "Class", "spin");
                builder.CloseComponent();
                builder.AddMarkupContent(38, " Searching for TVs…");
                builder.CloseElement();
            }

            // One row per device found.
            foreach (var device in Cast.Devices)
            {
                // Rows are matched to the current device by Id. When nothing is casting, Device is
                // null and no row is marked playing.
                var playing = Cast.Device?.Id == device.Id;
                var chromecast = device.Kind == CastKind.Chromecast;

                // Every row reuses sequence numbers 39–56 and has no key, so diffing pairs rows by
                // their position in Devices.
                builder.OpenElement(39, "button");
                builder.AddAttribute(40, "class", "cast-item " + (playing ? "on" : ""));
                // All device rows are disabled together while the session is Busy, which blocks a
                // second pick mid-connect.
                builder.AddAttribute(41, "disabled", Cast.Busy);
                // The foreach variable is fresh on each pass, so each row's handler passes its own
                // device.
                builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPick.InvokeAsync(device)));

                builder.OpenElement(43, "span");
                builder.AddAttribute(44, "class", "cast-dot " + (chromecast ? "cc" : "tv"));
                builder.OpenComponent<Icon>(45);
                builder.AddComponentParameter(46, "Name", chromecast ? "cast" : "tv");
                builder.AddComponentParameter(47, "Size", 16);
                builder.CloseComponent();
                builder.CloseElement();

                builder.AddMarkupContent(48, "\n                        ");

                builder.OpenElement(49, "span");
                builder.AddAttribute(50, "class", "cast-name");
                builder.AddContent(51, device.Name);
                builder.AddMarkupContent(52, "\n                            ");
                builder.OpenElement(53, "small");
                builder.AddContent(54, device.KindLabel);
                // A null Model adds nothing. A model "X" yields "Chromecast · X" when KindLabel is
                // "Chromecast".
                builder.AddContent(55, device.Model is { } model ? " · " + model : "");
                builder.CloseElement();
                builder.CloseElement();

                if (playing)
                    builder.AddMarkupContent(56, "<span class=\"pill\">Playing</span>");

                builder.CloseElement();
            }

            // The browser's own cast / AirPlay, when the page offers it.
            if (Remote is { } remote && Cast.BrowserRemote)
            {
                builder.OpenElement(57, "button");
                builder.AddAttribute(58, "class", "cast-item");
                // A string onclick is browser JavaScript, not a .NET callback. Serializing Remote
                // turns it into a quoted, escaped JS string, so "/v/1" becomes
                // prinotor.remotePrompt("/v/1").
                builder.AddAttribute(59, "onclick", "prinotor.remotePrompt(" + JsonSerializer.Serialize(remote) + ")");
                builder.OpenElement(60, "span");
                builder.AddAttribute(61, "class", "cast-dot air");
                builder.OpenComponent<Icon>(62);
                builder.AddComponentParameter(63, "Name", "airplay");
                builder.AddComponentParameter(64, "Size", 16);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(65, "\n                        ");
                builder.AddMarkupContent(66, "<span class=\"cast-name\">This browser's cast / AirPlay<small>Apple TV and other devices your browser knows</small></span>");
                builder.CloseElement();
            }

            // The hint shows only after a search has finished with zero devices. It stays hidden
            // before the first search and while one is running.
            if (!Cast.Searching && Cast.HasSearched && Cast.Devices.Count == 0)
            {
                builder.AddMarkupContent(67, "<div class=\"cast-hint small\"><strong>No TVs found.</strong> Check that:\n                        <ul><li>the TV or Chromecast is on, and on the same Wi-Fi as this PC</li>\n                            <li>Windows treats this Wi-Fi as a <b>Private</b> network</li>\n                            <li>Windows Firewall lets TVs reach Prinotor: <a href=\"settings/home-wifi#cast\">see how to set it up</a> (once, as administrator)</li></ul></div>");
            }

            if (Cast.IsCasting)
            {
                builder.OpenElement(68, "button");
                builder.AddAttribute(69, "class", "cast-item stop");
                // Stopping is delegated to the parent's OnStop, like picking. The row exists only
                // while IsCasting is true.
                builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnStop));
                builder.OpenElement(71, "span");
                builder.AddAttribute(72, "class", "cast-dot stop");
                builder.OpenComponent<Icon>(73);
                builder.AddComponentParameter(74, "Name", "stop");
                builder.AddComponentParameter(75, "Size", 14);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(76, "<span class=\"cast-name\">Stop casting</span>");
                builder.CloseElement();
            }

            // The error goes in through AddContent, so it renders as encoded text rather than
            // markup.
            if (Cast.Error is { } error)
            {
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "cast-error small");
                builder.OpenComponent<Icon>(79);
                builder.AddComponentParameter(80, "Name", "alert");
                builder.AddComponentParameter(81, "Size", 14);
                builder.CloseComponent();
                builder.AddContent(82, " ");
                builder.AddContent(83, error);
                builder.CloseElement();
            }

            // Closes the dropdown container opened for menuOpen.
            builder.CloseElement();
        }

        // Closes the cast-wrap div, which is the only root element once the early return is
        // passed.
        builder.CloseElement();
    }
}
