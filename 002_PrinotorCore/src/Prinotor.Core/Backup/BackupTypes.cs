/*
 * Positional records carrying backup data: removal totals with deferred entries, pending deletions
 * with their start time, sources with online status, and per-set run reports.
 */
using Prinotor.Core.Model;

namespace Prinotor.Core.Backup;

public sealed record RemovalResult(int DeletedFiles, long DeletedBytes, IReadOnlyList<string> Deferred);

public sealed record PendingDelete(string Key, string Label, string Path, string SetName, DateTime SinceUtc);

public sealed record BackupSource(string Key, string Label, string Path, bool Online);

/// <summary>
/// One run's report, with file counts per outcome, total bytes, warnings and summary text,
/// identified by RunId.
/// </summary>
public sealed record SetBackupReport(
    long RunId,
    RunState State,
    int Copied,
    int Updated,
    int Archived,
    int Unchanged,
    int Failed,
    int Waiting,
    int NoRoom,
    long Bytes,
    IReadOnlyList<string> Warnings,
    string Summary);
