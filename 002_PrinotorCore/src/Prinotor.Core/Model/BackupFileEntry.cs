/*
 * Immutable records linking a disk id to one file's size and time, or to file and byte totals.
 */
namespace Prinotor.Core.Model;

public sealed record BackupFileEntry(long DiskId, string Folder, string RelPath, long Size, DateTime ModifiedUtc);

public sealed record BackupDiskUsage(long DiskId, int Files, long Bytes);
