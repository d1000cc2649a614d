/*
 * Builds the Home Wi-Fi settings page by hand through a Blazor render tree. It renders a mode card
 * with an Off/On switch and a restart prompt, then a pairing card (only while network mode was
 * active at startup), then the paired-device list, an optional error line and a cast card. Each
 * render reads mode, addresses and devices from HomeWifiService. The page itself keeps only the
 * chosen address, the last minted code with its QR markup, an error text and a restarting flag.
 * Button handlers call the service, and the page re-renders when the service raises Changed, which
 * it subscribes to in OnInitialized and leaves in Dispose.
 */
using System.ComponentModel;
using Prinotor.Core.Catalog;
using Prinotor.Core.Licensing;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Pages;

/// <summary>
/// Management for Home Wi-Fi mode and casting to a TV (/settings/home-wifi).
/// Turning the switch on or off asks for a restart of Prinotor, because the server
/// only listens on the network when it starts; after the restart this page
/// reconnects, and phones can be paired with a QR code.
/// </summary>
[Route("/home-wifi")]
[Route("/settings/home-wifi")]
public class HomeWifiPage : ComponentBase, IDisposable
{
    [Inject] private PrinotorOptions Options { get; set; } = default!;

    /// <summary>
    /// Read through Options on every access, so the address shown after pairing always uses the
    /// current configured port.
    /// </summary>
    private int Port => Options.Port;
    [Inject] private LicenseService License { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ProfileSession Who { get; set; } = default!;
    [Inject] private ProfileService Profiles { get; set; } = default!;
    [Inject] private HomeWifiService Wifi { get; set; } = default!;

    /// <summary>
    /// NewCode fills this with the first address when it is still null, and the network select
    /// overwrites it with the user's choice.
    /// </summary>
    private string? _address;  // the address new codes are made for; null = first
    private string? _code;     // a code just minted, shown as a QR
    /// <summary>
    /// SVG markup from QrSvg for the same pair link as _code. Both are set together in NewCode, and
    /// the QR block renders only when both are non-null.
    /// </summary>
    private string? _qr;
    private string? _error;
    /// <summary>
    /// Disables the Restart button and switches its label. It is reset only when Restart throws one
    /// of the two caught exception types.
    /// </summary>
    private bool _restarting;

    /// <summary>
    /// Sequence numbers are constants per call site, and each Render method keeps its own range
    /// (10s, 100s, 200s, 300s, 400s). When adding output, use unused numbers inside the right range
    /// and leave existing ones in place, because the renderer matches frames between renders by
    /// sequence.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title fragment writes into its own builder, so its sequence 2 does not clash with
        // the outer tree's numbers.
        RenderFragment title = t => t.AddMarkupContent(2, "Home Wi-Fi · Settings · Prinotor");
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", title);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<SettingsTabs>(4);
        builder.AddComponentParameter(5, "Active", "home-wifi");
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n\n");
        builder.AddMarkupContent(7, "<header class=\"page-head\"><div><h1>Home Wi-Fi</h1>\n        <span class=\"muted small\">Open Prinotor on your phone or another computer at home: same library, same profiles, played from this PC.</span></div></header>");

        // When the service reports it is not available, only the header and this callout render.
        // The method returns before any card, the error line or the cast card.
        if (!Wifi.Available)
        {
            builder.AddMarkupContent(8, "<div class=\"callout\">Private Prinotor stays on this PC only.</div>");
            return;
        }

        RenderModeCard(builder);
        // Depends on ActiveAtStart rather than Enabled. Turning the switch on therefore shows no
        // pairing card until a restart has made the server listen.
        if (Wifi.ActiveAtStart)
            RenderPairCard(builder, Wifi.Addresses());
        RenderDevicesCard(builder);

        // Set by RestartAsync when the restart fails, and cleared by SetEnabled.
        if (_error != null)
        {
            builder.OpenElement(300, "p");
            builder.AddAttribute(301, "class", "error");
            builder.AddContent(302, _error);
            builder.CloseElement();
        }

        RenderCastCard(builder);
    }

