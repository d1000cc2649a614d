using System.Diagnostics;
using System.Text.RegularExpressions;
using MetadataExtractor.Formats.Exif;
using Prinotor.Core.Catalog;
using Prinotor.Core.IO;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;

namespace Prinotor.Core.Organize;

/// <summary>
/// Moves catalogued files into another folder of a library (or in from another library) and back again, and
/// keeps the catalog in step. Nothing is overwritten: a name already taken at the target gets a number.
/// Every path goes through <see cref="PathGuard"/>, so nothing leaves its library.
/// </summary>
public static partial class FileMover
{
    /// <summary>Files that travel with the photo or video of the same name ("IMG_1.xmp" or "IMG_1.jpg.xmp").</summary>
    private static readonly string[] SidecarExtensions = [".xmp", ".aae", ".thm", ".srt"];

    /// <summary>The full path of a folder inside a library; "" is the library's own folder.</summary>
    public static string ResolveFolder(string rootPath, string folder) => PathGuard.Resolve(rootPath, folder ?? "");

    /// <summary>
    /// The library's folders on disk, relative to it, walked breadth first until <paramref name="max"/> are found
    /// or <paramref name="timeout"/> has passed. Hidden ("."), linked and reserved folders are left out.
    /// </summary>
    public static IReadOnlyList<string> Folders(string rootPath, Func<string, bool> isReserved, int max, TimeSpan timeout)
    {
        var root = RootPolicy.Normalize(rootPath);
        var found = new List<string>();
        var clock = Stopwatch.StartNew();
        var queue = new Queue<string>([root]);
        while (queue.Count > 0 && found.Count < max && clock.Elapsed < timeout)
        {
            List<DirectoryInfo> subs;
            try { subs = new DirectoryInfo(queue.Dequeue()).EnumerateDirectories().ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            foreach (var d in subs)
            {
                if (d.Name.StartsWith('.') || d.Attributes.HasFlag(FileAttributes.ReparsePoint) || isReserved(d.FullName)) continue;
                found.Add(Path.GetRelativePath(root, d.FullName));
                queue.Enqueue(d.FullName);
                if (found.Count >= max) break;
            }
        }
        return found.Order(StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Moves files into <paramref name="targetFolder"/> of <paramref name="root"/>, making the folder when it isn't
    /// there. The files come from <paramref name="from"/> when given, otherwise from the same library. A file already
    /// in the folder counts as already there; one that can't move is a problem, and the rest still move.
    /// </summary>
    public static MoveOutcome Move(LibraryRoot root, IEnumerable<MediaFile> files, string targetFolder, CatalogDb catalog,
        Func<string, bool> isReserved, LibraryRoot? from = null)
    {
        var source = from ?? root;
        string rootFull, target;
        List<string> created;
        try
        {
            rootFull = RootPolicy.Normalize(root.Path);
            target = ResolveFolder(root.Path, targetFolder);
            if (isReserved(target)) return new([], ["That folder is reserved."]);
            created = MakeFolder(rootFull, target);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new([], [e.Message]);
        }

        var moved = new List<MovedFile>();
        var problems = new List<string>();
        var already = 0;
        foreach (var f in files)
        {
            try
            {
                if (f.RootId != source.Id) { problems.Add($"{f.FileName}: it isn't in that library."); continue; }
                var src = PathGuard.Resolve(source.Path, f.RelativePath);
                var dst = Path.Combine(target, Path.GetFileName(f.FileName));
                if (string.Equals(src, dst, RootPolicy.PathComparison)) { already++; continue; }
                if (!File.Exists(src)) { problems.Add($"{f.FileName}: it isn't there any more."); continue; }
                dst = FreeName(dst);
                File.Move(src, dst);
                var sidecars = MoveSidecars(src, dst, RootPolicy.Normalize(source.Path), rootFull);
                var toRel = Path.GetRelativePath(rootFull, dst);
                catalog.MoveMedia(f.Id, toRel, Path.GetFileName(dst), from is null ? null : root.Id);
                moved.Add(new MovedFile(f.Id, root.Id, f.RelativePath, toRel, sidecars, from?.Id));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                problems.Add($"{f.FileName}: {e.Message}");
            }
        }
        return new(moved, problems, already, created);
    }

    /// <summary>
    /// Puts moved files back where they were, newest first, and removes the folders the move made once they are
    /// empty again. A file that isn't where the move put it, or whose old place is taken, stays, and is named in
    /// the problems returned.
    /// </summary>
    public static IReadOnlyList<string> Undo(LibraryRoot root, IReadOnlyList<MovedFile> moved, CatalogDb catalog,
        IReadOnlyList<string> created, Func<long, LibraryRoot?> rootOf)
    {
        var problems = new List<string>();
        foreach (var m in moved.Reverse())
        {
            var name = Path.GetFileName(m.FromRel.Replace('\\', Path.DirectorySeparatorChar));
            try
            {
                var origin = m.FromRootId is { } id ? rootOf(id) : root;
                if (origin is null) { problems.Add($"{name}: its library is offline."); continue; }
                var now = PathGuard.Resolve(root.Path, m.ToRel);
                var back = PathGuard.ResolveDestination(origin.Path, m.FromRel);
                if (!File.Exists(now)) { problems.Add($"{name}: it isn't where the move put it any more."); continue; }
                if (File.Exists(back)) { problems.Add($"{name}: another file has taken its old place."); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(back)!);
                File.Move(now, back);
                catalog.MoveMedia(m.MediaId, m.FromRel, name, m.FromRootId);
                foreach (var (from, to) in m.Sidecars)
                    TryMove(PathGuard.Resolve(root.Path, to), PathGuard.ResolveDestination(origin.Path, from));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                problems.Add($"{name}: {e.Message}");
            }
        }
        foreach (var rel in created.OrderByDescending(r => r.Length))
            TryRemoveEmpty(root, rel);
        return problems;
    }

    /// <summary>
    /// Removes the given folders, and then their parents, while they are empty; <paramref name="keep"/> itself and
    /// anything outside it stay. Returns how many went.
    /// </summary>
    public static int RemoveEmptiedFolders(LibraryRoot root, IEnumerable<string> folders, string keep)
    {
        var removed = 0;
        var baseDir = ResolveFolder(root.Path, keep);
        foreach (var rel in folders.OrderByDescending(r => r.Length))
        {
            try
            {
                for (var dir = ResolveFolder(root.Path, rel);
                     dir.Length > baseDir.Length && RootPolicy.IsWithin(baseDir, dir) && IsEmptyFolder(dir);
                     dir = Path.GetDirectoryName(dir)!)
                {
                    Directory.Delete(dir);
                    removed++;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    /// <summary>
    /// Where each file under <paramref name="folder"/> goes when it is organized by year: "folder\2025\Beach trip".
    /// Split, every file goes to its own year, keeping its folder names. Kept together, each folder goes whole to the
    /// year it started; loose files go to their own year. Files already in a year folder stay out of the plan.
    /// </summary>
    public static IReadOnlyList<(MediaFile File, string Target)> PlanByYears(string folder, IEnumerable<MediaFile> files,
        Func<MediaFile, DateTime> when, bool keepFoldersTogether)
    {
        var baseParts = Parts(folder);
        var under = new List<(MediaFile File, string[] Sub)>();
        foreach (var f in files)
        {
            var parts = Parts(f.RelativeFolder);
            if (parts.Length < baseParts.Length
                || !parts.Take(baseParts.Length).SequenceEqual(baseParts, StringComparer.OrdinalIgnoreCase)) continue;
            var sub = parts[baseParts.Length..];
            if (sub.Length > 0 && YearName().IsMatch(sub[0])) continue;
            under.Add((f, sub));
        }

        // A folder kept together goes to the year of its earliest file.
        var started = keepFoldersTogether
            ? under.Where(u => u.Sub.Length > 0).GroupBy(u => u.Sub[0], StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Min(u => when(u.File).Year), StringComparer.OrdinalIgnoreCase)
            : null;
        return under
            .Select(u =>
            {
                var year = started is not null && u.Sub.Length > 0 ? started[u.Sub[0]] : when(u.File).Year;
                return (u.File, Target: string.Join('\\', [.. baseParts, year.ToString("0000"), .. u.Sub]));
            })
            .OrderBy(p => p.Target, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.File.FileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>When a photo was taken, from its EXIF; otherwise when the file was last changed (local time).</summary>
    public static DateTime DateTaken(LibraryRoot root, MediaFile f)
    {
        try { return ExifTaken(PathGuard.Resolve(root.Path, f.RelativePath)) ?? f.ModifiedUtc.ToLocalTime(); }
        catch (PathGuardException) { return f.ModifiedUtc.ToLocalTime(); }
    }

    /// <summary>When a photo was taken, from its EXIF; null where it has no such date or can't be read.</summary>
    public static DateTime? ExifTaken(string path)
    {
        try { using var stream = File.OpenRead(path); return ExifTaken(stream); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The same, read from the EXIF at the start of <paramref name="stream"/>.</summary>
    public static DateTime? ExifTaken(Stream stream)
    {
        try
        {
            var exif = MetadataExtractor.ImageMetadataReader.ReadMetadata(stream).OfType<ExifSubIfdDirectory>().FirstOrDefault();
            if (exif is not null && MetadataExtractor.DirectoryExtensions.TryGetDateTime(exif, ExifDirectoryBase.TagDateTimeOriginal, out var taken))
                return taken;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or MetadataExtractor.ImageProcessingException or MetadataExtractor.MetadataException) { }
        return null;
    }

    /// <summary>Makes a folder (or a path of them, "2026/Birthday Party") inside <paramref name="parent"/>;
    /// returns it relative to the library.</summary>
    public static string CreateFolder(LibraryRoot root, string parent, string name, Func<string, bool> isReserved)
    {
        var parts = (name ?? "").Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) throw new ArgumentException("Give the folder a name.");
        var rootFull = RootPolicy.Normalize(root.Path);
        var full = ResolveFolder(root.Path, Path.Combine([parent ?? "", .. parts.Select(PathGuard.SafeSegment)]));
        if (isReserved(full)) throw new PathGuardException("That folder is reserved.");
        if (Directory.Exists(full) || File.Exists(full)) throw new IOException($"“{Path.GetFileName(full)}” is already there.");
        Directory.CreateDirectory(full);
        return Path.GetRelativePath(rootFull, full);
    }

    /// <summary>Renames a folder on disk and in the catalog; returns its new path relative to the library.</summary>
    public static string RenameFolder(LibraryRoot root, string rel, string newName, CatalogDb catalog, Func<string, bool> isReserved)
    {
        if (string.IsNullOrEmpty(rel?.Trim('\\', '/'))) throw new ArgumentException("The library's own folder can't be renamed here.");
        if (string.IsNullOrWhiteSpace(newName)) throw new ArgumentException("Give the folder a name.");
        var rootFull = RootPolicy.Normalize(root.Path);
        var from = ResolveFolder(root.Path, rel);
        if (!Directory.Exists(from)) throw new DirectoryNotFoundException("That folder isn't there any more.");
        var to = Path.Combine(Path.GetDirectoryName(from)!, PathGuard.SafeSegment(newName));
        var oldRel = Path.GetRelativePath(rootFull, from);
        if (from == to) return oldRel;
        if (isReserved(from) || isReserved(to)) throw new PathGuardException("That folder is reserved.");
        if (!string.Equals(from, to, StringComparison.OrdinalIgnoreCase) && (Directory.Exists(to) || File.Exists(to)))
            throw new IOException($"“{Path.GetFileName(to)}” is already there.");
        Directory.Move(from, to);
        var newRel = Path.GetRelativePath(rootFull, to);
        catalog.MoveFolder(root.Id, oldRel, newRel);
        return newRel;
    }

    /// <summary>Deletes a folder that holds no files; empty subfolders go with it.</summary>
    public static void DeleteEmptyFolder(LibraryRoot root, string rel)
    {
        if (string.IsNullOrEmpty(rel?.Trim('\\', '/'))) throw new ArgumentException("The library's own folder can't be deleted here.");
        var dir = ResolveFolder(root.Path, rel);
        if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("That folder isn't there any more.");
        if (Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any()) throw new IOException("That folder isn't empty.");
        Directory.Delete(dir, recursive: true);
    }

    /// <summary>Makes the folder and returns the ones that weren't there, outermost first, relative to the library.</summary>
    private static List<string> MakeFolder(string rootFull, string folder)
    {
        if (!Directory.Exists(rootFull)) throw new DirectoryNotFoundException("The library's folder isn't there.");
        var missing = new List<string>();
        for (var d = folder; d.Length > rootFull.Length && !Directory.Exists(d); d = Path.GetDirectoryName(d)!)
            missing.Insert(0, Path.GetRelativePath(rootFull, d));
        Directory.CreateDirectory(folder);
        return missing;
    }

    /// <summary>The path itself when free, otherwise "name (2).ext", "name (3).ext", …</summary>
    private static string FreeName(string path)
    {
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileName(path);
        for (var n = 2; File.Exists(path) || Directory.Exists(path); n++)
            path = Path.Combine(dir, SafeCopy.WithSuffix(name, n));
        return path;
    }

    /// <summary>Moves the sidecars of a moved file beside it, skipping any whose new place is taken; returns them
    /// relative to their libraries.</summary>
    private static List<(string From, string To)> MoveSidecars(string src, string dst, string sourceRoot, string targetRoot)
    {
        var moved = new List<(string, string)>();
        foreach (var ext in SidecarExtensions)
            foreach (var (from, to) in new[] { (Path.ChangeExtension(src, ext), Path.ChangeExtension(dst, ext)), (src + ext, dst + ext) })
                if (File.Exists(from) && TryMove(from, to))
                    moved.Add((Path.GetRelativePath(sourceRoot, from), Path.GetRelativePath(targetRoot, to)));
        return moved;
    }

    private static bool TryMove(string from, string to)
    {
        try
        {
            if (File.Exists(to)) return false;
            File.Move(from, to);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private static void TryRemoveEmpty(LibraryRoot root, string rel)
    {
        try
        {
            var dir = ResolveFolder(root.Path, rel);
            if (IsEmptyFolder(dir)) Directory.Delete(dir);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static bool IsEmptyFolder(string dir) => Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any();

    private static string[] Parts(string? rel) =>
        (rel ?? "").Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);

    [GeneratedRegex(@"^(19|20)\d\d$")]
    private static partial Regex YearName();
}
