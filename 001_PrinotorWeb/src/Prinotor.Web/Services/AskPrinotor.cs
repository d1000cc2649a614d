namespace Prinotor.Web.Services;

/// <summary>The assistant behind Ask Prinotor: GuideHelp without Premium, Premium's AssistantService
/// (a local model through Ollama, or a cloud one) with it.</summary>
public interface IAskPrinotor
{
    /// <summary>The cloud model answering, or null when the answers come from this PC.</summary>
    string? CloudModelName { get; }
    /// <summary>Whether the local model is ready, and why not when it isn't.</summary>
    Task<(bool Ready, string? Why)> LocalModelAsync();
    /// <summary>One answer, as JSON, to a prompt under the given instructions; null when there is none.</summary>
    Task<string?> CompleteJsonAsync(string system, string prompt, CancellationToken ct);
    /// <summary>Prinotor's turn in a chat: the answer to its last question, asked on the page the context describes.</summary>
    Task<ChatTurn> AnswerAsync(IReadOnlyList<ChatTurn> turns, AskContext context, CancellationToken ct);
}
