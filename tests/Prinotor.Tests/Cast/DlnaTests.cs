using System.Net;
using System.Text;
using Prinotor.Core.Model;
using Prinotor.Premium.Cast;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Cast;

public sealed class DlnaTests
{
    [Fact]
    public void A_search_reply_leads_to_the_tv_and_its_control_urls()
    {
        var reply = SsdpResponse.Parse(
            "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: http://192.168.1.20:9197/dmr\r\n" +
            "SERVER: SHP, UPnP/1.0, Samsung UPnP SDK/1.0\r\nST: urn:schemas-upnp-org:device:MediaRenderer:1\r\n" +
            "USN: uuid:0a1b::urn:schemas-upnp-org:device:MediaRenderer:1\r\n\r\n");
        Assert.NotNull(reply);
        Assert.Equal(new Uri("http://192.168.1.20:9197/dmr"), reply.Location);
        Assert.Equal(CastDiscovery.MediaRenderer, reply.SearchTarget);
        Assert.Null(SsdpResponse.Parse("NOTIFY * HTTP/1.1\r\nNT: upnp:rootdevice\r\nNTS: ssdp:byebye\r\n\r\n"));
        Assert.Null(SsdpResponse.Parse("M-SEARCH * HTTP/1.1\r\nLOCATION: http://x/\r\n\r\n"));

        var device = DlnaDevice.Parse("""
            <?xml version="1.0"?>
            <root xmlns="urn:schemas-upnp-org:device-1-0">
              <device>
                <deviceType>urn:schemas-upnp-org:device:MediaRenderer:1</deviceType>
                <friendlyName>[TV] Living room</friendlyName>
                <manufacturer>Samsung Electronics</manufacturer>
                <modelName>UE55</modelName>
                <UDN>uuid:0a1b</UDN>
                <serviceList>
                  <service><serviceType>urn:schemas-upnp-org:service:RenderingControl:1</serviceType><controlURL>/upnp/control/RenderingControl1</controlURL></service>
                  <service><serviceType>urn:schemas-upnp-org:service:AVTransport:1</serviceType><controlURL>upnp/control/AVTransport1</controlURL></service>
                </serviceList>
              </device>
            </root>
            """, reply.Location);
        Assert.NotNull(device);
        Assert.Equal(("uuid:0a1b", "[TV] Living room", "UE55"), (device.Udn, device.FriendlyName, device.Model));
        Assert.Equal(new Uri("http://192.168.1.20:9197/upnp/control/AVTransport1"), device.AvTransportUrl);
        Assert.Equal("urn:schemas-upnp-org:service:AVTransport:1", device.AvTransportType);
        Assert.Equal(new Uri("http://192.168.1.20:9197/upnp/control/RenderingControl1"), device.RenderingControlUrl);
        Assert.Null(DlnaDevice.Parse("<root><device><friendlyName>Speaker</friendlyName></device></root>", reply.Location));
        Assert.Null(DlnaDevice.Parse("not xml", reply.Location));
    }

    [Fact]
    public async Task The_renderer_speaks_soap_and_reads_what_the_tv_says()
    {
        var tv = new FakeTv();
        var device = new DlnaDevice("uuid:1", "TV", null, null, new Uri("http://tv/av"),
            "urn:schemas-upnp-org:service:AVTransport:1", new Uri("http://tv/rc"), "urn:schemas-upnp-org:service:RenderingControl:1");
        await using var player = new DlnaRenderer(device, new HttpClient(tv));

        await player.LoadAsync(new CastMedia("http://pc:8090/cast/t/a&b.mp4", "video/mp4", "Tom & Jerry",
            MediaKind.Video, 0, 1234, false), CancellationToken.None);
        Assert.Equal(["SetAVTransportURI", "Play"], tv.Actions);
        var set = tv.Bodies[0];
        Assert.Contains("<CurrentURI>http://pc:8090/cast/t/a&amp;b.mp4</CurrentURI>", set);
        Assert.Contains("&lt;dc:title&gt;Tom &amp;amp; Jerry&lt;/dc:title&gt;", set); // DIDL-Lite escaped inside the SOAP body.
        Assert.Contains("object.item.videoItem", set);

        await player.SeekAsync(3725, CancellationToken.None);
        Assert.Contains("<Target>1:02:05</Target>", tv.Bodies[^1]);
        await player.SetVolumeAsync(0.3, CancellationToken.None);
        Assert.Contains("<DesiredVolume>30</DesiredVolume>", tv.Bodies[^1]);

        tv.State = "PAUSED_PLAYBACK";
        var status = await player.GetStatusAsync(CancellationToken.None);
        Assert.Equal((CastPlayState.Paused, 65.5, (double?)5400), (status.State, status.Position, status.Duration));
        Assert.Equal(0.3, status.Volume);

        tv.Fault = true; // UPnP says no with a 500 and a fault body.
        var no = await Assert.ThrowsAsync<CastException>(() => player.PauseAsync(CancellationToken.None));
        Assert.Contains("error 701", no.Message);
        Assert.Equal((double?)null, DlnaXml.ParseTime("NOT_IMPLEMENTED"));
    }

    /// <summary>Answers SOAP calls as a DLNA TV does, and keeps what it was told.</summary>
    private sealed class FakeTv : HttpMessageHandler
    {
        public List<string> Actions { get; } = [];
        public List<string> Bodies { get; } = [];
        public string State { get; set; } = "PLAYING";
        public bool Fault { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var action = request.Headers.GetValues("SOAPAction").Single().Trim('"').Split('#')[1];
            Actions.Add(action);
            Bodies.Add(await request.Content!.ReadAsStringAsync(ct));
            if (Fault)
                return Reply(HttpStatusCode.InternalServerError, "<s:Fault><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">" +
                    "<errorCode>701</errorCode><errorDescription>Transition not available</errorDescription></UPnPError></detail></s:Fault>");
            var values = action switch
            {
                "GetTransportInfo" => $"<CurrentTransportState>{State}</CurrentTransportState><CurrentTransportStatus>OK</CurrentTransportStatus>",
                "GetPositionInfo" => "<Track>1</Track><TrackDuration>1:30:00</TrackDuration><RelTime>0:01:05.500</RelTime>",
                "GetVolume" => "<CurrentVolume>30</CurrentVolume>",
                _ => "",
            };
            return Reply(HttpStatusCode.OK, $"<u:{action}Response xmlns:u=\"urn:x\">{values}</u:{action}Response>");
        }

        private static HttpResponseMessage Reply(HttpStatusCode code, string inner) => new(code)
        {
            Content = new StringContent("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>"
                + inner + "</s:Body></s:Envelope>", Encoding.UTF8, "text/xml"),
        };
    }
}
