using Prinotor.Core.Profiles;

namespace Prinotor.Core.Catalog;

/// <summary>One detected face instance living inside a specific media item.</summary>
public sealed record MediaFace(
    long   Id,
    long   MediaId,
    float  X,
    float  Y,
    float  W,
    float  H,
    float  Score,
    float[] Embedding);

/// <summary>Per-item geo: coordinates plus the place names resolved for them.</summary>
public sealed record MediaPlace(
    long   MediaId,
    double Lat,
    double Lon,
    string City,
    string Region,
    string Country);

/// <summary>User-controlled library content rules (root/folder/tag lists).</summary>
public sealed record ProfileRules(
    IReadOnlyList<long>          Roots,
    IReadOnlyList<ProfileFolder> Folders,
    IReadOnlyList<string>        Tags)
{
    /// <summary>
    /// This is one shared rule set with three empty lists, meaning no root, folder or tag rules.
    /// </summary>
    public static ProfileRules Empty { get; } =
        new([], [], []);
}

public sealed record ProfileFolder(long RootId, string Folder);

public sealed record PrinotorProfile(
    long        Id,
    string      Name,
    ProfileRole Role,
    ProfileRules Rules,
    bool        HasPin,
    DateTime    CreatedUtc);

/// <summary>Where a user got to inside one media item. Position/Duration are
/// SECONDS (universal across video / pdf / documents).</summary>
public sealed record PlaybackProgress(double Position, double Duration, DateTime UpdatedUtc)
{
    /// <summary>Completion fraction 0..1 when the duration is known.</summary>
    public double? Fraction => Duration > 0 ? Math.Clamp(Position / Duration, 0, 1) : null;
}

/// <summary>The single source of truth for "do we keep / offer a resume point".</summary>
public static class ResumeRules
{
    public const double MinPosition = 10;   // <10s = never really watched
    /// <summary>
    /// IsWorthKeeping also applies a 95% cap, and whichever limit is lower wins. At 300s the 280
    /// margin binds, while at 1000s the cap already ends it at 950.
    /// </summary>
    public const double EndMargin   = 20;   // within 20s of the end = finished
    public const double Rewind      = 3;    // re-open sits a touch before where playback died

    /// <summary>True when the position is worth keeping/offering including
    /// when the duration is unknown (then only the 10s floor applies).</summary>
    public static bool IsWorthKeeping(double position, double duration) =>
        position >= MinPosition &&
        (duration <= 0 || (position < duration - EndMargin && position / duration < 0.95));

    /// <summary>
    /// Steps back Rewind seconds and clamps at zero: a position of 100 resumes at 97, and a
    /// position of 2 resumes at 0.
    /// </summary>
    public static double ResumeAt(PlaybackProgress p) => Math.Max(0, p.Position - Rewind);
}
