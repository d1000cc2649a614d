using System.Xml;
using System.Xml.Linq;

namespace Prinotor.Premium.Cast;

/// <summary>
/// What a DLNA TV's description says about it: its names and where its AVTransport (play, pause,
/// seek) and RenderingControl (volume) services take SOAP calls. A TV without RenderingControl has
/// null there.
/// </summary>
public sealed record DlnaDevice(string Udn, string FriendlyName, string? Manufacturer, string? Model,
    Uri AvTransportUrl, string AvTransportType, Uri? RenderingControlUrl, string? RenderingControlType)
{
    /// <summary>
    /// Reads a UPnP device description fetched from <paramref name="location"/>. Control URLs are
    /// taken relative to the description's URLBase, or else to where it was fetched from. Null when
    /// it isn't XML or no device in it has an AVTransport service.
    /// </summary>
    public static DlnaDevice? Parse(string xml, Uri location)
    {
        XElement root;
        try { root = XDocument.Parse(xml).Root!; }
        catch (XmlException) { return null; }

        // Vendors differ on namespaces; match local names.
        static string? Child(XElement e, string name)
            => e.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value.Trim();

        var baseUrl = Child(root, "URLBase") is { Length: > 0 } b && Uri.TryCreate(b, UriKind.Absolute, out var u) ? u : location;

        // The renderer may sit inside another device's deviceList; the first device with an AVTransport wins.
        foreach (var device in root.Descendants().Where(e => e.Name.LocalName == "device"))
        {
            var services = device.Elements().FirstOrDefault(e => e.Name.LocalName == "serviceList")?
                .Elements().Where(e => e.Name.LocalName == "service").ToList() ?? [];
            (Uri Url, string Type)? Find(string kind)
            {
                var service = services.FirstOrDefault(s => Child(s, "serviceType")?.Contains(":service:" + kind + ":", StringComparison.OrdinalIgnoreCase) == true);
                if (service is null || Child(service, "controlURL") is not { Length: > 0 } control
                    || !Uri.TryCreate(baseUrl, control, out var url)) return null;
                return (url, Child(service, "serviceType")!);
            }

            if (Find("AVTransport") is not { } av) continue;
            var rc = Find("RenderingControl");
            var name = Child(device, "friendlyName");
            return new DlnaDevice(
                Child(device, "UDN") ?? location.ToString(),
                string.IsNullOrWhiteSpace(name) ? location.Host : name,
                Child(device, "manufacturer"),
                Child(device, "modelName"),
                av.Url, av.Type, rc?.Url, rc?.Type);
        }
        return null;
    }
}
