// STAND-IN for a Chromecast (or Google TV), which can't be had here. A loopback TLS server on its own
// self-signed certificate speaking Cast v2 as the device does: each message a CastMessage protobuf
// (read and written here by hand, field by field) behind a 4-byte big-endian length, its payload JSON.
// It answers as the receiver and Google's Default Media Receiver do: LAUNCH starts the app and reports
// its transport id, LOAD fetches the contentId link the way the device's player does (DlnaTv.cs's LinkPlayer; kept in Fetched),
// PLAY/PAUSE/SEEK/STOP/SET_VOLUME change the state each MEDIA_STATUS/RECEIVER_STATUS reports; CONNECT,
// PING and CLOSE are taken as the protocol has them. It is not found by mDNS (no multicast here): a test
// makes the CastDevice from Port on 127.0.0.1.
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Prinotor.Stubs;

public sealed class ChromecastReceiver : IDisposable
{
    public const string DefaultMediaReceiver = "CC1AD845";
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _cert;
    private readonly LinkPlayer _player = new();
    private readonly List<string> _requests = new();
    private string _state = "IDLE";
    private string? _idleReason;
    private double _time, _volume = 1;
    private double? _duration;
    private bool _launched;

    public ChromecastReceiver()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Chromecast", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        _cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    /// <summary>The request types asked of it (connection and heartbeat messages left out), in order.</summary>
    public IReadOnlyList<string> Requests { get { lock (_requests) return _requests.ToList(); } }
    /// <summary>The links it fetched: the status it got and how many bytes came.</summary>
    public IReadOnlyList<(string Url, int Status, long Bytes)> Fetched => _player.Fetched;

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
            _ = Task.Run(async () =>
            {
                using (tcp)
                using (var ssl = new SslStream(tcp.GetStream()))
                {
                    try
                    {
                        await ssl.AuthenticateAsServerAsync(_cert);
                        await ConverseAsync(ssl);
                    }
                    catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException or EndOfStreamException) { }
                }
            });
        }
    }

    private async Task ConverseAsync(SslStream ssl)
    {
        var head = new byte[4];
        while (true)
        {
            await ssl.ReadExactlyAsync(head);
            var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(head)];
            await ssl.ReadExactlyAsync(body);
            var (source, destination, ns, payload) = Read(body);
            var json = JsonNode.Parse(payload)!.AsObject();
            var type = (string)json["type"]!;
            if (type == "CLOSE") return;
            if (type == "PING") { await ssl.WriteAsync(Write(destination, source, ns, "{\"type\":\"PONG\"}")); continue; }
            if (type is "CONNECT" or "PONG") continue;
            lock (_requests) _requests.Add(type);
            JsonObject reply;
            if (ns.EndsWith(".receiver", StringComparison.Ordinal))
            {
                if (type == "LAUNCH") _launched = (string?)json["appId"] == DefaultMediaReceiver;
                if (type == "SET_VOLUME" && json["volume"]?["level"] is { } level) _volume = (double)level;
                if (type == "STOP") _launched = false;
                reply = new JsonObject
                {
                    ["type"] = "RECEIVER_STATUS",
                    ["status"] = new JsonObject
                    {
                        ["applications"] = _launched
                            ? new JsonArray(new JsonObject { ["appId"] = DefaultMediaReceiver, ["transportId"] = "web-5", ["sessionId"] = "s1" })
                            : new JsonArray(),
                        ["volume"] = new JsonObject { ["level"] = _volume },
                    },
                };
            }
            else if (destination != "web-5" || !_launched)
                reply = new JsonObject { ["type"] = "INVALID_REQUEST", ["reason"] = "INVALID_MEDIA_SESSION_ID" };
            else
            {
                switch (type)
                {
                    case "LOAD":
                        var url = (string)json["media"]!["contentId"]!;
                        if (await _player.FetchAsync(url) != 200) { reply = new JsonObject { ["type"] = "LOAD_FAILED" }; goto send; }
                        _state = json["autoplay"]?.GetValue<bool>() == false ? "PAUSED" : "PLAYING";
                        _time = json["currentTime"]?.GetValue<double>() ?? 0;
                        _duration = json["media"]!["duration"]?.GetValue<double>();
                        _idleReason = null;
                        break;
                    case "PLAY": _state = "PLAYING"; break;
                    case "PAUSE": _state = "PAUSED"; break;
                    case "SEEK": _time = json["currentTime"]?.GetValue<double>() ?? _time; break;
                    case "STOP": _state = "IDLE"; _idleReason = "CANCELLED"; break;
                }
                reply = new JsonObject
                {
                    ["type"] = "MEDIA_STATUS",
                    ["status"] = new JsonArray(new JsonObject
                    {
                        ["mediaSessionId"] = 1, ["playerState"] = _state, ["idleReason"] = _idleReason, ["currentTime"] = _time,
                        ["media"] = new JsonObject { ["duration"] = _duration }, ["volume"] = new JsonObject { ["level"] = _volume },
                    }),
                };
            }
        send:
            reply["requestId"] = json["requestId"]?.GetValue<int>() ?? 0;
            await ssl.WriteAsync(Write(destination, source, ns, reply.ToJsonString()));
        }
    }

    // CastMessage: 1 protocol_version (varint), 2 source_id, 3 destination_id, 4 namespace (strings),
    // 5 payload_type (varint, 0 = string), 6 payload_utf8 (string).
    private static (string Source, string Destination, string Namespace, string Payload) Read(byte[] data)
    {
        var text = new string[7];
        for (var pos = 0; pos < data.Length;)
        {
            var tag = (int)Varint(data, ref pos);
            if ((tag & 7) == 0) { Varint(data, ref pos); continue; }
            var length = (int)Varint(data, ref pos);
            if (tag >> 3 < 7) text[tag >> 3] = Encoding.UTF8.GetString(data, pos, length);
            pos += length;
        }
        return (text[2], text[3], text[4], text[6]);
    }

    private static ulong Varint(byte[] data, ref int pos)
    {
        ulong value = 0;
        for (var shift = 0; ; shift += 7)
        {
            var b = data[pos++];
            value |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80) return value;
        }
    }

    private static byte[] Write(string source, string destination, string ns, string payload)
    {
        var m = new MemoryStream();
        m.Write([0x08, 0x00]);
        foreach (var (field, value) in new[] { (2, source), (3, destination), (4, ns) }) Text(m, field, value);
        m.Write([0x28, 0x00]);
        Text(m, 6, payload);
        var frame = new byte[4 + m.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)m.Length);
        m.ToArray().CopyTo(frame, 4);
        return frame;
    }

    private static void Text(MemoryStream m, int field, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        m.WriteByte((byte)(field << 3 | 2));
        for (var n = (uint)bytes.Length; ; n >>= 7)
        {
            if (n < 0x80) { m.WriteByte((byte)n); break; }
            m.WriteByte((byte)(n & 0x7F | 0x80));
        }
        m.Write(bytes);
    }

    public void Dispose()
    {
        _listener.Stop();
        _cert.Dispose();
    }
}
