using Prinotor.Core.Model;

namespace Prinotor.Core.Duplicates;

/// <summary>The duplicate engine's running progress.</summary>
public sealed record HashProgress(int Hashed, int ToHash, long BytesHashed, long BytesToHash, string CurrentFile, bool Quick = false);

/// <summary>What one duplicate scan found and what it cost to find it.</summary>
public sealed record DuplicateReport(
    IReadOnlyList<DuplicateGroup> Groups,
    int CandidatesConsidered,
    int Hashed,
    int SkippedOffline,
    IReadOnlyList<(MediaFile File, string Reason)> Failures);
