namespace Prinotor.Premium.Ask;

/// <summary>Which company's cloud AI a model belongs to, and so which of the user's keys it needs.</summary>
public enum CloudProvider
{
    OpenAI,
    Anthropic,
}
