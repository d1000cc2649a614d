/*
 * Runs one agent step against the OpenAI Responses API. It turns chat-style message and tool
 * arrays into a response request, sends it, and maps the result back to an assistant message with
 * any tool calls. Between calls it keeps two pieces of state: the last response id, which chains
 * each request to the conversation stored on the server, and a count of messages already covered.
 * With these it forwards only the messages appended since the previous step.
 */
#pragma warning disable OPENAI001 // the Responses API is marked for evaluation in OpenAI 2.15.0
using System.Text.Json.Nodes;
using OpenAI.Responses;

namespace Prinotor.Premium.Ask;

/// The agent over the OpenAI Responses API. The conversation lives in OpenAI: OpenAiChat
/// keeps the id of the last response and sends only new details.
internal sealed class OpenAiChat(CloudModel model, string key, Uri? endpoint = null) : ICloudChat
{
    /// <summary>
    /// Without an endpoint the client uses the default service; with one, the key is wrapped in a
    /// credential and requests go to that endpoint.
    /// </summary>
    readonly ResponsesClient _client = endpoint is null ? new ResponsesClient(key) : new ResponsesClient(new System.ClientModel.ApiKeyCredential(key), new ResponsesClientOptions { Endpoint = endpoint });
    string? _previous;
    int _sent;  // number of leading messages already inside that response

    public async Task<CloudStep> StepAsync(JsonArray messages, JsonArray tools, CancellationToken ct)
    {
        var (system, pending) = CloudChat.Split(messages);
        var request = new CreateResponseOptions
        {
            Model = model.Id,
            Instructions = system,
            MaxOutputTokenCount = 16000,
            ReasoningOptions = new ResponseReasoningOptions
            {
                ReasoningEffortLevel = ResponseReasoningEffortLevel.Low,
            },
            PreviousResponseId = _previous,
        };
        // Tools arrive in the chat shape {function:{name,parameters,description}}. Non-object
        // entries are skipped, and a missing parameters becomes an empty schema.
        foreach (var tool in tools.OfType<JsonObject>())
        {
            var function = tool["function"]!.AsObject();
            request.Tools.Add(ResponseTool.CreateFunctionTool(
                function["name"]!.GetValue<string>(),
                BinaryData.FromString((function["parameters"] ?? new JsonObject()).ToJsonString()),
                strictModeEnabled: false,
                function["description"]?.GetValue<string>()));
        }

        var notices = new List<string>();
        // Messages before index _sent are already in the chained response. A system message found
        // here is held and prefixed to the next user message, and it is dropped if no user message
        // follows.
        foreach (var message in pending.Skip(_sent))
        {
            switch (CloudChat.Role(message))
            {
                case "system":
                    notices.Add(CloudChat.Text(message));
                    break;
                case "user":
                    var text = CloudChat.Text(message);
                    if (notices.Count > 0)
                    {
                        text = $"(Note from the app: {string.Join(" ", notices)})\n\n{text}";
                        notices.Clear();
                    }
                    request.InputItems.Add(ResponseItem.CreateUserMessageItem(text));
                    break;
                case "assistant":
                    // Once a response id exists, assistant text is already stored server-side.
                    // Only before the first response is it sent as input, and then only when
                    // non-empty.
                    if (_previous is not null)
                    {
                        break;  // the reply lives in that response
                    }
                    var replied = CloudChat.Text(message);
                    if (replied is { Length: > 0 })
                    {
                        request.InputItems.Add(ResponseItem.CreateAssistantMessageItem(replied));
                    }
                    break;
                case "tool":
                    request.InputItems.Add(ResponseItem.CreateFunctionCallOutputItem(
                        message["tool_call_id"]?.GetValue<string>() ?? "", CloudChat.Text(message)));
                    break;
            }
        }
        _sent = pending.Count;

        ResponseResult response;
        try
        {
            response = await _client.CreateResponseAsync(request, ct);
        }
        catch (System.ClientModel.ClientResultException ex)
        {
            // Status 0, 429 and 5xx map to a try-again message unless OpenAiDescriber.Fatal
            // supplies its own text. Other statuses carry the API's message.
            throw new InvalidOperationException(OpenAiDescriber.Fatal(ex)
                ?? (ex.Status >= 500 || ex.Status == 0 || ex.Status == 429
                    ? "OpenAI is busy or unreachable right now. Try again in a minute."
                    : "OpenAI stopped with an error: " + ex.Message));
        }
        _previous = response.Id;

        var toolCalls = new JsonArray();
        foreach (var item in response.OutputItems)
        {
            if (item is FunctionCallResponseItem call)
            {
                JsonObject arguments;
                // Arguments that don't parse, or that parse to something other than an object,
                // become an empty object.
                try { arguments = JsonNode.Parse(call.FunctionArguments.ToString()) as JsonObject ?? new JsonObject(); }
                catch (System.Text.Json.JsonException) { arguments = new JsonObject(); }
                toolCalls.Add(new JsonObject
                {
                    ["id"] = call.CallId,
                    ["function"] = new JsonObject
                    {
                        ["name"] = call.FunctionName,
                        ["arguments"] = arguments,
                    },
                });
            }
        }

        var reply = new JsonObject
        {
            ["role"] = "assistant",
            ["content"] = response.GetOutputText() ?? "",
        };
        if (toolCalls.Count > 0)
        {
            reply["tool_calls"] = toolCalls;
        }
        // Counts the reply returned below, so when the caller appends it, the next step skips it.
        // For example, 3 pending messages give _sent 4.
        _sent += 1;

        // Token counts fall back to 0 when the response has no usage.
        return new CloudStep(reply, response.Usage?.InputTokenCount ?? 0, response.Usage?.OutputTokenCount ?? 0);
    }
}
