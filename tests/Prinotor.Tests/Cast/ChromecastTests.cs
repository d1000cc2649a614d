using System.Text;
using Prinotor.Premium.Cast;
using Prinotor.Stubs;

namespace Prinotor.Tests.Cast;

public sealed class ChromecastTests
{
    [Fact]
    public async Task A_cast_message_is_framed_as_cast_v2_has_it_and_the_device_certificate_is_accepted_only_when_asked()
    {
        var frame = ChromecastClient.Frame("sender-0", "receiver-0", "urn:x-cast:com.google.cast.tp.connection", "{\"type\":\"CONNECT\"}");
        byte[] Text(int field, string s) => [(byte)(field << 3 | 2), (byte)s.Length, .. Encoding.UTF8.GetBytes(s)];
        byte[] body = [0x08, 0x00, .. Text(2, "sender-0"), .. Text(3, "receiver-0"), .. Text(4, "urn:x-cast:com.google.cast.tp.connection"),
            0x28, 0x00, .. Text(6, "{\"type\":\"CONNECT\"}")];
        Assert.Equal([0, 0, 0, (byte)body.Length, .. body], frame);

        // A receiver's answer may carry a binary payload (field 7) too; the strings are still read.
        var m = ChromecastClient.Unframe([.. Text(2, "receiver-0"), .. Text(3, "sender-0"), .. Text(4, "ns"), 0x28, 0x00, 0x3A, 0x01, 0xFF, .. Text(6, "{}")]);
        Assert.Equal(("receiver-0", "sender-0", "ns", "{}"), m);
        Assert.Null(ChromecastClient.Unframe([0x12, 0x05, 0x61])); // cut short
        Assert.Null(ChromecastClient.Unframe([0x0D, 1, 2, 3, 4])); // a wire type CastMessage doesn't use

        using var receiver = new ChromecastReceiver();
        await Assert.ThrowsAsync<CastException>(() => ChromecastClient.ConnectAsync("127.0.0.1", receiver.Port, CancellationToken.None, false));
        await using var player = await ChromecastClient.ConnectAsync("127.0.0.1", receiver.Port, CancellationToken.None, true);
        Assert.Equal(["LAUNCH"], receiver.Requests);
    }
}
