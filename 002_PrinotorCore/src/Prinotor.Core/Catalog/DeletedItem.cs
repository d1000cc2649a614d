namespace Prinotor.Core.Catalog;

/// <summary>
/// Something that was moved into safekeeping rather than deleted outright, and what it takes
/// to put it back.
/// </summary>
public sealed record DeletedItem(
    long Id,
    bool IsFolder,
    string Name,
    string OriginalPath,
    string HeldPath,
    long Size,
    int Files,
    string MediaKind,
    long? RootId,
    DateTime DeletedUtc,
    string Snapshot);
