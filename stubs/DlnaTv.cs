// STAND-IN for a DLNA TV (a UPnP MediaRenderer, as Samsung, LG, Sony and Philips TVs are), which can't be had here.
// A loopback HTTP server answering as a renderer does: GET /dmr is its device description (AVTransport and
// RenderingControl with their control URLs), and the SOAP calls POSTed to those URLs are read and followed:
// SetAVTransportURI takes the link and fetches it the way a TV's player does (LinkPlayer below; each fetch is kept in Fetched),
// Play/Pause/Stop/Seek and SetVolume change the state that GetTransportInfo, GetPositionInfo and GetVolume
// report, and a call the state doesn't allow gets UPnP's fault (a 500 with error 701). It is not found by
// SSDP (no multicast here): a test makes the CastDevice from Description, its loopback address. It answers on the
// loopback server OllamaServer.cs holds; LinkPlayer is the Chromecast stand-in's player too.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Prinotor.Stubs;

/// <summary>A device's player: fetches each link it is given to its end, as a TV's player does, and keeps what came.</summary>
public sealed class LinkPlayer
{
    private static readonly HttpClient Http = new();
    private readonly List<(string Url, int Status, long Bytes)> _fetched = new();

    /// <summary>The links it fetched: the status it got and how many bytes came.</summary>
    public IReadOnlyList<(string Url, int Status, long Bytes)> Fetched { get { lock (_fetched) return _fetched.ToList(); } }

    /// <summary>Fetches a link and says the status it got (0 when nothing answered).</summary>
    public async Task<int> FetchAsync(string url)
    {
        int status; long bytes = 0;
        try
        {
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            status = (int)response.StatusCode;
            var buffer = new byte[81920];
            await using var body = await response.Content.ReadAsStreamAsync();
            for (int n; (n = await body.ReadAsync(buffer)) > 0;) bytes += n;
        }
        catch (HttpRequestException) { status = 0; }
        lock (_fetched) _fetched.Add((url, status, bytes));
        return status;
    }
}

public sealed class DlnaTv() : LoopbackServer(0)
{
    private const string Av = "urn:schemas-upnp-org:service:AVTransport:1";
    private const string Rc = "urn:schemas-upnp-org:service:RenderingControl:1";
    private readonly LinkPlayer _player = new();
    private readonly List<string> _actions = new();
    private readonly List<string> _bodies = new();
    private string? _uri;

    /// <summary>Where its device description is, as an SSDP reply's LOCATION would say.</summary>
    public Uri Description => new(Url + "/dmr");
    /// <summary>The SOAP actions called, in order, and their bodies.</summary>
    public IReadOnlyList<string> Actions { get { lock (_actions) return _actions.ToList(); } }
    public IReadOnlyList<string> Bodies { get { lock (_actions) return _bodies.ToList(); } }
    /// <summary>The links it fetched: the status it got and how many bytes came.</summary>
    public IReadOnlyList<(string Url, int Status, long Bytes)> Fetched => _player.Fetched;
    /// <summary>NO_MEDIA_PRESENT, STOPPED, PLAYING or PAUSED_PLAYBACK.</summary>
    public string State { get; private set; } = "NO_MEDIA_PRESENT";
    public double Position { get; private set; }
    public int Volume { get; private set; } = 50;

