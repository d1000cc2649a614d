namespace Prinotor.Web.Services;

using Prinotor.Core.Editing;
using Prinotor.Core.Model;

/// <summary>
/// One photo open in the editor: the picture as opened and each change made to it since, newest last. Undo drops
/// the newest; nothing is written to disk until the editor saves.
/// </summary>
public sealed class EditSession(MediaFile file, RgbaImage original)
{
    private readonly List<(RgbaImage Image, string Step)> _changes = [];

    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>The photo the session was opened on.</summary>
    public MediaFile File { get; } = file;

    /// <summary>Goes up with every change, undo and reset, so the preview's address changes with the picture.</summary>
    public int Version { get; private set; }

    /// <summary>The picture as it stands now.</summary>
    public RgbaImage Current => _changes.Count > 0 ? _changes[^1].Image : original;

    /// <summary>What each change did, in the order they were made.</summary>
    public IReadOnlyList<string> Steps => _changes.Select(c => c.Step).ToList();

    public bool CanUndo => _changes.Count > 0;

    /// <summary>True when the picture differs from the one opened.</summary>
    public bool Changed => _changes.Count > 0;

    /// <summary>The subject's mask for the AI edits, kept while the picture keeps <see cref="SubjectSize"/>.</summary>
    public float[]? Subject { get; set; }
    public (int Width, int Height) SubjectSize { get; set; }

    /// <summary>A change: <paramref name="image"/> becomes the current picture, named <paramref name="step"/> in the history.</summary>
    public void Push(RgbaImage image, string step)
    {
        _changes.Add((image, step));
        Version++;
    }

    /// <summary>Drops the newest change.</summary>
    public void Undo()
    {
        if (_changes.Count == 0) return;
        _changes.RemoveAt(_changes.Count - 1);
        Version++;
    }

    /// <summary>Back to the picture as opened.</summary>
    public void Reset()
    {
        _changes.Clear();
        Version++;
    }
}
