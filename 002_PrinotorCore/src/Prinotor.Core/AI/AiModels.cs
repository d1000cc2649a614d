/*
 * Immutable records hold a chat's title and timestamps, and a model's caption, tags and text for
 * one media item.
 */
namespace Prinotor.Core.Catalog;

public sealed record ChatSummary(long Id, string Title, DateTime CreatedUtc, DateTime UpdatedUtc);
public sealed record CloudDescription(long MediaId, string Model, string? Caption,
    IReadOnlyList<string> Tags, string Text, DateTime CreatedUtc);
