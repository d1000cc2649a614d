// STAND-IN for Ollama (https://ollama.com), the local server that runs the assistant's model, which can't be had
// here (no server build on Debian/NuGet/npm, and no model weights). A loopback HTTP server with the calls
// AssistantService makes: GET /api/version, GET /api/tags (the models it holds), POST /api/pull (streams
// Ollama's NDJSON progress lines, then holds the model) and POST /api/chat. Its "model" is StandInModel below:
// no AI, every answer is worked out from the conversation sent (a question asking to find or show something
// becomes a find_files tool call with its words; a tool's result is said back). The tests start it and point
// the setting Prinotor:OllamaEndpoint at Url. Also holds the loopback server the OpenAI, Anthropic, licensing and DLNA TV stand-ins share.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Prinotor.Stubs;

/// <summary>A loopback HTTP server answering JSON; port 0 picks a free one.</summary>
public abstract class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<string> _calls = new();

    protected LoopbackServer(int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    /// <summary>The calls made, in order ("POST /api/chat").</summary>
    public IReadOnlyList<string> Calls { get { lock (_calls) return _calls.ToList(); } }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            var path = context.Request.Url!.AbsolutePath;
            lock (_calls) _calls.Add(context.Request.HttpMethod + " " + path);
            _ = Task.Run(async () => // Each call is answered on its own, as a TV answers while it fetches from itself.
            {
                var raw = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(raw);
                JsonNode? body;
                try { body = JsonNode.Parse(raw.ToArray()); }
                catch (JsonException) { body = null; }
                try { await HandleAsync(context, path, body, raw.ToArray()); }
                catch (Exception ex) when (ex is HttpListenerException or IOException) { }
                finally { context.Response.Close(); }
            });
        }
    }

    /// <summary>Answers one call: its path, its body as JSON (null when it isn't JSON) and as sent.</summary>
    protected abstract Task HandleAsync(HttpListenerContext context, string path, JsonNode? body, byte[] raw);

    protected static async Task WriteAsync(HttpListenerContext context, int status, JsonNode answer, bool line = false)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer.ToJsonString() + (line ? "\n" : "")));
        await context.Response.OutputStream.FlushAsync();
    }

    public void Dispose() => _listener.Close();
}

/// <summary>What the stand-in models say, worked out from the conversation they are sent.</summary>
public static partial class StandInModel
{
    /// <summary>The find_files call a question asks for ("show me beach photos from last summer" → words "beach", kind "photo",
    /// when "last summer"), or null.</summary>
    public static JsonObject? FindCall(string question, bool hasTools)
    {
        var asked = Asking().Match(question.Trim());
        if (!hasTools || !asked.Success) return null;
        var words = asked.Groups["what"].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w is not ("my" or "all" or "the")).ToList();
        var kind = words.Count > 1 ? Kinds.GetValueOrDefault(words[^1].ToLowerInvariant(), "") : "";
        if (kind != "") words.RemoveAt(words.Count - 1);
        return new JsonObject { ["words"] = string.Join(' ', words), ["kind"] = kind, ["when"] = asked.Groups["when"].Value };
    }

    /// <summary>The answer: a tool's result said back, else the question.</summary>
    public static string Answer(string question, string? toolResult) => toolResult is null
        ? $"You asked: “{question}”. (I'm a stand-in model: I can only say it back.)"
        : "Here is what I found. " + toolResult;

    /// <summary>A message's text: a plain string, or its parts' text (OpenAI's input_text, Anthropic's text blocks).</summary>
    public static string Text(JsonNode? content) =>
        content is JsonArray parts ? string.Concat(parts.Select(p => p?["text"]?.GetValue<string>())) : content?.GetValue<string>() ?? "";

    private static readonly Dictionary<string, string> Kinds = new()
    {
        ["photos"] = "photo", ["pictures"] = "photo", ["videos"] = "video", ["songs"] = "song", ["documents"] = "document",
    };

    [GeneratedRegex(@"^(show me|find|look for)\s+(?<what>.+?)(?:\s+(?:from|taken)\s+(?<when>.+?))?[?.!]*$", RegexOptions.IgnoreCase)]
    private static partial Regex Asking();
}

