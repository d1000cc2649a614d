using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Organize;
using Prinotor.Core.Policy;
using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>
/// Moves and organizes the files on one library.
/// Unlike the viewing services this one TOUCHES FILES, so it carries notable state: the outcome of the last run, so it can be undone.
/// </summary>
public sealed class MoveService(RootRegistry roots, CatalogDb catalog, FileLog log)
{
    /// <summary>The ids of the files a move or an undo just put somewhere else.</summary>
    public event Action<IReadOnlyCollection<long>>? Moved;

    /// <summary>What the last move put where, so <see cref="Undo"/> can reverse it. Guarded by _gate.</summary>
    private (long RootId, IReadOnlyList<MovedFile> Moved, IReadOnlyList<string> Created)? _last;
    private readonly object _gate = new();

    public IEnumerable<LibraryRoot> Libraries => roots.Roots.Values.Where(r => r.Kind != LibraryKind.Reserved);

    /// <summary>
    /// A lifted comparison: with no last move, null &gt; 0 is false, so CanUndo is false.
    /// </summary>
    public bool CanUndo { get { lock (_gate) return _last?.Moved.Count > 0; } }
    public int UndoCount { get { lock (_gate) return _last?.Moved.Count ?? 0; } }

    /// <summary>
    /// Every folder of the library, including new ones, so a move can drop straight into a just-made folder.
    /// The saved list is used when it holds anything; otherwise the disk is walked,
    /// bounded by both a time ceiling and a count cap so a massive or node_modules-ridden library can't hang the drag-and-drop picker.
    /// Hidden and reserved folders are left out.
    /// </summary>
    public IReadOnlyList<string> Folders(long rootId)
    {
        var root = Root(rootId);
        if (root is null) return [];
        var saved = catalog.GetFolders(rootId);
        // The walk stops at 5000 folders or 3 seconds, whichever comes first.
        if (saved.Count == 0) return FileMover.Folders(root.Path, roots.IsReservedPath, 5000, TimeSpan.FromSeconds(3));
        // The empty path (the library itself) is skipped, as is any path with a segment starting
        // with '.'. For example "Trips\.cache\x" is left out.
        return saved.Keys.Where(p => p.Length > 0 && !p.Split('\\').Any(part => part.StartsWith('.')) && !roots.IsReservedPath(Path.Combine(root.Path, p))).Order(StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Saved folders that are no longer on disk (deleted or moved outside Prinotor) are dropped, so one wrong step doesn't leave dead rows forever.
    /// Runs only after a folder action the user chose, so it never races a scan.
    /// </summary>
    private void ForgetGone(LibraryRoot root, IEnumerable<string> rels)
    {
        // An empty path is the library itself and is never forgotten. Case-insensitive
        // de-duplication checks "Photos" and "photos" once.
        foreach (var rel in rels.Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
            if (!Directory.Exists(Path.Combine(root.Path, rel))) catalog.RemoveFolderTree(root.Id, rel);
    }

    /// <summary>Each relative path together with every one of its ancestor paths.</summary>
    private static IEnumerable<string> WithParents(IEnumerable<string> rels) =>
        rels.SelectMany(r => Enumerable.Range(0, r.Count(c => c == '\\') + 1).Select(i => string.Join('\\', r.Split('\\')[..(i + 1)]))).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Moves files into another folder of the library, optionally from another online library.
    /// A newly made folder is saved right away, and the result takes the place of the last one, so it can be undone.
    /// </summary>
    public MoveOutcome Move(long rootId, IEnumerable<MediaFile> files, string targetFolder, long? fromRootId = null)
    {
        ViewerScope.DenyKids("move files");
        var root = Root(rootId);
        if (root is null) return new([], ["That library is offline or gone."]);
        // When the files come from another library, that library must be online too.
        LibraryRoot? from = null;
        // The assignment inside the condition sets from only for a different library. A fromRootId
        // equal to rootId counts as a move inside one library, and from stays null.
        if (fromRootId is { } f && f != rootId && (from = Root(f)) is null) return new([], ["That library is offline or gone."]);

        MoveOutcome result;
        lock (_gate)
        {
            // The lock is held across the move itself, so _last always describes the latest
            // finished move and an Undo can't interleave with it.
            result = FileMover.Move(root, files, targetFolder, catalog, roots.IsReservedPath, from);
            // A newly made folder is saved on the spot, so the folder list knows it before the next scan.
            catalog.AddFolders(rootId, result.Created ?? []);
            // A move that moved nothing keeps the previous undo.
            if (result.Moved.Count > 0) _last = (rootId, result.Moved, result.Created ?? []);
        }
        // The event is raised after the lock is released, so a handler on another thread that
        // reads CanUndo isn't held up.
        if (result.Moved.Count > 0)
        {
            log.Info($"Organize: moved {result.Moved.Count} file(s), {result.Problems.Count} not moved.");
            Moved?.Invoke(result.Moved.Select(m => m.MediaId).ToList());
        }
        return result;
    }

    /// <summary>
    /// Organizes under a folder by YEAR: one plan for every photo and video under it.
    /// A file's date comes from the known map when it's there, otherwise it is read once and kept for the rest of the plan.
    /// The plan shows every future folder, so nothing moves until it runs.
    /// </summary>
    public IReadOnlyList<(MediaFile File, string Target)> PlanByYears(long rootId, string folder, IEnumerable<MediaFile> files, IReadOnlyDictionary<long, DateTime> known, bool keepFoldersTogether)
    {
        var root = Root(rootId);
        if (root is null) return [];
        var dates = new Dictionary<long, DateTime>();
        // Memoized per file id, so PlanByYears can ask repeatedly while the disk is read at most
        // once per file. A date in known always wins over the disk.
        DateTime When(MediaFile f) => dates.TryGetValue(f.Id, out var d) ? d : dates[f.Id] = known.TryGetValue(f.Id, out var k) ? k : FileMover.DateTaken(root, f);
        return FileMover.PlanByYears(folder, files, When, keepFoldersTogether);
    }

    /// <summary>Runs a plan from <see cref="PlanByYears"/>, grouping by target.</summary>
    public MoveOutcome ApplyYears(long rootId, string folder, IReadOnlyList<(MediaFile File, string Target)> plan)
    {
        ViewerScope.DenyKids("move files");
        var root = Root(rootId);
        if (root is null) return new([], ["That library is offline or gone."]);
        var moved = new List<MovedFile>();
        var problems = new List<string>();
        var already = 0;
        var created = new List<string>();
        lock (_gate)
        {
            // Targets that differ only in case become a single move.
            foreach (var part in plan.GroupBy(p => p.Target, StringComparer.OrdinalIgnoreCase))
            {
                var outcome = FileMover.Move(root, part.Select(p => p.File), part.Key, catalog, roots.IsReservedPath);
                moved.AddRange(outcome.Moved);
                problems.AddRange(outcome.Problems);
                already += outcome.AlreadyThere;
                created.AddRange(outcome.Created ?? []);
            }
            catalog.AddFolders(rootId, created);
            var touched = plan.Select(p => p.File.RelativeFolder).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            FileMover.RemoveEmptiedFolders(root, touched, folder);
            // Deepest first, so each child row is checked before its parent.
            ForgetGone(root, WithParents(touched).OrderByDescending(p => p.Length));
            // All target groups become one undo step.
            if (moved.Count > 0) _last = (rootId, moved, created);
        }
        if (moved.Count > 0)
        {
            log.Info($"Organize: organized {moved.Count} file(s) by years, {problems.Count} not moved.");
            Moved?.Invoke(moved.Select(m => m.MediaId).ToList());
        }
        else Moved?.Invoke([]);
        return new(moved, problems, already);
    }

    /// <summary>
    /// Puts the last move back where it was. Fails cleanly if anything has taken those files since - a rescan, another move - rather than guessing.
    /// </summary>
    public string Undo()
    {
        ViewerScope.DenyKids("undo moves");
        (long RootId, IReadOnlyList<MovedFile> Moved, IReadOnlyList<string> Created) last;
        lock (_gate)
        {
            // The last move is taken and cleared under the lock so two Undo calls can't both
            // reverse it. The slow file work then runs outside the lock.
            if (_last is not { } current) return "Nothing to undo.";
            last = current;
            _last = null;
        }
        var originRoot = Root(last.RootId);
        if (originRoot is null)
        {
            // ??= puts it back only if no newer move was recorded while the library was checked,
            // so a newer undo is never overwritten.
            lock (_gate) _last ??= last;
            return "That library is offline, so the move can't be undone right now.";
        }
        // Root is passed on so files from another library are found with the same offline rule.
        var problems = FileMover.Undo(originRoot, last.Moved, catalog, last.Created, Root);
        ForgetGone(originRoot, last.Created);
        // Source folders go back into the list of the library each file came from, with their
        // ancestors. For example "a\b" adds "a" and "a\b". Files at the library's top level add
        // nothing.
        foreach (var group in last.Moved.GroupBy(m => m.FromRootId ?? m.RootId))
            catalog.AddFolders(group.Key, WithParents(group.Select(m => Path.GetDirectoryName(m.FromRel) ?? "").Where(f => f.Length > 0)));
        // Undo has no "move done" event of its own, so the same one says "act now" to the page.
        Moved?.Invoke(last.Moved.Select(m => m.MediaId).ToList());
        // For example, 10 moved with 2 problems gives "Put 8 file(s) back. 2 couldn't go back:
        // ...". At most two problems are quoted.
        var back = last.Moved.Count - problems.Count;
        return problems.Count == 0 ? $"Put {back} file(s) back." : $"Put {back} file(s) back. {problems.Count} couldn't go back: {string.Join("; ", problems.Take(2))}";
    }

    /// <summary>Makes a folder at the level the user was looking at, and saves it so the folder list already knows it.</summary>
    public string CreateFolder(long rootId, string parent, string name)
    {
        ViewerScope.DenyKids("make folders");
        var root = Root(rootId) ?? throw new ArgumentException("That library is offline.");
        var rel = Wrap(() => FileMover.CreateFolder(root, parent, name, roots.IsReservedPath));
        // Ancestors are saved too, so a nested name also creates rows for the folders above it.
        catalog.AddFolders(rootId, WithParents([rel]));
        Moved?.Invoke([]);
        return rel;
    }

    /// <summary>Renames a folder; after that the last move can no longer be undone.</summary>
    public string RenameFolder(long rootId, string rel, string newName)
    {
        ViewerScope.DenyKids("rename folders");
        var root = Root(rootId) ?? throw new ArgumentException("That library is offline.");
        string renamed;
        // _last is cleared only when the rename succeeds; a failing rename throws first and the
        // undo stays possible. After a rename, the recorded paths no longer match the disk.
        lock (_gate) { renamed = Wrap(() => FileMover.RenameFolder(root, rel, newName, catalog, roots.IsReservedPath)); _last = null; }
        Moved?.Invoke([]);
        return renamed;
    }

    /// <summary>Deletes a folder, and forgets it and every subfolder that folder took with it in the list.</summary>
    public void DeleteFolder(long rootId, string rel)
    {
        // Stricter than the other actions: only the owner may delete.
        ViewerScope.OwnerOnly("delete folders");
        var root = Root(rootId) ?? throw new ArgumentException("That library is offline.");
        // Wrap takes a Func<string>, so the path is returned only to fit it.
        Wrap(() => { FileMover.DeleteEmptyFolder(root, rel); return rel; });
        // The folder and its subtree are forgotten only if it is really gone from disk.
        ForgetGone(root, [rel]);
        Moved?.Invoke([]);
    }

    /// <summary>
    /// Opens a library root by id for the ACTION, or null when it's unknown, an in-place library, or offline - a root object still in memory doesn't mean its drive is there.
    /// </summary>
    private LibraryRoot? Root(long id)
    {
        var root = roots.Get(id);
        // Reserved libraries are refused here as well as offline ones.
        return root is null || root.Kind == LibraryKind.Reserved || !roots.IsOnline(id) ? null : root;
    }

    /// <summary>When Windows says no (disk full, read-only, in use), Prinotor says why instead of that taking the screen down.</summary>
    private static string Wrap(Func<string> action)
    {
        // Only these failures become ArgumentException messages; any other exception passes
        // through unchanged.
        try { return action(); }
        catch (PathGuardException ex) { throw new ArgumentException(ex.Message); }
        catch (UnauthorizedAccessException) { throw new ArgumentException("Windows didn't allow that here."); }
        catch (IOException ex) { throw new ArgumentException(ex.Message); }
    }
}
