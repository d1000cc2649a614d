using System.Security.Cryptography;

namespace Prinotor.Core.Backup;

/// <summary>One restored file spot-checked during validation.</summary>
public sealed record RestoreSample(string RootFolder, string RelPath, bool Ok, string Detail);

public sealed record RestoreReport(bool Passed, System.Collections.Generic.IReadOnlyList<RestoreSample> Samples, string Summary);

/// <summary>
/// Proves backup copies against their originals, byte for byte: either restored onto this machine first,
/// as a real restore would, or read where they are on the disk.
/// </summary>
public static class RestoreValidator
{
    /// <summary>The detail of a copy whose bytes differ from its original.</summary>
    public const string Damaged = "Damaged: the copy differs from the original.";

    /// <summary>Restores a copy into <paramref name="restoreFolder"/>, compares it with the original, and takes
    /// the restored file away again.</summary>
    public static RestoreSample Restore(string rootFolder, string relPath, string copy, string original, string restoreFolder)
    {
        // A fresh random name keeps each restore apart from any other or earlier file, since
        // File.Copy without overwrite throws on an existing target. The extension of the original
        // is kept.
        var restored = Path.Combine(restoreFolder, Guid.NewGuid().ToString("N") + Path.GetExtension(relPath));
        try
        {
            Directory.CreateDirectory(restoreFolder);
            File.Copy(copy, restored);
            return Compare(rootFolder, relPath, restored, original);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new RestoreSample(rootFolder, relPath, false, "Couldn't restore it: " + ex.Message);
        }
        finally
        {
            // Runs on every path, so a restored file never stays behind in the restore folder,
            // even one left half-written by a failed copy.
            RestoreSampling.Discard(restored);
        }
    }

    /// <summary>Whether a copy holds the same bytes as its original.</summary>
    public static RestoreSample Compare(string rootFolder, string relPath, string copy, string original)
    {
        if (!File.Exists(copy)) return new RestoreSample(rootFolder, relPath, false, "The copy is missing from the disk.");
        string copyHash;
        // The copy is hashed before the original, so an unreadable copy is reported as a possible
        // failing disk, apart from an unreadable original.
        try { copyHash = IO.SafeCopy.HashFile(copy); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new RestoreSample(rootFolder, relPath, false, "The copy can't be read, so the disk may be failing: " + ex.Message);
        }
        try
        {
            return IO.SafeCopy.HashFile(original) == copyHash
                ? new RestoreSample(rootFolder, relPath, true, "Same as the original.")
                : new RestoreSample(rootFolder, relPath, false, Damaged);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new RestoreSample(rootFolder, relPath, false, "The original can't be read: " + ex.Message);
        }
    }
}
