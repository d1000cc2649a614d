using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

/// <summary>One turn of a chat: what the user asked (Role "user") or Prinotor answered ("assistant"),
/// with the steps Prinotor took and the files it found. Failed when no answer could be had.</summary>
public sealed record ChatTurn(string Role, string Text)
{
    public IReadOnlyList<MediaFile> Files { get; init; } = [];
    public IReadOnlyList<string> Steps { get; init; } = [];
    public bool Failed { get; init; }
}
