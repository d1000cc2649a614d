using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prinotor.Premium.Ask;

/// <summary>
/// One round-trip with a cloud model: its reply, how many tokens it used, and what it chose to do next.
/// The loop runs whatever tools it asked for and carries on; when it wants nothing, the chat shows its
/// words and stops.
/// </summary>
/// <param name="Message">
/// Its reply in OpenAI's chat shape and — if it chose to look something up — the tools it called.
/// Kept in that one shape either way, so the loop carries one thing whichever model spoke.
/// </param>
internal sealed record CloudStep(JsonObject Message, long InputTokens, long OutputTokens);

/// <summary>
/// A cloud model that can take and return tool calls, spoken two ways but kept in one shape: OpenAI's,
/// which the conversation and the tools are already kept in either way.
///
/// A call-and-wait — one JSON body — rather than streaming: a pass through the tools
/// is many calls in a row and can't start answering the last one until the first is back, so what's asked
/// is what there is, and it is small — a handful of sentences, in seconds.
/// </summary>
internal static class CloudChat
{
    /// <summary>Which way an account speaks to its model. Only the picked one's key leaves the machine.</summary>
    public static ICloudChat For(CloudModel model, string key, Uri? endpoint = null) => model.Provider switch
    {
        CloudProvider.OpenAI => new OpenAiChat(model, key, endpoint),
        _ => new ClaudeChat(model, key, endpoint)
    };

    /// <summary>
    /// What both ways need to know of a conversation: its instructions — the system turns before
    /// anything else, joined by a blank line — and the rest, each a turn the user said, a turn a model
    /// answered, a tool's result, or a later note.
    /// </summary>
    internal static (string System, List<JsonObject> Others) Split(JsonArray messages)
    {
        var system = new List<string>();
        var rest = new List<JsonObject>();
        // Entries that aren't objects, nulls included, are skipped.
        foreach (var message in messages.OfType<JsonObject>())
        {
            // A system turn counts as instructions only while nothing else has come yet. Once any
            // other turn is kept, a later system turn goes into the rest as a note.
            if (Role(message) == "system" && rest.Count == 0) system.Add(Text(message));
            else rest.Add(message);
        }
        // Two system turns "A" and "B" become "A\n\nB". With none, the instructions are "".
        return (string.Join("\n\n", system), rest);
    }

    internal static string Role(JsonObject m) => m["role"]?.GetValue<string>() ?? "";

    /// <summary>A turn's text — a question, some passages, or a user's words. "" when none is to be said.</summary>
    internal static string Text(JsonObject m) => m["content"]?.GetValue<string>() ?? "";

    /// <summary>
    /// For example: "Anthropic didn't accept the API key. Check your key in Settings › AI models
    /// (it comes from console.anthropic.com)."
    /// </summary>
    internal static string Problem(string company, string where, string what) =>
        $"{company} {what} Check your key in Settings › AI models (it comes from {where}).";
}

/// <summary>
/// Claude, over the Messages API. Keeps each reply's content blocks — thinking blocks and their signatures
/// included — and hands them back on the next round, so extended thinking and the loop's later passes work
/// exactly as the API intends. Its thinking effort is `low`: enough to use the passages, not enough to
/// wander, and the quickest pick in the list for it.
/// </summary>
internal sealed class ClaudeChat : ICloudChat
{
    private CloudModel _model;
    private readonly global::Anthropic.AnthropicClient _client;

    /// <summary>
    /// The content blocks each assistant turn came in with, keyed by that turn's JSON node. The loop
    /// only ever sends a turn back unchanged — same object, weakly held — so looking it up here is the
    /// same as re-serializing it, minus the shapes (thinking and all) the conversation doesn't carry.
    /// </summary>
    private readonly ConditionalWeakTable<JsonObject, List<global::Anthropic.Models.Beta.Messages.BetaContentBlockParam>> _raw = new();

    public ClaudeChat(CloudModel model, string key, Uri? endpoint = null)
    {
        _model = model;
        _client = endpoint is null
            ? new global::Anthropic.AnthropicClient { ApiKey = key }
            : new global::Anthropic.AnthropicClient { ApiKey = key, BaseUrl = endpoint.ToString().TrimEnd('/') };
    }

