/*
 * Immutable records for one backup run and its outcome counters, and for single operations that
 * refer to their run through RunId.
 */
namespace Prinotor.Core.Model;

/// <summary>
/// SetId is optional and defaults to null when no set is passed.
/// </summary>
public sealed record BackupRun(long Id, DateTime StartedUtc, DateTime? FinishedUtc, string Target, string Stamp, RunState State, string Summary, int Copied, int Updated, int Archived, int Failed, long Bytes, long? SetId = null);

public sealed record BackupOp(long Id, long RunId, BackupAction Action, string RootFolder, string RelPath, long Size, OpState State, string? Error);
