// STAND-IN for OpenAI's Responses API (https://api.openai.com/v1/responses) as the assistant's chat uses it
// (OpenAiChat, through the OpenAI package), and its Images API as OpenAiPictures makes a picture with it, which
// can't be reached here. A loopback HTTP server. POST /v1/images/generations answers a flat PNG of the size
// asked, coloured from the prompt; POST /v1/images/edits answers the photo it was sent. POST /v1/responses: no Bearer key is refused as OpenAI does (401); otherwise it answers in the Responses
// shape with StandInModel (OllamaServer.cs): a question asking to find something gets a function_call to
// find_files, a function_call_output is said back as output_text. It keeps each response's question, so a
// later call that names previous_response_id carries on from it. The tests point Prinotor:OpenAiEndpoint at Url + "/v1".
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Prinotor.Stubs;

public sealed class OpenAiChatApi() : LoopbackServer(0)
{
    private readonly Dictionary<string, string> _asked = new();
    private int _count;

    protected override async Task HandleAsync(HttpListenerContext context, string path, JsonNode? body, byte[] raw)
    {
        if (path is "/v1/images/generations" or "/v1/images/edits" && context.Request.Headers["Authorization"] is { Length: > 7 })
        {
            byte[] picture;
            if (body is not null)
            {
                var size = (body["size"]?.GetValue<string>() ?? "1024x1024").Split('x').Select(int.Parse).ToArray();
                picture = Png(size[0], size[1], BitConverter.GetBytes(body["prompt"]!.GetValue<string>().Aggregate(17, (h, c) => h * 31 + c)));
            }
            else
            {
                // An edit is a multipart form: the photo sent (its PNG, up to the end of its IEND chunk) comes back.
                var start = raw.AsSpan().IndexOf([(byte)0x89, (byte)'P', (byte)'N', (byte)'G']);
                var end = raw.AsSpan().IndexOf("IEND"u8) + 8;
                picture = raw[start..end];
            }
            await WriteAsync(context, 200, new JsonObject
            {
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["data"] = new JsonArray(new JsonObject { ["b64_json"] = Convert.ToBase64String(picture) }),
                ["usage"] = new JsonObject { ["input_tokens"] = 10, ["output_tokens"] = 1000, ["total_tokens"] = 1010, ["input_tokens_details"] = new JsonObject { ["text_tokens"] = 10, ["image_tokens"] = 0 } },
            });
            return;
        }
        if (path != "/v1/responses" || body is null)
        {
            await WriteAsync(context, 404, Error("Not found"));
            return;
        }
        if (context.Request.Headers["Authorization"] is not { Length: > 7 })
        {
            await WriteAsync(context, 401, Error("You didn't provide an API key."));
            return;
        }
        var question = "";
        lock (_asked) if (body["previous_response_id"]?.GetValue<string>() is { } previous) question = _asked.GetValueOrDefault(previous, "");
        string? result = null;
        foreach (var item in body["input"]?.AsArray().OfType<JsonObject>() ?? [])
        {
            if (item["type"]?.GetValue<string>() == "function_call_output") result = item["output"]!.GetValue<string>();
            else if (item["role"]?.GetValue<string>() == "user") { question = Text(item["content"]); result = null; }
        }
        var id = "resp_" + Interlocked.Increment(ref _count);
        lock (_asked) _asked[id] = question;
        JsonObject output;
        if (result is null && StandInModel.FindCall(question, body["tools"] is JsonArray { Count: > 0 }) is { } arguments)
            output = new JsonObject
            {
                ["type"] = "function_call", ["id"] = "fc_" + _count, ["call_id"] = "call_" + _count, ["name"] = "find_files",
                ["arguments"] = arguments.ToJsonString(), ["status"] = "completed",
            };
        else
            output = new JsonObject
            {
                ["type"] = "message", ["id"] = "msg_" + _count, ["role"] = "assistant", ["status"] = "completed",
                ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = StandInModel.Answer(question, result), ["annotations"] = new JsonArray() }),
            };
        var input = body.ToJsonString().Length / 4;
        await WriteAsync(context, 200, new JsonObject
        {
            ["id"] = id, ["object"] = "response", ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["status"] = "completed",
            ["model"] = body["model"]?.GetValue<string>(), ["output"] = new JsonArray(output),
            ["usage"] = new JsonObject
            {
                ["input_tokens"] = input, ["output_tokens"] = 10, ["total_tokens"] = input + 10,
                ["input_tokens_details"] = new JsonObject { ["cached_tokens"] = 0 }, ["output_tokens_details"] = new JsonObject { ["reasoning_tokens"] = 0 },
            },
        });
    }

    /// <summary>A flat PNG in the first three bytes' colour.</summary>
    private static byte[] Png(int width, int height, byte[] rgb)
    {
        var pixels = new MemoryStream();
        using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, leaveOpen: true))
        {
            var row = new byte[1 + width * 3];
            for (var x = 0; x < width; x++) rgb.AsSpan(0, 3).CopyTo(row.AsSpan(1 + x * 3));
            for (var y = 0; y < height; y++) z.Write(row);
        }
        var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        void Chunk(string type, byte[] data)
        {
            var bytes = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            var number = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
            png.Write(number);
            png.Write(bytes);
            BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
            png.Write(number);
        }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 2; // 8 bits, RGB
        Chunk("IHDR", header);
        Chunk("IDAT", pixels.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }

    /// <summary>A message's text: a plain string, or its input_text parts.</summary>
    private static string Text(JsonNode? content) =>
        content is JsonArray parts ? string.Concat(parts.Select(p => p?["text"]?.GetValue<string>())) : content?.GetValue<string>() ?? "";

    private static JsonObject Error(string message) =>
        new() { ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error", ["code"] = null } };
}
