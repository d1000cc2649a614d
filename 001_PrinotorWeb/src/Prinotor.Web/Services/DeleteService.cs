using System.IO;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Organize;
using Prinotor.Core.Policy;
using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>What came of a delete — what went and what didn't.</summary>
public sealed record DeleteOutcome(
    int Deleted,
    IReadOnlyList<string> Problems,
    long Freed = 0,
    bool Cancelled = false)
{
    /// <summary>
    /// Only the first three problems are listed. With five, the text joins three of them with "; "
    /// and ends with "…".
    /// </summary>
    public string Summary => Problems.Count switch
    {
        0 => $"Moved {Deleted} file(s) to Recently deleted. Restore them from Settings › Recently deleted.",
        _ => $"Moved {Deleted} file(s) to Recently deleted. {Problems.Count} not deleted: " +
             $"{string.Join("; ", Problems.Take(3))}{(Problems.Count > 3 ? "…" : "")}"
    };
}

/// <summary>
/// Delete from the web UI (owner only). Removes the file from disk and the catalogue.
/// Users can't remove the library root.
///
/// Sends each file through Recently deleted when there is one, otherwise to the recycle bin.
/// A drive that can't hold deleted files — a network share, or anything but a fixed disk —
/// says so instead.
/// </summary>
public sealed class DeleteService(RootRegistry roots, CatalogDb catalog, FileLog log, RecentlyDeleted? holding = null)
{
    // Stands in for the real delete. Set only from a test, so a test never sends a file anywhere real.
    internal Func<string, string?>? SendToRecycleBin { get; set; }

    /// <summary>Whether <see cref="Discard"/> would be able to put this file somewhere restorable.</summary>
    public bool CanDiscard(string path)
    {
        // A test hook, or having no Recently deleted, falls back to the fixed-drive check. That
        // way a test sees the same refusals as the real recycle-bin route.
        if (SendToRecycleBin is not null || holding is null) return HasRecycleBin(path);
        return holding.CanHold(path);
    }

    /// <summary>Null on success, otherwise what went wrong.</summary>
    public string? Discard(string path, LibraryRoot? root = null, IReadOnlyList<MediaFile>? files = null)
        => SendToRecycleBin is not null ? SendToRecycleBin(path)
         : holding is not null ? holding.Hold(path, root, files)
         : RecycleBin.Send(path);

    /// <summary>Whatever has been deleted, so anything still open on it can read as gone.</summary>
    public event Action<IReadOnlyCollection<long>>? Deleted;

    // Raises Deleted for ids that went some other way.
    internal void Gone(IReadOnlyCollection<long> ids)
    {
        // An empty batch raises nothing, so listeners never get an empty id set.
        if (ids.Count > 0) Deleted?.Invoke(ids);
    }

    /// <param name="progress">Called before each file with how many are done, how many there are, and the file's name.</param>
    /// <param name="ct">Cancels at the next file. Whatever has already gone stays gone, and everything else is left alone.</param>
    public DeleteOutcome Delete(
        IEnumerable<MediaFile> files,
        Action<int, int, string>? progress = null,
        CancellationToken ct = default)
    {
        ViewerScope.OwnerOnly("delete files");

        var deleted = new List<long>();
        var problems = new List<string>();
        long freed = 0;
        bool cancelled = false;

        // Duplicate ids are handled once, so a file can't be counted or added to Freed twice.
        var list = files.DistinctBy(f => f.Id).ToList();
        for (int i = 0; i < list.Count; i++)
        {
            // Breaking rather than returning still lets files already discarded be removed from
            // the catalogue below.
            if (ct.IsCancellationRequested) { cancelled = true; break; }

            var f = list[i];
            // The index is the number done before this file, so the first call reports 0.
            progress?.Invoke(i, list.Count, f.FileName);

            var root = roots.Get(f.RootId);
            // A Reserved library is reported the same way as one that no longer exists.
            if (root is null || root.Kind == LibraryKind.Reserved)
            {
                problems.Add(f.FileName + ": not in a library");
                continue;
            }
            if (!roots.IsOnline(f.RootId))
            {
                problems.Add(f.FileName + ": its drive is offline");
                continue;
            }

            var path = roots.TryResolve(f, out var why);
            if (path is null)
            {
                // Already gone from disk: just drop the row so it stops showing.
                if (f.IsMissing || !File.Exists(Path.Combine(root.Path, f.RelativePath)))
                    deleted.Add(f.Id);
                else problems.Add(f.FileName + ": " + why);
                // A file already gone counts as deleted but adds nothing to Freed.
                continue;
            }

            // Files in a reserved folder are never deleted from here.
            if (roots.IsReservedPath(path))
            {
                problems.Add(f.FileName + ": in a reserved folder");
                continue;
            }

            // Checked before trying, so the problem says why.
            if (!CanDiscard(path))
            {
                problems.Add(f.FileName + ": this drive can't keep deleted files, so delete" +
                    " it in File Explorer if you're sure");
                continue;
            }

            // Passes just this file, so the holding area records only what belongs to this path.
            var err = Discard(path, root, [f]);
            if (err is not null) problems.Add(f.FileName + ": " + err);
            else { deleted.Add(f.Id); freed += f.Size; }
        }

        // Catalogue rows are removed once, after the loop, and only for files that actually went.
        // Deleted is raised after the rows are gone.
        if (deleted.Count > 0)
        {
            catalog.RemoveMedia(deleted);
            log.Info($"Moved {deleted.Count} file(s) to Recently deleted.");
            Deleted?.Invoke(deleted);
        }
        return new DeleteOutcome(deleted.Count, problems, freed, cancelled);
    }

