using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Prinotor.Core.Model;
using Prinotor.Premium.Cast;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Cast;

public sealed class ChromecastTests
{
    [Fact]
    public async Task Casts_to_a_receiver_speaking_cast_v2()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var receiver = new FakeChromecast();
        var serving = receiver.ServeAsync(listener);
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        // The device's own certificate is refused unless accepted.
        await Assert.ThrowsAsync<CastException>(() => ChromecastClient.ConnectAsync("127.0.0.1", port, CancellationToken.None, false));

        await using (var player = await ChromecastClient.ConnectAsync("127.0.0.1", port, CancellationToken.None, true))
        {
            await player.LoadAsync(new CastMedia("http://127.0.0.1:8090/cast/t/song.mp3", "audio/mpeg", "Song",
                MediaKind.Audio, 12, 100, false), CancellationToken.None);
            Assert.Equal("http://127.0.0.1:8090/cast/t/song.mp3", receiver.Loaded);
            await player.PauseAsync(CancellationToken.None);
            await player.SeekAsync(30, CancellationToken.None);
            await player.SetVolumeAsync(0.25, CancellationToken.None);
            var status = await player.GetStatusAsync(CancellationToken.None);
            Assert.Equal((CastPlayState.Paused, 30d, (double?)60, (double?)0.25), (status.State, status.Position, status.Duration, status.Volume));
            await player.StopAsync(CancellationToken.None);
            Assert.Equal(CastPlayState.Stopped, (await player.GetStatusAsync(CancellationToken.None)).State);
        }
        Assert.Equal(["LAUNCH", "LOAD", "PAUSE", "SEEK", "SET_VOLUME", "GET_STATUS", "STOP", "GET_STATUS"], receiver.Requests);
        await serving;
    }

    /// <summary>Answers as a Chromecast's Default Media Receiver does, over TLS with its own certificate.</summary>
    private sealed class FakeChromecast
    {
        public List<string> Requests { get; } = [];
        public string? Loaded { get; private set; }
        private string _state = "IDLE";
        private string? _idleReason;
        private double _time;
        private double _volume = 1;

        public async Task ServeAsync(TcpListener listener)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Chromecast", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            using var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
            for (var round = 0; round < 2; round++) // The first sender refuses the certificate; the second stays.
            {
                using var tcp = await listener.AcceptTcpClientAsync();
                using var ssl = new SslStream(tcp.GetStream());
                try { await ssl.AuthenticateAsServerAsync(cert); }
                catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException) { continue; }
                await ConverseAsync(ssl);
            }
        }

        private async Task ConverseAsync(SslStream ssl)
        {
            var head = new byte[4];
            while (true)
            {
                try { await ssl.ReadExactlyAsync(head); }
                catch (Exception e) when (e is IOException or EndOfStreamException) { return; }
                var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(head)];
                await ssl.ReadExactlyAsync(body);
                var m = ChromecastClient.Unframe(body)!.Value;
                var json = JsonNode.Parse(m.Payload!)!.AsObject();
                var type = (string)json["type"]!;
                if (type is "CONNECT" or "PING" or "PONG") continue;
                if (type == "CLOSE") return;
                Requests.Add(type);
                JsonObject reply;
                switch (type)
                {
                    case "LAUNCH":
                        reply = Receiver([new JsonObject { ["appId"] = ChromecastClient.DefaultMediaReceiver, ["transportId"] = "web-5", ["sessionId"] = "s1" }]);
                        break;
                    case "SET_VOLUME":
                        _volume = (double)json["volume"]!["level"]!;
                        reply = Receiver([]);
                        break;
                    default:
                        Assert.Equal("web-5", m.Destination);
                        if (type == "LOAD") { Loaded = (string)json["media"]!["contentId"]!; _state = "PLAYING"; _time = (double)json["currentTime"]!; }
                        if (type == "PAUSE") _state = "PAUSED";
                        if (type == "SEEK") _time = (double)json["currentTime"]!;
                        if (type == "STOP") { _state = "IDLE"; _idleReason = "CANCELLED"; }
                        reply = new JsonObject
                        {
                            ["type"] = "MEDIA_STATUS",
                            ["status"] = new JsonArray(new JsonObject
                            {
                                ["mediaSessionId"] = 1, ["playerState"] = _state, ["idleReason"] = _idleReason, ["currentTime"] = _time,
                                ["media"] = new JsonObject { ["duration"] = 60.0 }, ["volume"] = new JsonObject { ["level"] = _volume },
                            }),
                        };
                        break;
                }
                reply["requestId"] = (int)json["requestId"]!;
                await ssl.WriteAsync(ChromecastClient.Frame(m.Destination, m.Source, m.Namespace, reply.ToJsonString()));
            }
        }

        private JsonObject Receiver(JsonNode[] apps) => new()
        {
            ["type"] = "RECEIVER_STATUS",
            ["status"] = new JsonObject { ["applications"] = new JsonArray(apps), ["volume"] = new JsonObject { ["level"] = _volume } },
        };
    }
}
