using Prinotor.Core.Licensing;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

/// <summary>The Premium sheet. One instance on a page, shown while PremiumState has it open.</summary>
public partial class PremiumDialog : IDisposable
{
    [Inject] private IJSRuntime         JS         { get; set; } = null!;
    [Inject] private ProfileSession     Who        { get; set; } = null!;
    [Inject] private PremiumState       PremiumUi  { get; set; } = null!;
    [Inject] private LicenseService     License    { get; set; } = null!;

    private string _key = "";
    private string? _problem;
    private bool _showKey;
    private bool _copied;

    /// <summary>"Free my PCs" / "Try again" are running, and what the server said back.</summary>
    private bool _freeBusy;
    private string? _freeSaid;

    protected override void OnInitialized()
    {
        PremiumUi.Changed += OnChanged;
        License.Changed += OnChanged;
    }

    /// <summary>
    /// Either service can raise Changed off the render thread, so the re-render is handed to the
    /// component's dispatcher through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private void Activate()
    {
        _problem = License.Activate(_key);
        // A null result means the key was accepted, so only then is the box cleared. On failure
        // the typed key stays so it can be corrected beside the message.
        if (_problem is null) _key = "";
    }

    private Task RemoveAsync()
    {
        License.Remove();
        return Task.CompletedTask;
    }

    /// <summary>Ask for the email with the link that frees the Premium PCs you can no longer use yourself.</summary>
    private async Task EmailFreeLinkAsync()
    {
        _freeBusy = true;
        // The finally clears the busy flag even if the call throws, so the buttons never stay
        // stuck.
        try     { _freeSaid = await License.EmailFreeLinkAsync(); }
        finally { _freeBusy = false; }
    }

    /// <summary>After opening the emailed link, ask the server again.</summary>
    private async Task TryAgainAsync()
    {
        _freeBusy = true;
        try     { _freeSaid = await License.TryAgainAsync(); }
        finally { _freeBusy = false; }
    }

    private async Task CopyKeyAsync()
    {
        // Clipboard access needs a secure context (localhost counts); if it is blocked,
        // show the key to copy by hand instead.
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", License.KeyText ?? "");
            _copied = true;
        }
        catch (JSException) { _showKey = true; }
    }

    /// <summary>
    /// Both handlers are removed here because the services otherwise keep a reference to this
    /// dialog after it leaves the page.
    /// </summary>
    public void Dispose()
    {
        PremiumUi.Changed -= OnChanged;
        License.Changed -= OnChanged;
    }
}
