using Prinotor.Core.Model;

namespace Prinotor.Core.Catalog;

/// <summary>One play of an item: what was played, for how long, and where it stopped.</summary>
/// <param name="Id">The play's database id.</param>
/// <param name="ProfileId">The profile it was played for.</param>
/// <param name="Media">The item.</param>
/// <param name="StartedUtc">When playback began (UTC).</param>
/// <param name="Seconds">How long was actually watched.</param>
/// <param name="Position">Where it stopped.</param>
/// <param name="Duration">The item's length.</param>
public sealed record PlayRecord(
    long Id,
    long ProfileId,
    MediaFile Media,
    DateTime StartedUtc,
    double Seconds,
    double Position,
    double Duration);

/// <summary>A named library whose content option decides which kinds of items it shows.</summary>
public sealed record CustomLibrary(
    long Id,
    string Name,
    LibraryContent Content,
    DateTime CreatedUtc)
{
    /// <summary>Whether this library's content option takes items of the given kind.</summary>
    public bool Shows(MediaKind kind) => Content switch
    {
        LibraryContent.Videos => kind == MediaKind.Video,
        LibraryContent.Music => kind is MediaKind.Audio or MediaKind.Folder,
        LibraryContent.Photos => kind is MediaKind.Photo or MediaKind.Folder,
        LibraryContent.PhotosOnly => kind == MediaKind.Photo,
        LibraryContent.Documents => kind == MediaKind.Document,
        _ => true
    };
}

/// <summary>What is known about a track from its tags.</summary>
/// <param name="GenreFrom">Where the genre came from.</param>
public sealed record MediaInfo(
    long MediaId,
    string? Title,
    string? Artist,
    string? Album,
    string? Genre,
    int? Year,
    int? Track,
    GenreSource GenreFrom)
{
    /// <summary>
    /// The track's genres, split.
    /// </summary>
    public IReadOnlyList<string> Genres => SplitGenres(Genre);

    /// <summary>
    /// Splits a genre string on semicolons, trimming each part and dropping empty ones.
    /// </summary>
    public static IReadOnlyList<string> SplitGenres(string? genre) =>
        string.IsNullOrWhiteSpace(genre)
            ? Array.Empty<string>()
            : genre.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
