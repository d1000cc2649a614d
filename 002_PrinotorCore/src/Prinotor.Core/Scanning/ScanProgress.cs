namespace Prinotor.Core.Scanning;

/// <summary>
/// A progress report from a running scan. Drives the progress bar and
/// the live status line. CurrentFolder is the directory being listed right
/// now.
/// </summary>
/// <param name="Quick">
/// The report comes from a quick, partial sweep.
/// </param>
/// <param name="FoldersBefore">
/// The folder count the catalog already knew before this scan, usable as a
/// total while the walk is still under way.
/// </param>
public sealed record ScanProgress(
    string RootLabel,
    int FilesIndexed,
    int FoldersVisited,
    string CurrentFolder,
    int NewFiles = 0,
    int TotalFolders = 0,
    TimeSpan Elapsed = default,
    bool Quick = false,
    int FoldersBefore = 0);

/// <summary>
/// Totals and the fail-soft counters for one scan.
/// </summary>
public sealed record ScanResult(
    Model.LibraryRoot Root,
    bool RootOnline,
    bool Completed,
    int FilesIndexed,
    int MarkedMissing,
    int SkippedReparsePoints,
    int InaccessibleFolders)
{
    /// <summary>How many missing flags were held back this sweep.</summary>
    public long MassMissingHeld { get; init; }

    /// <summary>True when this run started from a checkpoint rather than the top.</summary>
    public bool Resumed { get; init; }

    /// <summary>A partial walk rather than a full sweep.</summary>
    public bool Quick { get; init; }

    /// <summary>The number of folders found changed during this scan.</summary>
    public int FoldersChanged { get; init; }
}
