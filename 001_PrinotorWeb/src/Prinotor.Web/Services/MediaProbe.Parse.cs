/*
 * Reads a JSON text into a MediaProbeResult: the container name from "format" and one MediaStream
 * per "streams" entry. Two helpers return null for fields that are absent or of the wrong type.
 * Malformed JSON gives null instead of throwing.
 */
using System.Text.Json;

namespace Prinotor.Web.Services;

public sealed partial class MediaProbe
{
    /// <summary>ffprobe's JSON (<c>-show_format -show_streams</c>) as the container and its tracks; null when it
    /// isn't ffprobe's JSON.</summary>
    internal static MediaProbeResult? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The long name is used unless it is missing or not a string.
            string? container = root.TryGetProperty("format", out var format) ? Text(format, "format_long_name") ?? Text(format, "format_name") : null;
            var streams = new List<MediaStream>();
            if (root.TryGetProperty("streams", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var s in list.EnumerateArray())
                {
                    // A stream without tags keeps a default element, whose ValueKind is Undefined,
                    // so language and title stay null.
                    var tags = s.TryGetProperty("tags", out var t) ? t : default;
                    // Without "index", the position counts instead: the third stream gets 2.
                    streams.Add(new MediaStream(
                        Number(s, "index") ?? streams.Count,
                        Text(s, "codec_type") ?? "",
                        Text(s, "codec_name"),
                        Clean(tags.ValueKind == JsonValueKind.Object ? Text(tags, "language") : null),
                        tags.ValueKind == JsonValueKind.Object ? Clean(Text(tags, "title")) : null,
                        Number(s, "width"), Number(s, "height"), Number(s, "channels"),
                        s.TryGetProperty("disposition", out var d) && Number(d, "default") == 1));
                }
            return new MediaProbeResult(container, streams);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A fractional value or one outside int, such as 2.5 or 3000000000, gives null.
    /// </summary>
    private static int? Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
}
