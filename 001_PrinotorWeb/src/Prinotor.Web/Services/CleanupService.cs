using System.Text.RegularExpressions;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>Finds the files that don't belong in a media library: 0-byte files, leftovers (.aae, .ds_store, Thumbs.db …), old unfinished downloads, screenshots and blurry shots.</summary>
public sealed partial class CleanupService(
    CatalogDb catalog,
    RootRegistry roots,
    DeleteService deleter,
    FileLog log,
    ImageService images)
{
    /// <summary>Windows' unfinished downloads are only worth cleaning once they really are old.</summary>
    public static readonly TimeSpan TempAge = TimeSpan.FromDays(1);

    /// <summary>Below this the photo is reported as blurry. A negative score means the photo was too small or too flat to judge.</summary>
    public const double BlurryBelow = 45;

    /// <summary>Empty files and leftovers start out ticked; screenshots and blurry photos are left for the user to pick.</summary>
    public static bool PickedByDefault(CleanupKind kind) => kind is CleanupKind.Empty or CleanupKind.Leftover;

    public static string Title(CleanupKind kind) => kind switch
    {
        CleanupKind.Leftover => "Leftovers from phones, Macs, cameras and Windows",
        CleanupKind.Blurry => "Blurry photos",
        CleanupKind.Screenshot => "Screenshots",
        _ => "Empty files",
    };

    public static string Blurb(CleanupKind kind) => kind switch
    {
        CleanupKind.Leftover => "Small helper files nothing on this PC uses: iPhone edit notes, Mac copy leftovers, orphaned editing notes, old unfinished downloads. Your photos and videos are never listed here.",
        CleanupKind.Blurry => "Photos that look out of focus or shaken. Not ticked: look them over and tick the ones you don't want (a blurry photo can still be a precious one).",
        CleanupKind.Screenshot => "Screen captures from phones and PCs. Not ticked: tick the ones you no longer need.",
        _ => "0 bytes: nothing inside, they can't be opened.",
    };

    /// <summary>Gathers everything for the cleanup page: empty files, leftovers and orphan sidecars, screenshots and blurry photos.</summary>
    public List<CleanupItem> Find(Action<string>? progress = null, CancellationToken ct = default)
    {
        // Reserved and offline libraries are never scanned, and catalog entries on them are
        // dropped next, so nothing on an unplugged drive is listed.
        var roots_ = roots.Roots.Values.Where(r => r.Kind != LibraryKind.Reserved && roots.IsOnline(r.Id)).ToList();
        var onlineIds = roots_.Select(r => r.Id).ToHashSet();
        var media = catalog.QueryMedia(new CatalogDb.MediaQuery { IncludeMissing = false })
            .Where(f => onlineIds.Contains(f.RootId)).ToList();
        var fileEntries = FromCatalog(media, f =>
        {
            var root = roots.Get(f.RootId);
            return root == null ? null : Path.Combine(root.Path, f.RelativePath);
        }, roots.Location);

        // Build a path → file map without re-deriving the same strings twice.
        var mediaByPath = new Dictionary<string, MediaFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in media)
        {
            var path = roots.Get(f.RootId) is { } root ? Path.Combine(root.Path, f.RelativePath) : null;
            // TryAdd keeps the first catalog entry when two entries resolve to the same path,
            // compared case-insensitively.
            if (path != null) mediaByPath.TryAdd(path, f);
        }

        var now = DateTime.UtcNow;
        foreach (var root in roots_)
        {
            // Cancellation is checked once per library; inside one library, Leftovers checks it
            // per file.
            if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();
            progress?.Invoke($"Looking through {root.Label}…");
            // Leftovers is lazy, so its IO errors surface while this loop enumerates and land in
            // this catch. Items already added from that library stay, and the other libraries are
            // still scanned.
            try
            {
                foreach (var item in Leftovers(root.Path, now, ct))
                {
                    if (roots.IsReservedPath(item.Path)) continue;
                    // A leftover that is also in the catalog carries its entry, so Delete sends it
                    // through the catalog path rather than by bare path.
                    fileEntries.Add(item with { Location = Where(root, item.Path), File = mediaByPath.GetValueOrDefault(item.Path) });
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log.Info($"Clean up couldn't read {root.Label}: {ex.Message}");
            }
        }

        fileEntries.AddRange(Screenshots(media, f =>
        {
            var root = roots.Get(f.RootId);
            return root == null ? null : Path.Combine(root.Path, f.RelativePath);
        }, roots.Location));
        fileEntries.AddRange(Blurry(media.Where(f => f.Kind == MediaKind.Photo && f.Size > 0).ToList(), f =>
        {
            var root = roots.Get(f.RootId);
            return root == null ? null : Path.Combine(root.Path, f.RelativePath);
        }, progress, ct));
        // The sort runs before DistinctBy, which keeps the first copy. A file found twice stays in
        // the earliest group: a 0-byte "Screenshot 1.png" appears once, under Empty files.
        return fileEntries
            .OrderBy(i => i.Kind).ThenByDescending(i => i.Size)
            .DistinctBy(i => i.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Library-relative path of a leftover folder, e.g. "Media Library › Downloads" or just "Media Library" at the root.</summary>
    private static string Where(LibraryRoot root, string path)
    {
        // For a file directly in the root, the relative path is "." and only the label is shown.
        // Root C:\Media labelled "Media Library" with C:\Media\Downloads\a.aae gives "Media
        // Library › Downloads".
        var relative = Path.GetRelativePath(root.Path, Path.GetDirectoryName(path) ?? root.Path);
        return relative == "." ? root.Label : $"{root.Label} › {relative.Replace("\\", " › ")}";
    }

    /// <summary>Zero-length files, straight from the catalog.</summary>
    public static List<CleanupItem> FromCatalog(
        IReadOnlyList<MediaFile> files, Func<MediaFile, string?> fullPath, Func<MediaFile, string?> location)
    {
        return files.Where(f => f.Size == 0).Select(f =>
        {
            var path = fullPath(f);
            return path == null ? null : new CleanupItem(CleanupKind.Empty, path, f.FileName, location(f), 0, "Empty (0 bytes)", f);
        }).OfType<CleanupItem>().ToList();
    }

    /// <summary>Why this file on its own is a liability, or null if it isn't one.</summary>
    public static string? LeftoverReason(string name, DateTime modifiedUtc, DateTime nowUtc)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        var lower = name.ToLowerInvariant();
        // Names are lowered first, so "Thumbs.db" and "THUMBS.DB" both match.
        if (lower is "thumbs.db" or "ehthumbs.db" or "ehthumbs_vista.db") return "Windows thumbnail cache (rebuilt when needed)";
        if (lower == ".ds_store") return "Mac folder settings, unused on Windows";
        if (name.StartsWith("._", StringComparison.Ordinal)) return "Mac leftover from copying a file";
        if (ext == ".aae") return "iPhone edit notes, unused on Windows";
        // The "or" list is one pattern, so the age test applies to every extension. A .part file
        // modified 23 hours ago gives null; one modified 25 hours ago is listed.
        if (ext is ".tmp" or ".crdownload" or ".part" or ".partial" or ".download" && nowUtc - modifiedUtc > TempAge)
            return "Unfinished download or temporary file";
        return null;
    }

    /// <summary>Leftover and orphan sidecar files under one library root. Streamed: the cleanup is one pass over the folder, not a pass plus a candidate list the size of the library.</summary>
    public static IEnumerable<CleanupItem> Leftovers(string rootPath, DateTime nowUtc, CancellationToken ct = default)
    {
        var top = new DirectoryInfo(rootPath);
        // Reparse points are skipped, so junctions and links are never followed out of the root or
        // round in loops. Unreadable folders are passed over rather than thrown on.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        // Item paths join the root path as given with the file's path relative to it, rather than trusting FileInfo.FullName.
        static string ItemPath(FileInfo f, string rootPath, DirectoryInfo top) =>
            Path.Combine(rootPath, Path.GetRelativePath(top.FullName, f.FullName));
        var sidecars = new List<FileInfo>();
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in top.EnumerateFiles("*", options))
        {
            ct.ThrowIfCancellationRequested();
            // Sidecars are held back until the whole tree has been seen, because a photo can be
            // enumerated after its .xmp.
            if (item.Extension.Equals(".xmp", StringComparison.OrdinalIgnoreCase)) { sidecars.Add(item); continue; }
            // .xmp can be photo.xmp or photo.jpg.xmp, so both candidate bases are checked later, by path.
            known.Add(Path.Combine(item.DirectoryName ?? "", Path.GetFileNameWithoutExtension(item.Name)));
            var reason = LeftoverReason(item.Name, item.LastWriteTimeUtc, nowUtc);
            // Location is left empty here; Find fills it per library.
            if (reason != null) yield return new CleanupItem(CleanupKind.Leftover, ItemPath(item, rootPath, top), item.Name, "", item.Length, reason);
        }
        // Leftovers first, then orphan sidecars.
        foreach (var item in sidecars)
        {
            var baseName = Path.GetFileNameWithoutExtension(item.Name); // photo.jpg for "photo.jpg.xmp", else photo.xmp's "photo"
            var dir = item.DirectoryName ?? "";
            // For "photo.jpg.xmp" the base is "photo.jpg", matched through the stripped "photo".
            // For "photo.xmp" it is "photo". Any file named photo.* in that folder keeps the
            // sidecar. File.Exists also catches files the enumeration skipped.
            if (known.Contains(Path.Combine(dir, baseName)) || known.Contains(Path.Combine(dir, Path.GetFileNameWithoutExtension(baseName)))
                || File.Exists(Path.Combine(dir, baseName)))
            {
                continue;
            }
            yield return new CleanupItem(CleanupKind.Leftover, ItemPath(item, rootPath, top), item.Name, "", item.Length, "Editing notes for a photo that's gone");
        }
    }

    /// <summary>Moves the ticked items to Recently deleted, returns what happened.</summary>
    public DeleteOutcome Delete(IReadOnlyList<CleanupItem> items,
        Action<int, int, string>? progress = null, CancellationToken ct = default)
    {
        ViewerScope.OwnerOnly("delete files");
        // Files with a catalog entry go through the deleter; the rest are handled by path below.
        var outcome = deleter.Delete(items.Where(i => i.File != null).Select(i => i.File!), progress, ct);
        var done = outcome.Deleted;
        var freed = outcome.Freed;
        var problems = outcome.Problems.ToList();
        var unknown = items.Where(i => i.File == null).ToList();
        // Progress numbering carries on from where the catalog pass stopped.
        var at = done;
        foreach (var item in unknown)
        {
            if (ct.IsCancellationRequested) break;
            progress?.Invoke(at++, items.Count, item.Name);
            // A file outside every non-reserved library, or under a reserved path, is refused
            // rather than discarded.
            var root = roots.Roots.Values.FirstOrDefault(r => r.Kind != LibraryKind.Reserved && IsInside(r.Path, item.Path));
            if (root == null || roots.IsReservedPath(item.Path)) { problems.Add($"{item.Name}: not in a library"); continue; }
            // It counts as done but adds nothing to the freed total.
            if (!File.Exists(item.Path)) { done++; continue; } // already gone - same outcome
            if (!deleter.CanDiscard(item.Path)) { problems.Add($"{item.Name}: this drive can't keep deleted files"); continue; }
            var failure = deleter.Discard(item.Path, root, null);
            if (failure != null) { problems.Add($"{item.Name}: {failure}"); continue; }
            done++;
            freed += item.Size;
        }

        // The count covers only this loop, including files that were already gone.
        if (done > outcome.Deleted) log.Info($"Clean up moved {done - outcome.Deleted} leftover file(s) to Recently deleted.");
        return new DeleteOutcome(done, problems, freed, ct.IsCancellationRequested);
    }

    // ---------- screenshots and blurry photos ----------

    [GeneratedRegex("(screen ?shot|screen_shot|screencap|screen capture|capture d.?.cran|bildschirmfoto|captura de pantalla|schermata)", RegexOptions.IgnoreCase)]
    private static partial Regex ScreenshotName();

    /// <summary>A photo is a screen capture when its name says so, or when it sits in a folder called Screenshots or Screen Shots (phones name their captures "IMG_0123.PNG" inside it).</summary>
    public static bool IsScreenshot(MediaFile f)
    {
        if (f.Kind != MediaKind.Photo) return false;
        return ScreenshotName().IsMatch(f.FileName)
            || f.RelativeFolder.Split(Path.DirectorySeparatorChar).Any(p => p.Equals("Screenshots", StringComparison.OrdinalIgnoreCase)
                                                   || p.Equals("Screen Shots", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Screen captures of this library. Folder match, not just the word "screenshot" in the name: phones call theirs IMG_0123.PNG.</summary>
    private static IEnumerable<CleanupItem> Screenshots(IReadOnlyList<MediaFile> files, Func<MediaFile, string?> fullPath, Func<MediaFile, string?> location)
        => files.Where(IsScreenshot).Select(f =>
        {
            var path = fullPath(f);
            return path == null ? null : new CleanupItem(CleanupKind.Screenshot, path, f.FileName, location(f), f.Size, "Screenshot", f);
        }).OfType<CleanupItem>();

    /// <summary>Photos on online libraries the blur check (and the capture dates it reads) hasn't measured yet: new ones and
    /// ones changed since. The background helper runs <see cref="Find"/> for them.</summary>
    public int Unmeasured()
    {
        var known = catalog.GetSharpness();
        // These are the same filters Find applies before its blur pass: size above zero, a library
        // that is not reserved, and that library online.
        return catalog.QueryMedia(new CatalogDb.MediaQuery { Kind = MediaKind.Photo, IncludeMissing = false }).Count(f => f.Size > 0
            && !known.ContainsKey(f.Id) && roots.Get(f.RootId) is { Kind: not LibraryKind.Reserved } r && roots.IsOnline(r.Id));
    }

    /// <summary>Photos whose sharpness is known and below the line, screenshots excluded. Stored scores win: a photo is only decoded when it's never been measured; the rest re-use what was learned.</summary>
    private List<CleanupItem> Blurry(IReadOnlyList<MediaFile> photos, Func<MediaFile, string?> fullPath, Action<string>? progress, CancellationToken ct)
    {
        var known = catalog.GetSharpness();
        // A stored null score (undecodable) still counts as known, so that file is not decoded
        // again.
        var pending = photos.Where(f => !known.ContainsKey(f.Id)).ToList();
        var done = 0;
        foreach (var f in pending)
        {
            ct.ThrowIfCancellationRequested();
            // Progress is reported for the 1st, 26th, 51st… photo.
            if (++done % 25 == 1) progress?.Invoke($"Checking photos for blur: {done:N0} of {pending.Count:N0}");
            var path = fullPath(f);
            if (path == null) continue;
            double? score = null;
            int? w = null, h = null;
            try
            {
                var img = images.DecodeRgbAsync(() => File.OpenRead(path), 512, f.Extension).GetAwaiter().GetResult();
                if (img != null) { score = Sharpness(img); w = img.Width; h = img.Height; }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException)
            {
                // Undecodable (truncated, exotic codec): saved without a score.
            }
            // The result is saved even without a score, along with the capture date read in the
            // same pass.
            catalog.SaveSharpness(f.Id, f.Size, f.ModifiedUtc, score, w, h, Prinotor.Core.Organize.FileMover.ExifTaken(path));
            known[f.Id] = score;
        }

        return photos
            .Where(f => known.GetValueOrDefault(f.Id) is >= 0 and < BlurryBelow && !IsScreenshot(f))
            .Select(f =>
            {
                var path = fullPath(f);
                if (path == null) return null;
                // The score is non-null here, because the filter above required it to be at least
                // 0.
                return new CleanupItem(CleanupKind.Blurry, path, f.FileName, roots.Location(f), f.Size, $"Looks blurry (sharpness {known[f.Id]:0})", f);
            }).OfType<CleanupItem>().ToList();
    }

    /// <summary>Variance of the Laplacian over the photo's luma, or -1 for images too small or too flat to judge.</summary>
    internal static double Sharpness(RgbImage img)
    {
        var w = img.Width;
        var h = img.Height;
        // The 16-pixel minimum also guarantees at least 14×14 interior pixels, so the division by
        // edges below is never by zero.
        if (w < 16 || h < 16) return -1;

        // Bytes per pixel, at least 3 (RGB).
        var step = Math.Max(3, img.Stride / Math.Max(1, w));
        var g = new float[w * h];
        double sum = 0, sum2 = 0;
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            var i = y * img.Stride + x * step;
            var v = (img.Pixels[i] + img.Pixels[i + 1] * 2f + img.Pixels[i + 2]) / 4f; // luma (green weighted double)
            g[y * w + x] = v;
            sum += v;
            sum2 += v * v;
        }
        var n = (double)w * h;
        double mean = sum / n;
        // Floating-point rounding can push this slightly below zero.
        var variance = sum2 / n - mean * mean;
        if (variance < 0) variance = 0;

        // A flat image (lens cap, featureless sky) is nothing to judge either way.
        if (variance < 18d * 18d) return -1;

        // Discrete Laplacian: sharp edges give a wide spread, soft focus a narrow one.
        double edgeSum = 0;
        double edgeSquares = 0;
        var edges = 0;
        // Border pixels are skipped because they lack a neighbour on one side.
        for (var y = 1; y < h - 1; y++)
        for (var x = 1; x < w - 1; x++)
        {
            var i = y * w + x;
            var iLeft = i - 1;
            var iRight = i + 1;
            var iAbove = i - w;
            var iBelow = i + w;
            double gradient = g[iLeft] + g[iRight] + g[iAbove] + g[iBelow] - 4f * g[i];
            edgeSum += gradient;
            edgeSquares += gradient * gradient;
            edges++;
        }
        var meanEdge = edgeSum / edges;
        return edgeSquares / edges - meanEdge * meanEdge;
    }

    private static bool IsInside(string root, string path)
    {
        // A path that can't be normalised counts as outside, so its delete is refused.
        try { return RootPolicy.IsWithin(RootPolicy.Normalize(root), RootPolicy.Normalize(path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException) { return false; }
    }
}

/// <summary>The groups the clean-up shows, in the order it shows them.</summary>
public enum CleanupKind { Empty, Leftover, Screenshot, Blurry }

/// <summary>One file the clean-up found: what kind, where it is, how big and why it's listed.
/// <paramref name="File"/> is its catalog entry, or null for a file the catalog doesn't hold.</summary>
public sealed record CleanupItem(CleanupKind Kind, string Path, string Name, string? Location, long Size, string Why, MediaFile? File = null);