    public int DeleteFolder(long rootId, string relFolder)
    {
        ViewerScope.OwnerOnly("delete folders");
        // An empty relFolder would resolve to the library root itself.
        if (string.IsNullOrEmpty(relFolder)) throw new ArgumentException("The library's own folder can't be deleted here.");
        var root = roots.Get(rootId) ?? throw new ArgumentException("That library is gone.");
        if (root.Kind == LibraryKind.Reserved) throw new ArgumentException("That library is gone.");
        if (!roots.IsOnline(rootId)) throw new ArgumentException("Its drive is offline.");

        string path;
        // The guard's exception becomes an ArgumentException, so callers only need to handle one
        // exception type.
        try { path = FileMover.ResolveFolder(root.Path, relFolder); }
        catch (PathGuardException ex) { throw new ArgumentException(ex.Message); }
        if (!Directory.Exists(path)) throw new ArgumentException("That folder isn't there any more.");
        if (roots.IsReservedPath(path)) throw new ArgumentException("That folder is reserved.");
        if (!CanDiscard(path)) throw new ArgumentException("This drive can't keep deleted files, so delete the folder" +
            " in File Explorer if you're sure.");

        // The trailing separator stops a prefix match on a sibling folder. "Shows" and "Shows\"
        // both become "Shows\", which won't match "Shows2\a.mkv".
        var prefix = relFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The files are gathered before the move, because Discard needs them and the catalogue
        // rows still describe them at this point.
        var targets = catalog.QueryMedia(new CatalogDb.MediaQuery { RootId = rootId })
            .Where(f => f.RelativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var ids = targets.Select(f => f.Id).ToList();

        // One move for the whole folder, passing along the catalogued files inside it.
        var err = Discard(path, root, targets);
        // On failure nothing is removed from the catalogue.
        if (err is not null) throw new ArgumentException("Couldn't delete it: " + err);

        if (ids.Count > 0)
        {
            catalog.RemoveMedia(ids);
            Deleted?.Invoke(ids);
        }
        // This is logged even when the folder held no catalogued files.
        log.Info($"Moved a folder with {ids.Count} file(s) to Recently deleted.");
        return ids.Count;
    }

    /// <summary>True when the path is on a fixed local drive, so sending it to Recycle Bin will land somewhere.</summary>
    internal static bool HasRecycleBin(string path)
    {
        try
        {
            // GetFullPath lets relative paths resolve to a drive root, such as "C:\", before the
            // drive is inspected.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root)) return false;
            if (root.StartsWith(@"\\", StringComparison.Ordinal)) return false;   // UNC share — no recycle bin there
            var drive = new DriveInfo(root);
            return drive.DriveType == DriveType.Fixed;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException) { return false; }
    }
}

/// <summary>Sends files/folders to the recycle bin via SHFileOperation interop.</summary>
internal static class RecycleBin
{
    private const uint FO_DELETE = 0x3;
    /// <summary>
    /// FOF_ALLOWUNDO is what sends the item to the Recycle Bin instead of deleting it. The other
    /// flags keep the shell from showing any dialog or progress.
    /// </summary>
    private const ushort FOF_SILENT = 0x0004, FOF_NOCONFIRMATION = 0x0010, FOF_ALLOWUNDO = 0x0040, FOF_NOERRORUI = 0x0400;

    /// <returns>null on success, otherwise a short error message.</returns>
    public static string? Send(string path)
    {
        // Checked first, so a missing path reads "not found" instead of a shell error code.
        if (!File.Exists(path) && !Directory.Exists(path)) return "not found";

        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = path + "\0\0",   // double-terminated wide string list
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI,
        };
        var result = SHFileOperation(ref op);
        // A zero result alone isn't trusted: the path must also be gone from disk for this to
        // count as success.
        return result switch
        {
            0 => op.fAnyOperationsAborted ? "cancelled"
                 : (!File.Exists(path) && !Directory.Exists(path) ? null : "it couldn't be moved"),
            32 or 120 => "the file is open in another program",
            _ => $"Windows error {result}",
        };
    }

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    /// <summary>
    /// Sequential layout with Unicode strings: the field order must match the native structure
    /// exactly.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string pFrom;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string? pTo;
        public ushort fFlags;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string? lpszProgressTitle;
    }
}
