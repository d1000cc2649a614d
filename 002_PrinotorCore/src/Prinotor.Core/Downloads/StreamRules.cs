using System.Globalization;
using System.Text.RegularExpressions;

namespace Prinotor.Core.Downloads;

/// <summary>What one progress line from a recording session reports. <see cref="Fraction"/>
/// is null when neither a total nor a fragment count is known.</summary>
public sealed record StreamProgress(long Bytes, long? Total, double? Seconds, double? BytesPerSecond,
                                    double? Fraction = null);

/// <summary>Rules shared by the video downloads: recognising stream manifests, naming the
/// saved file, reading yt-dlp's and ffmpeg's progress output, and turning yt-dlp's errors
/// into plain English.</summary>
public static class StreamRules
{
    /// <summary>What yt-dlp is asked to print at the start of each progress line, and what
    /// <see cref="ReadYtDlpProgress"/> looks for.</summary>
    public const string YtDlpProgressPrefix = "MMPROG|";
    /// <summary>Prefix of the line naming the file a saved piece ended up at.</summary>
    public const string YtDlpFilePrefix = "MMFILE|";
    /// <summary>Bytes · total · estimated total · speed · fragment · fragment count. Empty
    /// numbers print as "NA", so every field is parsed by hand.</summary>
    public const string YtDlpProgressTemplate = "download:MMPROG|%(progress.downloaded_bytes)s|%(progress.total_bytes)s|%(progress.total_bytes_estimate)s|%(progress.speed)s|%(progress.fragment_index)s|%(progress.fragment_count)s";

