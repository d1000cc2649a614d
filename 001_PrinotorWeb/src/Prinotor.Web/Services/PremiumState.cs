namespace Prinotor.Web.Services;

using Prinotor.Core.Licensing;

/// <summary>
/// Whether the "see what Premium has" dialog is up, and which feature the user was trying to use
/// when it opened (D6). A regular singleton service; each page watches <see cref="Changed"/> and
/// re-draws itself, showing or hiding the dialog - no JavaScript of its own to maintain.
/// </summary>
public sealed class PremiumState
{
    public bool IsOpen { get; private set; }

    /// <summary>The feature the user was trying to use when the dialog opened, if any.</summary>
    public Feature? Focus { get; private set; }

    /// <summary>"The user hit a Premium control" - open the dialog, saying which feature.</summary>
    public void Open(Feature? focus = null)
    {
        // Opening while already open replaces the feature shown.
        IsOpen = true;
        Focus = focus;
        Changed?.Invoke();
    }

    public void Close()
    {
        IsOpen = false;
        // Focus is cleared so a later Open with no feature doesn't show the old one. Changed fires
        // even if nothing changed.
        Focus = null;
        Changed?.Invoke();
    }

    public event Action? Changed;
}
