/*
 * Shows vault controls that depend on the policy state in a VaultStatus. When a vault is enabled
 * and the user is allowed, it offers Open VeraCrypt (only if a VeraCrypt path was found), Check
 * again, and a link that reveals the change section. When a vault is not enabled or the user is
 * not allowed, the change section appears straight away. There the user picks a drive letter and
 * either sets up a vault or forgets the current one. Every admin action runs through RunAsync,
 * which shows a waiting state, reports any error string, closes the change section on success, and
 * raises OnChanged.
 */
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

public class VaultOptions : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "vault-options");
     if (Status.PolicyEnabled && Status.UserAllowed)
    { 
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "vault-actions");
             if (_hasVeraCrypt)
            { 
        __builder.OpenElement(4, "button");
        __builder.AddAttribute(5, "class", "btn primary");
        __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenVeraCrypt));
        __builder.OpenComponent<global::Prinotor.Web.Components.Shared.Icon>(7);
        __builder.AddComponentParameter(8, "Name", "lock");
        __builder.AddComponentParameter(9, "Size", 15);
        __builder.CloseComponent();
        __builder.AddContent(10, " Open VeraCrypt");
        __builder.CloseElement();
            } 
        __builder.OpenElement(11, "button");
        __builder.AddAttribute(12, "class", "btn");
        __builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Check));
        __builder.OpenComponent<global::Prinotor.Web.Components.Shared.Icon>(14);
        __builder.AddComponentParameter(15, "Name", "refresh");
        __builder.AddComponentParameter(16, "Size", 15);
        __builder.CloseComponent();
        __builder.AddContent(17, " Check again");
        __builder.CloseElement();
        __builder.CloseElement();
             if (!_changing)
            { 
        __builder.OpenElement(18, "button");
        __builder.AddAttribute(19, "class", "link-btn small");
        __builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _changing = true));
        __builder.AddMarkupContent(21, "Use a different vault, or forget this one…");
        __builder.CloseElement();
            } 
     } 
      // This section is also visible when PolicyEnabled is true but UserAllowed is false; in that
      // case the Forget button is offered as well.
      if (_changing || !Status.PolicyEnabled || !Status.UserAllowed)
    { 
        __builder.OpenElement(22, "div");
        __builder.AddAttribute(23, "class", "vault-change");
        __builder.OpenElement(24, "label");
        __builder.OpenElement(25, "span");
// The wording depends on PolicyEnabled: an existing vault means the user is choosing a letter for
// a new one.
__builder.AddContent(26, Status.PolicyEnabled ? "New vault's drive letter" : "Drive letter VeraCrypt mounts it as");
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\n                ");
        __builder.OpenElement(28, "select");
        __builder.AddAttribute(29, "disabled", _busy);
        __builder.AddAttribute(30, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_letter));
        __builder.AddAttribute(31, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _letter = __value, _letter));
        __builder.SetUpdatesAttributeName("value");
                     foreach (var c in _letters)
                    { 
        __builder.OpenElement(32, "option");
        __builder.AddAttribute(33, "value", c);
        __builder.AddContent(34, c);
        __builder.AddContent(35, ":");
        __builder.CloseElement();
                    }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(36, "\n            ");
        __builder.OpenElement(37, "button");
        __builder.AddAttribute(38, "class", "btn primary");
        __builder.AddAttribute(39, "disabled", _busy);
        __builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SetUpAsync));
