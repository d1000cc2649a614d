/*
 * Pairs a backup disk with its found location and space.
 */
using Prinotor.Core.Model;

namespace Prinotor.Core.Backup;

public sealed record BackupDiskStatus(
    BackupDisk Disk,
    string? FoundAt,
    long? FreeBytes,
    long? TotalBytes)
{
    /// <summary>
    /// Online only when a location was found.
    /// </summary>
    public bool Online => FoundAt is not null;
}
