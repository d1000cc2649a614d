using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using Prinotor.Core.Model;
using UglyToad.PdfPig;

namespace Prinotor.Web.Services;

/// <summary>What a song's or video's own tags say it is.</summary>
public sealed record MediaTags(string? Title, string? Artist, string? Album, string? Genre, int? Year, int? Track);

/// <summary>
/// Reads what a file says about itself: a song's or video's tags (through ffprobe), a photo's camera, picture and
/// GPS details (MetadataExtractor), a PDF's pages and title (PdfPig). Never throws: a file that can't be read has
/// nothing to say.
/// </summary>
public static partial class FileDetails
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);
    private static readonly Lazy<string?> Ffprobe = new(() => Ffmpeg.Locate(null, "ffprobe.exe", "*FFmpeg*"));

    /// <summary>The title, artist, album, genre, year and track number the file's tags give; null when it has none,
    /// can't be read, or there is no ffprobe.</summary>
    public static MediaTags? Read(string path)
    {
        if (ProbeTags(path) is not { } tags) return null;
        string? Tag(params string[] keys) =>
            keys.Select(k => tags.GetValueOrDefault(k)?.Trim()).FirstOrDefault(v => !string.IsNullOrEmpty(v));
        var read = new MediaTags(Tag("title"), Tag("artist", "album_artist"), Tag("album"), Tag("genre"),
            Number(Tag("date", "year")), Number(Tag("track")));
        return read == new MediaTags(null, null, null, null, null, null) ? null : read;
    }

    /// <summary>Every fact the file gives, grouped as <see cref="FileMetaService.GroupOrder"/> names them.</summary>
    public static IReadOnlyList<MetaLine> ReadAll(string path)
    {
        var lines = new List<MetaLine>();
        var kind = MediaTypes.Classify(Path.GetExtension(path));
        if (kind is MediaKind.Photo or MediaKind.Video) lines.AddRange(Exif(path));
        if (kind is MediaKind.Audio or MediaKind.Video && Read(path) is { } t)
        {
            if (t.Title is { } title) lines.Add(new("Music", "Title", title));
            if (t.Artist is { } artist) lines.Add(new("Music", "Artist", artist));
            if (t.Album is { } album) lines.Add(new("Music", "Album", album));
            if (t.Genre is { } genre) lines.Add(new("Music", "Genre", genre));
            if (t.Year is { } year) lines.Add(new("Music", "Year", year.ToString(CultureInfo.InvariantCulture)));
            if (t.Track is { } track) lines.Add(new("Music", "Track", track.ToString(CultureInfo.InvariantCulture)));
        }
        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) lines.AddRange(Pdf(path));
        return lines;
    }

    /// <summary>Where a photo or video was taken, from its GPS tags; null when it doesn't say.</summary>
    public static (double Lat, double Lon)? ReadGps(string path)
    {
        var kind = MediaTypes.Classify(Path.GetExtension(path));
        if (kind == MediaKind.Photo)
        {
            try
            {
                var gps = ImageMetadataReader.ReadMetadata(path).OfType<GpsDirectory>().FirstOrDefault();
                return gps?.GetGeoLocation() is { IsZero: false } at ? (at.Latitude, at.Longitude) : null;
            }
            catch (Exception e) when (e is ImageProcessingException or MetadataException or IOException or UnauthorizedAccessException) { return null; }
        }
        // A phone's video keeps its place as an ISO 6709 tag, e.g. "+48.8584+002.2945+035.000/".
        if (kind == MediaKind.Video && ProbeTags(path) is { } tags
            && (tags.GetValueOrDefault("location") ?? tags.GetValueOrDefault("com.apple.quicktime.location.iso6709")) is { } where
            && Iso6709().Match(where) is { Success: true } m)
            return (double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
        return null;
    }

    /// <summary>The camera, picture and place a photo's (or video's) EXIF gives.</summary>
    private static List<MetaLine> Exif(string path)
    {
        var lines = new List<MetaLine>();
        try
        {
            var dirs = ImageMetadataReader.ReadMetadata(path);
            var ifd0 = dirs.OfType<ExifIfd0Directory>().FirstOrDefault();
            var sub = dirs.OfType<ExifSubIfdDirectory>().FirstOrDefault();
            void Add(string group, string label, MetadataExtractor.Directory? dir, int tag)
            {
                if (dir?.GetDescription(tag) is { Length: > 0 } value) lines.Add(new(group, label, value.Trim()));
            }
            Add("Camera", "Make", ifd0, ExifDirectoryBase.TagMake);
            Add("Camera", "Model", ifd0, ExifDirectoryBase.TagModel);
            Add("Camera", "Lens", sub, ExifDirectoryBase.TagLensModel);
            Add("Picture", "Taken", sub, ExifDirectoryBase.TagDateTimeOriginal);
            Add("Picture", "Exposure", sub, ExifDirectoryBase.TagExposureTime);
            Add("Picture", "Aperture", sub, ExifDirectoryBase.TagFNumber);
            Add("Picture", "ISO", sub, ExifDirectoryBase.TagIsoEquivalent);
            Add("Picture", "Focal length", sub, ExifDirectoryBase.TagFocalLength);
            if (sub is not null && sub.TryGetInt32(ExifDirectoryBase.TagExifImageWidth, out var w)
                && sub.TryGetInt32(ExifDirectoryBase.TagExifImageHeight, out var h))
                lines.Add(new("Picture", "Size", $"{w} x {h}"));
            if (dirs.OfType<GpsDirectory>().FirstOrDefault()?.GetGeoLocation() is { IsZero: false } at)
                lines.Add(new("Location", "GPS", at.ToDmsString()));
        }
        catch (Exception e) when (e is ImageProcessingException or MetadataException or IOException or UnauthorizedAccessException) { }
        return lines;
    }

    /// <summary>A PDF's page count, title and author.</summary>
    private static List<MetaLine> Pdf(string path)
    {
        var lines = new List<MetaLine>();
        try
        {
            using var pdf = PdfDocument.Open(path);
            lines.Add(new("Document", "Pages", pdf.NumberOfPages.ToString(CultureInfo.InvariantCulture)));
            if (pdf.Information.Title is { Length: > 0 } title) lines.Add(new("Document", "Title", title));
            if (pdf.Information.Author is { Length: > 0 } author) lines.Add(new("Document", "Author", author));
        }
        // A damaged or protected PDF throws whatever its parser meets; it simply has no details here.
        catch (Exception e) when (e is not OutOfMemoryException) { }
        return lines;
    }

    /// <summary>The file's container and stream tags from ffprobe, keys in lower case; null when there is no
    /// ffprobe or it can't read the file.</summary>
    private static Dictionary<string, string>? ProbeTags(string path)
    {
        if (Ffprobe.Value is not { } exe) return null;
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
        };
        foreach (var a in new[] { "-v", "error", "-show_entries", "format_tags:stream_tags", "-of", "json", path })
            start.ArgumentList.Add(a);
        Process process;
        try { process = ChildProcesses.Start(start); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { return null; }
        using (process)
        {
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(Patience)) { Ffmpeg.TryKill(process); return null; }
            if (process.ExitCode != 0) return null;
            try
            {
                var json = JsonNode.Parse(output.Result);
                var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The container's tags win over a stream's (an Ogg or Opus file keeps its tags on the stream).
                var sources = (json?["streams"]?.AsArray().Select(s => s?["tags"]) ?? []).Append(json?["format"]?["tags"]);
                foreach (var source in sources.OfType<JsonObject>())
                    foreach (var (key, value) in source)
                        if (value?.GetValueKind() == JsonValueKind.String) tags[key.ToLowerInvariant()] = value.GetValue<string>();
                return tags;
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException) { return null; }
        }
    }

    /// <summary>The leading number of "2019-05-01" or "3/12"; null when there is none.</summary>
    private static int? Number(string? text) =>
        text is not null && LeadingNumber().Match(text) is { Success: true } m && int.TryParse(m.Groups[1].Value, out var n) ? n : null;

    [GeneratedRegex(@"^\s*(\d+)")]
    private static partial Regex LeadingNumber();

    [GeneratedRegex(@"^([+-]\d+(?:\.\d+)?)([+-]\d+(?:\.\d+)?)")]
    private static partial Regex Iso6709();
}
