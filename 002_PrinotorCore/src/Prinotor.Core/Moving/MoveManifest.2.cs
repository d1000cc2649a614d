namespace Prinotor.Core.Moving;

/// <summary>
/// What a <c>.chestrmove</c> file carries besides its catalog.
/// </summary>
public sealed record MoveManifest(
    int Format,
    string AppVersion,
    int SchemaVersion,
    DateTime CreatedUtc,
    string UserProfile,
    string CatalogSha256,
    long CatalogSize,
    MoveCounts Counts,
    IReadOnlyList<MoveLibrary> Libraries);

/// <param name="Name">The library's saved name.</param>
/// <param name="Samples">Sample file paths relative to the library's root folder.</param>
public sealed record MoveLibrary(long Id, string Kind, string Name, string Path, int Files, IReadOnlyList<string> Samples);

/// <summary>
/// One old-PC library matched (or not) to a folder on this PC.
/// </summary>
public sealed record MoveMatch(MoveLibrary Library, string? Folder, int SamplesFound, bool Relink = false)
{
    public bool Found => Folder is not null;
}

public sealed record MoveCounts(int Files, int People, int Tags, int Collections, int Playlists, int Profiles, int Notes);
