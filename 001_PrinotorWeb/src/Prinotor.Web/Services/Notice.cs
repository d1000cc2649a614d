namespace Prinotor.Web.Services;

/// <summary>One line a page shows the user: what can be done, and why it can't be done right now.</summary>
public sealed record Notice(string Key, string Icon, string Color, string Title, string Text, IReadOnlyList<NoticeAction> Actions);

/// <summary>
/// Href navigates, Run acts in place; Primary marks the main button.
/// </summary>
public sealed record NoticeAction(string Label, string? Href = null, Action? Run = null, bool Primary = false);
