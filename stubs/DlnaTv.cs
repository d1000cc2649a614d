// STAND-IN for a DLNA TV (a UPnP MediaRenderer, as Samsung, LG, Sony and Philips TVs are), which can't be had here.
// A loopback HTTP server answering as a renderer does: GET /dmr is its device description (AVTransport and
// RenderingControl with their control URLs), and the SOAP calls POSTed to those URLs are read and followed:
// SetAVTransportURI takes the link and fetches it the way a TV's player does (each fetch is kept in Fetched),
// Play/Pause/Stop/Seek and SetVolume change the state that GetTransportInfo, GetPositionInfo and GetVolume
// report, and a call the state doesn't allow gets UPnP's fault (a 500 with error 701). It is not found by
// SSDP (no multicast here): a test makes the CastDevice from Description, its loopback address.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace Prinotor.Stubs;

public sealed class DlnaTv : IDisposable
{
    private const string Av = "urn:schemas-upnp-org:service:AVTransport:1";
    private const string Rc = "urn:schemas-upnp-org:service:RenderingControl:1";
    private readonly HttpListener _listener = new();
    private readonly HttpClient _player = new();
    private readonly List<string> _actions = new();
    private readonly List<string> _bodies = new();
    private readonly List<(string Url, int Status, long Bytes)> _fetched = new();
    private string? _uri;

    public DlnaTv(string name = "Living room TV")
    {
        Name = name;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Name { get; }
    public string Url { get; }
    /// <summary>Where its device description is, as an SSDP reply's LOCATION would say.</summary>
    public Uri Description => new(Url + "dmr");
    /// <summary>The SOAP actions called, in order, and their bodies.</summary>
    public IReadOnlyList<string> Actions { get { lock (_actions) return _actions.ToList(); } }
    public IReadOnlyList<string> Bodies { get { lock (_actions) return _bodies.ToList(); } }
    /// <summary>The links it fetched: the status it got and how many bytes came.</summary>
    public IReadOnlyList<(string Url, int Status, long Bytes)> Fetched { get { lock (_fetched) return _fetched.ToList(); } }
    /// <summary>NO_MEDIA_PRESENT, STOPPED, PLAYING or PAUSED_PLAYBACK.</summary>
    public string State { get; private set; } = "NO_MEDIA_PRESENT";
    public double Position { get; private set; }
    public int Volume { get; private set; } = 50;

    /// <summary>Fetches a link as the TV's player does, and says what came back.</summary>
    public async Task<(int Status, long Bytes)> FetchAsync(string url)
    {
        int status; long bytes = 0;
        try
        {
            using var response = await _player.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            status = (int)response.StatusCode;
            var buffer = new byte[81920];
            await using var body = await response.Content.ReadAsStreamAsync();
            for (int n; (n = await body.ReadAsync(buffer)) > 0;) bytes += n;
        }
        catch (HttpRequestException) { status = 0; }
        lock (_fetched) _fetched.Add((url, status, bytes));
        return (status, bytes);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => AnswerAsync(context)); // A TV answers while its player is still fetching.
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        var (status, xml) = context.Request.HttpMethod == "GET" && path == "/dmr" ? (200, DeviceXml())
            : context.Request.HttpMethod == "POST" && path.StartsWith("/upnp/control/", StringComparison.Ordinal)
                ? await SoapAsync(await new StreamReader(context.Request.InputStream).ReadToEndAsync())
                : (404, "");
        var bytes = Encoding.UTF8.GetBytes(xml);
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/xml; charset=\"utf-8\"";
        try { await context.Response.OutputStream.WriteAsync(bytes); context.Response.Close(); }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { }
    }

    private string DeviceXml() => $"""
        <?xml version="1.0"?>
        <root xmlns="urn:schemas-upnp-org:device-1-0">
          <device>
            <deviceType>urn:schemas-upnp-org:device:MediaRenderer:1</deviceType>
            <friendlyName>{Name}</friendlyName>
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
                var (status, _) = await FetchAsync(_uri);
                if (status != 200) { _uri = null; State = "NO_MEDIA_PRESENT"; return Fault(716, "Resource not found"); }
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
                values = $"<Track>{(_uri is null ? 0 : 1)}</Track><TrackDuration>NOT_IMPLEMENTED</TrackDuration><TrackURI>{SecurityElement(_uri)}</TrackURI>"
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

    private static string SecurityElement(string? text) => System.Security.SecurityElement.Escape(text ?? "");

    private static (int, string) Fault(int code, string text) => (500,
        "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault>"
        + "<faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">"
        + $"<errorCode>{code}</errorCode><errorDescription>{text}</errorDescription></UPnPError></detail></s:Fault></s:Body></s:Envelope>");

    public void Dispose()
    {
        _listener.Close();
        _player.Dispose();
    }
}
