using System.IO;

namespace Prinotor.Core.Backup;

/// <summary>
/// What a destination drive's filesystem can hold. FAT32 volumes — which is what a
/// lot of external drives ship as, for Windows/Mac compatibility — refuse any file
/// of 4 GB or more. Discovering that mid-copy wastes every byte already written,
/// so we ask up front.
/// </summary>
public static class DiskFormat
{
    /// <summary>
    /// 0xFFFFFFFF is 4,294,967,295 bytes, one byte under 4 GiB, the largest file FAT32 accepts.
    /// </summary>
    public const long Fat32MaxFile = 0xFFFFFFFFL;

    public const string TooBigForFat32 =
        "Too big for this disk: it's formatted FAT32, which can't hold files of 4 GB " +
        "or more. Reformat it as exFAT or NTFS (that erases it), or use another disk.";

    /// <summary>
    /// The most any single file may be on this destination; long.MaxValue where
    /// there's no such limit worth caring about.
    /// </summary>
    public static long MaxFileSize(string path)
    {
        try
        {
            // GetFullPath first, so a relative path still yields a root such as "E:\" for
            // DriveInfo.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            var fs = new DriveInfo(root!).DriveFormat;
            // Plain "FAT" volumes get the same cap as FAT32.
            return fs.Equals("FAT32", StringComparison.OrdinalIgnoreCase) ||
                   fs.Equals("FAT", StringComparison.OrdinalIgnoreCase)
                ? Fat32MaxFile : long.MaxValue;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // Unreadable drives report no cap, so the copy is never refused on a guess.
            return long.MaxValue; // no idea — don't block the copy over it
        }
    }
}
