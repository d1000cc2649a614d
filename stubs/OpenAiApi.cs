// STAND-IN for OpenAI's API (https://api.openai.com/v1), which can't be reached here: a loopback HTTP server with
// the calls Prinotor makes through the OpenAI package. A key that doesn't start with "sk-" is refused (401, like a
// wrong key). POST /v1/responses: a request with pictures and a json_schema text format (OpenAiDescriber's cloud
// captions) is answered from the pictures sent: their mean colour named as a caption, a tag and a sentence, in the
// schema's fields; anything else is the assistant's chat (OpenAiChat), answered with StandInModel (OllamaServer.cs):
// a question asking to find something gets a function_call to find_files, a function_call_output is said back as
// output_text, and a call naming previous_response_id carries on from that response's question. Token counts follow
// the sizes of what was sent and said. POST /v1/images/generations (OpenAiPictures) answers a flat PNG of the size
// asked, coloured from the prompt; POST /v1/images/edits answers the photo it was sent. Point the program at it
// with Prinotor:OpenAiEndpoint = Url + "/v1".
using System.Net;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace Prinotor.Stubs;

public sealed class OpenAiApi() : LoopbackServer(0)
{
    private readonly List<JsonNode> _requests = new();
    private readonly Dictionary<string, string> _asked = new();
    private int _count;

    /// <summary>The JSON bodies of the requests received, in order.</summary>
    public IReadOnlyList<JsonNode> Requests { get { lock (_requests) return _requests.ToList(); } }

    protected override async Task HandleAsync(HttpListenerContext context, string path, JsonNode? body, byte[] raw)
    {
        if (body is not null) lock (_requests) _requests.Add(body);
        if (context.Request.Headers["Authorization"]?.Replace("Bearer ", "").StartsWith("sk-", StringComparison.Ordinal) != true)
            await WriteAsync(context, 401, Error("Incorrect API key provided."));
        else if (path is "/v1/images/generations" or "/v1/images/edits")
            await WriteAsync(context, 200, new JsonObject
            {
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["data"] = new JsonArray(new JsonObject { ["b64_json"] = Convert.ToBase64String(Picture(body, raw)) }),
                ["usage"] = new JsonObject { ["input_tokens"] = 10, ["output_tokens"] = 1000, ["total_tokens"] = 1010, ["input_tokens_details"] = new JsonObject { ["text_tokens"] = 10, ["image_tokens"] = 0 } },
            });
        else if (path == "/v1/responses" && body is not null)
            await WriteAsync(context, 200, Respond(body));
        else
            await WriteAsync(context, 404, Error("Not found"));
    }

    /// <summary>A completed response: a description of the pictures sent, or the chat's next step.</summary>
    private JsonObject Respond(JsonNode body)
    {
        var id = Interlocked.Increment(ref _count);
        var pictures = (body["input"] as JsonArray ?? []).SelectMany(item => item?["content"] as JsonArray ?? [])
            .Where(p => (string?)p?["type"] == "input_image")
            .Select(p => Convert.FromBase64String(((string)p!["image_url"]!).Split(',', 2)[1])).ToList();
        JsonObject output;
        if (pictures.Count > 0 && (string?)body["text"]?["format"]?["type"] == "json_schema")
        {
            var colour = ColourOf(pictures);
            output = Message(id, new JsonObject
            {
                ["caption"] = $"A {colour} picture",
                ["tags"] = new JsonArray(colour, pictures.Count > 1 ? "video" : "photo"),
                ["text"] = $"{pictures.Count} picture(s), mostly {colour}.",
            }.ToJsonString());
        }
        else
        {
            var question = "";
            lock (_asked) if (body["previous_response_id"]?.GetValue<string>() is { } previous) question = _asked.GetValueOrDefault(previous, "");
            string? result = null;
            foreach (var item in body["input"]?.AsArray().OfType<JsonObject>() ?? [])
            {
                if (item["type"]?.GetValue<string>() == "function_call_output") result = item["output"]!.GetValue<string>();
                else if (item["role"]?.GetValue<string>() == "user") { question = StandInModel.Text(item["content"]); result = null; }
            }
            lock (_asked) _asked["resp_" + id] = question;
            output = result is null && StandInModel.FindCall(question, body["tools"] is JsonArray { Count: > 0 }) is { } arguments
                ? new JsonObject
                {
                    ["type"] = "function_call", ["id"] = "fc_" + id, ["call_id"] = "call_" + id, ["name"] = "find_files",
                    ["arguments"] = arguments.ToJsonString(), ["status"] = "completed",
                }
                : Message(id, StandInModel.Answer(question, result));
        }
        int input = body.ToJsonString().Length / 4, said = output.ToJsonString().Length / 4;
        return new JsonObject
        {
            ["id"] = "resp_" + id, ["object"] = "response", ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["status"] = "completed",
            ["model"] = body["model"]?.GetValue<string>(), ["output"] = new JsonArray(output),
            ["usage"] = new JsonObject
            {
                ["input_tokens"] = input, ["output_tokens"] = said, ["total_tokens"] = input + said,
                ["input_tokens_details"] = new JsonObject { ["cached_tokens"] = 0 }, ["output_tokens_details"] = new JsonObject { ["reasoning_tokens"] = 0 },
            },
        };
    }

    private static JsonObject Message(int id, string text) => new()
    {
        ["type"] = "message", ["id"] = "msg_" + id, ["role"] = "assistant", ["status"] = "completed",
        ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = text, ["annotations"] = new JsonArray() }),
    };

    /// <summary>The name of the strongest channel of the pictures' mean colour, or grey/black/white when none stands out.</summary>
    private static string ColourOf(List<byte[]> pictures)
    {
        double r = 0, g = 0, b = 0, n = 0;
        foreach (var bytes in pictures)
        {
            using var bitmap = SKBitmap.Decode(bytes);
            if (bitmap is null) continue;
            foreach (var p in bitmap.Pixels) { r += p.Red; g += p.Green; b += p.Blue; n++; }
        }
        if (n == 0) return "unreadable";
        (r, g, b) = (r / n, g / n, b / n);
        double top = Math.Max(r, Math.Max(g, b)), low = Math.Min(r, Math.Min(g, b));
        if (top - low < 40) return top > 200 ? "white" : top < 55 ? "black" : "grey";
        return top == r ? "red" : top == g ? "green" : "blue";
    }

    /// <summary>A made picture (JSON: a flat PNG of the size asked, coloured from the prompt), or an edited one
    /// (a multipart form: the photo sent, its PNG up to the end of its IEND chunk, comes back).</summary>
    private static byte[] Picture(JsonNode? body, byte[] raw)
    {
        if (body is null)
            return raw[raw.AsSpan().IndexOf([(byte)0x89, (byte)'P', (byte)'N', (byte)'G'])..(raw.AsSpan().IndexOf("IEND"u8) + 8)];
        var size = (body["size"]?.GetValue<string>() ?? "1024x1024").Split('x').Select(int.Parse).ToArray();
        var rgb = BitConverter.GetBytes(body["prompt"]!.GetValue<string>().Aggregate(17, (h, c) => h * 31 + c));
        using var bitmap = new SKBitmap(size[0], size[1]);
        bitmap.Erase(new SKColor(rgb[0], rgb[1], rgb[2]));
        return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    private static JsonObject Error(string message) =>
        new() { ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error", ["code"] = null } };
}