    /// <summary>
    /// Uses three sequence numbers: sequence, sequence+1 and sequence+2. Callers skip three
    /// accordingly; for example, AddIcon at 15 occupies 15–17 and the next content uses 18.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    private void RenderModeCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "section");
        builder.AddAttribute(11, "class", "card");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "card-head");
        builder.OpenElement(14, "h2");
        AddIcon(builder, 15, "wifi", 18);
        builder.AddContent(18, " Home Wi-Fi mode");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n        ");
        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "muted small");
        // The subtitle follows ActiveAtStart (what the running server does), while the two buttons
        // below follow Enabled (the stored choice). The two disagree until Prinotor restarts.
        builder.AddContent(22, Wifi.ActiveAtStart
            ? "On: paired devices on your network can open Prinotor."
            : "Off: only this PC can open Prinotor.");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n    ");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "profile-row");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "segmented");
        builder.AddAttribute(28, "role", "group");
        builder.AddAttribute(29, "aria-label", "Home Wi-Fi mode");
        builder.OpenElement(30, "button");
        // Exactly one of the two buttons carries the active class: Off when Enabled is false, On
        // when it is true.
        builder.AddAttribute(31, "class", Wifi.Enabled ? "" : "active");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetEnabled(false)));
        builder.AddContent(33, "Off");
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n            ");
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "class", Wifi.Enabled ? "active" : "");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetEnabled(true)));
        builder.AddContent(38, "On");
        builder.CloseElement();
        builder.CloseElement();

        // When a restart is pending, the verb comes from the stored choice. For example, Enabled
        // true gives "needs a restart to start listening on the network".
        if (Wifi.RestartNeeded)
        {
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "callout warn small wifi-restart");
            AddIcon(builder, 41, "refresh", 14);
            builder.AddContent(44, " Prinotor needs a restart to ");
            builder.AddContent(45, Wifi.Enabled ? "start" : "stop");
            builder.AddMarkupContent(46, " listening on the network.\n                ");
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "class", "btn primary small");
            // Blazor omits a boolean attribute whose value is false, so the button is disabled
            // only while _restarting is true.
            builder.AddAttribute(49, "disabled", _restarting);
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestartAsync));
            builder.AddContent(51, _restarting ? "Restarting…" : "Restart now");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The PIN warning appears as soon as the switch is on, even before the restart, whenever
        // no owner PIN is set.
        if (Wifi.Enabled && !Profiles.HasOwnerPin)
        {
            builder.OpenElement(52, "p");
            builder.AddAttribute(53, "class", "callout warn small");
            AddIcon(builder, 54, "alert", 14);
            builder.AddContent(57, " ");
            builder.AddMarkupContent(58, "<span>Set an owner PIN on the <a href=\"settings/profiles\">Profiles</a> page: otherwise anyone holding a paired phone opens Prinotor as you.</span>");
            builder.CloseElement();
        }

        builder.AddMarkupContent(59, "<ul class=\"muted small wifi-notes\"><li>Only devices you pair below get in; anything else on the network sees a \"not paired\" page.</li>\n        <li>Phones ask \"Who's using Prinotor?\" and the owner PIN, like this PC. Family and Kids profiles see only what you allowed.</li>\n        <li>This PC has to be on, with Prinotor running, for phones to reach it.</li>\n        <li>The first time, Windows may ask to allow Prinotor through the firewall: choose <b>Private networks</b>.</li></ul>");

        // The firewall helper for Wi-Fi mode shows only while the switch is on. The cast card adds
        // its own helper with For set to cast.
        if (Wifi.Enabled)
        {
            builder.OpenComponent<FirewallSetup>(60);
            builder.AddComponentParameter(61, "For", "wifi");
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Each tuple holds Return, the address used as option value and in pair links, and Label,
    /// shown in parentheses beside it.
    /// </summary>
    private void RenderPairCard(RenderTreeBuilder builder, IReadOnlyList<(string Return, string Label)> addresses)
    {
        builder.OpenElement(100, "section");
        builder.AddAttribute(101, "class", "card");

        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "card-head");
        builder.OpenElement(104, "h2");
        AddIcon(builder, 105, "phone", 18);
        builder.AddContent(108, " Pair a phone");
        builder.CloseElement();
        builder.AddMarkupContent(109, "\n            ");
        builder.AddMarkupContent(110, "<span class=\"muted small\">Scan the code with the phone's camera; it opens Prinotor and remembers the phone. Each code works once, for 10 minutes.</span>");
        builder.CloseElement();

        // With no address, the card shows only this warning: no network select, no pair button and
        // no QR.
        if (addresses.Count == 0)
        {
            builder.AddMarkupContent(111, "<p class=\"callout warn small\">This PC isn't on a home network right now (no Wi-Fi or network cable address found).</p>");
        }
        else
        {
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "profile-row");

            // The select appears only when there is a choice. With a single address, _address
            // stays null until NewCode sets it to that address.
            if (addresses.Count > 1)
            {
                builder.OpenElement(114, "select");
                builder.AddAttribute(115, "aria-label", "Network");
                builder.AddAttribute(116, "value", BindConverter.FormatValue(_address));
                // The binder writes the selected option into _address. SetUpdatesAttributeName
                // marks value as the attribute this binding keeps in step with the element.
                builder.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, value => _address = value, _address));
                builder.SetUpdatesAttributeName("value");
                foreach (var (address, label) in addresses)
                {
                    builder.OpenElement(118, "option");
                    builder.AddAttribute(119, "value", address);
                    builder.AddContent(120, address);
                    builder.AddContent(121, " (");
                    builder.AddContent(122, label);
                    builder.AddContent(123, ")");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Three cases: room for another device shows the pair button. Otherwise a free licence
            // shows the premium gate. Otherwise the message reports that DeviceLimit devices are
            // already paired.
            if (Wifi.CanPairMore)
            {
                builder.OpenElement(124, "button");
                builder.AddAttribute(125, "class", "btn primary small");
                builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NewCode(addresses)));
                AddIcon(builder, 127, "plus", 14);
                builder.AddContent(130, " ");
                // The label reads "Pair a phone" until a code has been minted on this page, then
                // "New code".
                builder.AddContent(131, _code == null ? "Pair a phone" : "New code");
                builder.CloseElement();
            }
            else if (!License.IsPremium)
            {
                builder.OpenComponent<PremiumGate>(132);
                builder.AddComponentParameter(133, "Feature", Feature.ViewOnly);
                builder.AddComponentParameter(134, "Compact", true);
                builder.AddComponentParameter(135, "Label", "More phones and tablets");
                builder.AddComponentParameter(136, "Teaser", "Prinotor Free works with 1 phone or tablet. Premium connects up to 10: everyone in the family. Or remove the paired one below to pair another.");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(137, "p");
                builder.AddAttribute(138, "class", "muted small");
                builder.AddContent(139, Wifi.DeviceLimit);
                builder.AddContent(140, " devices are paired, the most Prinotor allows. Remove one below to pair another.");
                builder.CloseElement();
            }
            builder.CloseElement();

            // The link is rebuilt on every render from _address, falling back to the first address
            // when none is chosen.
            if (_code != null && _qr != null)
            {
                var address = _address ?? addresses[0].Return;
                var link = Wifi.PairUrl(address, _code);

                builder.OpenElement(141, "div");
                builder.AddAttribute(142, "class", "wifi-pair");
                builder.OpenElement(143, "div");
                builder.AddAttribute(144, "class", "wifi-qr");
                // MarkupString inserts the SVG as raw markup instead of HTML-encoding it as text.
                builder.AddContent(145, new MarkupString(_qr));
                builder.CloseElement();
                builder.AddMarkupContent(146, "\n                    ");
                builder.OpenElement(147, "div");
                builder.AddMarkupContent(148, "<p><strong>Scan this with the phone</strong>, or type the link into its browser:</p>\n                        ");
                builder.OpenElement(149, "p");
                builder.OpenElement(150, "code");
                builder.AddAttribute(151, "class", "wifi-link");
                builder.AddContent(152, link);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(153, "\n                        ");
                builder.OpenElement(154, "p");
                builder.AddAttribute(155, "class", "muted small");
                builder.AddContent(156, "After pairing, the phone opens Prinotor at ");
                builder.OpenElement(157, "code");
                builder.AddContent(158, "http://");
                builder.AddContent(159, address);
                builder.AddContent(160, ":");
                builder.AddContent(161, Port);
                builder.AddContent(162, "/");
                builder.CloseElement();
                builder.AddContent(163, ". Add it to the home screen for one-tap access.");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    private void RenderDevicesCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(200, "section");
        builder.AddAttribute(201, "class", "card");

        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "card-head");
        builder.OpenElement(204, "h2");
        AddIcon(builder, 205, "list", 18);
        builder.AddContent(208, " Paired devices");
        builder.CloseElement();
        builder.AddMarkupContent(209, "\n        ");
        builder.OpenElement(210, "span");
        builder.AddAttribute(211, "class", "muted small");
        builder.AddContent(212, "Remove one (a lost phone, a guest's laptop) and it's locked out at once.");
        builder.AddContent(213, Wifi.ViewOnlyAvailable
            ? " Devices open in View only (watch and browse, nothing changes by accident); each can switch to Play & edit from its menu, unless you keep it in View only."
            : "");
        builder.CloseElement();
        builder.CloseElement();

        // The device list is fetched again on each render, so a change raised through Changed
        // shows up in the table.
        var devices = Wifi.Devices();
        if (devices.Count == 0)
        {
            builder.AddMarkupContent(214, "<p class=\"muted small\">None yet.</p>");
        }
        else
        {
            builder.OpenElement(215, "table");
            builder.AddAttribute(216, "class", "wifi-devices");
            builder.OpenElement(217, "tbody");
            foreach (var dev in devices)
            {
                builder.OpenElement(218, "tr");
                // Keying rows by device Id lets the renderer match rows by identity. Removing one
                // device then does not shift another device's row state, such as a checkbox, onto
                // a neighbour.
                builder.SetKey(dev.Id);

                builder.OpenElement(219, "td");
                AddIcon(builder, 220, "phone", 15);
                builder.AddContent(223, " ");
                builder.AddContent(224, dev.Name);
                builder.CloseElement();
                builder.AddMarkupContent(225, "\n                        ");

                builder.OpenElement(226, "td");
                builder.AddAttribute(227, "class", "muted small");
                // A null LastSeenUtc shows "Not used yet"; otherwise Format.Date formats the time.
                builder.AddContent(228, dev.LastSeenUtc is { } seen ? "Last used " + Format.Date(seen) : "Not used yet");
                builder.CloseElement();

                // The view-only column appears only when the service offers it. The badge comes
                // from IsViewOnly and the checkbox from IsLocked, which are read as separate
                // states.
                if (Wifi.ViewOnlyAvailable)
                {
                    var locked = Wifi.IsLocked(dev.Id);
                    var viewOnly = Wifi.IsViewOnly(dev.Id);
                    builder.OpenElement(229, "td");
                    builder.AddAttribute(230, "class", "small");
                    builder.OpenElement(231, "span");
                    builder.AddAttribute(232, "class", "badge " + (viewOnly ? "ok" : "warn"));
                    builder.AddContent(233, viewOnly ? "View only" : "Play & edit");
                    builder.CloseElement();
                    builder.AddMarkupContent(234, "\n                                ");
                    builder.OpenElement(235, "label");
                    builder.AddAttribute(236, "class", "wifi-lock");
                    builder.AddAttribute(237, "title", "Keep this device in View only: it can watch and browse, but not switch to Play & edit");
                    builder.OpenElement(238, "input");
                    builder.AddAttribute(239, "type", "checkbox");
                    builder.AddAttribute(240, "checked", locked);
                    builder.AddAttribute(241, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        e => Wifi.SetLocked(dev.Id, e.Value is true)));
                    builder.CloseElement();
                    builder.AddMarkupContent(242, " Keep in View only\n                                ");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(243, "td");
                builder.AddAttribute(244, "class", "wifi-actions");
                builder.OpenElement(245, "button");
                builder.AddAttribute(246, "class", "icon-btn small");
                builder.AddAttribute(247, "title", "Rename");
                // Each loop iteration captures its own dev, so every Rename and Remove button acts
                // on the device of its row.
                builder.AddAttribute(248, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RenameAsync(dev)));
                AddIcon(builder, 249, "edit", 14);
                builder.CloseElement();
                builder.AddMarkupContent(252, "\n                            ");
                builder.OpenElement(253, "button");
                builder.AddAttribute(254, "class", "icon-btn small danger-hover");
                builder.AddAttribute(255, "title", "Remove: it can't open Prinotor any more");
                builder.AddAttribute(256, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(dev)));
                AddIcon(builder, 257, "trash", 14);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderCastCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(400, "section");
        builder.AddAttribute(401, "class", "card");
        builder.AddAttribute(402, "id", "cast");

        builder.OpenElement(403, "div");
        builder.AddAttribute(404, "class", "card-head");
        builder.OpenElement(405, "h2");
        AddIcon(builder, 406, "cast", 18);
        builder.AddContent(409, " Cast to TV");
        builder.CloseElement();
        builder.AddMarkupContent(410, "\n        ");
        builder.AddMarkupContent(411, "<span class=\"muted small\">Play videos, music and photos on a smart TV (Samsung, LG, Sony…) or a Chromecast / Google TV, from the cast button in the player.</span>");
        builder.CloseElement();
        builder.AddMarkupContent(412, "\n    ");

        builder.OpenComponent<FirewallSetup>(413);
        builder.AddComponentParameter(414, "For", "cast");
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Pairs with Dispose, which removes the same handler. Without that, the service would keep
    /// calling this page after it is gone.
    /// </summary>
    protected override void OnInitialized() => Wifi.Changed += OnChanged;
    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so it works whichever thread
    /// raises Changed. The returned task is not awaited.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private void SetEnabled(bool on)
    {
        // Clears any earlier restart error before the service call, so the stale message
        // disappears on the next render.
        _error = null;
        Wifi.SetEnabled(on);
    }

    private void NewCode(IReadOnlyList<(string Return, string Label)> addresses)
    {
        // ??= keeps a network the user already picked and otherwise takes the first one. The
        // button renders only when addresses is non-empty, so index 0 exists.
        _address ??= addresses[0].Return;
        _code = Wifi.NewPairCode();
        // The QR encodes the same pair URL that the link text shows, built from the address and
        // code fixed at this moment.
        _qr = HomeWifiService.QrSvg(Wifi.PairUrl(_address, _code));
    }

    private async Task RestartAsync()
    {
        // Asks through the browser's confirm dialog. Cancelling returns before any state changes.
        if (!await JS.InvokeAsync<bool>("confirm",
            "Restart Prinotor now? Playback stops for a few seconds; this window reconnects by itself."))
            return;
        // Set before the restart call. On success it stays true, keeping the button disabled and
        // labelled "Restarting…" until the page reconnects.
        _restarting = true;
        try
        {
            Wifi.Restart("Home Wi-Fi mode");
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
            _restarting = false;
            _error = "Couldn't restart Prinotor: " + e.Message + " Quit it and start it again instead.";
        }
    }

    private async Task RenameAsync(PairedDevice d)
    {
        // The prompt is prefilled with the current name. Cancel returns null and a blank entry is
        // whitespace, and both leave the name unchanged.
        var name = await JS.InvokeAsync<string?>("prompt", "Name this device (e.g. Sam's phone):", d.Name);
        if (!string.IsNullOrWhiteSpace(name)) Wifi.Rename(d.Id, name);
    }

    private async Task RemoveAsync(PairedDevice d)
    {
        if (!await JS.InvokeAsync<bool>("confirm",
            "Remove \"" + d.Name + "\"? It can't open Prinotor any more (pair it again to bring it back)."))
            return;
        // Runs only after the user confirms.
        Wifi.Remove(d.Id);
    }

    /// <summary>
    /// Unsubscribes the handler added in OnInitialized.
    /// </summary>
    public void Dispose() => Wifi.Changed -= OnChanged;
}
