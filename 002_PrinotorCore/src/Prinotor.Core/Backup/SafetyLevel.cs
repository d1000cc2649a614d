namespace Prinotor.Core.Backup;

/// <summary>How safe a library's files are: backed up elsewhere, only on the same disk, behind, or the only copy.</summary>
public enum SafetyLevel { Safe, SameDisk, BackupOutdated, OnlyCopy }

/// <summary>Tells which physical disk a path is on, so two folders on one disk aren't counted as two copies.</summary>
public interface IDiskIdentity
{
    string? PhysicalDiskId(string path);
}
