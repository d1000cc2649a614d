/*
 * Keeps one Cast v2 session with a Chromecast and runs the media player app on it. ConnectAsync
 * opens TCP and TLS, starts a read loop and a heartbeat loop in the background, then launches the
 * Default Media Receiver and connects to its transport. Each request gets a new requestId and a
 * TaskCompletionSource in _waiting, and the read loop completes it when a reply with that id
 * arrives. Media commands go to the app's transport, and status replies update the remembered
 * media session and volume. Frame and Unframe encode and decode the protobuf envelope by hand.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Prinotor.Core.Model;
using Prinotor.Web.Services;

namespace Prinotor.Premium.Cast;

/// <summary>
/// Plays on a Chromecast (or a Google TV) over the Cast v2 protocol: TLS on port 8009, each message a
/// CastMessage protobuf behind a 4-byte big-endian length, its payload JSON. Connects, launches the
/// Default Media Receiver and has it load the cast link.
/// </summary>
public sealed class ChromecastClient : ICastPlayer
{
    /// <summary>Google's Default Media Receiver, which plays a URL it is given.</summary>
    public const string DefaultMediaReceiver = "CC1AD845";

    /// <summary>
    /// Connection carries CONNECT and CLOSE, Heartbeat carries PING and PONG, Receiver carries
    /// LAUNCH and SET_VOLUME, and MediaNs carries the player commands. Sender is this side's source
    /// id, and ReceiverId addresses the device itself rather than an app.
    /// </summary>
    private const string Connection = "urn:x-cast:com.google.cast.tp.connection";
    private const string Heartbeat = "urn:x-cast:com.google.cast.tp.heartbeat";
    private const string Receiver = "urn:x-cast:com.google.cast.receiver";
    private const string MediaNs = "urn:x-cast:com.google.cast.media";
    private const string Sender = "sender-0";
    private const string ReceiverId = "receiver-0";

    private readonly TcpClient _tcp;
    private readonly SslStream _ssl;
    /// <summary>
    /// Callers, the heartbeat loop and the read loop's PONG all write frames, so writes go one at a
    /// time; interleaved bytes would corrupt the length-prefixed stream.
    /// </summary>
    private readonly SemaphoreSlim _write = new(1, 1);
    /// <summary>
    /// Requests waiting for an answer, keyed by requestId; RequestAsync removes its own entry when
    /// it finishes.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _waiting = new();
    /// <summary>
    /// Cancelled only by DisposeAsync; it stops both loops and ends any request still waiting.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    private int _requestId;
    /// <summary>
    /// Set by LaunchAsync, and every media message goes to it.
    /// </summary>
    private string? _transportId;
    /// <summary>
    /// Taken from the latest status reply; while it is null, PLAY, PAUSE, STOP and SEEK send
    /// nothing.
    /// </summary>
    private long? _mediaSessionId;
    /// <summary>
    /// Last known volume level, reported in each CastStatus even when a reply doesn't carry one.
    /// </summary>
    private double? _volume;
    /// <summary>
    /// Placeholders, replaced by ConnectAsync right after construction, so DisposeAsync always has
    /// tasks to await.
    /// </summary>
    private Task _reading = Task.CompletedTask;
    private Task _beating = Task.CompletedTask;

    private ChromecastClient(TcpClient tcp, SslStream ssl)
    {
        _tcp = tcp;
        _ssl = ssl;
    }

    /// <summary>A Chromecast always lets its volume be set.</summary>
    public bool CanSetVolume => true;

    /// <summary>
    /// Opens the TLS connection and launches the Default Media Receiver.
    /// <paramref name="acceptDeviceCertificate"/> accepts the device's own certificate, which no
    /// PC's store trusts (a Chromecast signs its own).
    /// </summary>
    public static async Task<ChromecastClient> ConnectAsync(string host, int port, CancellationToken ct, bool acceptDeviceCertificate)
    {
        var tcp = new TcpClient();
        try
        {
            using (var quick = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The 8-second limit covers only the TCP connect and the TLS handshake;
                // LaunchAsync gets the caller's token and relies on RequestAsync's own timeout.
                quick.CancelAfter(TimeSpan.FromSeconds(8));
                await tcp.ConnectAsync(host, port, quick.Token);
                var ssl = new SslStream(tcp.GetStream(), false,
                    (_, _, _, errors) => acceptDeviceCertificate || errors == SslPolicyErrors.None);
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, quick.Token);
                var client = new ChromecastClient(tcp, ssl);
                // The read loop must be running before LaunchAsync, because RequestAsync waits for
                // replies that only the read loop delivers.
                client._reading = Task.Run(client.ReadLoopAsync);
                client._beating = Task.Run(client.HeartbeatLoopAsync);
                await client.LaunchAsync(ct);
                return client;
            }
        }
        catch (Exception ex) when (ex is SocketException or IOException or System.Security.Authentication.AuthenticationException
                                   || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // A network or TLS failure, or the 8-second timeout (a cancellation the caller's token
            // didn't cause), becomes a CastException for the menu.
            tcp.Dispose();
            throw new CastException("The Chromecast didn't answer.", ex);
        }
        catch (Exception ex) when (ex is CastException or OperationCanceledException)
        {
            // A cast error or the caller's own cancellation passes through unchanged once the
            // socket is closed.
            tcp.Dispose();
            throw;
        }
    }

    private async Task LaunchAsync(CancellationToken ct)
    {
        // The virtual connection to the device must exist before the LAUNCH request is answered.
        await SendAsync(Connection, ReceiverId, new JsonObject { ["type"] = "CONNECT" }, ct);
        var status = await RequestAsync(Receiver, ReceiverId, new JsonObject { ["type"] = "LAUNCH", ["appId"] = DefaultMediaReceiver }, ct);
        // The launch answers with the receiver's status once the app is running; it names the app's transport.
        var app = (status["status"]?["applications"] as JsonArray)?.OfType<JsonObject>()
            .FirstOrDefault(a => (string?)a["appId"] == DefaultMediaReceiver);
        _transportId = (string?)app?["transportId"] ?? throw new CastException("The Chromecast didn't start its player.");
        // A second CONNECT opens the virtual connection to the app itself, which the media
        // namespace talks through.
        await SendAsync(Connection, _transportId, new JsonObject { ["type"] = "CONNECT" }, ct);
    }

    public async Task LoadAsync(CastMedia media, CancellationToken ct)
    {
        // Cast's metadata type numbers are 4 for a photo, 3 for a music track and 0 for generic
        // media, the case for video and anything else.
        var metadataType = media.Kind switch { MediaKind.Photo => 4, MediaKind.Audio => 3, _ => 0 };
        // A converted stream always starts at 0; otherwise playback starts at StartSeconds.
        var status = await MediaAsync(new JsonObject
        {
            ["type"] = "LOAD",
            ["autoplay"] = true,
            ["currentTime"] = media.Converted ? 0 : media.StartSeconds,
            ["media"] = new JsonObject
            {
                ["contentId"] = media.Url,
                ["contentType"] = media.ContentType,
                ["streamType"] = "BUFFERED",
                ["metadata"] = new JsonObject { ["metadataType"] = metadataType, ["title"] = media.Title },
            },
        }, ct);
        // The LOAD reply names the media session, which later PLAY, PAUSE, STOP and SEEK calls
        // need.
        ReadStatus(status);
    }

    /// <summary>
    /// All four commands go through SessionAsync, so they do nothing while no media session is
    /// known.
    /// </summary>
    public Task PlayAsync(CancellationToken ct) => SessionAsync("PLAY", null, ct);
    public Task PauseAsync(CancellationToken ct) => SessionAsync("PAUSE", null, ct);
    public Task StopAsync(CancellationToken ct) => SessionAsync("STOP", null, ct);
    public Task SeekAsync(double seconds, CancellationToken ct) => SessionAsync("SEEK", seconds, ct);

    public async Task<CastStatus> GetStatusAsync(CancellationToken ct)
        => ReadStatus(await MediaAsync(new JsonObject { ["type"] = "GET_STATUS" }, ct));

    public async Task SetVolumeAsync(double level, CancellationToken ct)
    {
        // Clamped to the 0 to 1 range, so 1.4 becomes 1 and -0.2 becomes 0. Volume goes to the
        // device's receiver, not to the app, and _volume changes only after the device answers.
        level = Math.Clamp(level, 0, 1);
        await RequestAsync(Receiver, ReceiverId,
            new JsonObject { ["type"] = "SET_VOLUME", ["volume"] = new JsonObject { ["level"] = level } }, ct);
        _volume = level;
    }

    private async Task SessionAsync(string type, double? seconds, CancellationToken ct)
    {
        if (_mediaSessionId is not { } session) return; // Nothing loaded: nothing to play, pause or stop.
        var message = new JsonObject { ["type"] = type, ["mediaSessionId"] = session };
        // Only SEEK passes seconds; they go out as currentTime.
        if (seconds is { } s) message["currentTime"] = s;
        ReadStatus(await MediaAsync(message, ct));
    }

    private Task<JsonObject> MediaAsync(JsonObject message, CancellationToken ct)
        => RequestAsync(MediaNs, _transportId ?? throw new CastException("The Chromecast's player isn't running."), message, ct);

    /// <summary>The state a MEDIA_STATUS reports, remembering the media session it names.</summary>
    private CastStatus ReadStatus(JsonObject reply)
    {
        // Only the first status entry is read. With no entry the result is Idle at position 0,
        // with no duration and the last known volume.
        var status = (reply["status"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault();
        if (status is null) return new CastStatus(CastPlayState.Idle, 0, null, _volume);
        if (status["mediaSessionId"] is JsonValue id) _mediaSessionId = id.GetValue<long>();
        if (status["volume"]?["level"] is JsonValue level) _volume = level.GetValue<double>();
        var idleReason = (string?)status["idleReason"];
        // playerState wins when it is known; IDLE or any other value falls to idleReason. For
        // example, IDLE with FINISHED gives Finished, and IDLE with no reason gives Idle.
        var state = (string?)status["playerState"] switch
        {
            "PLAYING" => CastPlayState.Playing,
            "PAUSED" => CastPlayState.Paused,
            "BUFFERING" => CastPlayState.Buffering,
            "LOADING" => CastPlayState.Loading,
            _ => idleReason switch
            {
                "FINISHED" => CastPlayState.Finished,
                "ERROR" => CastPlayState.Error,
                "CANCELLED" or "INTERRUPTED" => CastPlayState.Stopped,
                _ => CastPlayState.Idle,
            },
        };
        var position = status["currentTime"] is JsonValue t ? t.GetValue<double>() : 0;
        // A duration that is missing, zero or negative is reported as null.
        var duration = status["media"]?["duration"] is JsonValue d && d.GetValue<double>() > 0 ? d.GetValue<double>() : (double?)null;
        return new CastStatus(state, position, duration, _volume,
            state == CastPlayState.Error ? "The Chromecast couldn't play this file." : null);
    }

    // ---- The wire ------------------------------------------------------------

    /// <summary>Sends a message with a fresh requestId and waits for the answer carrying it.</summary>
    private async Task<JsonObject> RequestAsync(string ns, string destination, JsonObject message, CancellationToken ct)
    {
        // Interlocked keeps ids unique across threads. The first id is 1, so 0 is never used, and
        // the read loop treats requestId 0 as no reply.
        var id = Interlocked.Increment(ref _requestId);
        message["requestId"] = id;
        // Continuations run asynchronously, so the read loop's TrySetResult doesn't run the
        // caller's code on the read loop.
        var answer = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before sending, so a reply can't arrive before it exists.
        _waiting[id] = answer;
        try
        {
            await SendAsync(ns, destination, message, ct);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _life.Token);
            // Waits at most 10 seconds, and _life also ends the wait on dispose. Either case, with
            // the caller's token not cancelled, becomes a CastException naming the message type;
            // the caller's own cancellation propagates as OperationCanceledException.
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            JsonObject reply;
            try { reply = await answer.Task.WaitAsync(cts.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new CastException($"The Chromecast didn't answer ({message["type"]}).");
            }
            var type = (string?)reply["type"];
            // These reply types mean refusal, and the reason is appended when given, for example
            // "The Chromecast said no to LOAD (LOAD_FAILED)".
            if (type is "LOAD_FAILED" or "LOAD_CANCELLED" or "INVALID_REQUEST" or "INVALID_PLAYER_STATE" or "LAUNCH_ERROR")
                throw new CastException($"The Chromecast said no to {message["type"]} ({type}{(reply["reason"] is { } r ? ": " + r : "")}).");
            return reply;
        }
        finally { _waiting.TryRemove(id, out _); }
    }

    private async Task SendAsync(string ns, string destination, JsonObject message, CancellationToken ct)
    {
        // The frame is built before the lock is taken, so the lock is held only for the write.
        var frame = Frame(Sender, destination, ns, message.ToJsonString());
        await _write.WaitAsync(ct);
        try { await _ssl.WriteAsync(frame, ct); }
        catch (IOException ex) { throw new CastException("The Chromecast went away.", ex); }
        finally { _write.Release(); }
    }

    private async Task ReadLoopAsync()
    {
        var head = new byte[4];
        try
        {
            while (!_life.IsCancellationRequested)
            {
                // Each frame is a 4-byte length and then exactly that many bytes; if the stream
                // ends, EndOfStreamException stops the loop.
                await _ssl.ReadExactlyAsync(head, _life.Token);
                var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(head)];
                await _ssl.ReadExactlyAsync(body, _life.Token);
                // A frame that isn't a CastMessage, has no payload, or whose payload isn't a JSON
                // object is skipped.
                if (Unframe(body) is not { } m || m.Payload is null) continue;
                JsonObject? json;
                try { json = JsonNode.Parse(m.Payload) as JsonObject; }
                catch (JsonException) { continue; }
                if (json is null) continue;

                // A device PING gets a PONG to its source. A reply with a known requestId
                // completes its waiter, while id 0 and unknown ids are dropped. A CLOSE on the
                // connection namespace ends the loop.
                if (m.Namespace == Heartbeat && (string?)json["type"] == "PING")
                    await SendAsync(Heartbeat, m.Source, new JsonObject { ["type"] = "PONG" }, _life.Token);
                else if (json["requestId"] is JsonValue id && id.GetValue<int>() != 0 && _waiting.TryGetValue(id.GetValue<int>(), out var waiter))
                    waiter.TrySetResult(json);
                else if (m.Namespace == Connection && (string?)json["type"] == "CLOSE")
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or CastException or EndOfStreamException) { }
        // Whoever still waits learns the connection is gone.
        foreach (var waiter in _waiting.Values)
            waiter.TrySetException(new CastException("The Chromecast closed the connection."));
    }

    private async Task HeartbeatLoopAsync()
    {
        try
        {
            while (!_life.IsCancellationRequested)
            {
                // Sends a PING every 5 seconds until dispose or a failed write ends the loop.
                await SendAsync(Heartbeat, ReceiverId, new JsonObject { ["type"] = "PING" }, _life.Token);
                await Task.Delay(TimeSpan.FromSeconds(5), _life.Token);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or CastException or ObjectDisposedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Tells the app's transport the session is closing; a failure is ignored, since the
            // connection may already be gone.
            if (_transportId is not null)
                await SendAsync(Connection, _transportId, new JsonObject { ["type"] = "CLOSE" }, CancellationToken.None);
        }
        catch (Exception ex) when (ex is CastException or ObjectDisposedException) { }
        // Cancelling first lets both loops see cancellation before the stream they use is
        // disposed.
        _life.Cancel();
        _ssl.Dispose();
        _tcp.Dispose();
        // Errors the loops end with after the stream closes are expected and swallowed.
        try { await Task.WhenAll(_reading, _beating); }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException) { }
    }

    // ---- CastMessage, by hand: six fields is not worth a protobuf package ----

    /// <summary>One CastMessage in a string payload, behind its 4-byte big-endian length.</summary>
    public static byte[] Frame(string source, string destination, string ns, string payload)
    {
        // Four zero bytes reserve the length prefix, which is filled in once the total size is
        // known.
        using var ms = new MemoryStream();
        ms.Write(new byte[4]);
        // A key is the field number shifted left 3 with the wire type in the low bits: field 1,
        // varint, gives 0x08; field 5 gives 5<<3 = 0x28.
        ms.Write([0x08, 0x00]);               // 1: protocol_version = CASTV2_1_0
        Field(ms, 2, source);                 // 2: source_id
        Field(ms, 3, destination);            // 3: destination_id
        Field(ms, 4, ns);                     // 4: namespace
        ms.Write([0x28, 0x00]);               // 5: payload_type = STRING
        Field(ms, 6, payload);                // 6: payload_utf8
        var bytes = ms.ToArray();
        // The prefix counts the bytes after itself, so a 120-byte array gets 116.
        BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)(bytes.Length - 4));
        return bytes;
    }

    /// <summary>Reads a CastMessage (without its length). Null when it isn't one.</summary>
    public static (string Source, string Destination, string Namespace, string? Payload)? Unframe(ReadOnlySpan<byte> data)
    {
        // Missing text fields stay empty strings, and payload stays null when field 6 is absent.
        string source = "", destination = "", ns = "";
        string? payload = null;
        var pos = 0;
        while (pos < data.Length)
        {
            if (!Varint(data, ref pos, out var key)) return null;
            // For example, key 0x22 (34) gives field 4 and wire type 2, a length-delimited
            // namespace.
            var field = (int)(key >> 3);
            switch (key & 7)
            {
                // Varint fields, protocol_version and payload_type, are read and discarded.
                case 0:
                    if (!Varint(data, ref pos, out _)) return null;
                    break;
                case 2:
                    // A length past the end of the data gives null rather than a read out of
                    // bounds.
                    if (!Varint(data, ref pos, out var length) || length > (ulong)(data.Length - pos)) return null;
                    var text = data.Slice(pos, (int)length);
                    pos += (int)length;
                    // Length-delimited fields other than 2, 3, 4 and 6 are skipped.
                    switch (field)
                    {
                        case 2: source = Encoding.UTF8.GetString(text); break;
                        case 3: destination = Encoding.UTF8.GetString(text); break;
                        case 4: ns = Encoding.UTF8.GetString(text); break;
                        case 6: payload = Encoding.UTF8.GetString(text); break;
                    }
                    break;
                default:
                    return null; // CastMessage has no other wire types.
            }
        }
        return (source, destination, ns, payload);
    }

    private static void Field(Stream s, int field, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // Every text field uses wire type 2, so field 6 gets key 6<<3|2 = 0x32.
        WriteVarint(s, (ulong)(field << 3 | 2));
        WriteVarint(s, (ulong)bytes.Length);
        s.Write(bytes);
    }

    private static void WriteVarint(Stream s, ulong value)
    {
        // Writes 7 bits per byte, lowest first, with the high bit set on all but the last; 300
        // becomes 0xAC 0x02.
        while (value >= 0x80)
        {
            s.WriteByte((byte)(value | 0x80));
            value >>= 7;
        }
        s.WriteByte((byte)value);
    }

    private static bool Varint(ReadOnlySpan<byte> data, ref int pos, out ulong value)
    {
        value = 0;
        // Reverses WriteVarint: 0xAC 0x02 gives 0x2C | 2<<7 = 300. Returns false if the data ends
        // before a byte below 0x80 or after ten bytes.
        for (var shift = 0; shift < 64 && pos < data.Length; shift += 7)
        {
            var b = data[pos++];
            value |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80) return true;
        }
        return false;
    }
}
