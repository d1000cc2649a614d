using System.IO;

namespace Prinotor.Premium.Watch;

/// <summary>
/// A folder the library keeps an eye on: anything that arrives in it later
/// appears in Prinotor on its own, without anyone adding it.
/// </summary>
/// <param name="Id">Stable for as long as the folder is watched.</param>
/// <param name="Path">What it is called on this PC.</param>
/// <param name="SinceUtc">When watching began; nothing older is taken.</param>
/// <param name="Subfolder">Something inside it to follow instead of all of it.
/// Empty follows all of it.</param>
/// <param name="MoveOriginals">Move what is taken out of the folder being watched
/// into the library. Off by default.</param>
/// <param name="Subfolders">Watch the folder's subfolders as well.
/// On by default: a download folder is rarely flat.</param>
/// <param name="SkipExistingNames">Leave out a file whose name the library folder already holds.</param>
public sealed record WatchedFolder(
    string Id, string Path, DateTime SinceUtc, string Subfolder = "",
    bool MoveOriginals = false, bool Subfolders = true, bool SkipExistingNames = false)
{
    /// <summary>What to call it by: its name rather than its whole way.</summary>
    public string Name => System.IO.Path.GetFileName(Path.TrimEnd('\\')) is { Length: > 0 } name ? name : Path;
}
