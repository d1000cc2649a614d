using Microsoft.AspNetCore.StaticFiles;
using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

/// <summary>What a browser makes of a media file: its content type, and whether it shows or plays it as it is.</summary>
public static class WebMedia
{
    private static readonly FileExtensionContentTypeProvider Known = new();

    // The media types ASP.NET's table leaves out or names otherwise.
    private static readonly Dictionary<string, string> Media = new(StringComparer.OrdinalIgnoreCase)
    {
        [".heic"] = "image/heic", [".heif"] = "image/heif", [".avif"] = "image/avif", [".webp"] = "image/webp",
        [".jfif"] = "image/jpeg", [".jpe"] = "image/jpeg",
        [".mkv"] = "video/x-matroska", [".m4v"] = "video/mp4", [".mts"] = "video/mp2t", [".m2ts"] = "video/mp2t", [".ts"] = "video/mp2t",
        [".m4a"] = "audio/mp4", [".flac"] = "audio/flac", [".opus"] = "audio/ogg", [".oga"] = "audio/ogg", [".ogg"] = "audio/ogg",
        [".wav"] = "audio/wav", [".aac"] = "audio/aac",
    };

    // What Chrome and Edge play without help. Anything else is converted by ffmpeg when it is there.
    private static readonly HashSet<string> Plays = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".webm", ".mkv", ".mp3", ".m4a", ".aac", ".wav", ".ogg", ".oga", ".opus", ".flac",
    };

    /// <summary>The content type for a file extension (".jpg"), or application/octet-stream.</summary>
    public static string ContentType(string extension) =>
        Media.TryGetValue(extension ?? "", out var type) || Known.TryGetContentType("x" + extension, out type)
            ? type : "application/octet-stream";

    /// <summary>Whether a browser shows this photo format as it is (else it goes through the preview).</summary>
    public static bool BrowserShowsImage(string extension) => MediaTypes.CanPreviewPhoto(extension);

    /// <summary>Videos and music: what the player (and a TV) can play.</summary>
    public static bool IsPlayable(MediaFile file) => file.Kind is MediaKind.Video or MediaKind.Audio;

    /// <summary>Whether the browser is worth trying first; when it fails the player converts.</summary>
    public static bool BrowserCanTryPlaying(string extension) => Plays.Contains(extension ?? "");
}
