using System.Net;
using System.Text;
using Prinotor.Premium.Cast;
using Prinotor.Stubs;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Cast;

public sealed class ChromecastTests
{
    [Fact]
    public async Task A_cast_message_is_framed_as_cast_v2_has_it_and_the_device_certificate_is_accepted_only_when_asked()
    {
        // Each string field is a tag byte (field << 3 | 2) and a one-byte length. 0x08 0x00 and
        // 0x28 0x00 are fields 1 and 5 as the varint 0. The frame puts the body's length first as
        // four big-endian bytes.
        var frame = ChromecastClient.Frame("sender-0", "receiver-0", "urn:x-cast:com.google.cast.tp.connection", "{\"type\":\"CONNECT\"}");
        // A single length byte is only a valid varint for strings under 128 bytes, which all of
        // these are.
        byte[] Text(int field, string s) => [(byte)(field << 3 | 2), (byte)s.Length, .. Encoding.UTF8.GetBytes(s)];
        byte[] body = [0x08, 0x00, .. Text(2, "sender-0"), .. Text(3, "receiver-0"), .. Text(4, "urn:x-cast:com.google.cast.tp.connection"),
            0x28, 0x00, .. Text(6, "{\"type\":\"CONNECT\"}")];
        Assert.Equal([0, 0, 0, (byte)body.Length, .. body], frame);

        // A receiver's answer may carry a binary payload (field 7) too; the strings are still read.
        var m = ChromecastClient.Unframe([.. Text(2, "receiver-0"), .. Text(3, "sender-0"), .. Text(4, "ns"), 0x28, 0x00, 0x3A, 0x01, 0xFF, .. Text(6, "{}")]);
        Assert.Equal(("receiver-0", "sender-0", "ns", "{}"), m);
        // 0x12 announces field 2 with five bytes, but only one follows.
        Assert.Null(ChromecastClient.Unframe([0x12, 0x05, 0x61])); // cut short
        // 0x0D is field 1 with wire type 5, a fixed 32-bit value.
        Assert.Null(ChromecastClient.Unframe([0x0D, 1, 2, 3, 4])); // a wire type CastMessage doesn't use

        using var receiver = new ChromecastReceiver();
        // Without the last argument set to true, the receiver's certificate is refused and the
        // connect throws. Only the second connect reaches LAUNCH.
        await Assert.ThrowsAsync<CastException>(() => ChromecastClient.ConnectAsync("127.0.0.1", receiver.Port, CancellationToken.None, false));
        await using var player = await ChromecastClient.ConnectAsync("127.0.0.1", receiver.Port, CancellationToken.None, true);
        Assert.Equal(["LAUNCH"], receiver.Requests);
    }

    [Fact]
    public void An_mdns_reply_names_the_chromecast_and_a_tv_service_leads_to_its_sender()
    {
        // A Chromecast's answer as it goes out: a PTR to its instance, then TXT, SRV and A, names compressed.
        byte[] L(string s) => [(byte)s.Length, .. Encoding.ASCII.GetBytes(s)];
        byte[] Reply(params (byte[] Name, int Type, byte[] Data)[] records)
        {
            // This is the DNS header: ID 0, flags 0x8400, no questions, one answer, and every
            // other record counted as additional.
            var m = new List<byte> { 0, 0, 0x84, 0, 0, 0, 0, 1, 0, 0, 0, (byte)(records.Length - 1) };
            foreach (var (name, type, data) in records)
                m.AddRange([.. name, 0, (byte)type, 0x80, 1, 0, 0, 0x11, 0x94, 0, (byte)data.Length, .. data]);
            return [.. m];
        }
        // The header is 12 bytes, so the name starts at 12. "_googlecast" takes 12 bytes and
        // "_tcp" takes 5, so "local" starts at 12 + 12 + 5 = 29.
        byte[] service = [.. L("_googlecast"), .. L("_tcp"), .. L("local"), 0]; // at 12; "local" at 29
        // The service name takes 24 bytes and the type/class/TTL/length header takes 10, so the
        // PTR's data sits at 46.
        byte[] instance = [0xC0, 12 + 24 + 10]; // the PTR's data, just after the first record's header
        var reply = Reply((service, 12, [.. L("Chromecast-4f2a"), 0xC0, 12]),
            (instance, 16, [.. L("id=4f2a9c"), .. L("md=Chromecast Ultra"), .. L("fn=Living room")]),
            (instance, 33, [0, 0, 0, 0, 0x1F, 0x49, .. L("4f2a9c"), 0xC0, 29]),
            ([.. L("4f2a9c"), .. L("local"), 0], 1, [192, 168, 1, 30]));
        var sender = IPAddress.Parse("192.168.1.99");

        var cast = Assert.Single(CastDiscovery.ReadGoogleCast(reply, sender));
        // The id comes from TXT "id" with a "cast:" prefix, the name from "fn", the model from
        // "md", the host from the A record and the port from the SRV.
        Assert.Equal(new CastDevice("cast:4f2a9c", "Living room", CastKind.Chromecast, "192.168.1.30", 8009, "Chromecast Ultra"), cast);
        // Cut short in its last record: what was read stands, and the sender's address stands in for the missing one.
        Assert.Equal("192.168.1.99", Assert.Single(CastDiscovery.ReadGoogleCast(reply[..^2], sender)).Host);
        Assert.Empty(CastDiscovery.ReadTvHosts(reply, sender)); // a Chromecast isn't one of the other TV services

        var samsung = Reply(([.. L("_samsungmsf"), .. L("_tcp"), .. L("local"), 0], 12, [.. L("TV"), 0xC0, 12]));
        Assert.Equal([sender], CastDiscovery.ReadTvHosts(samsung, sender));
        // Eleven bytes is shorter than the 12-byte header, so no records are read.
        Assert.Empty(CastDiscovery.ParseDns(samsung.AsSpan(0, 11)));
    }
}
