/*
 * Shows the profile-selection screen: an owner tile, then one tile per profile from
 * ProfileService. When the chosen profile needs a PIN, a PIN form appears below the tiles. A
 * profile without a PIN is opened at once through the JavaScript function prinotor.pickProfile.
 * Otherwise _asking holds its key, and the PIN goes through the same function when submitted or
 * when it reaches its known length. A non-null string returned by that function becomes the error
 * line. _busy disables tiles and input while a call is pending, and _focus asks OnAfterRenderAsync
 * to focus the PIN box after the next render.
 */
using System.Linq;
using Prinotor.Core.Catalog;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// The profile picker: a tile for every profile, with a PIN field inline for those
/// that have one (four to eight digits, digits only).
/// </summary>
public class ProfilePicker : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ProfileService Profiles { get; set; } = default!;

    private string? _asking;   // profile key being asked for its PIN
    private string _pin = "";
    private bool _busy;
    private string? _error;
    /// <summary>
    /// PIN length reported by ProfileService for the profile being asked, or null when unknown. It
    /// drives maxlength, the dots and auto-send.
    /// </summary>
    private int? _length;
    /// <summary>
    /// _input is captured from the PIN box; _focus requests one focus call after the next render.
    /// </summary>
    private ElementReference _input;
    private bool _focus;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Who's using Prinotor?")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, " ");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "profile-picker");
        builder.AddMarkupContent(6, "<img class=\"profile-logo\" src=\"logo.svg?v=4\" alt=\"Prinotor\"> ");
        builder.AddMarkupContent(7, "<h1>Who's using Prinotor?</h1> ");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "profile-tiles");

        builder.OpenElement(10, "button");
        // The owner tile is keyed "owner", which can't equal a numeric profile key from Key.
        builder.AddAttribute(11, "class", "profile-tile owner " + (_asking == "owner" ? "on" : ""));
        builder.AddAttribute(12, "disabled", _busy);
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickOwnerAsync));
        builder.OpenComponent<ProfileAvatar>(14);
        // The owner avatar uses Id 0, and Empty puts a lock in place of the letter when no icon is
        // chosen.
        builder.AddComponentParameter(15, "Id", 0L);
        builder.AddComponentParameter(16, "Name", Profiles.OwnerName);
        builder.AddComponentParameter(17, "Big", true);
        builder.AddAttribute(18, "Empty", (RenderFragment)(empty =>
        {
            empty.OpenComponent<Icon>(19);
            empty.AddComponentParameter(20, "Name", "lock");
            empty.AddComponentParameter(21, "Size", 28);
            empty.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(22, " ");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "profile-name");
        builder.AddContent(25, Profiles.OwnerName);
        builder.CloseElement();
        builder.AddMarkupContent(26, " ");
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "muted small");
        // With the default name "Owner" the role isn't repeated: name "Owner" with a PIN shows
        // "PIN needed", and name "Sam" without one shows "Owner".
        builder.AddContent(29, Profiles.HasOwnerPin
            ? (Profiles.OwnerName == "Owner" ? "PIN needed" : "Owner · PIN needed")
            : (Profiles.OwnerName == "Owner" ? "" : "Owner"));
        builder.CloseElement();
        builder.CloseElement();

        foreach (var p in Profiles.Profiles)
        {
            // Key is the id in invariant culture, so id 42 gives "42" on any locale.
            var key = Key(p);
            var kids = p.Role == ProfileRole.Kids;
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "class", "profile-tile " + (kids ? "kids" : "family") + " " + (_asking == key ? "on" : ""));
            builder.AddAttribute(32, "disabled", _busy);
            // The lambda captures this iteration's p, so each tile picks its own profile.
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(p)));
            builder.OpenComponent<ProfileAvatar>(34);
            builder.AddComponentParameter(35, "Id", p.Id);
            builder.AddComponentParameter(36, "Name", p.Name);
            builder.AddComponentParameter(37, "Big", true);
            builder.CloseComponent();
            builder.AddMarkupContent(38, " ");
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "profile-name");
            builder.AddContent(41, p.Name);
            builder.CloseElement();
            builder.AddMarkupContent(42, " ");
            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "muted small");
            // The kids label never mentions a PIN, but PickAsync still asks for one whenever
            // HasPin is true.
            builder.AddContent(45, kids ? "Kids" : p.HasPin ? "Family · PIN needed" : "Family");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_asking is not null)
        {
            builder.OpenElement(46, "form");
            builder.AddAttribute(47, "class", "profile-pin");
            builder.AddAttribute(48, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SendPinAsync));
            // Preventing the default stops the browser from submitting and reloading the page, so
            // Enter runs SendPinAsync.
            builder.AddEventPreventDefaultAttribute(49, "onsubmit", true);
            builder.OpenElement(50, "input");
            builder.AddAttribute(51, "type", "password");
            builder.AddAttribute(52, "inputmode", "numeric");
            builder.AddAttribute(53, "autocomplete", "off");
            // Without a known length, the box accepts up to eight characters, the same cap
            // OnPinAsync applies.
            builder.AddAttribute(54, "maxlength", _length ?? 8);
            builder.AddAttribute(55, "placeholder", _asking == "owner" ? "Owner PIN" : "PIN");
            builder.AddAttribute(56, "aria-label", "PIN");
            // The value is written one way. OnPinAsync filters the input and the next render
            // writes the filtered text back, so typed letters vanish.
            builder.AddAttribute(57, "value", _pin);
            builder.AddAttribute(58, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPinAsync));
            builder.AddAttribute(59, "disabled", _busy);
            builder.AddAttribute(60, "autofocus");
            // Keying by _asking makes the renderer build a new input when switching between PIN
            // profiles, instead of reusing the old element.
            builder.SetKey(_asking);
            builder.AddElementReferenceCapture(61, element => _input = element);
            builder.CloseElement();
            builder.CloseElement();

            // One dot per digit of the known length; with length 6 and "12" typed, the first two
            // of six spans are "on".
            if (_length is int length)
            {
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "pin-dots");
                builder.AddAttribute(64, "aria-hidden", "true");
                for (var i = 0; i < length; i++)
                {
                    builder.OpenElement(65, "span");
                    builder.AddAttribute(66, "class", i < _pin.Length ? "on" : "");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(67, "<p class=\"muted small\">Type the PIN, then press Enter.</p>");
            }
        }

        if (_error is not null)
        {
            builder.OpenElement(68, "p");
            builder.AddAttribute(69, "class", "error");
            builder.AddContent(70, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The flag is cleared before the await, so each request focuses once. A failing FocusAsync is
    /// ignored.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_focus || _asking is null) return;
        _focus = false;
        try { await _input.FocusAsync(); } catch { }
    }

    private static string Key(PrinotorProfile p) => p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Without an owner PIN the owner is picked at once; otherwise the form opens for "owner" with
    /// its known length.
    /// </summary>
    private async Task PickOwnerAsync()
    {
        if (!Profiles.HasOwnerPin)
        {
            _error = null; _busy = true;
            // A null result leaves no error; any returned string is shown as the error.
            _error = await JS.InvokeAsync<string?>("prinotor.pickProfile", "owner", null);
            _busy = false;
        }
        else
        {
            _asking = "owner"; _pin = ""; _error = null;
            _length = Profiles.PinLength("owner");
            _focus = true;
        }
    }

    private async Task PickAsync(PrinotorProfile p)
    {
        _error = null;
        // A profile with a PIN opens the form keyed by its id; one without is picked at once, like
        // the owner.
        if (p.HasPin) { _asking = Key(p); _pin = ""; _length = Profiles.PinLength(Key(p)); _focus = true; }
        else { _busy = true; _error = await JS.InvokeAsync<string?>("prinotor.pickProfile", Key(p), null); _busy = false; }
    }

    private async Task OnPinAsync(ChangeEventArgs e)
    {
        // Keeps only ASCII digits, at most eight; pasting "12a3-45" leaves "12345".
        _pin = new string((e.Value?.ToString() ?? "").Where(char.IsAsciiDigit).Take(8).ToArray());
        if (_pin.Length > 0) _error = null;
        // A full PIN of a declared length sends itself: a four-digit PIN feels
        // wrong to have to confirm, an eight-digit one shouldn't need a button.
        if (_pin.Length == (_length ?? 8)) await SendPinAsync();
    }

    private async Task SendPinAsync()
    {
        // Fewer than four digits, or a call already pending (an auto-send followed by Enter, say),
        // sends nothing.
        if (_asking is null || _busy || _pin.Length < 4) return;
        _busy = true;
        _error = await JS.InvokeAsync<string?>("prinotor.pickProfile", _asking, _pin);
        // The PIN is cleared whether or not the pick succeeded, so a wrong PIN must be retyped in
        // full.
        _pin = "";
        _busy = false;
        _focus = _error is not null;   // wrong PIN: it has been cleared, type again
    }
}
