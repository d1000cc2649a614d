namespace Prinotor.Core.Catalog;

/// <summary>
/// Details pinned to a media item. Found says whether a lookup matched.
/// </summary>
public sealed record TrackDetails(
    long MediaId, bool Found,
    string? Title, string? Artist, string? Album,
    int? Year, IReadOnlyList<string> Genres,
    string? Link, DateTime CheckedUtc);
