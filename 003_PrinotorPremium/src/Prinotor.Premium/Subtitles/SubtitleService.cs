using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Prinotor.Web.Services;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;

namespace Prinotor.Premium.Subtitles;

/// <summary>Subtitles for a video, or — the odd part — for one <b>inside</b> it.</summary>
/// <remarks>
/// A subtitle is either a file sitting next to the video with the same name, or a stream
/// inside it that `ffprobe` listed. The player sees one list of tracks either way.
/// </remarks>
public sealed partial class SubtitleService(CatalogDb catalog, RootRegistry roots, MediaProbe probe,
    Ffmpeg ffmpeg, FileLog log)
{
    /// <summary>Everything that can subtitle this video.</summary>
    public async Task<IReadOnlyList<SubtitleTrack>> TracksAsync(MediaFile f, CancellationToken ct = default)
    {
        if (f.Kind != MediaKind.Video || roots.TryResolve(f, out _) is not { } path) return [];

        // A side file's id is its position in the sorted list. WebVttAsync lists the folder again
        // and indexes into it, so the order must come out the same both times; a file added in
        // between moves the ids.
        var tracks = SideFiles(path).Select((s, i) => new SubtitleTrack($"f{i}", s.Label, s.Language, Inside: false)).ToList();

        // The container itself: the text subtitle streams ffprobe lists, known by their index.
        if (await probe.ProbeAsync(path, ct) is { } info)
        {
            foreach (var s in info.Streams.Where(s => s.IsTextSubtitle))
            {
                // The title is added only when it says something beyond the language name,
                // compared ignoring case.
                var label = s.Language is { } lang
                    ? MediaProbe.LanguageName(lang) +
                      (s.Title is { } t && !t.Equals(MediaProbe.LanguageName(lang), StringComparison.OrdinalIgnoreCase) ? $" ({t})" : "")
                    : s.Title ?? "Subtitles";
                // This is the container's own stream index, passed unchanged to ffmpeg as "-map
                // 0:{index}".
                tracks.Add(new SubtitleTrack($"s{s.Index}", label, s.Language, Inside: true));
            }
        }
        return tracks;
    }

    /// <summary>
    /// The track as WebVTT, starting at zero.
    /// </summary>
    /// <remarks>
    /// A stream inside the container is extracted by ffmpeg as WebVTT, with a two-minute
    /// timeout. `shiftSeconds` moves every cue, since the player's captions cannot be moved
    /// once they are loaded.
    /// </remarks>
    public async Task<string?> WebVttAsync(long mediaId, string trackId, double shiftSeconds, CancellationToken ct = default)
    {
        if (catalog.GetMedia(mediaId) is not { Kind: MediaKind.Video, IsMissing: false } f
            || roots.TryResolve(f, out _) is not { } path)
            return null;

        string? text = null;

        // An id with any other prefix, or with no number after the letter, leaves text null and
        // ends as 404.
        if (trackId.StartsWith('f') && int.TryParse(trackId[1..], out var n))
        {
            var files = SideFiles(path);
            // int.TryParse accepts "-1", so both ends are checked.
            if (n < 0 || n >= files.Count) return null;
            text = ReadText(files[n].Path);
        }
        else if (trackId.StartsWith('s') && int.TryParse(trackId[1..], out var index))
        {
            text = await ExtractAsync(path, index, ct);
        }

        return text is null ? null : ToWebVtt(text, shiftSeconds);
    }

    // -- Sidecar subtitle discovery --------------------------------------------------------

    private static readonly string[] SideExtensions = [".srt", ".vtt"];

    private static readonly string[] SubFolders = ["Subs", "Subtitles", "Sub", "subs", "subtitles"];

    internal sealed record SideFile(string Path, string Label, string? Language);

    /// <summary>
    /// Same folder first, then a subtitles folder beside the video, and a folder named for the
    /// video inside that. The one in the video's own folder names the video and decorates it;
    /// the rest are usually just <c>eng.srt</c>, which is why <see cref="Describe"/> returns a
    /// whole label with a language <i>inside</i> it.
    /// </summary>
    internal static List<SideFile> SideFiles(string videoPath)
    {
        var dir = Path.GetDirectoryName(videoPath);
        if (dir is null) return [];
        var stem = Path.GetFileNameWithoutExtension(videoPath);

        var files = new List<SideFile>();
        try
        {
            // Other videos named after ours, so their files are not ours to claim.
            var others = Directory.EnumerateFiles(dir)
                .Where(p => MediaTypes.Classify(Path.GetExtension(p)) == MediaKind.Video)
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>()
                .ToList();

            // Same folder: an exact prefix, decorated with a language, or another marker.
            // Two releases in one folder ("A.mkv" and "A.x264.mkv") would otherwise share
            // their subtitles, so a file is left alone when it names a longer prefix that
            // is itself a video here.
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                if (!IsSubtitle(file)) continue;
                var name = Path.GetFileNameWithoutExtension(file);
                if (!Owns(name, stem)) continue;
                // Example: beside "A.mkv" and "A.x264.mkv", the file "A.x264.en.srt" passes Owns
                // for stem "A". It is skipped here because it also passes for the longer "A.x264".
                // The video's own stem is never longer than itself, so it never excludes its own
                // files.
                if (others.Any(o => o.Length > stem.Length && Owns(name, o))) continue;

                // Example: "Movie.en.forced.srt" with stem "Movie" leaves "en.forced".
                files.Add(Describe(file, name[stem.Length..].Trim('.', ' ', '_', '-')));
            }

            // A subtitles folder: a subfolder named for the video, and files in the folder itself.
            foreach (var sub in SubFolders.Select(s => Path.Combine(dir, s)).Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var titled = Path.Combine(sub, stem);
                // One video in the folder takes all of them; with several, a file has to
                // start with the video's name.
                var onlyVideo = others.Count <= 1;
                // Files in the folder named for the video are always taken; only the shared
                // folder's files are filtered.
                var candidates = (Directory.Exists(titled) ? Directory.EnumerateFiles(titled).Where(IsSubtitle) : [])
                    .Concat(Directory.EnumerateFiles(sub).Where(IsSubtitle)
                        .Where(p => onlyVideo || Path.GetFileNameWithoutExtension(p).StartsWith(stem, StringComparison.OrdinalIgnoreCase)));

                foreach (var path in candidates)
                {
                    var name = Path.GetFileNameWithoutExtension(path);
                    var rest = (name.StartsWith(stem, StringComparison.OrdinalIgnoreCase) ? name[stem.Length..] : name)
                        .Trim('.', ' ', '_', '-');
                    // Numbered files such as "2_English" become "English".
                    files.Add(Describe(path, LeadingNumber().Replace(rest, "")));
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        // Tracks with a known language come first, then by label. This order also fixes the "f"
        // ids.
        return files.DistinctBy(s => s.Path, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s.Language is null ? 1 : 0).ThenBy(s => s.Label, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// A prefix only counts when what follows <i>splits</i> — a separator, or the end of it.
    /// Without that, "Blade" would take a "Blade Runner" beside it into itself.
    /// </summary>
    private static bool Owns(string subtitleName, string videoStem) =>
        subtitleName.StartsWith(videoStem, StringComparison.OrdinalIgnoreCase)
        && (subtitleName.Length == videoStem.Length || ".-_ ".Contains(subtitleName[videoStem.Length]));

    private static bool IsSubtitle(string path) =>
        SideExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The first part that names a language is the language; the rest are markers. Where
    /// there is no language at all, the markers become the whole label rather than nothing.
    /// </summary>
    private static SideFile Describe(string file, string rest)
    {
        var parts = rest.Split(['.', '_', ' ', '-'], StringSplitOptions.RemoveEmptyEntries);

        string? language = null;
        var markers = new List<string>();
        foreach (var p in parts)
        {
            var name = MediaProbe.LanguageName(p);
            // A part counts as a language when LanguageName gives back something other than the
            // part itself. Only the first such part becomes the language; later ones stay markers.
            if (language is null && name != p) language = p;
            else if (language is null && p.Length > 3 &&
                     CultureInfo.GetCultures(CultureTypes.NeutralCultures).Any(c =>
                         c.EnglishName.Equals(p, StringComparison.OrdinalIgnoreCase))) language = p;
            else markers.Add(p.ToLowerInvariant() switch
            {
                "sdh" or "cc" or "hi" => "for the hard of hearing",
                "forced" => "forced",
                var m => m,
            });
        }

        var label = language is not null ? MediaProbe.LanguageName(language)
            : markers.Count > 0 ? string.Join(" ", markers)
            : "Subtitles";
        // Example: "en.sdh" gives the language name followed by "(for the hard of hearing)".
        if (language is not null && markers.Count > 0) label += " (" + string.Join(", ", markers) + ")";

        return new(file, label, language);
    }

    [GeneratedRegex(@"^\d+[_ .-]*")] private static partial Regex LeadingNumber();

    /// <summary>
    /// The file's text: UTF-8 or whatever its byte order mark says, and Latin-1 when it is
    /// not valid UTF-8.
    /// </summary>
    internal static string? ReadText(string path)
    {
        try
        {
            // A subtitle is small; anything over twenty megabytes is not read.
            var bytes = File.ReadAllBytes(path);
            // Over 20,000,000 bytes gives null, and the endpoint answers 404.
            if (bytes.Length > 20_000_000) return null;

            // The strict decoder throws on bad bytes, which triggers the Latin-1 fallback. Latin-1
            // maps every byte, so the fallback cannot fail. A byte order mark overrides UTF-8.
            using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, throwOnInvalidBytes: true),
                detectEncodingFromByteOrderMarks: true);
            try { return reader.ReadToEnd(); }
            catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes); }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    // -- From inside the container -------------------------------------------------------

    private async Task<string?> ExtractAsync(string path, int streamIndex, CancellationToken ct)
    {
        // With no ffmpeg available, inside tracks come back null, which is a 404.
        if (ffmpeg.FfmpegPath is not { } ffmpegPath) return null;

        var info = new ProcessStartInfo(ffmpegPath)
        {
            UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each argument as it is, so a path with spaces needs no quoting.
        foreach (var arg in new[] { "-hide_banner", "-loglevel", "error", "-nostdin", "-i", path,
                                    "-map", $"0:{streamIndex}", "-f", "webvtt", "pipe:1" })
            info.ArgumentList.Add(arg);

        try
        {
            using var p = ChildProcesses.Start(info);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Either the request aborting or two minutes passing cancels the token. The
            // registration below kills ffmpeg so the pending read returns.
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            using var kill = timeout.Token.Register(() => Ffmpeg.TryKill(p));
            var text = await p.StandardOutput.ReadToEndAsync(timeout.Token);
            await p.WaitForExitAsync(timeout.Token);
            return text.Length > 0 ? text : null;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            log.Error(e, "Reading subtitles inside a video");
            return null;
        }
    }

    // -- The conversion -------------------------------------------------------------------

    /// <summary>SubRip and WebVTT both: the timings are what differ, and a stray cue number is fine.</summary>
    [GeneratedRegex(@"(?<h>\d{1,2}:)?(?<m>\d{1,2}):(?<s>\d{1,2})[,.](?<ms>\d{1,3})\s*-->\s*(?<h2>\d{1,2}:)?(?<m2>\d{1,2}):(?<s2>\d{1,2})[,.](?<ms2>\d{1,3})(?<rest>.*)")]
    private static partial Regex CueTime();

    internal static string ToWebVtt(string text, double shiftSeconds)
    {
        var output = new StringBuilder("WEBVTT\n\n");

        // Line endings are made \n first, so a blank line read as "\r" still ends a cue.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var time = CueTime().Match(lines[i]);
            // Only timing lines start a cue. Cue numbers, headers and any block without a timing
            // line are dropped.
            if (!time.Success) continue;

            var from = Seconds(time.Groups["h"].Value, time.Groups["m"].Value, time.Groups["s"].Value, time.Groups["ms"].Value) + shiftSeconds;
            var to = Seconds(time.Groups["h2"].Value, time.Groups["m2"].Value, time.Groups["s2"].Value, time.Groups["ms2"].Value) + shiftSeconds;
            i++;

            var payload = new List<string>();
            while (i < lines.Length && lines[i].Trim().Length > 0) payload.Add(lines[i++]);
            // After the shift, a cue ending at or before zero is dropped; one that only starts
            // before zero is clamped to 0. Example: shift -5 on 00:03 → 00:07 gives 00:00 → 00:02.
            if (to <= 0 || payload.Count == 0) continue;

            var rest = time.Groups["rest"].Value.Trim();   // "X1:40 Y1:100 ..." cue settings
            output.Append(Stamp(Math.Max(0, from))).Append(" --> ").Append(Stamp(to));
            if (rest.Length > 0 && !rest.Contains("-->")) output.Append(' ').Append(rest);
            output.Append('\n');

            foreach (var line in payload)
                output.Append(AssTags().Replace(line, "")).Append('\n');   // italics within the cue are kept
            output.Append('\n');
        }
        return output.ToString();
    }

    [GeneratedRegex(@"\{\\[^}]*\}")] private static partial Regex AssTags();

    /// <summary>
    /// The hour group keeps its colon, hence TrimEnd. Milliseconds pad on the right, so ",5" is
    /// 500. Example: "1:02:03,5" is 3600 + 120 + 3 + 0.5 = 3723.5.
    /// </summary>
    private static double Seconds(string h, string m, string s, string ms) =>
        (h.Length > 0 ? int.Parse(h.TrimEnd(':'), CultureInfo.InvariantCulture) * 3600 : 0)
        + int.Parse(m, CultureInfo.InvariantCulture) * 60 + int.Parse(s, CultureInfo.InvariantCulture)
        + int.Parse(ms.PadRight(3, '0'), CultureInfo.InvariantCulture) / 1000.0;

    private static string Stamp(double seconds)
    {
        // Rounding to whole milliseconds keeps 3723.4999 from printing as .499. TotalHours rather
        // than Hours, so a time past 24 hours does not wrap.
        var t = TimeSpan.FromMilliseconds(Math.Round(seconds * 1000));
        return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds:000}";
    }
}

public sealed record SubtitleTrack(string Id, string Label, string? Language, bool Inside);
