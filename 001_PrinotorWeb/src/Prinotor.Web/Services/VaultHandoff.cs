namespace Prinotor.Web.Services;

/// <summary>
/// Passes a freshly unlocked private session on to the vault page. Holds at most one pending
/// session; taking it clears it, and a locked session is never handed out.
/// </summary>
public sealed class VaultHandoff
{
    /// <summary>
    /// A single slot: a second Give before Take replaces the first.
    /// </summary>
    private PrivateSession? _pending;

    /// <summary>Raised when a session is handed in, so open vault pages can redirect.</summary>
    public event Action? Arrived;

    public void Give(PrivateSession session)
    {
        _pending = session;
        Arrived?.Invoke();
    }

    public PrivateSession? Take()
    {
        var session = _pending;
        _pending = null;
        // The slot is emptied even for a locked session, so it is dropped rather than kept.
        return session is { IsLocked: false } ? session : null;
    }
}
