namespace Prinotor.Web.Services;

/// <summary>Ask Prinotor without Premium: no AI model, so every answer is read straight from what Prinotor
/// knows: the fixed answers and the help (AppGuide), Free or Premium, and this PC's libraries (DirectAnswers, AskFacts).</summary>
public sealed class GuideHelp(LicenseService license, DirectAnswers direct, AskFacts? facts = null) : IAskPrinotor
{
    public string? CloudModelName => null;

    public Task<(bool Ready, string? Why)> LocalModelAsync()
        => Task.FromResult<(bool, string?)>((false, "Prinotor's AI assistant is part of Prinotor Premium."));

    public Task<string?> CompleteJsonAsync(string system, string prompt, CancellationToken ct)
        => Task.FromResult<string?>(null);

    /// <summary>A fixed answer first, then Free or Premium, then this PC's libraries; otherwise the help for
    /// the page the question was asked on and the sections it names.</summary>
    public Task<ChatTurn> AnswerAsync(IReadOnlyList<ChatTurn> turns, AskContext context, CancellationToken ct)
    {
        var question = turns[^1].Text;
        var answer = AppGuide.FactAnswer(question, AppGuide.Version)
            ?? AppGuide.EditionAnswer(question, license.IsPremium)
            ?? direct.Answer(question)
            ?? facts?.Answer(question)
            ?? AppGuide.For(question, context.Section);
        return Task.FromResult(new ChatTurn("assistant", answer));
    }
}
