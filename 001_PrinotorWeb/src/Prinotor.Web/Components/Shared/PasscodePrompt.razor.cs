/*
 * Shows the private vault passcode sheet, and renders nothing unless the license includes
 * Feature.PrivateVault. After the first render it registers a DotNetObjectReference with
 * prinotor.initVaultShortcut, and JS later calls Open on it to load the vault status and show the
 * sheet. If the status allows unlocking, a passcode form runs UnlockAsync. On success it gives the
 * session to VaultHandoff and navigates to "private". Otherwise it shows the status message and
 * VaultOptions, whose change callback runs Recheck. A one-shot _focus flag asks OnAfterRenderAsync
 * to focus the input or the sheet after the next render.
 */
using Prinotor.Core.Licensing;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// The passcode sheet for the private vault, opened from the browser's keyboard shortcut (wired through <see cref="JS"/>).
/// On unlock the session is handed off through <see cref="VaultHandoff"/> and the app navigates to the private view.
/// </summary>
public class PasscodePrompt : ComponentBase, IDisposable
{
    [Inject] private PrivateVaultService Vault { get; set; } = null!;
    [Inject] private VaultHandoff Handoff { get; set; } = null!;
    [Inject] private LicenseService LicenseGate { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// _open shows the sheet, _focus is a one-shot focus request, and _busy disables the form while
    /// an unlock runs.
    /// </summary>
    private bool _open, _focus, _busy;
    /// <summary>
    /// Bound to the input; Open, Close and each unlock attempt reset it to empty.
    /// </summary>
    private string _code = "";
    private string? _error;
    /// <summary>
    /// Null until Open loads it; while null the sheet shows only the close button and the icon.
    /// </summary>
    private VaultStatus? _status;
    private ElementReference _input, _sheet;
    /// <summary>
    /// Created on the first render and released in Dispose.
    /// </summary>
    private DotNetObjectReference<PasscodePrompt>? _ref;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Checked on every render, so nothing is drawn, open or not, without the feature.
        if (!LicenseGate.Has(Feature.PrivateVault))
        {
            return;
        }

        if (_open)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "modal-backdrop over-viewer");
            // A click on the backdrop closes the sheet; the sheet stops propagation below, so
            // clicks inside it do not.
            __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "modal passcode-sheet");
            // Lets the sheet itself take focus when there is no input, so Esc still reaches OnKey.
            __builder.AddAttribute(5, "tabindex", "-1");
            __builder.AddEventStopPropagationAttribute(6, "onclick", true);
            __builder.AddAttribute(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
            __builder.AddElementReferenceCapture(8, __value => {
                        _sheet = __value;
                    }
            );
            __builder.OpenElement(9, "button");
            __builder.AddAttribute(10, "class", "icon-btn passcode-close");
            __builder.AddAttribute(11, "title", "Close (Esc)");
            __builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(13);
            __builder.AddComponentParameter(14, "Name", (object?)("x"));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(15, "\n            ");
            __builder.OpenElement(16, "div");
            __builder.AddAttribute(17, "class", "vault-icon " + (_status?.CanUnlock == true ? "ready" : ""));
            __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(18);
            __builder.AddComponentParameter(19, "Name", (object?)("lock"));
            __builder.AddComponentParameter(20, "Size", (object?)(30));
            __builder.CloseComponent();
            __builder.CloseElement();
            if (_status is { CanUnlock: true })
            {
                __builder.AddMarkupContent(21, "<h2>Private vault</h2>\n                ");
                __builder.OpenElement(22, "form");
                __builder.AddAttribute(23, "class", "passcode-form");
                __builder.AddAttribute(24, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, UnlockAsync));
                // Stops the browser's own form submission; UnlockAsync handles the submit instead.
                __builder.AddEventPreventDefaultAttribute(25, "onsubmit", true);
                __builder.OpenElement(26, "input");
                __builder.AddAttribute(27, "type", "password");
                __builder.AddAttribute(28, "inputmode", "text");
                __builder.AddAttribute(29, "autocomplete", "off");
                __builder.AddAttribute(30, "placeholder", "Passcode");
                __builder.AddAttribute(31, "aria-label", "Passcode");
                __builder.AddAttribute(32, "disabled", _busy);
                __builder.AddAttribute(33, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_code));
                // Updates _code on every keystroke, so the Unlock button's disabled state follows
                // the text.
                __builder.AddAttribute(34, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _code = __value, _code));
                __builder.SetUpdatesAttributeName("value");
                __builder.AddElementReferenceCapture(35, __value => {
                        _input = __value;
                    }
                );
                __builder.CloseElement();
                __builder.AddMarkupContent(36, "\n                    ");
                __builder.OpenElement(37, "button");
                __builder.AddAttribute(38, "class", "btn primary");
                __builder.AddAttribute(39, "type", "submit");
                __builder.AddAttribute(40, "disabled", _busy || string.IsNullOrEmpty(_code));
                __builder.AddContent(41, _busy ? "Checking…" : "Unlock");
                __builder.CloseElement();
                __builder.CloseElement();
                if (_error != null)
                {
                    __builder.OpenElement(42, "p");
                    __builder.AddAttribute(43, "class", "error");
                    __builder.AddContent(44, _error);
                    __builder.CloseElement();
                }
            }
            else if (_status != null)
            {
                __builder.OpenElement(45, "h2");
                __builder.AddContent(46, _status.PolicyEnabled ? "Vault not available" : "Private viewing is off");
                __builder.CloseElement();
                __builder.AddMarkupContent(47, "\n                ");
                __builder.OpenElement(48, "p");
                __builder.AddAttribute(49, "class", "muted");
                __builder.AddContent(50, _status.Message);
                __builder.CloseElement();
                __builder.AddMarkupContent(51, "\n                ");
                __builder.OpenComponent<Prinotor.Web.Components.Shared.VaultOptions>(52);
                __builder.AddComponentParameter(53, "Status", (object?)(_status));
                // After VaultOptions reports a change, Recheck reloads the status.
                __builder.AddComponentParameter(54, "OnChanged", (Microsoft.AspNetCore.Components.EventCallback)Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Recheck));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
}

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Done only once, so a single reference is registered. A JSException leaves the
            // component without the shortcut but still working.
            _ref = DotNetObjectReference.Create(this);
            try
            {
                await JS.InvokeVoidAsync("prinotor.initVaultShortcut", _ref);
            }
            catch (JSException)
            {
            }
        }

        // Runs after render because the element references are captured during rendering. The flag
        // is reset before the await, so each request focuses once: the input when unlocking is
        // possible, otherwise the sheet.
        if (_focus && _open)
        {
            _focus = false;
            try
            {
                await (_status?.CanUnlock == true ? _input : _sheet).FocusAsync();
            }
            catch
            {
                // Focus is best-effort (the element may not exist yet).
            }
        }
    }

    [JSInvokable]
    public Task Open() => InvokeAsync(() =>
    {
        _status = Vault.Status();
        _code = "";
        _error = null;
        _open = true;
        _focus = true;
        StateHasChanged();
    });

    private async Task UnlockAsync()
    {
        // An empty passcode returns without calling the vault.
        if (string.IsNullOrEmpty(_code))
        {
            return;
        }

        _busy = true;
        _error = null;
        var code = _code;
        _code = ""; // Don't keep the passcode in a component's state past the attempt.
        // Renders before the await so "Checking…" and the disabled controls show during the
        // attempt.
        StateHasChanged();
        // Returns the session and an error; a null session means the unlock failed.
        var (session, error) = await ViewerScope.Run(() => Vault.Unlock(code));
        _busy = false;
        if (session is null)
        {
            _error = error;
            _status = Vault.Status(); // Locked-out / policy may have changed underneath the form.
            _focus = true;
            return;
        }

        // Closed before navigating; forceLoad false keeps the navigation inside the app rather
        // than doing a full page load.
        _open = false;
        Handoff.Give(session);
        Nav.NavigateTo("private", forceLoad: false, replace: false);
    }

    /// <summary>
    /// Invoked through an EventCallback, which re-renders afterwards, so no StateHasChanged is
    /// needed.
    /// </summary>
    private void Recheck()
    {
        _status = Vault.Status();
        _error = null;
        _focus = true;
    }

    private void OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
        {
            Close();
        }
    }

    /// <summary>
    /// _status is kept here, but Open reloads it on the next opening.
    /// </summary>
    private void Close()
    {
        _open = false;
        _code = "";
        _error = null;
    }

    /// <summary>
    /// Releases the reference so JS can no longer reach this instance.
    /// </summary>
    public void Dispose() => _ref?.Dispose();
}