    public async Task<CloudStep> StepAsync(JsonArray messages, JsonArray tools, CancellationToken ct)
    {
        var (system, rest) = CloudChat.Split(messages);
        var create = new global::Anthropic.Models.Beta.Messages.MessageCreateParams
        {
            Model = _model.Id,
            MaxTokens = 16_000,
            System = system,
            OutputConfig = new() { Effort = global::Anthropic.Models.Beta.Messages.Effort.Low },
            Tools = [.. tools.OfType<JsonObject>().Select(ToTool)],
            Messages = ToMessages(rest),
        };
        // A routed account asks for that second pass itself — the two pieces stay one decision, here.
        if (_model.ServerFallback)
            create = create with { Betas = [global::Anthropic.Models.Beta.AnthropicBeta.AdvisorTool2026_03_01], Fallbacks = new global::Anthropic.Models.Beta.Messages.Default() };

        global::Anthropic.Models.Beta.Messages.BetaMessage reply;
        // Only these failures are reworded. A bad request that doesn't mention credit, and any
        // other error, propagates unchanged.
        try { reply = await _client.Beta.Messages.Create(create, ct); }
        catch (Exception e) when (e is global::Anthropic.Exceptions.AnthropicUnauthorizedException or global::Anthropic.Exceptions.AnthropicForbiddenException)
        { throw new InvalidOperationException(CloudChat.Problem("Anthropic", "console.anthropic.com", "didn't accept the API key.")); }
        catch (global::Anthropic.Exceptions.AnthropicRateLimitException)
        { throw new InvalidOperationException("Claude is busy right now. Try again in a minute."); }
        catch (Exception e) when (e is global::Anthropic.Exceptions.Anthropic5xxException or global::Anthropic.Exceptions.AnthropicIOException)
        { throw new InvalidOperationException("Couldn't reach Claude (no internet, or Anthropic is having trouble). Try again in a minute."); }
        catch (global::Anthropic.Exceptions.AnthropicBadRequestException e) when (e.Message.Contains("credit", StringComparison.OrdinalIgnoreCase))
        { throw new InvalidOperationException("Your Anthropic account is out of credit. Add credit at console.anthropic.com."); }

        var said = new List<global::Anthropic.Models.Beta.Messages.BetaContentBlockParam>();
        var thought = new List<string>();
        var calls = new JsonArray();
        foreach (var block in reply.Content)
        {
            if (block.TryPickText(out var text)) { said.Add(new global::Anthropic.Models.Beta.Messages.BetaTextBlockParam { Text = text.Text }); thought.Add(text.Text); }
            else if (block.TryPickThinking(out var thinking)) said.Add(new global::Anthropic.Models.Beta.Messages.BetaThinkingBlockParam { Thinking = thinking.Thinking, Signature = thinking.Signature });
            else if (block.TryPickRedactedThinking(out var redacted)) said.Add(new global::Anthropic.Models.Beta.Messages.BetaRedactedThinkingBlockParam { Data = redacted.Data });
            else if (block.TryPickToolUse(out var used))
            {
                said.Add(new global::Anthropic.Models.Beta.Messages.BetaToolUseBlockParam { ID = used.ID, Name = used.Name, Input = used.Input });
                var arguments = new JsonObject();
                // Arguments are kept as a parsed JSON object rather than a string, one node per
                // input field.
                foreach (var (name, value) in used.Input)
                    arguments[name] = JsonNode.Parse(value.GetRawText());
                calls.Add(new JsonObject { ["id"] = used.ID, ["function"] = new JsonObject { ["name"] = used.Name, ["arguments"] = arguments } });
            }
        }

        // Only text blocks reach the conversation, joined with no separator. Thinking and tool-use
        // blocks live only in the table.
        var turn = new JsonObject { ["role"] = "assistant", ["content"] = string.Concat(thought) };
        // The stock line replaces the reply only when it refused and said nothing and called
        // nothing. A refusal with words keeps its words.
        if (reply.StopReason == "refusal" && calls.Count == 0 && thought.Count == 0)
            turn["content"] = "Sorry, I can't help with that one.";
        if (calls.Count > 0) turn["tool_calls"] = calls;
        // Keyed by this exact object. If the loop sends back a copy or a rebuilt turn, the lookup
        // in ToMessages misses and only its text is sent, without thinking or tool-use blocks.
        _raw.AddOrUpdate(turn, said);
        return new CloudStep(turn, reply.Usage.InputTokens, reply.Usage.OutputTokens);
    }

