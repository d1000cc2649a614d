using System.Security.Cryptography;
using Prinotor.Core.Catalog;
using Prinotor.Core.IO;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;

namespace Prinotor.Core.Duplicates;

/// <summary>
/// Finds confirmed duplicates. Size equality narrows the field; a SHA-256 settles it,
/// so a name or timestamp coincidence is never enough, and unrelated photographs that
/// merely take the same space are never reported. Full hashes are cached by
/// path+size+mtime in the catalog; a 64 KB head+tail key filters the rest, and only its
/// matches go on to a full hash.
///
/// Hashing runs through BackgroundIo, serial whole-disk reads at the background I/O
/// priority. It is a walk, and a walk must not be able to wedge the disk against the
/// user who wanted to read a file.
/// </summary>
public sealed class DuplicateFinder(CatalogDb catalog)
{
    /// <summary>
    /// 64 KB head and 64 KB tail of a file. Cheap, heuristic, never trusted on its own.
    /// It gates the full hash; the full hash alone declares a duplicate.
    /// </summary>
    public const int QuickBytes = 64 * 1024;

    public DuplicateReport Find(
        IReadOnlyDictionary<long, LibraryRoot> roots,
        Func<LibraryRoot, bool> isOnline,
        IProgress<HashProgress>? progress = null,
        CancellationToken ct = default,
        LibraryKind library = LibraryKind.PersonalMedia)
    {
        // The background-priority scope covers both the quick-key pass and the full hashing.
        using var background = BackgroundIo.Begin();
        var candidates = catalog.GetSizeCollisionCandidates(library);
        var hashes = new Dictionary<long, string>();   // file id -> sha256
        var failures = new List<(MediaFile File, string Reason)>();
        var skipped = 0;

        // Cached hashes are taken as they are. Files whose root is unknown or offline
        // are counted as skipped; the rest are candidates for hashing.
        var toHash = new List<MediaFile>();
        foreach (var f in candidates)
        {
            // A cached hash is used even when its root is offline, so offline files still join
            // groups through the cache.
            if (f.Sha256 is not null) { hashes[f.Id] = f.Sha256; continue; }
            if (!roots.TryGetValue(f.RootId, out var root) || !isOnline(root)) { skipped++; continue; }
            toHash.Add(f);
        }

        // Most same-size files are not duplicates, and a whole-disk read to discover
        // that is the expense. A 64 KB head-plus-tail key settles most of them in a
        // seek and a 128 KB read. The key is never declared a duplicate: files it
        // calls equal are hashed in full, and only that hash decides.
        var toFullHash = QuickFilter(candidates, toHash, roots, failures, progress, ct);
        var totalBytes = toFullHash.Sum(f => f.Size);
        long hashedBytes = 0;
        int done = 0;

        foreach (var f in toFullHash)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new HashProgress(done, toFullHash.Count, hashedBytes, totalBytes, f.RelativePath));

            // This lookup cannot miss, because toFullHash is drawn from toHash, which only admits
            // known, online roots.
            var root = roots[f.RootId];
            try
            {
                // Re-stat before trusting anything. Hashing is slow, and the file may
                // have been renamed or overwritten since the crawl. A changed file is
                // not a duplicate; it is a file the next crawl will see.
                var abs = PathGuard.Resolve(root.Path, f.RelativePath);
                var current = new FileInfo(abs);
                if (current.Length != f.Size || current.LastWriteTimeUtc != f.ModifiedUtc)
                {
                    failures.Add((f, "File changed since the last scan. Rescan, then try again."));
                }
                else
                {
                    var hash = HashFile(root.Path, f.RelativePath, ct);
                    // The hash is stored with the size and mtime it was computed against, which is
                    // what makes the cache valid.
                    catalog.SetHash(f.Id, hash, f.Size, f.ModifiedUtc);
                    hashes[f.Id] = hash;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add((f, ex.Message));
            }
            // Changed and failed files still advance done and hashedBytes, so progress reaches its
            // totals. The report's hashed count includes them.
            done++;
            hashedBytes += f.Size;
        }
        progress?.Report(new HashProgress(done, toFullHash.Count, hashedBytes, totalBytes, null, false));

