using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;

namespace Prinotor.Web.Services;

/// <summary>Where a "Tools" action puts what it made.
///
/// UNDER A FOLDER CALLED "Made with Prinotor", at a location inside one of the destination roots.
/// An empty location puts that folder straight in the root. The subfolders under it keep their
/// FIXED names ("Collages", "Shrunk Videos", "Shrunk Photos") because a second click must find the
/// first pass.</summary>
public sealed record ToolsOutput(long? RootId = null, string Location = "")
{
    public const string MadeWith = "Made with Prinotor";
    public const string Collages = "Collages";
    public const string ShrunkVideos = "Shrunk Videos";
    public const string ShrunkPhotos = "Shrunk Photos";

    public static readonly string[] ToolFolders = [Collages, ShrunkVideos, ShrunkPhotos];

    /// <summary>The typed location exactly as stored, for putting back IN the box.</summary>
    public string SafeLocation
    {
        get
        {
            // Cleaning first means a location typed with "/" or stray dots compares the same as
            // its backslash form.
            var loc = Clean(Location, "");
            // The folder itself names no location.
            if (loc.Equals(MadeWith, StringComparison.OrdinalIgnoreCase)) return "";
            // A location that already ENDS in the folder round-trips to ITSELF instead of
            // going one level deeper on every save.
            if (loc.EndsWith("\\" + MadeWith, StringComparison.OrdinalIgnoreCase))
                loc = loc[..^(MadeWith.Length + 1)];
            return loc;
        }
    }

    /// <summary>The location with the "Made with Prinotor" folder on the end.</summary>
    public string SafeFolder => SafeLocation.Length != 0 ? Path.Combine(SafeLocation, MadeWith) : MadeWith;

    /// <summary>Backslash-joined, cleaned segment by segment. A drop target sending <c>..\..\Users\owner</c>
    /// would otherwise walk the Made with Prinotor folder outside every library.</summary>
    public static string Clean(string? folder, string fallback) =>
        (folder ?? "").Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim()).Where(p => p.Trim('.').Length > 0).Select(PathGuard.SafeSegment)
            .Where(p => p.Length > 0) is var segs && segs.ToList() is { Count: > 0 } kept
            ? string.Join('\\', kept) : fallback;

    /// <summary>Where one tool's output goes, relative to the root.</summary>
    public string RelativeFor(string toolFolder) => Path.Combine(SafeFolder, toolFolder);

    public static string ToolFolderFor(MediaFile f) =>
        f.Kind == MediaKind.Video ? ShrunkVideos : ShrunkPhotos;

    /// <summary>Every online root whose OWN folder may hold the output: local libraries first, then
    /// custom libraries that show both photos and videos.</summary>
    public static IReadOnlyList<LibraryRoot> Destinations(RootRegistry roots, CatalogDb catalog)
    {
        var custom = catalog.GetCustomLibraries().Where(l => l.Shows(MediaKind.Video) && l.Shows(MediaKind.Photo)).Select(l => l.Id).ToHashSet();
        // Personal media roots sort first (false before true), then by id, so the default
        // destination stays the same between calls.
        return roots.Roots.Values.Where(r => roots.IsOnline(r.Id) && (r.Kind == LibraryKind.PersonalMedia || (r.Kind == LibraryKind.Custom && r.LibraryId is { } l && custom.Contains(l)))).OrderBy(r => r.Kind != LibraryKind.PersonalMedia).ThenBy(r => r.Id).ToList();
    }

    public LibraryRoot? Root(RootRegistry roots, CatalogDb catalog)
    {
        var all = Destinations(roots, catalog);
        // A stored root that is offline or no longer qualifies falls back to the first
        // destination. With no destinations the result is null.
        return all.FirstOrDefault(r => r.Id == RootId) ?? all.FirstOrDefault();
    }

    public string? FullPath(RootRegistry roots, CatalogDb catalog) => Root(roots, catalog) is { } r ? Path.Combine(r.Path, SafeFolder) : null;

    public string? Ensure(RootRegistry roots, CatalogDb catalog)
    {
        var p = FullPath(roots, catalog);
        // The reserved check comes before CreateDirectory, so no folder is ever created inside a
        // vault or reserved root.
        if (p == null || roots.IsReservedPath(p)) return null;
        Directory.CreateDirectory(p);
        return p;
    }
}

/// <summary>Camera RAW file extensions.</summary>
public static class RawPhotos
{
    public static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
        { ".nef", ".nrw", ".cr2", ".cr3", ".arw", ".dng", ".orf", ".rw2", ".raf", ".pef", ".srw" };
}
