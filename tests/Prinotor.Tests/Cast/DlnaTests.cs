using Prinotor.Core.Model;
using Prinotor.Premium.Cast;
using Prinotor.Stubs;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Cast;

public sealed class DlnaTests
{
    [Fact]
    public void A_search_reply_leads_to_the_tv_and_its_control_urls()
    {
        // A 200 OK search response yields its LOCATION header as a Uri and its ST header as the
        // search target.
        var reply = SsdpResponse.Parse(
            "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: http://192.168.1.20:9197/dmr\r\n" +
            "SERVER: SHP, UPnP/1.0, Samsung UPnP SDK/1.0\r\nST: urn:schemas-upnp-org:device:MediaRenderer:1\r\n" +
            "USN: uuid:0a1b::urn:schemas-upnp-org:device:MediaRenderer:1\r\n\r\n");
        Assert.NotNull(reply);
        Assert.Equal(new Uri("http://192.168.1.20:9197/dmr"), reply.Location);
        Assert.Equal(CastDiscovery.MediaRenderer, reply.SearchTarget);
        // Neither a NOTIFY byebye nor an M-SEARCH request is a search response, so both parse to
        // null even when a LOCATION header is present.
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
        // A description with only a friendly name, lacking the type, UDN and services of the full
        // example, parses to null, and so does text that isn't XML.
        Assert.Null(DlnaDevice.Parse("<root><device><friendlyName>Speaker</friendlyName></device></root>", reply.Location));
        Assert.Null(DlnaDevice.Parse("not xml", reply.Location));
    }

    [Fact]
    public async Task The_renderer_speaks_soap_and_reads_what_the_tv_says()
    {
        using var tv = new DlnaTv();
        using var http = new HttpClient();
        var device = DlnaDevice.Parse(await http.GetStringAsync(tv.Description), tv.Description)!;
        await using var player = new DlnaRenderer(device, http);

        // Nothing loaded: the TV says no with UPnP's fault, and the message carries its code.
        var no = await Assert.ThrowsAsync<CastException>(() => player.PauseAsync(CancellationToken.None));
        // The exception message carries the UPnP fault code from the TV's SOAP reply.
        Assert.Contains("error 701", no.Message);
        // A link the TV can't fetch is refused even after the renderer stops and tries once more.
        await Assert.ThrowsAsync<CastException>(() => player.LoadAsync(new CastMedia(tv.Url + "/gone.mp4", "video/mp4", "Gone",
            MediaKind.Video, 0, 1, false), CancellationToken.None));
        // The recorded sequence is the failed Pause, then the refused SetAVTransportURI, a Stop
        // and one retry that is also refused. No Play is sent after the refusals.
        Assert.Equal(["Pause", "SetAVTransportURI", "Stop", "SetAVTransportURI"], tv.Actions);

        await player.LoadAsync(new CastMedia(tv.Url + "/dmr?a=1&b=2", "video/mp4", "Tom & Jerry",
            MediaKind.Video, 0, 1234, false), CancellationToken.None);
        // The last body recorded is the Play, so the one before it is the SetAVTransportURI that
        // carries the link and its metadata.
        var set = tv.Bodies[^2];
        Assert.Contains($"<CurrentURI>{tv.Url}/dmr?a=1&amp;b=2</CurrentURI>", set);
        // The title is escaped twice. "&" becomes "&amp;" inside DIDL-Lite, and that DIDL-Lite
        // text is escaped again inside the SOAP body, giving "&amp;amp;" and "&lt;".
        Assert.Contains("&lt;dc:title&gt;Tom &amp;amp; Jerry&lt;/dc:title&gt;", set); // DIDL-Lite escaped inside the SOAP body.
        Assert.Contains("object.item.videoItem", set);
        Assert.Equal("Play", tv.Actions[^1]);

        await player.SeekAsync(3725, CancellationToken.None);
        // 3725 seconds is 1 hour, 2 minutes and 5 seconds, so the target is written as 1:02:05.
        Assert.Contains("<Target>1:02:05</Target>", tv.Bodies[^1]);
        await player.PauseAsync(CancellationToken.None);
        var status = await player.GetStatusAsync(CancellationToken.None);
        // After the seek and the pause, the status reports Paused at 3725 s, no known duration and
        // a volume of 0.5.
        Assert.Equal((CastPlayState.Paused, 3725d, (double?)null, (double?)0.5), (status.State, status.Position, status.Duration, status.Volume));

        // ParseTime reads H:MM:SS with optional fractions: "0:01:05.500" is 65.5 s, "1:30:00" is
        // 5400 s, and text that isn't a time gives null.
        Assert.Equal(65.5, DlnaXml.ParseTime("0:01:05.500"));
        Assert.Equal(5400, DlnaXml.ParseTime("1:30:00"));
        Assert.Null(DlnaXml.ParseTime("NOT_IMPLEMENTED"));
    }
}
