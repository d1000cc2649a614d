namespace Prinotor.Core.Moving;

/// <param name="Name">The library's saved name.</param>
/// <param name="Samples">Sample file paths relative to the library's root folder.</param>
public sealed record MoveLibrary(long Id, string Kind, string Name, string Path, int Files, IReadOnlyList<string> Samples);

/// <summary>
/// One count per kind of record; each is its own total, and zero means none of that kind.
/// </summary>
public sealed record MoveCounts(int Files, int People, int Tags, int Collections, int Playlists, int Profiles, int Notes);
