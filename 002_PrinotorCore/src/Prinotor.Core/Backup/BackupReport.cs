using Prinotor.Core.Model;

namespace Prinotor.Core.Backup;

/// <summary>Outcome of a finished backup run.</summary>
public sealed record BackupReport(
    long RunId,
    RunState State,
    int Copied,
    int Updated,
    int Archived,
    int Unchanged,
    int Failed,
    long Bytes,
    System.Collections.Generic.IReadOnlyList<string> Warnings,
    string Summary);
