namespace Prinotor.Core.Backup;

/// <summary>

/// Picking which copies to restore when proving a backup (the "select some" used to prove every backup).

///

/// A backed-up item has several copies, on the drive and in every backup, and restoring them all proves

/// the same thing again at the cost of filling the PC. So we restore only a few, picked at random from

/// the files small enough to restore here.

///

/// When no file is small enough, the fallback is the smallest file itself, so such a backup still gets

/// proved.

///

/// </summary>

public static class RestoreSampling
{
    /// <summary>

    /// The largest file we'll restore as a sample. Every sample has to be copied onto this machine, so

    /// this cap is what decides which copies get placed there and keeps the machine from filling up.

    /// </summary>
    public const long MaxSampleBytes = 2 * 1024 * 1024 * 1024L;

    /// <summary>

    /// From those within <see cref="MaxSampleBytes"/> by <paramref name="size"/>, a random <paramref name="count"/>, and if none

    /// is, the smallest: a set with one 5 GB file still needs proving.

    /// </summary>
    public static List<T> Pick<T>(IReadOnlyList<T> candidates, Func<T, long> size, int count, Random rng)
    {
        // The random keys are drawn once per element, so this is a shuffle. A file of exactly
        // MaxSampleBytes still qualifies. A count of 0 or less leaves the sample empty and falls
        // through to the smallest file.
        List<T> sample = [.. candidates.Where(c => size(c) <= MaxSampleBytes).OrderBy(_ => rng.Next()).Take(count)];
        // An empty candidate list gives an empty sample. The fallback file can be far over the
        // cap.
        return sample.Count > 0 || candidates.Count == 0 ? sample : [candidates.MinBy(size)!];
    }

    /// <summary>
    /// Takes a restored file off the machine once it has been read, so proving a backup doesn't leave
    /// copies of dozens of files sitting on the drive.
    /// </summary>
    public static void Discard(string restoredPath)
    {
        // A file that is already gone, locked or denied is left as it is, and no error is raised.
        try { if (File.Exists(restoredPath)) File.Delete(restoredPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
