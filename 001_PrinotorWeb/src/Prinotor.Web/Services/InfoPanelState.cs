namespace Prinotor.Web.Services;

using Prinotor.Core.Model;

/// <summary>
/// The picture whose details are showing, and whether they're editable.
/// </summary>
public sealed class InfoPanelState
{
    public MediaFile? File { get; private set; }

    /// <summary>Whether the panel is in editing form.</summary>
    public bool Editing { get; private set; }

    /// <summary>
    /// Close clears Editing with File, so a later Open starts in view mode unless asked otherwise.
    /// </summary>
    public bool IsOpen => File is not null;

    public event Action? Changed;

    /// <summary>Show a picture's details; <paramref name="edit"/> opens the editing form.</summary>
    public void Open(MediaFile file, bool edit = false)
    {
        File = file;
        Editing = edit;
        Changed?.Invoke();
    }

    /// <summary>The Details button, on any picture or video tile: show it, or hide when it's the one on show and not being edited.</summary>
    public void Toggle(MediaFile file)
    {
        // Clicking the picture on show closes it only in view mode. While editing, the same click
        // reopens it in view mode, which drops the form.
        if (File?.Id == file.Id && !Editing) { Close(); return; }
        Open(file);
    }

    /// <summary>Switch the panel to its editing form.</summary>
    public void SetEditing(bool editing)
    {
        if (File is null) return; // nothing's open; don't let the Changed subscriber re-add it
        Editing = editing;
        Changed?.Invoke();
    }

    public void Close()
    {
        File = null;
        Editing = false;
        Changed?.Invoke();
    }
}
