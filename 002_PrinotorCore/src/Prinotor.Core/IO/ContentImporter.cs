using Prinotor.Core.Model;
using Prinotor.Core.Policy;

namespace Prinotor.Core.IO;

/// <summary>One file to copy into a library: its name, size and time, how to open it, and the folder under the
/// destination it goes to (null for the destination itself).</summary>
public sealed record ImportItem(string Name, long Size, DateTime? ModifiedUtc, Func<CancellationToken, Task<Stream>> Open,
    string? RelativeFolder = null);

/// <summary>What an import did: copied, already there (same name and size), and what went wrong, by file.</summary>
public sealed record ImportReport(int Added, int AlreadyThere, IReadOnlyList<string> Problems, string Destination)
{
    public string Summary =>
        $"Added {Added:N0} file(s)" + (AlreadyThere > 0 ? $", {AlreadyThere:N0} already there" : "")
        + (Problems.Count > 0 ? $", {Problems.Count:N0} not added" : "");
}

/// <summary>
/// Copies files into a library's folder: from the browser's uploads, another folder or a watched folder. Nothing
/// is ever overwritten: a file already there with the same name and size counts as there, another file with the
/// same name makes the copy "name (2).ext".
/// </summary>
public static class ContentImporter
{
    /// <summary>Whether a library of this kind takes a file of this name.</summary>
    public static bool Accepts(LibraryKind library, string fileName) =>
        !MediaTypes.IsMacMetadata(Path.GetFileName(fileName))
        && MediaTypes.Classify(Path.GetExtension(fileName)) is { } kind && MediaTypes.LibraryAccepts(library, kind);

    /// <summary>The folder the files go to: the library's folder, or a subfolder of it ("Trips\2024" or "Trips/2024").
    /// Throws when the subfolder would leave the library.</summary>
    public static string Destination(LibraryRoot root, string? subfolder) =>
        string.IsNullOrWhiteSpace(subfolder) ? RootPolicy.Normalize(root.Path) : PathGuard.ResolveDestination(root.Path, subfolder.Trim());

    /// <summary>The files in a folder (and its subfolders, when asked) that the library takes, and how many others
    /// it doesn't. Files inside a library or a reserved folder are left out, so nothing is added twice.</summary>
    public static (List<ImportItem> Items, int Other) FromFolder(string folder, bool includeSubfolders, LibraryKind library,
        IReadOnlyList<LibraryRoot> libraries, IReadOnlyList<string> reserved, bool keepStructure)
    {
        var from = RootPolicy.Normalize(folder);
        if (!Directory.Exists(from)) throw new DirectoryNotFoundException($"There's no folder \"{folder}\".");
        var taken = libraries.Select(r => r.Path).Concat(reserved).Select(RootPolicy.Normalize).ToList();
        if (taken.Any(t => RootPolicy.IsWithin(t, from)))
            throw new InvalidOperationException("That folder is already in a library or is reserved.");

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = includeSubfolders,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
        };
        var items = new List<ImportItem>();
        var other = 0;
        foreach (var file in new DirectoryInfo(from).EnumerateFiles("*", options))
        {
            if (taken.Any(t => RootPolicy.IsWithin(t, file.FullName))) continue;
            if (!Accepts(library, file.Name)) { other++; continue; }
            var relative = Path.GetRelativePath(from, file.DirectoryName!);
            var path = file.FullName;
            items.Add(new ImportItem(file.Name, file.Length, file.LastWriteTimeUtc,
                _ => Task.FromResult<Stream>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20,
                    FileOptions.SequentialScan)),
                keepStructure && relative != "." ? relative : null));
        }
        return (items, other);
    }

    /// <summary>Copies the items into <paramref name="destination"/>, reporting (index, count, bytes done, bytes in all,
    /// name) before each file.</summary>
    public static async Task<ImportReport> ImportAsync(IReadOnlyList<ImportItem> items, string destination, LibraryKind library,
        Action<int, int, long, long, string>? progress, CancellationToken ct)
    {
        int added = 0, already = 0;
        long done = 0, all = items.Sum(i => i.Size);
        var problems = new List<string>();
        for (var i = 0; i < items.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var item = items[i];
            progress?.Invoke(i, items.Count, done, all, item.Name);
            done += item.Size;
            if (!Accepts(library, item.Name)) { problems.Add($"{item.Name}: this library doesn't take that kind of file"); continue; }
            try
            {
                var folder = item.RelativeFolder is { Length: > 0 } sub ? PathGuard.ResolveDestination(destination, sub) : destination;
                Directory.CreateDirectory(folder);
                var name = PathGuard.SafeSegment(Path.GetFileName(item.Name));
                var target = Path.Combine(folder, name);
                for (var n = 2; File.Exists(target); n++)
                {
                    if (new FileInfo(target).Length == item.Size) { target = null; break; }
                    target = Path.Combine(folder, SafeCopy.WithSuffix(name, n));
                }
                if (target is null) { already++; continue; }

                var part = target + ".part";
                try
                {
                    await using (var source = await item.Open(ct))
                    await using (var copy = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20))
                        await source.CopyToAsync(copy, ct);
                    if (item.ModifiedUtc is { } time) File.SetLastWriteTimeUtc(part, time);
                    File.Move(part, target);
                }
                catch
                {
                    try { File.Delete(part); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
                    throw;
                }
                added++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problems.Add($"{item.Name}: {ex.Message}");
            }
        }
        return new ImportReport(added, already, problems, destination);
    }
}
