namespace Prinotor.Core.Backup;

/// <summary>One check run during backup or restore.</summary>
public sealed record BackupCheck(string Name, bool Ok, string Message, bool Blocking = true);

/// <summary>What a long operation reports as it works through its files.</summary>
public sealed record BackupProgress(string Phase, int Done, int Total, long BytesDone, long BytesTotal, string Current);
