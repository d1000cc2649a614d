using Prinotor.Core.Model;

namespace Prinotor.Core.Scanning;

/// <summary>One real content collection the Finder found ON THE DISK. Each one becomes a Source.</summary>
public sealed record FoundFolder(
    string Path,
    FoundKind Kind,
    int Photos, int Videos, int Movies, int Songs, int Documents,
    long Bytes,
    DateTime? Newest,
    bool Mixed,
    IReadOnlyList<string> Samples,
    bool Blocked = false)
{
    /// <summary>A minor account (a child's Home folder): the Finder sees it, but Prinotor won't claim its
    /// memories as the whole family's — the person grants it where their own things live.</summary>
    public bool Blocked { get; init; } = Blocked;

    /// <summary>
    /// The total of the five per-kind counts. It is zero when the sweep counted none of these
    /// kinds.
    /// </summary>
    public int Files => Photos + Videos + Movies + Songs + Documents;

    /// <summary>
    /// Every FoundKind without its own arm falls to PersonalMedia, so a newly added kind lands
    /// among personal media unless it gets an arm here.
    /// </summary>
    public Prinotor.Core.Model.LibraryKind Library =>
        Kind switch
        {
            FoundKind.Movies => LibraryKind.Movies,
            FoundKind.Music => LibraryKind.Music,
            FoundKind.Documents => LibraryKind.Documents,
            FoundKind.Downloads => LibraryKind.Downloads,
            _ => LibraryKind.PersonalMedia,
        };
}

/// <summary>Running total while the sweep works — the screen shows it so a long search feels alive.</summary>
public sealed record FinderProgress(int Folders, int Files, string Current);
