using Prinotor.Core.Model;

namespace Prinotor.Core.Backup;

/// <summary>
/// One number per infographic row: how many files, in how much space. Bytes are
/// what the stacked bars are drawn from; files are what the row sentence says.
/// </summary>
public sealed record SafetyTally(int Files, long Bytes)
{
    /// <summary>
    /// One shared empty tally is enough because records can't be changed in place.
    /// </summary>
    public static readonly SafetyTally Zero = new(0, 0);
    /// <summary>
    /// Each call counts exactly one file, so call it once per file with that file's size.
    /// </summary>
    public SafetyTally Add(long bytes) => new(Files + 1, Bytes + bytes);
}

/// <summary>One folder holding at-risk files: the library root it belongs to,
/// the folder, how much of it is at risk, how many of those have only one copy,
/// and the drive it sits on.</summary>
public sealed record RiskFolder(
    long RootId, string Folder, int Files, long Bytes,
    int OnlyCopy, string? Drive);

/// <summary>One library's worth of the safety report: how many files it has,
/// how many are at risk, and which backup sets include it.</summary>
public sealed record LibrarySafety(
    LibraryRoot? Root,            // null for a loose file — no library at all
    int Files,
    int AtRisk,                   // files not fully saved anywhere
    long AtRiskBytes,
    int OnlyCopy,                 // of the at-risk ones: only one drive has them
    int Outdated,
    IReadOnlyList<long> IncludedInSets,
    string? Drive = null);        // the drive (volume) the folder sits on, when one does

/// <summary>
/// Backup safety across the whole catalog. ByLevel counts every catalogued file
/// per safety level; PhotosAndVideos is the same levels counted again, photos and
/// videos only.
/// </summary>
public sealed record SafetyReport(
    IReadOnlyDictionary<SafetyLevel, SafetyTally> ByLevel,
    IReadOnlyDictionary<SafetyLevel, SafetyTally> PhotosAndVideos,
    IReadOnlyList<LibrarySafety> Libraries,
    /// <summary>The folders holding at-risk files.</summary>
    IReadOnlyList<RiskFolder> Folders,
    /// <summary>Every at-risk file, keyed by its id.</summary>
    IReadOnlyDictionary<long, SafetyLevel> AtRisk,
    int BackupSets,
    bool HashesKnown,
    DateTime CheckedUtc)
{
    /// <summary>
    /// Summed from ByLevel, not PhotosAndVideos, which counts only a subset of the same files.
    /// </summary>
    public int TotalFiles => ByLevel.Values.Sum(t => t.Files);

    /// <summary>
    /// A level with no files has no entry, so it reads as zero instead of throwing.
    /// </summary>
    public SafetyTally Of(SafetyLevel level) => ByLevel.GetValueOrDefault(level, SafetyTally.Zero);
    public SafetyTally PhotosOf(SafetyLevel level) => PhotosAndVideos.GetValueOrDefault(level, SafetyTally.Zero);

    /// <summary>What's at risk: every state but Safe.</summary>
    public int AtRiskFiles => TotalFiles - Of(SafetyLevel.Safe).Files;
}
