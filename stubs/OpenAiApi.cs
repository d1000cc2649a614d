// STAND-IN for OpenAI's API (https://api.openai.com/v1), which can't be had here: a loopback HTTP server
// with the one call Prinotor's caption client (OpenAiDescriber) makes, POST /v1/responses, answered in the
// Responses API's JSON. A key that doesn't start with "sk-" is refused (401, like a wrong key). For a
// request with pictures and a json_schema text format, the answer is worked out from the pictures sent: their
// mean colour named as a caption, a tag and a sentence, in the schema's fields; token counts follow the sizes
// of what was sent and said. Point the program at it with Prinotor:OpenAiEndpoint = Url.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace Prinotor.Stubs;

public sealed class OpenAiApi : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<JsonNode> _requests = new();

    public OpenAiApi()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/v1";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The API's base address, for Prinotor:OpenAiEndpoint.</summary>
    public string Url { get; }

    /// <summary>The bodies of the requests received, in order.</summary>
    public IReadOnlyList<JsonNode> Requests { get { lock (_requests) return _requests.ToList(); } }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            var body = JsonNode.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync()) ?? new JsonObject();
            lock (_requests) _requests.Add(body);
            var key = context.Request.Headers["Authorization"]?.Replace("Bearer ", "") ?? "";
            var (status, answer) = !key.StartsWith("sk-", StringComparison.Ordinal)
                ? (401, new JsonObject { ["error"] = new JsonObject { ["message"] = "Incorrect API key provided.", ["type"] = "invalid_request_error", ["code"] = "invalid_api_key" } })
                : context.Request.Url!.AbsolutePath.EndsWith("/responses", StringComparison.Ordinal)
                    ? (200, Respond(body))
                    : (404, new JsonObject { ["error"] = new JsonObject { ["message"] = "Unknown path.", ["type"] = "invalid_request_error" } });
            var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    /// <summary>A completed response whose output text says what colour the pictures sent are.</summary>
    private static JsonObject Respond(JsonNode request)
    {
        var parts = (request["input"] as JsonArray ?? []).SelectMany(item => item?["content"] as JsonArray ?? []).ToList();
        var pictures = parts.Where(p => (string?)p?["type"] == "input_image")
            .Select(p => Convert.FromBase64String(((string)p!["image_url"]!).Split(',', 2)[1])).ToList();
        var colour = ColourOf(pictures);
        var said = new JsonObject
        {
            ["caption"] = $"A {colour} picture",
            ["tags"] = new JsonArray(colour, pictures.Count > 1 ? "video" : "photo"),
            ["text"] = $"{pictures.Count} picture(s), mostly {colour}.",
        }.ToJsonString();
        int input = request.ToJsonString().Length / 4, output = said.Length / 4;
        return new JsonObject
        {
            ["id"] = "resp_" + Guid.NewGuid().ToString("N"),
            ["object"] = "response",
            ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["status"] = "completed",
            ["model"] = (string?)request["model"],
            ["output"] = new JsonArray(new JsonObject
            {
                ["type"] = "message", ["id"] = "msg_" + Guid.NewGuid().ToString("N"), ["status"] = "completed", ["role"] = "assistant",
                ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = said, ["annotations"] = new JsonArray() }),
            }),
            ["usage"] = new JsonObject
            {
                ["input_tokens"] = input, ["output_tokens"] = output, ["total_tokens"] = input + output,
                ["input_tokens_details"] = new JsonObject { ["cached_tokens"] = 0 },
                ["output_tokens_details"] = new JsonObject { ["reasoning_tokens"] = 0 },
            },
            ["parallel_tool_calls"] = true, ["tool_choice"] = "auto", ["tools"] = new JsonArray(),
        };
    }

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

    public void Dispose() => _listener.Close();
}
