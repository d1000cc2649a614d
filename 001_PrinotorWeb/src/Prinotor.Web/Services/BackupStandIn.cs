using System.Globalization;
using Prinotor.Core.Backup;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

/// <summary>
/// Shows a library from its backup copy while its own drive is away or broken, and from its own drive
/// again once it's back. The library is pointed at the copy's folder on a connected backup disk, so its
/// tags, people, notes and playlists stay as they are; its own folder is kept in the settings until it
/// switches back. While a library is on its copy, backups leave it alone.
/// </summary>
public sealed class BackupStandIn(CatalogDb catalog, MultiDiskBackup sets, RootRegistry roots)
{
    /// <summary>One backup disk's copy of a library: which disk, where its copy is while it's plugged in,
    /// and how many of the library's backed-up files it holds of all the set's disks hold.</summary>
    public sealed record Copy(string Where, string? Path, int Files, int AllFiles)
    {
        /// <summary>This disk holds every file of the library's backup, not only part of it.</summary>
        public bool Complete => Files >= AllFiles;

        /// <summary>The disk is plugged in, so its copy can be used.</summary>
        public bool Connected => Path is not null;
    }

    private static string Key(long rootId) => $"backup.standin.{rootId}";

    /// <summary>Every backup disk holding a copy of the library, connected ones and the fullest first.</summary>
    public IReadOnlyList<Copy> CopiesOf(LibraryRoot root)
    {
        var copies = new List<Copy>();
        foreach (var set in catalog.GetBackupSets())
        {
            if (set.Roots.GetValueOrDefault(root.Id.ToString(CultureInfo.InvariantCulture)) is not { } folder) continue;
            var files = catalog.GetBackupInventory(set.Id)
                .Where(f => f.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase))
                .GroupBy(f => f.DiskId).ToDictionary(g => g.Key, g => g.Count());
            var all = files.Values.Sum();
            foreach (var status in sets.Status(set).Where(s => files.ContainsKey(s.Disk.Id)))
            {
                var at = status.FoundAt is { } found && Directory.Exists(System.IO.Path.Combine(found, folder))
                    ? System.IO.Path.Combine(found, folder) : null;
                var where = DriveNames.Show(status.Disk.Label, DriveNames.LetterOf(status.FoundAt ?? status.Disk.Path));
                copies.Add(new Copy(where, at, files[status.Disk.Id], all));
            }
        }
        return copies.OrderByDescending(c => c.Connected).ThenByDescending(c => c.Files).ToList();
    }

    /// <summary>Shows the library from a connected copy until it switches back.</summary>
    public void Use(LibraryRoot root, Copy copy)
    {
        if (copy.Path is null) throw new InvalidOperationException($"{copy.Where} isn't connected.");
        if (!IsOnBackup(root.Id)) catalog.SetSetting(Key(root.Id), root.Path);
        catalog.UpdateRootPath(root.Id, copy.Path);
        roots.Reload();
    }

    /// <summary>Shows the library from its own folder again. What was changed on the copy stays there
    /// until the next backup brings the copy in line.</summary>
    public void SwitchBack(LibraryRoot root)
    {
        if (HomeOf(root.Id) is not { } home) return;
        catalog.UpdateRootPath(root.Id, home);
        Forget(root.Id);
        roots.Reload();
    }

    /// <summary>The library's own folder while it's shown from a backup copy; null when it isn't.</summary>
    public string? HomeOf(long rootId) => catalog.GetSetting(Key(rootId));

    /// <summary>Whether the own folder of a library shown from its copy can be reached again.</summary>
    public bool HomeIsBack(long rootId) => HomeOf(rootId) is { } home && Directory.Exists(home);

    /// <summary>Stops remembering the library's own folder: where it is now is its home (it got a new one).</summary>
    public void Forget(long rootId) => catalog.SetSetting(Key(rootId), null);

    /// <summary>Whether the library is shown from a backup copy.</summary>
    public bool IsOnBackup(long rootId) => HomeOf(rootId) is not null;
}