public sealed class OllamaServer(params string[] models) : LoopbackServer(0)
{
    private readonly List<string> _models = [.. models];

    /// <summary>The models it holds now (a pull adds one).</summary>
    public IReadOnlyList<string> Models { get { lock (_models) return _models.ToList(); } }

    private bool Holds(string model) { lock (_models) return _models.Contains(model); }

    protected override async Task HandleAsync(HttpListenerContext context, string path, JsonNode? body, byte[] raw)
    {
        var model = body?["model"]?.GetValue<string>() ?? "";
        switch (path)
        {
            case "/api/version":
                await WriteAsync(context, 200, new JsonObject { ["version"] = "0.0.0-stand-in" });
                break;
            case "/api/tags":
                await WriteAsync(context, 200, new JsonObject { ["models"] = new JsonArray([.. Models.Select(m => new JsonObject { ["name"] = m, ["model"] = m, ["size"] = Size(m) })]) });
                break;
            case "/api/pull":
                await PullAsync(context, model);
                break;
            case "/api/chat" when !Holds(model):
                await WriteAsync(context, 404, new JsonObject { ["error"] = $"model \"{model}\" not found, try pulling it first" });
                break;
            case "/api/chat":
                await WriteAsync(context, 200, new JsonObject
                {
                    ["model"] = model, ["created_at"] = DateTime.UtcNow.ToString("O"), ["done"] = true, ["done_reason"] = "stop",
                    ["message"] = Reply(body!["messages"]!.AsArray(), body["tools"] is JsonArray { Count: > 0 }, body["format"]?.GetValue<string>() == "json"),
                });
                break;
            default:
                await WriteAsync(context, 404, new JsonObject { ["error"] = "404 page not found" });
                break;
        }
    }

    /// <summary>The model's bytes, made up from its name's length.</summary>
    private static long Size(string model) => model.Length * 1000L;

    /// <summary>Ollama's progress lines for a pull, in four steps of bytes; the model is held after "success".</summary>
    private async Task PullAsync(HttpListenerContext context, string model)
    {
        context.Response.SendChunked = true;
        if (!model.Contains(':'))
        {
            await WriteAsync(context, 200, new JsonObject { ["error"] = "pull model manifest: file does not exist" }, line: true);
            return;
        }
        await WriteAsync(context, 200, new JsonObject { ["status"] = "pulling manifest" }, line: true);
        var total = Size(model);
        for (var part = 1; part <= 4; part++)
            await WriteAsync(context, 200, new JsonObject { ["status"] = "pulling 0123abcd", ["digest"] = "sha256:0123abcd", ["total"] = total, ["completed"] = total * part / 4 }, line: true);
        foreach (var status in new[] { "verifying sha256 digest", "writing manifest", "success" })
            await WriteAsync(context, 200, new JsonObject { ["status"] = status }, line: true);
        lock (_models) if (!_models.Contains(model)) _models.Add(model);
    }

    private static JsonObject Reply(JsonArray messages, bool hasTools, bool json)
    {
        var last = messages[^1]!;
        var question = messages.Last(m => m?["role"]?.GetValue<string>() == "user")!["content"]!.GetValue<string>();
        if (json) return new JsonObject { ["role"] = "assistant", ["content"] = new JsonObject { ["asked"] = question.Length }.ToJsonString() };
        if (last["role"]?.GetValue<string>() == "tool")
            return new JsonObject { ["role"] = "assistant", ["content"] = StandInModel.Answer(question, last["content"]!.GetValue<string>()) };
        if (StandInModel.FindCall(question, hasTools) is { } arguments)
            return new JsonObject
            {
                ["role"] = "assistant", ["content"] = "",
                ["tool_calls"] = new JsonArray(new JsonObject { ["id"] = "call_" + messages.Count, ["function"] = new JsonObject { ["name"] = "find_files", ["arguments"] = arguments } }),
            };
        return new JsonObject { ["role"] = "assistant", ["content"] = StandInModel.Answer(question, null) };
    }
}