    protected override async Task HandleAsync(HttpListenerContext context, string path, JsonNode? body, byte[] raw)
    {
        var (status, xml) = context.Request.HttpMethod == "GET" && path == "/dmr" ? (200, DeviceXml())
            : context.Request.HttpMethod == "POST" && path.StartsWith("/upnp/control/", StringComparison.Ordinal)
                ? await SoapAsync(Encoding.UTF8.GetString(raw))
                : (404, "");
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/xml; charset=\"utf-8\"";
        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(xml));
    }

    private string DeviceXml() => $"""
        <?xml version="1.0"?>
        <root xmlns="urn:schemas-upnp-org:device-1-0">
          <device>
            <deviceType>urn:schemas-upnp-org:device:MediaRenderer:1</deviceType>
            <friendlyName>Living room TV</friendlyName>
            <manufacturer>Prinotor stand-in</manufacturer>
            <modelName>DlnaTv</modelName>
            <UDN>uuid:dlnatv-{new Uri(Url).Port}</UDN>
            <serviceList>
              <service><serviceType>{Av}</serviceType><controlURL>/upnp/control/AVTransport1</controlURL></service>
              <service><serviceType>{Rc}</serviceType><controlURL>/upnp/control/RenderingControl1</controlURL></service>
            </serviceList>
          </device>
        </root>
        """;

    private async Task<(int, string)> SoapAsync(string body)
    {
        XElement call;
        try { call = XDocument.Parse(body).Root!.Descendants().First(e => e.Name.LocalName == "Body").Elements().First(); }
        catch (Exception ex) when (ex is System.Xml.XmlException or InvalidOperationException) { return Fault(402, "Invalid Args"); }
        var action = call.Name.LocalName;
        string? Arg(string name) => call.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        lock (_actions) { _actions.Add(action); _bodies.Add(body); }

        string values = "";
        switch (action)
        {
            case "SetAVTransportURI":
                _uri = Arg("CurrentURI");
                if (string.IsNullOrEmpty(_uri)) return Fault(402, "Invalid Args");
                if (await _player.FetchAsync(_uri) != 200) { _uri = null; State = "NO_MEDIA_PRESENT"; return Fault(716, "Resource not found"); }
                State = "STOPPED";
                Position = 0;
                break;
            case "Play":
                if (_uri is null) return Fault(701, "Transition not available");
                State = "PLAYING";
                break;
            case "Pause":
                if (State != "PLAYING") return Fault(701, "Transition not available");
                State = "PAUSED_PLAYBACK";
                break;
            case "Stop":
                if (_uri is null) return Fault(701, "Transition not available");
                State = "STOPPED";
                Position = 0;
                break;
            case "Seek":
                var target = Arg("Target")?.Split(':');
                if (_uri is null || Arg("Unit") != "REL_TIME" || target is not { Length: 3 }) return Fault(710, "Seek mode not supported");
                Position = int.Parse(target[0], CultureInfo.InvariantCulture) * 3600 + int.Parse(target[1], CultureInfo.InvariantCulture) * 60
                    + double.Parse(target[2], CultureInfo.InvariantCulture);
                break;
            case "GetTransportInfo":
                values = $"<CurrentTransportState>{State}</CurrentTransportState><CurrentTransportStatus>OK</CurrentTransportStatus><CurrentSpeed>1</CurrentSpeed>";
                break;
            case "GetPositionInfo":
                var t = TimeSpan.FromSeconds(Position);
                values = $"<Track>{(_uri is null ? 0 : 1)}</Track><TrackDuration>NOT_IMPLEMENTED</TrackDuration><TrackURI>{System.Security.SecurityElement.Escape(_uri ?? "")}</TrackURI>"
                    + $"<RelTime>{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}</RelTime>";
                break;
            case "GetVolume":
                values = $"<CurrentVolume>{Volume}</CurrentVolume>";
                break;
            case "SetVolume":
                if (!int.TryParse(Arg("DesiredVolume"), out var v) || v is < 0 or > 100) return Fault(402, "Invalid Args");
                Volume = v;
                break;
            default:
                return Fault(401, "Invalid Action");
        }
        var ns = call.Name.NamespaceName;
        return (200, $"<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>"
            + $"<u:{action}Response xmlns:u=\"{ns}\">{values}</u:{action}Response></s:Body></s:Envelope>");
    }

    private static (int, string) Fault(int code, string text) => (500,
        "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault>"
        + "<faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">"
        + $"<errorCode>{code}</errorCode><errorDescription>{text}</errorDescription></UPnPError></detail></s:Fault></s:Body></s:Envelope>");
}
