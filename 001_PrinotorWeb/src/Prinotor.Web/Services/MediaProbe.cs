using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace Prinotor.Web.Services;

/// <summary>One video, audio or subtitle track in a video file.</summary>
public sealed record MediaStream(int Index, string Type, string? Codec,
    string? Language, string? Title, int? Width, int? Height, int? Channels,
    bool Default)
{
    /// <summary>Text subtitles (SRT, ASS, and friends) convert cleanly to WebVTT;
    /// pictures (PGS, VOBSUB) do not.</summary>
    public bool IsTextSubtitle => Type == "subtitle" &&
        Codec is "subrip" or "webvtt" or "srt" or "ass" or "ssa" or "mov_text" or "text";
}

/// <summary>The container plus every track, as ffprobe describes a file.</summary>
public sealed record MediaProbeResult(string? Container, IReadOnlyList<MediaStream> Streams);

/// <summary>What is actually in an MKV or MP4 - which audio languages it carries and which subtitle
/// tracks are safe to offer to the browser. Runs ffprobe with `-show_format -show_streams`, never
/// frames, and gives up on a file after 20 seconds.</summary>
public sealed partial class MediaProbe
{
    private Ffmpeg ffmpeg;
    private FileLog log;
    // keyed on path, size and modified time so replacing a file's bytes misses the old entry.
    private readonly ConcurrentDictionary<string, MediaProbeResult?> _cache;

    public MediaProbe(Ffmpeg ffmpeg, FileLog log)
    {
        this.ffmpeg = ffmpeg;
        this.log = log;
        _cache = new ConcurrentDictionary<string, MediaProbeResult?>(StringComparer.OrdinalIgnoreCase);
    }

    public bool IsAvailable => ffmpeg.FfprobePath is not null;

    public async Task<MediaProbeResult?> ProbeAsync(string fullPath, CancellationToken ct = default)
    {
        string? ffprobe = ffmpeg.FfprobePath;
        if (ffprobe is null) { return null; }

        FileInfo info;
        try
        {
            info = new FileInfo(fullPath);
            if (!info.Exists) { return null; }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }

        string key = $"{fullPath}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        if (_cache.TryGetValue(key, out MediaProbeResult? cached)) { return cached; }

        ProcessStartInfo start = new(ffprobe)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        // -v error leaves only real errors to report. No frames, no picture.
        foreach (string argument in new[]
        {
            "-v", "error", "-print_format", "json", "-show_format", "-show_streams", fullPath
        })
        {
            start.ArgumentList.Add(argument);
        }

        try
        {
            using Process process = ChildProcesses.Start(start);
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // containers with awkward headers can stall ffprobe. Finishing the scan is worth more
            // than that file's languages, which simply come back unknown.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            using CancellationTokenRegistration kill = timeout.Token.Register(() => Ffmpeg.TryKill(process));

            string output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);

            MediaProbeResult? result = Parse(output);
            if (result is not null) { _cache[key] = result; }
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            log.Error(ex, "ffprobe streams");
            return null;
        }
    }

    /// <summary>An absent tag comes back as "und"; it is treated like no value at all.</summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) || value == "und" ? null : value.Trim();

    /// <summary>A codec name a person would know from the box it's printed on, not ffmpeg's
    /// identifier for it. "eac3" means nothing to most people; "Dolby Digital Plus" does.</summary>
    public static string CodecName(string codec) => codec switch
    {
        "h264" => "H.264", "hevc" => "H.265 (HEVC)", "av1" => "AV1", "vp9" => "VP9", "vp8" => "VP8",
        "mpeg4" => "MPEG-4", "mpeg2video" => "MPEG-2", "wmv1" or "wmv2" or "wmv3" or "vc1"
            or "msmpeg4v3" => "Windows Media Video",
        "aac" => "AAC", "mp3" => "MP3", "ac3" => "Dolby Digital (AC-3)", "eac3" => "Dolby Digital Plus",
        "truehd" => "Dolby TrueHD", "dts" => "DTS", "flac" => "FLAC", "alac" => "Apple Lossless",
        "opus" => "Opus", "vorbis" => "Vorbis", "wmav2" or "wmapro" => "Windows Media Audio",
        "srt" or "subrip" => "SubRip text", "ass" or "ssa" => "SubStation text",
        "mov_text" => "MP4 text", "webvtt" => "WebVTT",
        "hdmv_pgs_subtitle" => "Blu-ray pictures", "dvd_subtitle" => "DVD pictures",
        _ => codec.StartsWith("pcm_", StringComparison.Ordinal) ? "PCM (uncompressed)"
            : codec.ToUpperInvariant()
    };

    /// <summary>An ISO 639 code (or English name) as a language name. .NET matches the two-letter
    /// and terminology three-letter codes ("fra"); a few bibliographic ones ("fre") are mapped by
    /// hand. Anything else comes back as the code itself.</summary>
    public static string LanguageName(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) { return "Unknown language"; }

        try
        {
            CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.NeutralCultures);
            CultureInfo? culture = cultures.FirstOrDefault(c =>
                c.TwoLetterISOLanguageName.Equals(code, StringComparison.OrdinalIgnoreCase) ||
                c.ThreeLetterISOLanguageName.Equals(code, StringComparison.OrdinalIgnoreCase) ||
                c.EnglishName.Equals(code, StringComparison.OrdinalIgnoreCase));

            // bibliographic codes .NET does not carry - left unmatched they would read back as the
            // raw code, which tells nobody anything.
            culture ??= code.ToLowerInvariant() switch
            {
                "fre" => cultures.First(c => c.Name == "fr"),
                "ger" => cultures.First(c => c.Name == "de"),
                "chi" => cultures.First(c => c.Name == "zh"),
                "dut" => cultures.First(c => c.Name == "nl"),
                "spa" => cultures.First(c => c.Name == "es"),
                _ => null
            };

            return culture?.EnglishName ?? code;
        }
        catch (Exception ex) when (ex is CultureNotFoundException or InvalidOperationException)
        {
            return code;
        }
    }
}
