namespace Prinotor.Core.Scanning;

public sealed partial class LibraryScanner
{
    /// <summary>
    /// Format names as DriveInfo.DriveFormat reports them, compared ignoring case.
    /// </summary>
    private static readonly HashSet<string> NoFolderTimes = new(StringComparer.OrdinalIgnoreCase)
    { "FAT", "FAT12", "FAT16", "FAT32", "exFAT", "vfat", "msdos", "cifs", "smb", "smb2", "smbfs", "nfs", "nfs4", "fuseblk", "9p" };

    /// <summary>Whether this volume updates a folder's time when a file in it is added, removed or
    /// renamed, which a Quick scan depends on. FAT drives and network shares don't reliably.</summary>
    private static bool KeepsFolderTimes(string rootPath)
    {
        // A format not listed counts as keeping folder times; a drive that can't be queried
        // answers false, so Quick is off.
        try { return !NoFolderTimes.Contains(new DriveInfo(rootPath).DriveFormat); }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { return false; }
    }
}