    /// <summary>An HLS or DASH manifest, recognised by its extension or its media type.</summary>
    public static bool IsManifest(Uri url, string? mediaType = null) =>
        url.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) ||
        url.AbsolutePath.EndsWith(".mpd", StringComparison.OrdinalIgnoreCase) ||
        (mediaType is not null && ManifestTypes.Contains(mediaType));

    private static readonly HashSet<string> ManifestTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "application/vnd.apple.mpegurl", "application/x-mpegurl",  // the HLS manifest types
        "audio/mpegurl", "audio/x-mpegurl",
        "application/dash+xml",                                    // DASH's
    };

    /// <summary>What to call a video: the URL's last real name, cleaned the way a browser's
    /// save dialog cleans it. Players publish a manifest, and manifests are "master.m3u8"
    /// on every site there is, which calls two different movies the same thing. When the
    /// name says nothing, we give it the one piece of truth we have: where it came from
    /// and when.</summary>
    public static string FileName(Uri url, DateTime localNow)
    {
        // Segments keep their trailing slash and stay escaped. Trimming and unescaping turn
        // "/My%20Show/" into "My Show", and the empty root segment is dropped.
        var parts = url.Segments.Select(s => Uri.UnescapeDataString(s.Trim('/'))).Where(s => s.Length > 0).ToList();
        var name = parts.Count > 0 ? Path.GetFileNameWithoutExtension(parts[^1]) : "";
        // A generic last name borrows its parent folder: ".../episode-12/master.m3u8" becomes
        // "episode-12". The parent is passed over when it is itself generic or an ID.
        if (GenericNames.Contains(name) && parts.Count > 1 && !GenericNames.Contains(parts[^2]) && !LooksLikeId(parts[^2]))
            name = parts[^2];
        // The ID test only accepts lower-case letters, so "A1B2C3" is kept as a name while
        // "a1b2c3" gets the host-and-time name.
        if (name.Length == 0 || GenericNames.Contains(name) || LooksLikeId(name))
            name = $"Video from {url.Host.Replace("www.", "")} {localNow:yyyy-MM-dd HH.mm}";
        // EscapeDataString escapes '/', so the name travels as a single path segment of a
        // throwaway URL ending in .mp4.
        return DownloadRules.FileName(new Uri("https://x/" + Uri.EscapeDataString(name) + ".mp4"), null, null);
    }

    /// <summary>A download ID dressed up as a name: at least four characters, only digits,
    /// lower-case hex letters, hyphens and underscores, and at least one digit.</summary>
    private static bool LooksLikeId(string s) =>
        s.Length >= 4 && s.All(c => char.IsDigit(c) || c is >= 'a' and <= 'f' or '-' or '_') &&
        s.Any(char.IsDigit);

    // Players end the URL with their own filename, and none of these says which movie it is.
    private static readonly HashSet<string> GenericNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "master", "index", "playlist", "manifest", "chunklist",
        "stream", "video", "main", "prog_index", "media",
    };

    /// <summary>One line off ffmpeg's -progress output: the cumulative byte count and the
    /// stream time. A value that doesn't parse, such as "N/A", leaves the previous one in
    /// place rather than reading as zero. Returns true on the "progress=" line that closes
    /// each block.</summary>
    public static bool ReadFfmpegProgress(string line, ref long bytes, ref double seconds)
    {
        // A line with no '=', or with nothing before it, carries nothing to read.
        var sep = line.IndexOf('=');
        if (sep <= 0)
            return false;
        var key = line[..sep].Trim();
        var value = line[(sep + 1)..].Trim();
        switch (key)
        {
            case "total_size":
                if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var b))
                    bytes = b;
                break;
            case "out_time_us" or "out_time_ms":            // both are microseconds
                if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var us))
                    seconds = us / 1_000_000.0;
                break;
            // Its value isn't checked, so a mid-stream block and the final one both return true.
            case "progress":
                return true;
        }
        return false;
    }

    /// <summary>One line off yt-dlp's progress pipe, or null for anything else on it. Fields
    /// that aren't a non-negative number count as missing.</summary>
    public static StreamProgress? ReadYtDlpProgress(string line)
    {
        // "NA", negatives and other non-numbers all become null.
        static double? Num(string s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n >= 0 ? n : null;

        if (!line.StartsWith(YtDlpProgressPrefix, StringComparison.Ordinal))
            return null;
        var f = line[YtDlpProgressPrefix.Length..].Split('|');
        // Four fields are needed to read the speed in f[3]. A line without a usable byte count is
        // ignored entirely.
        if (f.Length < 4 || Num(f[0]) is not { } bytes)
            return null;
        // A total of 0 counts as unknown below, so the fragment ratio takes over. For example, 500
        // of 2000 bytes gives 0.25, and with no total, fragment 3 of 12 also gives 0.25. Clamping
        // holds the value within 0..1 if the bytes pass an estimated total.
        var total = Num(f[1]) ?? Num(f[2]);                          // actual, else estimate

        // The byte ratio when a total is known, else the fragment ratio.
        var fraction = total is > 0 ? Math.Clamp(bytes / total.Value, 0, 1)
            : f.Length >= 6 && Num(f[4]) is { } index && Num(f[5]) is > 0 and var count ? Math.Clamp(index / count, 0, 1)
            : (double?)null;
        // The byte count is cut to a whole number. Seconds stays null because the progress
        // template asks for no stream time.
        return new((long)bytes,
                   total is > 0 ? (long)total.Value : null,
                   Seconds: null,
                   BytesPerSecond: Num(f[3]),
                   fraction);
    }

    /// <summary>What to tell someone when the video never started, from the lines yt-dlp wrote
    /// to its error pipe: a plain-English reason where the last ERROR line gives one, else that
    /// line without its extractor tag, cut at 200 characters.</summary>
    public static string YtDlpError(IEnumerable<string> stderr)
    {
        // Only the last line starting exactly with "ERROR:" counts, and its six-character tag is
        // cut off. With no such line the result is an empty string.
        var last = stderr.LastOrDefault(l => l.StartsWith("ERROR:", StringComparison.Ordinal))
            ?[6..].Trim() ?? "";
        if (last.Length == 0)
            return "The video couldn't be saved from that page.";
        // The checks run in order, so a message naming both DRM and sign-in reports DRM.
        if (last.Contains("DRM", StringComparison.OrdinalIgnoreCase))
            return "This video is copy-protected (DRM) and can't be saved.";
        if (last.Contains("Unsupported URL", StringComparison.OrdinalIgnoreCase) ||
            last.Contains("Unable to extract", StringComparison.OrdinalIgnoreCase) ||
            last.Contains("report this issue", StringComparison.OrdinalIgnoreCase) ||
            last.Contains("No video formats", StringComparison.OrdinalIgnoreCase))
            return "No video was found on that page.";
        if (last.Contains("429", StringComparison.Ordinal) ||
            last.Contains("Too Many Requests", StringComparison.OrdinalIgnoreCase))
            return PageMeta.TooManyRequests;
        // A 403 is only recognised when "Forbidden" appears as well.
        if (last.Contains("403", StringComparison.Ordinal) &&
            last.Contains("Forbidden", StringComparison.OrdinalIgnoreCase))
            return PageMeta.Refusal(403, null);  // the same plain-English line the simple downloader says
        if (new[] { "Sign in", "login", "logged-in", "logged in", "credentials", "cookies", "private" }
                .Any(w => last.Contains(w, StringComparison.OrdinalIgnoreCase)))
            return "That site only allows this video when you're signed in (or it's private), so it can't be saved here.";
        // Any message containing both words, anywhere in it, takes this branch.
        if (last.Contains("live", StringComparison.OrdinalIgnoreCase) && last.Contains("not", StringComparison.OrdinalIgnoreCase))
            return "Live streams can't be saved until they've finished.";
        // For example, "[youtube] abc: Video unavailable" becomes "Video unavailable".
        last = Regex.Replace(last, @"^\[[^\]]+\]\s+(\S+:\s+)?", ""); // drop the [extractor] tag and a second tag when one follows on the same line
        // The cut keeps 200 characters and adds an ellipsis, so the result is at most 201
        // characters long.
        return last.Length <= 200 ? last : last[..200] + "…";
    }
}
