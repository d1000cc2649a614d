using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

public sealed partial class LibraryWatcher
{
    /// <summary>
    /// Whether a change at this path can change what a library shows: a media file, or a folder
    /// (made, renamed or gone, with its files). Partial downloads, temporary files, a Mac's
    /// "._" leftovers and the shrink pass's own scratch files are not worth a check.
    /// </summary>
    internal static bool Matters(string path)
    {
        var name = Path.GetFileName(path);
        // An empty name comes from a path that ends in a separator.
        if (string.IsNullOrEmpty(name) || MediaTypes.IsMacMetadata(name)
            || name.Contains(".prinotor-shrink", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var extension = Path.GetExtension(name);
        // A name without an extension passes even when nothing exists there any more, because a
        // deleted folder can no longer be confirmed with Directory.Exists.
        return MediaTypes.Classify(extension) is not null || extension.Length == 0 || Directory.Exists(path);
    }
}
