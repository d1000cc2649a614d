#pragma warning disable OPENAI001 // the Responses API is marked for evaluation in OpenAI 2.15.0
using OpenAI.Responses;

namespace Prinotor.Premium.Ask;

internal static class OpenAiDescriber
{
    /// <summary>
    /// The schema is serialized once and shared by every request.
    /// </summary>
    static readonly BinaryData SchemaJson = BinaryData.FromObjectAsJson(CloudAiService.Schema);

    /// <summary>Asks OpenAI with this key, at <paramref name="endpoint"/> instead of api.openai.com when given.</summary>
    public static CloudAiService.Asker Asker(string key, Uri? endpoint = null)
    {
        var client = endpoint is null ? new ResponsesClient(key) : new ResponsesClient(new System.ClientModel.ApiKeyCredential(key), new ResponsesClientOptions { Endpoint = endpoint });
        return (model, kind, pictures, ct) => AskAsync(client, model, kind, pictures, ct);
    }

    static async Task<CloudAiService.Reply> AskAsync(ResponsesClient client, CloudModel model,
        Prinotor.Core.Model.MediaKind kind, List<byte[]> pictures, CancellationToken ct)
    {
        var content = new List<ResponseContentPart>();
        foreach (var picture in pictures)
        {
            // Every picture is labelled image/jpeg, so callers must pass JPEG bytes.
            content.Add(ResponseContentPart.CreateInputImagePart(BinaryData.FromBytes(picture, "image/jpeg")));
        }
        // The prompt follows the images and is told how many there are.
        content.Add(ResponseContentPart.CreateInputTextPart(CloudAiService.Prompt(kind, pictures.Count)));

        var request = new CreateResponseOptions
        {
            Model = model.Id,
            Instructions = CloudAiService.Instructions,
            MaxOutputTokenCount = 4000,
            ReasoningOptions = new ResponseReasoningOptions
            {
                ReasoningEffortLevel = ResponseReasoningEffortLevel.Low,
            },
            TextOptions = new ResponseTextOptions
            {
                TextFormat = ResponseTextFormat.CreateJsonSchemaFormat("media_description", SchemaJson, jsonSchemaIsStrict: true),
            },
        };
        request.InputItems.Add(ResponseItem.CreateUserMessageItem(content));

        ResponseResult response = await client.CreateResponseAsync(request, ct);
        var usage = response.Usage;
        var input = usage?.InputTokenCount ?? 0;
        var output = usage?.OutputTokenCount ?? 0;

        var text = response.GetOutputText();
        // Token counts are still returned on a refusal or empty answer, so the usage is counted.
        if (string.IsNullOrWhiteSpace(text))
        {
            return new CloudAiService.Reply(null, "OpenAI declined to describe this file.", input, output);
        }
        var parsed = CloudAiService.Parse(text);
        return new CloudAiService.Reply(parsed, parsed is null ? "OpenAI's answer couldn't be read." : null, input, output);
    }

    /// <summary>
    /// Gives a fixed message for errors that retrying won't cure, and null otherwise. A 429 is
    /// fatal only when its message mentions quota or billing, since a plain 429 is a rate limit.
    /// </summary>
    public static string? Fatal(Exception ex) => ex is System.ClientModel.ClientResultException api
        ? api.Status switch
        {
            401 or 403 => "OpenAI didn't accept the API key. Check it on platform.openai.com and add it again.",
            429 when api.Message.Contains("quota", StringComparison.OrdinalIgnoreCase)
                  || api.Message.Contains("billing", StringComparison.OrdinalIgnoreCase)
                => "Your OpenAI account is out of credit (or hit its usage limit). Add credit on platform.openai.com, then press Describe again.",
            404 => "OpenAI doesn't offer that model to your account. Pick another model and try again.",
            _ => null,
        }
        : null;

    /// <summary>
    /// Worth retrying: 5xx, no answer (0) or 429, except the quota and billing 429s that Fatal
    /// reports.
    /// </summary>
    public static bool IsTransient(Exception ex) => ex is System.ClientModel.ClientResultException api
        && (api.Status >= 500 || api.Status == 0 || api.Status == 429)
        && Fatal(ex) is null;
}