    /// <summary>A tool in OpenAI's shape, said Claude's way.</summary>
    private static global::Anthropic.Models.Beta.Messages.BetaTool ToTool(JsonObject t)
    {
        // A tool must have a function and a name, or this throws.
        var function = t["function"]!.AsObject();
        // With no parameters or properties, the tool takes an empty schema, which means no
        // arguments.
        var schema = function["parameters"]?.AsObject() ?? new JsonObject();
        var properties = new Dictionary<string, JsonElement>();
        var propertiesObj = schema["properties"]?.AsObject() ?? new JsonObject();
        foreach (var (name, node) in propertiesObj)
            properties[name] = JsonSerializer.SerializeToElement(node!);
        return new global::Anthropic.Models.Beta.Messages.BetaTool
        {
            Name = function["name"]!.GetValue<string>(),
            Description = function["description"]?.GetValue<string>() ?? "",
            InputSchema = new()
            {
                Properties = properties,
                Required = [.. (schema["required"]?.AsArray() ?? new JsonArray()).Select(r => r!.GetValue<string>())],
            },
        };
    }

    private List<global::Anthropic.Models.Beta.Messages.BetaMessageParam> ToMessages(List<JsonObject> rest)
    {
        var messages = new List<global::Anthropic.Models.Beta.Messages.BetaMessageParam>();
        var notes = new List<string>();
        var user = new List<global::Anthropic.Models.Beta.Messages.BetaContentBlockParam>();

        // Claude wants each round's tool results answered in one user turn, right behind the turn
        // that asked for them — so they're held here until something other than another result comes.
        void FlushUser()
        {
            // With nothing held, no empty user turn is sent.
            if (user.Count == 0) return;
            // Sent as a copy, because the Clear below would otherwise empty the list this message
            // holds.
            messages.Add(new global::Anthropic.Models.Beta.Messages.BetaUserMessageParam { Content = user.ToList() });
            user.Clear();
        }

        foreach (var m in rest)
        {
            // A turn with any other role, or none, matches no case and is dropped.
            switch (CloudChat.Role(m))
            {
                case "system":
                    notes.Add(CloudChat.Text(m)); // a later note — it rides on the next user turn
                    break;
                case "user":
                {
                    var text = CloudChat.Text(m);
                    // The notes go out once, on the first user turn after them, and are then
                    // cleared.
                    if (notes.Count > 0) { text = "(Note from the app: " + string.Join(" ", notes) + ")\n\n" + text; notes.Clear(); }
                    user.Add(new global::Anthropic.Models.Beta.Messages.BetaTextBlockParam { Text = text });
                    break;
                }
                case "tool":
                    user.Add(new global::Anthropic.Models.Beta.Messages.BetaToolResultBlockParam
                    {
                        // A result with no tool_call_id is sent with an empty id.
                        ToolUseID = m["tool_call_id"]?.GetValue<string>() ?? "",
                        Content = CloudChat.Text(m),
                    });
                    break;
                case "assistant":
                    // Results and user text held so far go out first, so they land before this
                    // turn.
                    FlushUser();
                    // Found only when this is the same object StepAsync returned. Otherwise the
                    // turn goes back as plain text.
                    if (_raw.TryGetValue(m, out var raw)) messages.Add(new global::Anthropic.Models.Beta.Messages.BetaAssistantMessageParam { Content = raw });
                    else messages.Add(new global::Anthropic.Models.Beta.Messages.BetaAssistantMessageParam { Content = CloudChat.Text(m) is { Length: > 0 } t ? t : "(no answer)" });
                    break;
            }
        }

        // A note with no user turn after it goes in front of whatever is still waiting to be sent.
        if (notes.Count > 0)
            user.Insert(0, new global::Anthropic.Models.Beta.Messages.BetaTextBlockParam { Text = "(Note from the app: " + string.Join(" ", notes) + ")" });
        // Sends whatever is still held. If the conversation ends on an assistant turn with no
        // notes, nothing follows it.
        FlushUser();
        return messages;
    }
}
