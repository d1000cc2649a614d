namespace Prinotor.Premium.Cast;

/// <summary>
/// An SSDP reply to a search (or a NOTIFY a device sends on its own): where the device's
/// description lives, and what it answered as.
/// </summary>
public sealed record SsdpResponse(Uri Location, string? SearchTarget, string? Usn, string? Server)
{
    /// <summary>
    /// Reads an SSDP message, which is HTTP-shaped: a start line, then "NAME: value" lines.
    /// Null when it isn't a reply or a NOTIFY, or carries no http LOCATION.
    /// </summary>
    public static SsdpResponse? Parse(string text)
    {
        var lines = text.Split('\n', StringSplitOptions.TrimEntries);
        if (lines.Length == 0 || !(lines[0].StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase)
                                   || lines[0].StartsWith("NOTIFY", StringComparison.OrdinalIgnoreCase)))
            return null;

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            if (line.Length == 0) break; // The blank line ends the headers.
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            headers.TryAdd(line[..colon].Trim(), line[(colon + 1)..].Trim());
        }

        if (!headers.TryGetValue("LOCATION", out var location)
            || !Uri.TryCreate(location, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttp)
            return null;
        // A search reply says what it answered as in ST; a NOTIFY in NT.
        var target = headers.GetValueOrDefault("ST") ?? headers.GetValueOrDefault("NT");
        return new SsdpResponse(url, target, headers.GetValueOrDefault("USN"), headers.GetValueOrDefault("SERVER"));
    }
}
