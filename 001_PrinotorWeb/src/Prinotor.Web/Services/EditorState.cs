namespace Prinotor.Web.Services;

using Prinotor.Core.Model;

/// <summary>
/// Which picture the rotate & crop tool is open on, or none, with a page-wide modal over the
/// gallery. A gallery starts it; the shell shows it.
/// </summary>
public sealed class EditorState
{
    public MediaFile? File { get; private set; }

    /// <summary>
    /// Raised after every Open and Close so the shell repaints.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Opening replaces whatever picture was open.
    /// </summary>
    public void Open(MediaFile photo)
    {
        File = photo;
        Changed?.Invoke();
    }

    public void Close()
    {
        File = null;
        Changed?.Invoke();
    }
}
