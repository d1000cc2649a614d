/*
 * Lets the user choose a profile's icon and colour in a modal sheet and, when ManagePin is set,
 * set, change or remove their own PIN. OnInitialized copies the stored look into _icon and _color.
 * The pick buttons only change those two fields, so the preview redraws from them on every render
 * and nothing is stored until SaveAsync calls Looks.Set. OnClose receives true after a successful
 * save, and false on Cancel, Escape, the close button or a backdrop click. The PIN section calls
 * ProfileService directly, so a PIN change takes effect at once, whether or not the user later
 * saves or cancels.
 */
using Prinotor.Core.Catalog;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// Picking a profile's picture: an icon and a colour, one tap each, with the live
/// avatar up top.
/// </summary>
public class ProfileIconDialog : ComponentBase
{
    /// <summary>
    /// Looks supplies the stored look, the icon and colour lists and the background style, and
    /// stores the pending look on Save.
    /// </summary>
    [Inject] private ProfileLooks Looks { get; set; } = default!;
    /// <summary>
    /// Profiles is used only by the PIN section: to read whether profile Id has a PIN and to call
    /// SetMyPin.
    /// </summary>
    [Inject] private ProfileService Profiles { get; set; } = default!;

    [Parameter] public long Id { get; set; }
    [Parameter] public string Name { get; set; } = "";
    /// <summary>owner, family or kids: the background of the preview and of the default colour swatch.</summary>
    [Parameter] public string RoleClass { get; set; } = "owner";
    [Parameter] public EventCallback<bool> OnClose { get; set; }

    /// <summary>
    /// Also shows the controls for the caller's own PIN: you can only change your
    /// own PIN, never someone else's.
    /// </summary>
    [Parameter] public bool ManagePin { get; set; }

    /// <summary>
    /// _pinMessage is the success line under the PIN row; it is cleared at the start of every
    /// ChangePin, so it never sits beside a fresh error.
    /// </summary>
    private string? _pinMessage;
    /// <summary>
    /// These mirror the two password boxes through their binders; an empty string means nothing
    /// typed.
    /// </summary>
    private string _current = "", _new = "";

    /// <summary>
    /// A non-null pin sets or changes the PIN and null removes it. An empty current-PIN box goes to
    /// SetMyPin as null, which is the case when no PIN exists yet and only the new-PIN box is
    /// shown.
    /// </summary>
    private void ChangePin(string? pin)
    {
        _error = null;
        _pinMessage = null;
        try
        {
            // Only ArgumentException and InvalidOperationException become the red error line; any
            // other exception propagates out of the click handler.
            Profiles.SetMyPin(_current.Length > 0 ? _current : null, pin);
            _pinMessage = pin is null
                ? "PIN removed. Your profile opens straight away now."
                : "PIN saved. Prinotor asks for it next time you pick your profile.";
            // Clearing both boxes disables the PIN buttons again until fresh input is typed.
            _new = _current = "";
        }
        catch (Exception x) when (x is ArgumentException or InvalidOperationException) { _error = x.Message; }
    }

    /// <summary>
    /// Pending choice: a null _icon means the name's first letter, and a null _color means the
    /// role's default colour, matching the "letter" and "default" buttons.
    /// </summary>
    private string? _icon, _color;
    private string? _error;