__builder.AddContent(41, Status.PolicyEnabled ? "Set up new vault" : "Set up a vault");
        __builder.CloseElement();
             if (Status.PolicyEnabled)
            { 
        __builder.OpenElement(42, "button");
        __builder.AddAttribute(43, "class", "btn danger");
        __builder.AddAttribute(44, "disabled", _busy);
        __builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ForgetAsync));
        __builder.AddContent(46, "Forget this vault");
        __builder.CloseElement();
            } 
        __builder.CloseElement();
        __builder.AddMarkupContent(47, "\n        ");
        __builder.AddMarkupContent(48, "<p class=\"muted small\">Windows asks for <strong>administrator approval</strong>, then a window asks you to choose the vault passcode.\n            Make the VeraCrypt volume first and mount it at that letter. Forgetting turns private viewing off; the files inside your VeraCrypt volume aren\'t touched.</p>");
    } 
     if (_busy) { 
        __builder.AddMarkupContent(49, "<p class=\"muted small\">Waiting for the setup window to finish…</p>");
    } 
     if (_message != null) { 
        __builder.OpenElement(50, "p");
        __builder.AddAttribute(51, "class", (_failed ? "error" : "muted") + " small");
        __builder.AddContent(52, _message);
        __builder.CloseElement();
    } 
        __builder.CloseElement();
    }
    [Parameter, EditorRequired] public VaultStatus Status { get; set; } = null!;
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// _changing reveals the change section. It is reset only after a successful setup or forget in
    /// RunAsync.
    /// </summary>
    private bool _changing, _busy, _failed;
    private string? _message;
    /// <summary>
    /// The default selection is 'V'. OnParametersSet replaces it when V is not among the free
    /// letters.
    /// </summary>
    private char _letter = 'V';
    private IReadOnlyList<char> _letters = Array.Empty<char>();
    /// <summary>
    /// VaultAdmin.VeraCryptPath is checked once, when the component is created. Installing
    /// VeraCrypt later has no effect on the button until a new instance is made.
    /// </summary>
    private readonly bool _hasVeraCrypt = VaultAdmin.VeraCryptPath() != null;

    protected override void OnParametersSet()
    {
        var vaultPath = Status.VaultPath;
        // A letter is taken from VaultPath only when it looks like "X:…". For example, "e:\Vault"
        // gives 'E', while a null path or one without a colon gives null.
        char? inUse = vaultPath is { Length: >= 2 } && vaultPath[1] == ':' ? char.ToUpperInvariant(vaultPath[0]) : null;
        _letters = VaultAdmin.FreeLetters(inUse);
        // A selection no longer in the list moves to the current vault's letter if FreeLetters
        // kept it. Otherwise it moves to the first letter offered, or to 'V' when the list is
        // empty.
        if (!_letters.Contains(_letter)) _letter = inUse is { } u && _letters.Contains(u) ? u : _letters.FirstOrDefault('V');
    }

    private void OpenVeraCrypt()
    {
        // The OpenVeraCrypt result decides both the error styling and which of the two messages
        // appears.
        _failed = !VaultAdmin.OpenVeraCrypt();
        _message = _failed ? "VeraCrypt isn't installed on this PC." : "In VeraCrypt: pick the drive letter, Select File…, then Mount. Then press Check again.";
    }

    /// <summary>
    /// Clears any old message and asks the parent to recheck. Fresh Status values then come back
    /// through OnParametersSet.
    /// </summary>
    private Task Check() { _message = null; return OnChanged.InvokeAsync(); }

    private async Task SetUpAsync() => await RunAsync(() => VaultAdmin.SetUpAsync(_letter));

    private async Task ForgetAsync()
    {
        // Cancelling the browser confirm dialog leaves everything unchanged.
        if (!await JS.InvokeAsync<bool>("confirm", "Forget this vault? Private viewing turns off and its passcode is forgotten. The files inside your VeraCrypt volume stay as they are."))
            return;
        await RunAsync(VaultAdmin.ForgetAsync);
    }

    private async Task RunAsync(Func<Task<string?>> action)
    {
        _busy = true; _message = null; StateHasChanged();
        var err = await action();
        // Unlike VaultDisks, success leaves _message null, so no "Done." text is shown. Only an
        // error string is displayed.
        _busy = false; _failed = err != null; _message = err;
        // The change section closes only on success. After a failure it stays open so the user can
        // pick another letter and try again.
        if (err == null) _changing = false;
        await OnChanged.InvokeAsync();
    }

    [Inject] private IJSRuntime JS { get; set; } = null!;
}
