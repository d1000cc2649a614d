/*
 * Lists the main vault disk and any extra vault disks from a VaultStatus, and lets the user add or
 * remove extra disks by drive letter. The drive-letter dropdown offers D to Z, minus the letters
 * already used by the main or extra vaults. That list is rebuilt whenever new parameters arrive.
 * Adding and removing both go through RunAsync, which marks the component busy, awaits a
 * VaultAdmin call that returns an error string or null, shows the outcome, and then raises
 * OnChanged. A new Status passed in by the parent then refreshes the list and the free letters.
 */
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

public class VaultDisks : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "details");
        __builder.AddAttribute(1, "class", "vault-disks");
        // The panel starts expanded whenever any extra vault exists. It also stays expanded once
        // _open has been set by an add attempt.
        __builder.AddAttribute(2, "open", _open || (Status.ExtraVaults?.Count ?? 0) > 0);
        __builder.OpenElement(3, "summary");
        __builder.AddContent(4, "Vault disks ");
        __builder.OpenElement(5, "span");
        __builder.AddAttribute(6, "class", "muted small");
        // The count always includes the main vault, so an absent ExtraVaults list shows "1 in
        // use".
        __builder.AddContent(7, 1 + (Status.ExtraVaults?.Count ?? 0));
        __builder.AddContent(8, " in use");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n    ");
        __builder.OpenElement(10, "ul");
        __builder.AddAttribute(11, "class", "vault-disk-list");
        __builder.OpenElement(12, "li");
        __builder.OpenComponent<global::Prinotor.Web.Components.Shared.Icon>(13);
        __builder.AddComponentParameter(14, "Name", "drive");
        __builder.AddComponentParameter(15, "Size", 15);
        __builder.CloseComponent();
        __builder.AddContent(16, " ");
        __builder.OpenElement(17, "strong");
        __builder.AddContent(18, Status.VaultPath?.TrimEnd('\\'));
        __builder.CloseElement();
        __builder.AddMarkupContent(19, "\n            ");
        __builder.AddMarkupContent(20, "<span class=\"pill\">main</span>\n            ");
        __builder.AddMarkupContent(21, "<span class=\"muted small\">Private Prinotor keeps its catalog here</span>");
        __builder.CloseElement();
         // Each extra vault is a path and a mounted flag. The letter passed to Remove is the
         // path's first character as stored, not upper-cased. An empty path falls back to 'V'.
         foreach (var (letterPath, mounted) in Status.ExtraVaults ?? Array.Empty<(string, bool)>())
        { var letter = letterPath.Length > 0 ? letterPath[0] : 'V'; 
        __builder.OpenElement(22, "li");
        __builder.OpenComponent<global::Prinotor.Web.Components.Shared.Icon>(23);
        __builder.AddComponentParameter(24, "Name", "drive");
        __builder.AddComponentParameter(25, "Size", 15);
        __builder.CloseComponent();
        __builder.AddContent(26, " ");
        __builder.OpenElement(27, "strong");
        __builder.AddContent(28, letterPath.TrimEnd('\\'));
        __builder.CloseElement();
        __builder.AddMarkupContent(29, "\n                ");
        __builder.OpenElement(30, "span");
        __builder.AddAttribute(31, "class", "pill " + (mounted ? "ok" : "warn"));
        __builder.AddContent(32, mounted ? "mounted" : "not mounted");
        __builder.CloseElement();
        __builder.AddMarkupContent(33, "\n                <span class=\"spacer\"></span>\n                ");
        __builder.OpenElement(34, "button");
        __builder.AddAttribute(35, "class", "link-btn small");
        __builder.AddAttribute(36, "disabled", _busy);
        __builder.AddAttribute(37, "title", "Stop using this disk for the vault (its files aren't touched)");
        // The lambda captures this iteration's letter, so each Remove button targets its own disk.
        __builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RemoveAsync(letter)));
        __builder.AddContent(39, "Remove");
        __builder.CloseElement();
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(40, "\n    ");
        __builder.OpenElement(41, "div");
        __builder.AddAttribute(42, "class", "vault-change");
        __builder.OpenElement(43, "label");
        __builder.AddMarkupContent(44, "<span>Add another disk: VeraCrypt volume mounted at</span>\n            ");
        __builder.OpenElement(45, "select");
        __builder.AddAttribute(46, "disabled", _busy);
        __builder.AddAttribute(47, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_letter));
        __builder.AddAttribute(48, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _letter = __value, _letter));
        __builder.SetUpdatesAttributeName("value");
                 foreach (var c in _letters)
                { 
        __builder.OpenElement(49, "option");
        __builder.AddAttribute(50, "value", c);
        __builder.AddContent(51, c);
        __builder.AddContent(52, ":");
        __builder.CloseElement();
                }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(53, "\n        ");
        __builder.OpenElement(54, "button");
        __builder.AddAttribute(55, "class", "btn");
        __builder.AddAttribute(56, "disabled", _busy);
        __builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AddAsync));
        __builder.OpenComponent<global::Prinotor.Web.Components.Shared.Icon>(58);
        __builder.AddComponentParameter(59, "Name", "plus");
        __builder.AddComponentParameter(60, "Size", 14);
        __builder.CloseComponent();
        __builder.AddContent(61, " Add vault disk");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(62, "\n    ");
        __builder.AddMarkupContent(63, "<p class=\"muted small\">\n        For when one disk isn\'t enough: make another VeraCrypt volume on a different disk (same password is fine), mount it,\n        and add its drive letter here. Private Prinotor then shows everything on all the disks together: add a folder on the\n        new disk to a library, and drag files between disks on the Organize page. Windows asks for <strong>administrator approval</strong>.\n    </p>");
    if (_busy) { 
        __builder.AddMarkupContent(64, "<p class=\"muted small\">Waiting for the setup window to finish…</p>");
    } 
     if (_message != null) { 
        __builder.OpenElement(65, "p");
        __builder.AddAttribute(66, "class", (_failed ? "error" : "muted") + " small");
        __builder.AddContent(67, _message);
        __builder.CloseElement();
    } 
        __builder.CloseElement();
    }
    [Parameter, EditorRequired] public VaultStatus Status { get; set; } = null!;
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// _open keeps the details panel expanded after an add attempt. _busy disables the controls
    /// while a VaultAdmin call is running. _failed chooses error styling for _message.
    /// </summary>
    private bool _open, _busy, _failed;
    private string? _message;
    /// <summary>
    /// The default selection is 'W', and it is kept only while W is free (see OnParametersSet).
    /// </summary>
    private char _letter = 'W';
    private IReadOnlyList<char> _letters = Array.Empty<char>();

    protected override void OnParametersSet()
    {
        // Collects the upper-cased first letter of the main path and of each extra vault name,
        // skipping null or one-character entries. For example, "v:\" and "W:\" give {V, W}.
        var inUse = new[] { Status.VaultPath }
            .Concat(Status.ExtraVaults?.Select(e => e.Name) ?? Array.Empty<string>())
            .Where(p => p is { Length: >= 2 })
            .Select(p => char.ToUpperInvariant(p[0]))
            .ToHashSet();
        // Builds the 23 letters D through Z and removes the ones in use.
        _letters = Enumerable.Range('D', 'Z' - 'D' + 1)
            .Select(c => (char)c)
            .Where(c => !inUse.Contains(c))
            .ToList();
        // A selection that has just become used falls back to the first free letter, or to 'W' if
        // none is free. For example, with V and W taken, 'W' becomes 'D'.
        if (!_letters.Contains(_letter)) _letter = _letters.FirstOrDefault('W');
    }

    private Task AddAsync()
    {
        // The panel is forced open so the result message stays visible even when no extra vaults
        // exist yet.
        _open = true;
        // Checks that the selected drive root exists on the machine running this code. Without it,
        // nothing is passed to VaultAdmin and an explanatory failure message is shown.
        if (!Directory.Exists($"{_letter}:\\"))
        {
            _failed = true;
            _message = $"Nothing is mounted at {_letter}: yet. Mount the new VeraCrypt volume there first, then add it.";
            return Task.CompletedTask;
        }
        return RunAsync(() => VaultAdmin.AddVaultAsync(_letter));
    }

    private async Task RemoveAsync(char letter)
    {
        // Uses the browser's confirm dialog through JS interop; cancelling returns without any
        // change or message.
        if (!await JS.InvokeAsync<bool>("confirm", $"Stop using {letter}: as a vault disk?\n\nThe files on it aren't touched, but private Prinotor won't show them any more."))
            return;
        await RunAsync(() => VaultAdmin.RemoveVaultAsync(letter));
    }

    private async Task RunAsync(Func<Task<string?>> action)
    {
        // StateHasChanged renders the disabled controls and the waiting text before the possibly
        // long VaultAdmin call is awaited.
        _busy = true; _message = null; StateHasChanged();
        var err = await action();
        // A null result counts as success and is shown as "Done."; any other string is shown as
        // the error.
        _busy = false; _failed = err != null;
        _message = err ?? "Done.";
        // Raised after success and failure alike, so the parent can supply a fresh Status in
        // either case.
        await OnChanged.InvokeAsync();
    }

    [Inject] private IJSRuntime JS { get; set; } = null!;
}