        // Group by size and hash. The hash decides identity; the size travels in the
        // key so each group carries the file size it reports.
        var groups = candidates
            .Where(f => hashes.ContainsKey(f.Id))
            .GroupBy(f => (f.Size, Hash: hashes[f.Id]))
            .Where(g => g.Count() > 1)
            .Select(g => new DuplicateGroup(
                g.Key.Hash,
                g.Key.Size,
                g.Select(f => f with { Sha256 = g.Key.Hash })
                 .OrderBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase)
                 .ToList()))
            .OrderByDescending(g => g.WastedBytes)
            .ToList();
        return new DuplicateReport(groups, candidates.Count, done, skipped, failures);
    }

    /// <summary>
    /// Runs the head-plus-tail key over the same-size files still waiting for a hash,
    /// and returns only the files the key could not rule out, which are exactly the
    /// files that need a full hash. Files whose key cannot be read are reported as
    /// failures rather than guessed about.
    /// </summary>
    private static List<MediaFile> QuickFilter(
        IReadOnlyList<MediaFile> candidates,
        List<MediaFile> toHash,
        IReadOnlyDictionary<long, LibraryRoot> roots,
        List<(MediaFile File, string Reason)> failures,
        IProgress<HashProgress>? progress,
        CancellationToken ct)
    {
        var pending = toHash.Select(f => f.Id).ToHashSet();
        var fullHash = new List<MediaFile>();
        var toKey = new List<MediaFile>();
        // This groups all candidates, not just pending ones, so a size that already has a cached
        // hash sends its pending files to the full hash.
        foreach (var grp in candidates.GroupBy(f => f.Size))
        {
            var needed = grp.Where(f => pending.Contains(f.Id)).ToList();
            if (needed.Count == 0) continue;
            // A file no larger than head plus tail would be read whole by the key anyway,
            // and a size that already has a hashed file is compared by full hash.
            if (grp.Key <= 2 * QuickBytes || grp.Any(f => f.Sha256 is not null))
                fullHash.AddRange(needed);
            else
                toKey.AddRange(needed);
        }
        if (toKey.Count == 0) return fullHash;

        var keys = new Dictionary<long, string>();
        var done = 0;
        foreach (var f in toKey)
        {
            ct.ThrowIfCancellationRequested();
            // Progress is reported every 50 keys, with zero byte counts and the key flag set.
            if (done % 50 == 0) progress?.Report(new HashProgress(done, toKey.Count, 0, 0, f.RelativePath, true));
            // This lookup cannot miss, because toKey only holds files whose root was found online.
            try { keys[f.Id] = QuickKey(roots[f.RootId].Path, f.RelativePath, f.Size); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add((f, ex.Message));
            }
            done++;
        }

        // Keys are compared only within the same size. A file whose key matches no other pending
        // file cannot match any uncached file and is dropped here.
        fullHash.AddRange(toKey
            .Where(f => keys.ContainsKey(f.Id))
            .GroupBy(f => (f.Size, Key: keys[f.Id]))
            .Where(g => g.Count() > 1)
            .SelectMany(g => g));
        return fullHash;
    }

    /// <summary>
    /// The head-plus-tail key: SHA-256 of the first 64 KB and the last 64 KB together.
    /// Two files the key calls equal are not proven duplicates and are hashed in full;
    /// the key only decides which files are not worth reading end to end.
    /// </summary>
    public static string QuickKey(string rootPath, string relativePath, long size)
    {
        using var fs = PathGuard.OpenRead(rootPath, relativePath, QuickBytes);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[QuickBytes];
        // The tail offset is clamped at zero, so a file smaller than 64 KB is read whole twice.
        // For a 300,000-byte file, the tail starts at 300,000 − 65,536 = 234,464.
        foreach (var offset in new[] { 0L, Math.Max(0, size - QuickBytes) })
        {
            fs.Position = offset;
            // The int.MaxValue clamp keeps the cast from overflowing on huge sizes. With
            // throwOnEndOfStream off, a file that shrank since the crawl hashes fewer bytes
            // instead of throwing.
            var n = fs.ReadAtLeast(buf, Math.Min(QuickBytes, (int)Math.Min(int.MaxValue, size)), throwOnEndOfStream: false);
            hasher.AppendData(buf, 0, n);
        }
        return Convert.ToHexString(hasher.GetHashAndReset());
    }

    public static string HashFile(string rootPath, string relativePath, CancellationToken ct = default)
    {
        using var fs = PathGuard.OpenRead(rootPath, relativePath, 1024 * 1024);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[1024 * 1024];
        int read;
        // Cancellation is checked once per 1 MB chunk.
        while ((read = fs.Read(buf, 0, buf.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            hasher.AppendData(buf, 0, read);
        }
        return Convert.ToHexString(hasher.GetHashAndReset());
    }
}
