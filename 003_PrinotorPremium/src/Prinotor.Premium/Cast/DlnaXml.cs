using System.Globalization;
using System.Xml.Linq;
using Prinotor.Core.Model;

namespace Prinotor.Premium.Cast;

/// <summary>The bits of XML and text DLNA speaks: SOAP calls, DIDL-Lite metadata, times and the contentFeatures header.</summary>
public static class DlnaXml
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Didl = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace Upnp = "urn:schemas-upnp-org:metadata-1-0/upnp/";

    /// <summary>A SOAP call of <paramref name="action"/> on the service, with its arguments in order.</summary>
    public static string SoapEnvelope(string action, string serviceType, (string Name, string Value)[] args)
    {
        XNamespace u = serviceType;
        var envelope = new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", Soap),
            new XAttribute(Soap + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
            new XElement(Soap + "Body",
                new XElement(u + action,
                    new XAttribute(XNamespace.Xmlns + "u", u),
                    args.Select(a => new XElement(a.Name, a.Value)))));
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>The DIDL-Lite item a TV reads the title and kind of what it is told to play from.</summary>
    public static string DidlLite(CastMedia media)
    {
        var upnpClass = media.Kind switch
        {
            MediaKind.Photo => "object.item.imageItem.photo",
            MediaKind.Audio => "object.item.audioItem.musicTrack",
            _ => "object.item.videoItem",
        };
        var converted = media.Converted && media.Kind != MediaKind.Photo;
        var res = new XElement(Didl + "res",
            new XAttribute("protocolInfo", $"http-get:*:{media.ContentType}:{ContentFeatures(media.ContentType, converted)}"),
            media.Url);
        if (media.Size is { } size && !converted) res.Add(new XAttribute("size", size));
        var didl = new XElement(Didl + "DIDL-Lite",
            new XAttribute(XNamespace.Xmlns + "dc", Dc),
            new XAttribute(XNamespace.Xmlns + "upnp", Upnp),
            new XElement(Didl + "item",
                new XAttribute("id", "0"), new XAttribute("parentID", "-1"), new XAttribute("restricted", "1"),
                new XElement(Dc + "title", media.Title),
                new XElement(Upnp + "class", upnpClass),
                res));
        return didl.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// The contentFeatures.dlna.org value: a file served as it is can be seeked by bytes; a converted
    /// stream can't, and says it is converted. Images are interactive, the rest streaming.
    /// </summary>
    public static string ContentFeatures(string contentType, bool converted)
    {
        var image = contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        var flags = image ? "00D00000000000000000000000000000" : "01700000000000000000000000000000";
        return converted
            ? $"DLNA.ORG_OP=00;DLNA.ORG_CI=1;DLNA.ORG_FLAGS={flags}"
            : $"DLNA.ORG_OP=01;DLNA.ORG_CI=0;DLNA.ORG_FLAGS={flags}";
    }

    /// <summary>Seconds as UPnP writes a time: H:MM:SS.</summary>
    public static string Time(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        return string.Create(CultureInfo.InvariantCulture, $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}");
    }

    /// <summary>Reads a UPnP time (H+:MM:SS with optional fraction) as seconds; null for anything else,
    /// such as NOT_IMPLEMENTED.</summary>
    public static double? ParseTime(string? text)
    {
        var parts = (text ?? "").Trim().Split(':');
        if (parts.Length != 3
            || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var h)
            || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var m)
            || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
            || h < 0 || m is < 0 or > 59 || s < 0)
            return null;
        return h * 3600 + m * 60 + s;
    }
}
