namespace Prinotor.Premium.Ask;

/// <summary>
/// What the Ask panel shows before a conversation can start. Either local Ollama
/// (installed, running, model present) or a cloud provider with a saved key.
/// </summary>
public sealed record AssistantStatus(
    bool OllamaInstalled,
    bool OllamaRunning,
    bool ModelReady,
    string Model,
    string Problem,
    bool Cloud = false)
{
    /// <summary>
    /// Cloud mode ignores Ollama state; local mode needs the server running and the model present.
    /// </summary>
    public bool Ready => Cloud ? ModelReady : OllamaRunning && ModelReady;
}
