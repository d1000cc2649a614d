// STAND-IN for Anthropic's Messages API (https://api.anthropic.com/v1/messages), which Claude answers and which
// can't be reached here. A loopback HTTP server for the one call ClaudeChat makes through the Anthropic package:
// POST /v1/messages. A request with no key (x-api-key, or Authorization: Bearer as the package sends it) is refused as Anthropic does (401); otherwise it answers
// in Anthropic's shape with StandInModel (OllamaServer.cs): a question asking to find something gets a
// tool_use block for find_files, a tool_result is said back as text. The tests point Prinotor:AnthropicEndpoint at Url.
using System.Net;
using System.Text.Json.Nodes;

namespace Prinotor.Stubs;

public sealed class AnthropicApi() : LoopbackServer(0)
{
    private int _count;

    protected override async Task HandleAsync(HttpListenerContext context, string path, JsonNode? body, byte[] raw)
    {
        if (path != "/v1/messages" || body is null)
        {
            await WriteAsync(context, 404, Error("not_found_error", "Not found"));
            return;
        }
        if (string.IsNullOrEmpty(context.Request.Headers["x-api-key"]) && context.Request.Headers["Authorization"] is not { Length: > 7 })
        {
            await WriteAsync(context, 401, Error("authentication_error", "x-api-key header is required"));
            return;
        }
        var messages = body["messages"]!.AsArray();
        var question = "";
        string? result = null;
        foreach (var message in messages.Where(m => m?["role"]?.GetValue<string>() == "user"))
            foreach (var block in Blocks(message!["content"]!))
            {
                if (block["type"]?.GetValue<string>() == "text") { question = block["text"]!.GetValue<string>(); result = null; }
                else if (block["type"]?.GetValue<string>() == "tool_result") result = StandInModel.Text(block["content"]);
            }
        JsonObject content;
        var stop = "end_turn";
        if (result is null && StandInModel.FindCall(question, body["tools"] is JsonArray { Count: > 0 }) is { } input)
        {
            content = new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + Interlocked.Increment(ref _count), ["name"] = "find_files", ["input"] = input };
            stop = "tool_use";
        }
        else content = new JsonObject { ["type"] = "text", ["text"] = StandInModel.Answer(question, result) };
        await WriteAsync(context, 200, new JsonObject
        {
            ["id"] = "msg_" + Interlocked.Increment(ref _count), ["type"] = "message", ["role"] = "assistant",
            ["model"] = body["model"]?.GetValue<string>(), ["content"] = new JsonArray(content),
            ["stop_reason"] = stop, ["stop_sequence"] = null,
            ["usage"] = new JsonObject { ["input_tokens"] = body.ToJsonString().Length / 4, ["output_tokens"] = content.ToJsonString().Length / 4 },
        });
    }

    /// <summary>A message's content as blocks: a plain string is one text block.</summary>
    private static IEnumerable<JsonNode> Blocks(JsonNode content) =>
        content is JsonArray blocks ? blocks.OfType<JsonNode>() : [new JsonObject { ["type"] = "text", ["text"] = content.GetValue<string>() }];

    private static JsonObject Error(string type, string message) =>
        new() { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message } };
}