    /// <summary>
    /// First character upper-cased, or "?" for an empty name; "maya" gives "M".
    /// </summary>
    private string Initial => Name.Length > 0 ? Name[..1].ToUpperInvariant() : "?";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop over-viewer");
        // A click on the dim backdrop counts as Cancel.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal icon-sheet");
        // Without stopping propagation here, every click inside the sheet would bubble to the
        // backdrop and close the dialog.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);
        // Keydown is handled on the sheet, so Escape cancels only while focus is somewhere inside
        // it.
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "modal-head");
        builder.OpenElement(9, "strong");
        builder.AddAttribute(10, "class", "ellipsis-inline");
        builder.AddContent(11, "Picture for ");
        builder.AddContent(12, Name);
        builder.CloseElement();
        builder.AddMarkupContent(13, " ");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "icon-btn");
        builder.AddAttribute(16, "title", "Close (Esc)");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.OpenComponent<Icon>(18);
        builder.AddComponentParameter(19, "Name", "x");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, " ");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "icon-body");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "icon-preview " + RoleClass);
        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "class", "profile-avatar big " + (_icon is not null ? "emoji" : ""));
        // The preview builds a ProfileLook from the pending fields instead of reading Looks, so it
        // shows the unsaved choice.
        builder.AddAttribute(27, "style", ProfileLooks.Background(new ProfileLook(_icon, _color)));
        builder.AddContent(28, _icon ?? Initial);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, " ");

        builder.AddMarkupContent(30, "<h3>Icon</h3> ");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "icon-grid");
        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "type", "button");
        builder.AddAttribute(35, "class", "icon-pick letter " + (_icon is null ? "on" : ""));
        builder.AddAttribute(36, "title", "First letter of the name");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _icon = null; }));
        builder.AddContent(38, Initial);
        builder.CloseElement();
        // Each button's lambda captures that iteration's icon, and "on" marks the one equal to
        // _icon. Sequence numbers 39–43 repeat on each pass, one set per button.
        foreach (var icon in ProfileLooks.Icons)
        {
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "type", "button");
            builder.AddAttribute(41, "class", "icon-pick " + (_icon == icon ? "on" : ""));
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _icon = icon; }));
            builder.AddContent(43, icon);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(44, " ");

        builder.AddMarkupContent(45, "<h3>Colour</h3> ");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "color-row");
        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "type", "button");
        // The default swatch takes its background from RoleClass and is marked "on" when _color is
        // null.
        builder.AddAttribute(50, "class", "color-pick default " + RoleClass + " " + (_color is null ? "on" : ""));
        builder.AddAttribute(51, "title", "The usual colour for this kind of profile");
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _color = null; }));
        builder.CloseElement();
        // Only key is stored in _color; from and to paint each swatch as a 135-degree gradient,
        // and title becomes its tooltip.
        foreach (var (key, title, from, to) in ProfileLooks.Colors)
        {
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", "color-pick " + (_color == key ? "on" : ""));
            builder.AddAttribute(56, "title", title);
            builder.AddAttribute(57, "style", "background: linear-gradient(135deg, " + from + ", " + to + ")");
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _color = key; }));
            builder.CloseElement();
        }
        builder.CloseElement();

        if (ManagePin)
        {
            // If no listed profile has this Id, hasPin is false and the section behaves as for a
            // profile without a PIN.
            var hasPin = Profiles.Profiles.FirstOrDefault(p => p.Id == Id)?.HasPin ?? false;
            builder.AddMarkupContent(59, "<h3>My PIN</h3> ");
            builder.OpenElement(60, "p");
            builder.AddAttribute(61, "class", "muted small");
            builder.AddContent(62, hasPin ? "Your profile asks for a PIN when it's picked." : "No PIN: anyone at home can open your profile.");
            builder.CloseElement();
            builder.AddMarkupContent(63, " ");
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "pin-row");
            // The current-PIN box appears only when a PIN exists, because SetMyPin needs it only
            // then.
            if (hasPin)
            {
                builder.OpenElement(66, "input");
                builder.AddAttribute(67, "type", "password");
                builder.AddAttribute(68, "inputmode", "numeric");
                builder.AddAttribute(69, "maxlength", "8");
                builder.AddAttribute(70, "autocomplete", "current-password");
                builder.AddAttribute(71, "placeholder", "Current PIN");
                builder.AddAttribute(72, "aria-label", "Current PIN");
                builder.AddAttribute(73, "value", BindConverter.FormatValue(_current));
                // The binder writes each keystroke into _current, and SetUpdatesAttributeName
                // tells the renderer that this event updates "value", keeping the box and the
                // field in step.
                builder.AddAttribute(74, "oninput", EventCallback.Factory.CreateBinder(this, value => _current = value ?? "", _current));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }
            builder.OpenElement(75, "input");
            builder.AddAttribute(76, "type", "password");
            builder.AddAttribute(77, "inputmode", "numeric");
            builder.AddAttribute(78, "maxlength", "8");
            builder.AddAttribute(79, "autocomplete", "new-password");
            builder.AddAttribute(80, "placeholder", hasPin ? "New PIN" : "New PIN (4–8 digits)");
            builder.AddAttribute(81, "aria-label", "New PIN");
            builder.AddAttribute(82, "value", BindConverter.FormatValue(_new));
            builder.AddAttribute(83, "oninput", EventCallback.Factory.CreateBinder(this, value => _new = value ?? "", _new));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(84, " ");
            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "class", "btn small");
            // Only length is checked here: with a PIN, current "1234" and new "98" leave the
            // button disabled. Any other rule is up to SetMyPin, whose rejection lands in _error.
            builder.AddAttribute(87, "disabled", _new.Length < 4 || (hasPin && _current.Length < 4));
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ChangePin(_new); }));
            builder.AddContent(89, hasPin ? "Change PIN" : "Set PIN");
            builder.CloseElement();
            if (hasPin)
            {
                builder.OpenElement(90, "button");
                builder.AddAttribute(91, "class", "btn ghost small");
                builder.AddAttribute(92, "disabled", _current.Length < 4);
                // Removing passes null as the new PIN, but still needs at least four characters in
                // the current-PIN box.
                builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ChangePin(null); }));
                builder.AddContent(94, "Remove PIN");
                builder.CloseElement();
            }
            builder.CloseElement();
            if (_pinMessage is not null)
            {
                builder.OpenElement(95, "p");
                builder.AddAttribute(96, "class", "small ok-text");
                builder.AddContent(97, _pinMessage);
                builder.CloseElement();
            }
        }

        // _error is shared by PIN failures and a refused save, and shows below everything else in
        // the body.
        if (_error is not null)
        {
            builder.OpenElement(98, "p");
            builder.AddAttribute(99, "class", "error");
            builder.AddContent(100, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(101, " ");

        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "modal-foot");
        builder.AddMarkupContent(104, "<span class=\"spacer\"></span> ");
        builder.OpenElement(105, "button");
        builder.AddAttribute(106, "class", "btn ghost");
        builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.AddContent(108, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(109, " ");
        builder.OpenElement(110, "button");
        builder.AddAttribute(111, "class", "btn primary");
        builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.OpenComponent<Icon>(113);
        builder.AddComponentParameter(114, "Name", "check");
        builder.AddComponentParameter(115, "Size", 14);
        builder.CloseComponent();
        builder.AddContent(116, " Save");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The look is copied only here, so later renders keep the pending picks instead of reloading
    /// the stored look.
    /// </summary>
    protected override void OnInitialized()
    {
        var look = Looks.Of(Id);
        (_icon, _color) = (look.Icon, look.Color);
    }

    /// <summary>
    /// If Looks.Set throws UnauthorizedAccessException, its message is shown and the dialog stays
    /// open; otherwise OnClose gets true.
    /// </summary>
    private async Task SaveAsync()
    {
        try { Looks.Set(Id, new ProfileLook(_icon, _color)); }
        catch (UnauthorizedAccessException x) { _error = x.Message; return; }
        await OnClose.InvokeAsync(true);
    }

    /// <summary>
    /// Cancel discards the pending picks, since only SaveAsync stores them.
    /// </summary>
    private Task CancelAsync() => OnClose.InvokeAsync(false);

    /// <summary>
    /// Only the Escape key cancels; every other key is ignored.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e) { if (e.Key == "Escape") await CancelAsync(); }
}
