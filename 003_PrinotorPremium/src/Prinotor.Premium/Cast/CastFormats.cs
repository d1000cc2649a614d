using Prinotor.Web.Services;

namespace Prinotor.Premium.Cast;

/// <summary>
/// What each casting device can decode with no help — the whole decision of
/// whether to serve a file as they keep it (byte ranges, so seeking is free) or
/// transcode it on the way out.
/// </summary>
/// <remarks>
/// The lists err toward transcoding: handing a device a format it can't decode
/// gives it nothing at all, where converting costs a little CPU and the device
/// gets a working stream. The source file is never touched.
/// </remarks>
public static class CastFormats
{
    /// <summary>
    /// Formats the Chromecast's own player decodes: mp4 and webm video,
    /// mp3/aac/wav/ogg/opus/flac audio, and jpeg/gif/png/bmp/webp images.
    /// Matroska isn't among them, so .mkv/.avi transcode.
    /// </summary>
    private static readonly HashSet<string> Chromecast = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".webm", ".mp3", ".m4a", ".aac", ".wav", ".ogg", ".oga", ".opus",
        ".flac", ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".gif", ".bmp", ".webp",
    };

    /// <summary>What a DLNA set-top reliably decodes.</summary>
    private static readonly HashSet<string> Tv = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".mkv", ".avi", ".ts", ".mts", ".m2ts", ".mpg", ".mpeg",
        ".mp3", ".m4a", ".aac", ".wav", ".flac", ".jpg", ".jpeg", ".jpe", ".jfif", ".png",
    };

    /// <summary>
    /// The extension includes its dot and is matched case-insensitively, for example ".MKV" against
    /// ".mkv". Every kind other than Chromecast uses the Tv list.
    /// </summary>
    public static bool Plays(CastKind kind, string extension) =>
        (kind == CastKind.Chromecast ? Chromecast : Tv).Contains(extension);

    /// <summary>
    /// What a converted video looks like: MP4 for the Chromecast; transport TS
    /// for the set-top, which handles it fine.
    /// </summary>
    public static (string Container, string MimeType, string Extension) ConvertedVideo(CastKind kind) => kind == CastKind.Chromecast
        ? ("mp4", "video/mp4", ".mp4")
        : ("mpegts", "video/mpeg", ".ts");
}
