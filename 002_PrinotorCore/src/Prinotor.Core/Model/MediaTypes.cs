namespace Prinotor.Core.Model;

/// <summary>
/// Which files are media, and which libraries take which kinds. By extension only: the scanner never
/// reads a file body.
/// </summary>
public static class MediaTypes
{
    private static readonly Dictionary<string, MediaKind> ByExtension = Build(
        (MediaKind.Photo, [".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".gif", ".bmp", ".tif", ".tiff", ".heic", ".heif",
            ".webp", ".avif", ".dng", ".cr2", ".cr3", ".nef", ".arw", ".orf", ".rw2", ".raf"]),
        (MediaKind.Video, [".mp4", ".m4v", ".mov", ".avi", ".mkv", ".wmv", ".mpg", ".mpeg", ".webm", ".3gp", ".mts", ".m2ts", ".ts"]),
        (MediaKind.Audio, [".mp3", ".m4a", ".aac", ".flac", ".wav", ".ogg", ".oga", ".opus", ".wma", ".aiff"]),
        (MediaKind.Document, [".pdf", ".doc", ".docx", ".odt", ".rtf", ".pages", ".xls", ".xlsx", ".ods", ".csv", ".numbers",
            ".ppt", ".pptx", ".odp", ".key", ".txt", ".md", ".log", ".json", ".xml", ".htm", ".html", ".epub", ".docm", ".fb2", ".mobi"]));

    private static readonly HashSet<string> BrowserPhotos = new(StringComparer.OrdinalIgnoreCase)
    { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".gif", ".bmp", ".webp", ".avif" };

    private static Dictionary<string, MediaKind> Build(params (MediaKind Kind, string[] Extensions)[] groups) =>
        groups.SelectMany(g => g.Extensions.Select(e => (e, g.Kind)))
            .ToDictionary(p => p.e, p => p.Kind, StringComparer.OrdinalIgnoreCase);

    /// <summary>The kind of a file by its extension (".jpg" or "jpg"); null when it isn't media.</summary>
    public static MediaKind? Classify(string extension)
    {
        if (string.IsNullOrEmpty(extension)) return null;
        if (extension[0] != '.') extension = "." + extension;
        return ByExtension.TryGetValue(extension, out var kind) ? kind : null;
    }

    public static MediaKind? Classify(FileInfo file) => Classify(file.Extension);

    /// <summary>Reserved roots are guarded folders, never libraries to scan.</summary>
    public static bool IsScannable(LibraryKind kind) => kind != LibraryKind.Reserved;

    /// <summary>Whether a library of this kind catalogs files of that kind.</summary>
    public static bool LibraryAccepts(LibraryKind library, MediaKind kind) => library switch
    {
        LibraryKind.PersonalMedia => kind is MediaKind.Photo or MediaKind.Video,
        LibraryKind.Movies => kind == MediaKind.Video,
        LibraryKind.Music => kind == MediaKind.Audio,
        LibraryKind.Documents => kind == MediaKind.Document,
        LibraryKind.Reserved => false,
        _ => kind is MediaKind.Photo or MediaKind.Video or MediaKind.Audio or MediaKind.Document,
    };

    /// <summary>The "._name" and ".DS_Store" files a Mac leaves beside real ones.</summary>
    public static bool IsMacMetadata(string name) =>
        name.StartsWith("._", StringComparison.Ordinal) || name.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a browser shows this photo format as it is.</summary>
    public static bool CanPreviewPhoto(string extension) => BrowserPhotos.Contains(extension ?? "");
}
