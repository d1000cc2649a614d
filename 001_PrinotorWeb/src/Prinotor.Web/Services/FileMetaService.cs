using System.Collections.Concurrent;
using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

/// <summary>
/// The facts Prinotor notices inside a file - the camera, the sound, the page count - read once
/// per file version and kept in a cache.
/// </summary>
public sealed class FileMetaService
{
    /// <summary>Metadata is read once per file and version, so asking again is cheap.</summary>
    private readonly ConcurrentDictionary<(long Id, long Ticks, long Size), IReadOnlyList<MetaLine>> _cache = new();

    private RootRegistry _roots;
    private MediaProbe _probe;

    public FileMetaService(RootRegistry roots, MediaProbe probe)
    {
        _roots = roots;
        _probe = probe;
    }

    public async Task<IReadOnlyList<MetaLine>> ReadAsync(MediaFile f, CancellationToken ct = default)
    {
        // The key includes the modified time and the size, so an edited file misses the cache and
        // is read again.
        if (_cache.TryGetValue((f.Id, f.ModifiedUtc.Ticks, f.Size), out IReadOnlyList<MetaLine>? cached))
        {
            return cached;
        }

        // Nothing is cached for an unreachable file, so it is read once its drive is back.
        if (_roots.TryResolve(f, out _) is not { } path)
        {
            return [];
        }

        // The token only stops the read from starting; once ReadAll runs, it finishes.
        IReadOnlyList<MetaLine> all = await Task.Run(() => FileDetails.ReadAll(path), ct);

        // Document facts only for documents, music tags only for audio.
        List<MetaLine> lines = all
            .Where(l => l.Group != "Document" || f.Kind == MediaKind.Document)
            .Where(l => l.Group != "Music" || f.Kind == MediaKind.Audio)
            .ToList();

        // For video and audio: what is inside it - the container, the sound, the subtitles.
        if (f.Kind is MediaKind.Video or MediaKind.Audio && await _probe.ProbeAsync(path, ct) is { } inside)
        {
            lines.AddRange(Describe(inside, f.Kind));
        }

        IReadOnlyList<MetaLine> result = Tidy(lines);
        // Past 2000 entries the whole cache is dropped, not just the oldest entries. This keeps
        // memory bounded at the cost of re-reading.
        if (_cache.Count > 2000)
        {
            _cache.Clear();
        }

        // If two calls for the same file race, the last one to finish simply overwrites the
        // other's equal result.
        _cache[(f.Id, f.ModifiedUtc.Ticks, f.Size)] = result;
        return result;
    }

    /// <summary>What was found inside a video or audio file, as the same lines the files panel shows.</summary>
    internal static IEnumerable<MetaLine> Describe(MediaProbeResult inside, MediaKind kind)
    {
        // An empty container name produces no line.
        if (inside.Container is { Length: > 0 } container)
        {
            yield return new MetaLine("Format", "Container", container);
        }

        // A video stream inside an audio file gives no video lines.
        if (inside.Streams.FirstOrDefault(s => s.Type == "video") is { } video && kind == MediaKind.Video)
        {
            yield return new MetaLine("Format", "Video codec", MediaProbe.CodecName(video.Codec));
            if (video.Width is { } w && video.Height is { } h)
            {
                // Example: "1920 x 1080 (1080p)".
                yield return new MetaLine("Video", "Size", $"{w} x {h}{Quality(w, h)}");
            }
        }

        List<MediaStream> audio = inside.Streams.Where(s => s.Type == "audio").ToList();
        if (audio.Count == 1)
        {
            yield return new MetaLine("Format", "Audio codec", MediaProbe.CodecName(audio[0].Codec) + Channels(audio[0].Channels));
        }
        else if (audio.Count > 1)
        {
            // Several tracks: each named by its language where known, else by its codec.
            yield return new MetaLine(
                "Format",
                "Audio tracks",
                string.Join(", ", audio.Select(a => (a.Language is { } l ? MediaProbe.LanguageName(l) : MediaProbe.CodecName(a.Codec)) + Channels(a.Channels))));
        }

        // Distinct keeps two subtitle tracks in the same language from being listed twice.
        List<MediaStream> subs = inside.Streams.Where(s => s.Type == "subtitle").ToList();
        if (subs.Count > 0)
        {
            yield return new MetaLine(
                "Format",
                "Subtitles inside",
                string.Join(", ", subs.Select(s => s.Language is { } l ? MediaProbe.LanguageName(l) : s.Title ?? "Unnamed").Distinct()));
        }
    }

    /// <summary>The channel layout as a suffix; empty when unknown.</summary>
    private static string Channels(int? n) => n switch
    {
        1 => " · mono",
        2 => " · stereo",
        6 => " · 5.1",
        8 => " · 7.1",
        _ => n is { } m ? $" · {m} channels" : "",
    };

    /// <summary>The common name for a picture size, judged by its longer side.</summary>
    private static string Quality(int w, int h)
    {
        // The thresholds sit just under the standard sizes, so cropped frames still get a name.
        // For example, 3840x1600 gives 4K, 1080x1920 gives 1080p, and a longer side of 1266 gives
        // nothing.
        int dim = Math.Max(w, h);
        return dim >= 7600 ? " (8K)" : dim >= 3800 ? " (4K)" : dim >= 2500 ? " (1440p)" : dim >= 1900 ? " (1080p)" : dim >= 1270 ? " (720p)" : "";
    }

    /// <summary>
    /// The one place that tidies what the sources disagree on: groups in a fixed reading order,
    /// and one value per label - the last one found wins.
    /// </summary>
    private static IReadOnlyList<MetaLine> Tidy(List<MetaLine> lines) =>
        lines.GroupBy(l => (l.Group, l.Label))
             .Select(g => g.Last())
             .OrderBy(l => Array.IndexOf(GroupOrder, l.Group) is { } i && i >= 0 ? i : 99)
             .ToList();

    /// <summary>The order the panel (and the file info) presents a file's facts in.</summary>
    public static readonly string[] GroupOrder = ["Camera", "Location", "Picture", "Video", "Audio", "Format", "Music", "Document", "More"];
}
