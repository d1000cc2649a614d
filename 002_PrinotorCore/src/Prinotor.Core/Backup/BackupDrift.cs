using Prinotor.Core.Model;

namespace Prinotor.Core.Backup;

/// <summary>The drift that has happened since a backup was last brought up to date.</summary>
public sealed record BackupDrift(int Changed, long ChangedBytes, int Deleted)
{
    public bool OutOfDate => Changed > 0 || Deleted > 0;

    /// <summary>
    /// Zero counts drop out, so 3 changed and 0 deleted shows only the changed part; no drift gives
    /// an empty string.
    /// </summary>
    public string Describe() => string.Join(" · ",
        new[]
        {
            Changed > 0 ? $"{Changed:N0} new or changed ({MultiDiskBackup.FormatBytes(ChangedBytes)})" : null,
            Deleted > 0 ? $"{Deleted:N0} deleted" : null,
        }.Where(s => s is not null));
}
