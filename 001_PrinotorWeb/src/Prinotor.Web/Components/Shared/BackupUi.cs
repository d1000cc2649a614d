using Prinotor.Core.Backup;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;

namespace Prinotor.Web.Components.Shared;

/// <summary>Shared by the connect-once backup setup and the backup section of Settings: the
/// libraries to offer, a drive's name and free space, and how a library is labelled.</summary>
public static class BackupUi
{
    public const string AppColor = "#94a3b8";

    /// <summary>The kinds offered when saving something, in the order they're listed, with the
    /// name the app uses for each.</summary>
    public static readonly (LibraryKind Kind, string Label)[] Kinds =
    [
        (LibraryKind.PersonalMedia, "Photos & videos"),
        (LibraryKind.Movies, "Movies"),
        (LibraryKind.Music, "Music"),
        (LibraryKind.Documents, "Documents"),
        (LibraryKind.Custom, "Your libraries"),
        (LibraryKind.Downloads, "Downloads"),
    ];

    /// <summary>
    /// With no match, FirstOrDefault gives a default tuple whose Label is null, so the enum name is
    /// used instead. For example, a kind missing from Kinds shows as its ToString().
    /// </summary>
    public static string KindName(LibraryKind k) => Kinds.FirstOrDefault(x => x.Kind == k).Label ?? k.ToString();

    /// <summary>A library row's main accent colour: the per-kind colour Settings folders use.</summary>
    public static string KindColor(LibraryKind k) => k switch
    {
        LibraryKind.PersonalMedia => "#ec4899",
        LibraryKind.Movies => "#f59e0b",
        LibraryKind.Music => "#10b981",
        LibraryKind.Documents => "#38bdf8",
        LibraryKind.Downloads => "#a78bfa",
        _ => "#6366f1",
    };

    /// <summary>The thumbnail badge colours cycled across the libraries: Settings' upload-set colours.</summary>
    public static readonly string[] SetColors = ["#ec4899", "#f59e0b", "#10b981", "#38bdf8", "#6366f1"];

    /// <summary>The main libraries from a registry's listing: every root except Test disks, in the
    /// same kind order Settings uses.</summary>
    public static List<LibraryRoot> Libraries(IEnumerable<LibraryRoot> roots) =>
        roots.Where(r => r.Kind != LibraryKind.Reserved)
             .OrderBy(r => Array.FindIndex(Kinds, k => k.Kind == r.Kind))
             .ThenBy(r => r.Label)
             .ToList();

    /// <summary>The drive a folder is on: its letter, volume name, what kind of drive it is, and
    /// its space; null when it can't be read.</summary>
    public static DriveFacts DriveOf(string path)
    {
        try
        {
            // GetFullPath resolves a relative path against the current directory before the root
            // is taken. For example, "E:\Photos\2020" gives "E:\".
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // A path with no root, such as a UNC form GetPathRoot can't split, has no drive to
            // describe.
            if (string.IsNullOrEmpty(root)) return null;

            // A recorded Test disk reports its own space, under its own name.
            if (TestDisks.Of(path) is {} disk && TestDisks.Space(path) is { } space)
                return new DriveFacts(root.TrimEnd('\\'), disk.Name, "removable", space.Item1, space.Item2);

            // Only reached when the path isn't a recorded test disk with known space.
            var drive = new DriveInfo(root);
            // A drive that isn't ready, such as an empty card reader, can't report its label or
            // size, so it gives null.
            if (!drive.IsReady) return null;
            // Fixed, removable and network drives get friendly words. Any other type uses its
            // lower-cased enum name, such as "cdrom".
            var type = drive.DriveType switch
            {
                DriveType.Removable => "removable",
                DriveType.Network => "network",
                DriveType.Fixed => "internal",
                _ => drive.DriveType.ToString().ToLowerInvariant(),
            };
            // The trailing backslash is trimmed so the letter reads "E:" rather than "E:\".
            return new DriveFacts(root.TrimEnd('\\'), drive.VolumeLabel, type, drive.AvailableFreeSpace, drive.TotalSize);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return null; }
    }
}

/// <summary>What a connected drive says about itself. <see cref="PercentFull"/> is how full it is.</summary>
public sealed record DriveFacts(string Letter, string VolumeLabel, string Type, long Free, long Total)
{
    /// <summary>One phrase for the drive: its letter, its volume name and what kind of drive it is.</summary>
    public string Describe =>
        Letter + (string.IsNullOrWhiteSpace(VolumeLabel) ? "" : " · " + VolumeLabel) + " · " + Type;

    /// <summary>How full the drive is, as a percentage (0 when its size isn't known).</summary>
    public double PercentFull => Total <= 0 ? 0 : Math.Clamp(100.0 * (Total - Free) / Total, 0, 100);
}

/// <summary>A page that shows the library folders from <see cref="RootRegistry"/>: reloads them
/// whenever the folder list changes.</summary>
public abstract class RootAwarePage : ComponentBase, IDisposable
{
    [Inject] protected RootRegistry Roots { get; set; } = null!;
    [Inject] protected CatalogDbAccessor Db { get; set; } = null!;
    [Inject] protected JobService Jobs { get; set; } = null!;
    [Inject] protected FileLog Log { get; set; } = null!;

    protected override void OnInitialized()
    {
        // Removed again in Dispose. Subclasses that override OnInitialized or Dispose must call
        // the base method, or the page keeps receiving Changed after it's gone.
        Roots.Changed += HandleRootsChanged;   // new or removed in Settings: reload
    }

    /// <summary>
    /// Changed can be raised away from the renderer, so the reload is marshalled through
    /// InvokeAsync. The returned task is discarded on purpose.
    /// </summary>
    private void HandleRootsChanged() => _ = InvokeAsync(async () =>
    {
        // A failing reload is logged under the page's type name instead of escaping into the event
        // raiser.
        try { await OnRootsChangedAsync(); }
        catch (Exception ex) { Log.Error(ex, GetType().Name); }
        // Re-renders even after a failed reload, so the page shows whatever state it did reach.
        StateHasChanged();
    });

    /// <summary>Reload after the folder list changes.</summary>
    protected virtual Task OnRootsChangedAsync() => Task.CompletedTask;

    /// <summary>Opens the folder holding this file ("where is it" on the cards).</summary>
    protected void RevealInExplorer(MediaFile f)
    {
        // Does nothing when the file can't be resolved to a full path.
        if (Roots.TryResolve(f, out var dir) is { } full) Shell.RevealInExplorer(full);
    }

    /// <summary>Opens the file in the default app on this computer.</summary>
    protected void OpenExternally(MediaFile f)
    {
        if (Roots.TryResolve(f, out var dir) is { } full) Shell.OpenWithDefaultApp(full);
    }

    public virtual void Dispose()
    {
        Roots.Changed -= HandleRootsChanged;
        GC.SuppressFinalize(this);
    }
}

/// <summary>Holds the catalogue database for injection.</summary>
public sealed class CatalogDbAccessor(CatalogDb catalog) { public CatalogDb Catalog { get; } = catalog; }
