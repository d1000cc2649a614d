using System.Text.Json.Nodes;

namespace Prinotor.Premium.Ask;

/// <summary>A cloud model the assistant talks to: one round of the conversation (kept in OpenAI's chat shape) with the tools it may call.</summary>
internal interface ICloudChat
{
    Task<CloudStep> StepAsync(JsonArray messages, JsonArray tools, CancellationToken ct);
}
