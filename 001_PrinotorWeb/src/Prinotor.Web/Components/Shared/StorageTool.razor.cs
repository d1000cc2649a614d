/*
 * Builds and draws a storage breakdown from the catalog and the configured library roots.
 * LoadAsync runs Build through ViewerScope.Run and stores the resulting Report in _report.
 * BuildRenderTree draws only from that snapshot and shows a placeholder until the first report
 * exists. Build takes the catalog's media (queried with IncludeMissing off) and groups it by root
 * to derive four views: per-drive use read from DriveInfo, per-library totals, growth over 30 and
 * 365 days, and the twelve largest folders. Kinds sets the order and colour of every legend entry,
 * bar segment and growth column, and Pct turns byte counts into CSS width percentages.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// Storage: where the space goes, by drive, by library and by kind of file.
/// </summary>
public class StorageTool : RootAwarePage
{
    /// <summary>
    /// Read only inside Build. Each load queries the catalog afresh.
    /// </summary>
    [Inject] private CatalogDb Catalog { get; set; } = null!;

    /// <summary>
    /// Stays null until the first load finishes, which is what the placeholder branch tests. On a
    /// later refresh the previous report stays on screen until the new one replaces it.
    /// </summary>
    private Report? _report;
    /// <summary>
    /// Disables the Refresh button while a load runs. It is cleared in a finally block, so a Build
    /// that throws does not leave the button stuck disabled.
    /// </summary>
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "lib-card tool-sec");
        builder.AddAttribute(2, "id", "storage");
        builder.AddAttribute(3, "style", "--c:#6366f1");

        // header
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "lib-head");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "lib-icon");
        builder.OpenComponent<Icon>(8);
        builder.AddComponentParameter(9, "Name", "disk");
        builder.AddComponentParameter(10, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");
        builder.AddMarkupContent(12, "<div class=\"lib-title\"><h2>Storage</h2>\n<span class=\"muted small\">Where the space goes: by drive, library and kind of file</span></div>\n");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "head-actions");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "btn");
        builder.AddAttribute(17, "disabled", _busy);
        // Passing this as the receiver makes Blazor re-render the component after LoadAsync's task
        // completes, which is how the new report appears after a click.
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.OpenComponent<Icon>(19);
        builder.AddComponentParameter(20, "Name", "refresh");
        builder.AddComponentParameter(21, "Size", 14);
        builder.CloseComponent();
        builder.AddContent(22, " Refresh");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "tool-body");
        // True only before the first load has produced a report.
        if (_report is null)
        {
            builder.AddMarkupContent(26, "<p class=\"muted small\">Adding it up…</p>");
        }
        else
        {
            // legend
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "storage-legend");
            // Legend order follows Kinds, then fixed Other and Free entries whose classes match
            // the extra bar segments drawn below.
            foreach (var kind in Kinds)
            {
                builder.OpenElement(29, "span");
                builder.OpenElement(30, "i");
                builder.AddAttribute(31, "style", "background:" + kind.Color);
                builder.CloseElement();
                builder.AddContent(32, " ");
                builder.AddContent(33, kind.Label);
                builder.CloseElement();
            }
            builder.AddMarkupContent(34, "<span><i class=\"other\"></i> Other files on the drive</span>\n");
            builder.AddMarkupContent(35, "<span><i class=\"free\"></i> Free</span>");
            builder.CloseElement();

            // drives
            foreach (var drive in _report.Drives)
            {
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "storage-drive");
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "storage-drive-head");
                builder.OpenElement(40, "strong");
                builder.OpenComponent<Icon>(41);
                builder.AddComponentParameter(42, "Name", "disk");
                builder.AddComponentParameter(43, "Size", 15);
                builder.CloseComponent();
                builder.AddContent(44, " ");
                builder.AddContent(45, drive.Name);
                builder.CloseElement();
                // Total is above zero only when DriveInfo reported the drive ready. Otherwise
                // Build left it at 0, so the drive is shown as not connected and no bar is drawn.
                if (drive.Total > 0)
                {
                    builder.OpenElement(46, "span");
                    builder.AddAttribute(47, "class", "muted small");
                    builder.AddContent(48, Format.Size(drive.Free));
                    builder.AddContent(49, " free of ");
                    builder.AddContent(50, Format.Size(drive.Total));
                    builder.AddMarkupContent(51, " · Prinotor's libraries use ");
                    builder.AddContent(52, Format.Size(drive.Libraries));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(53, "span");
                    builder.AddAttribute(54, "class", "muted small");
                    builder.AddMarkupContent(55, "Not connected · Prinotor's libraries use ");
                    builder.AddContent(56, Format.Size(drive.Libraries));
                    builder.CloseElement();
                }
                builder.CloseElement();

                if (drive.Total > 0)
                {
                    builder.OpenElement(57, "div");
                    builder.AddAttribute(58, "class", "storage-bar");
                    builder.AddAttribute(59, "role", "img");
                    builder.AddAttribute(60, "aria-label", drive.Name + ": " + Format.Size(drive.Free) + " free");
                    // Segments are drawn in Kinds order, then Other, then Free, each as a share of
                    // the drive's total. For example, 200 GB of photos on a 1000 GB drive gives a
                    // 20% wide segment. Because Pct has a 0.4% floor, the segments can add up to
                    // slightly more than 100%.
                    foreach (var kind in Kinds)
                    {
                        // Kinds with no files on this drive give 0 and are skipped, so they get no
                        // segment at all.
                        var size = drive.ByKind.GetValueOrDefault(kind.Kind);
                        if (size > 0)
                        {
                            builder.OpenElement(61, "span");
                            builder.AddAttribute(62, "style", "width:" + Pct(size, drive.Total) + ";background:" + kind.Color);
                            builder.AddAttribute(63, "title", kind.Label + ": " + Format.Size(size));
                            builder.CloseElement();
                        }
                    }
                    // Build already clamps Other at zero, so this only skips an empty segment.
                    if (drive.Other > 0)
                    {
                        builder.OpenElement(64, "span");
                        builder.AddAttribute(65, "class", "other");
                        builder.AddAttribute(66, "style", "width:" + Pct(drive.Other, drive.Total));
                        builder.AddAttribute(67, "title", "Other files: " + Format.Size(drive.Other));
                        builder.CloseElement();
                    }
                    builder.OpenElement(68, "span");
                    builder.AddAttribute(69, "class", "free");
                    builder.AddAttribute(70, "style", "width:" + Pct(drive.Free, drive.Total));
                    builder.AddAttribute(71, "title", "Free: " + Format.Size(drive.Free));
                    builder.CloseElement();
                    builder.CloseElement();

                    // Warns when free space is under 10% of the total. On a 1000 GB drive, 80 GB
                    // free shows the warning, while exactly 100 GB free does not, because the
                    // comparison is strict.
                    if (drive.Free < drive.Total * 0.1)
                    {
                        builder.OpenElement(72, "p");
                        builder.AddAttribute(73, "class", "storage-warn small");
                        builder.OpenComponent<Icon>(74);
                        builder.AddComponentParameter(75, "Name", "alert");
                        builder.AddComponentParameter(76, "Size", 13);
                        builder.CloseComponent();
                        builder.AddMarkupContent(77, " This drive is nearly full. Tools › Shrink videos and Duplicates can free up room.");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }

            // libraries
            builder.AddMarkupContent(78, "<h3 class=\"storage-h\">Libraries</h3>\n");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "storage-libs");
            foreach (var lib in _report.Libraries)
            {
                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "storage-lib");
                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "class", "storage-lib-head");
                builder.OpenElement(85, "strong");
                builder.AddAttribute(86, "class", "ellipsis-inline");
                builder.AddAttribute(87, "title", lib.Path);
                builder.AddContent(88, lib.Name);
                builder.CloseElement();
                builder.AddMarkupContent(89, "\n");
                builder.OpenElement(90, "span");
                builder.AddAttribute(91, "class", "muted small");
                builder.AddContent(92, Format.Size(lib.Size));
                builder.AddMarkupContent(93, " · ");
                builder.AddContent(94, lib.Count.ToString("N0"));
                builder.AddContent(95, " files");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(96, "\n");
                builder.OpenElement(97, "div");
                builder.AddAttribute(98, "class", "storage-bar thin");
                foreach (var kind in Kinds)
                {
                    var size = lib.ByKind.GetValueOrDefault(kind.Kind);
                    if (size > 0)
                    {
                        builder.OpenElement(99, "span");
                        // Widths here are shares of the library's own size rather than the
                        // drive's. Only kinds listed in Kinds get a segment. Math.Max keeps the
                        // divisor at least 1.
                        builder.AddAttribute(100, "style", "width:" + Pct(size, Math.Max(1, lib.Size)) + ";background:" + kind.Color);
                        builder.AddAttribute(101, "title", kind.Label + ": " + Format.Size(size));
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                // The recent-change line appears only for libraries that have files with a
                // modified date inside the 30-day window.
                if (lib.Last30 > 0)
                {
                    builder.OpenElement(102, "span");
                    builder.AddAttribute(103, "class", "muted small");
                    builder.OpenComponent<Icon>(104);
                    builder.AddComponentParameter(105, "Name", "up");
                    builder.AddComponentParameter(106, "Size", 12);
                    builder.CloseComponent();
                    builder.AddContent(107, " ");
                    builder.AddContent(108, Format.Size(lib.Last30));
                    builder.AddContent(109, " new or changed in the last 30 days");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // growth
            builder.AddMarkupContent(110, "<h3 class=\"storage-h\">Growing lately</h3>\n");
            builder.AddMarkupContent(111, "<p class=\"muted small\">By each file's own date: files new or changed in that time.</p>\n");
            builder.OpenElement(112, "table");
            builder.AddAttribute(113, "class", "table storage-growth");
            builder.OpenElement(114, "thead");
            builder.OpenElement(115, "tr");
            builder.AddMarkupContent(116, "<th></th>");
            foreach (var kind in Kinds)
            {
                builder.OpenElement(117, "th");
                builder.AddContent(118, kind.Label);
                builder.CloseElement();
            }
            builder.AddMarkupContent(119, "<th>All</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(120, "\n");
            builder.OpenElement(121, "tbody");
            // The day counts must match the keys Build puts into Growth (30 and 365). Any other
            // value would make the indexer below throw KeyNotFoundException.
            foreach (var (label, days) in new[] { ("Last 30 days", 30), ("Last 12 months", 365) })
            {
                var sizes = _report.Growth[days];
                builder.OpenElement(122, "tr");
                builder.OpenElement(123, "td");
                builder.AddContent(124, label);
                builder.CloseElement();
                foreach (var kind in Kinds)
                {
                    builder.OpenElement(125, "td");
                    builder.AddContent(126, Format.Size(sizes.GetValueOrDefault(kind.Kind)));
                    builder.CloseElement();
                }
                builder.OpenElement(127, "td");
                builder.OpenElement(128, "strong");
                // The All column sums every kind present in the dictionary, including kinds not
                // listed in Kinds. So it can exceed the sum of the columns shown beside it.
                builder.AddContent(129, Format.Size(sizes.Values.Sum()));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // biggest folders
            builder.AddMarkupContent(130, "<h3 class=\"storage-h\">Biggest folders</h3>\n");
            builder.OpenElement(131, "ul");
            builder.AddAttribute(132, "class", "storage-folders");
            foreach (var folder in _report.Folders)
            {
                builder.OpenElement(133, "li");
                builder.OpenElement(134, "span");
                builder.AddAttribute(135, "class", "ellipsis-inline");
                builder.AddAttribute(136, "title", folder.Name);
                builder.AddContent(137, folder.Name);
                builder.CloseElement();
                builder.AddMarkupContent(138, "\n");
                builder.OpenElement(139, "span");
                builder.AddAttribute(140, "class", "storage-folder-bar");
                builder.OpenElement(141, "span");
                // Folders is sorted largest first, so each bar is scaled against the top folder,
                // which gets 100%. With a 50 GB top folder, a 10 GB folder gets 20%. Folders[0] is
                // read only inside the loop, so the list is never empty at that point.
                builder.AddAttribute(142, "style", "width:" + Pct(folder.Size, Math.Max(1, _report.Folders[0].Size)));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(143, "\n");
                builder.OpenElement(144, "span");
                builder.AddAttribute(145, "class", "muted small");
                builder.AddContent(146, Format.Size(folder.Size));
                builder.AddMarkupContent(147, " · ");
                // The file count for the folder, with group separators.
                builder.AddContent(148, folder.Count.ToString("N0"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The first report is loaded during initialisation, so the placeholder shows only until that
    /// load completes.
    /// </summary>
    protected override async Task OnInitializedAsync() { base.OnInitialized(); await LoadAsync(); }
    /// <summary>
    /// Rebuilds the report whenever the set of library roots changes, so the drives and libraries
    /// stay in step with the roots.
    /// </summary>
    protected override Task OnRootsChangedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _busy = true;
        // Build does synchronous catalog and disk work. It is handed to ViewerScope.Run and
        // awaited, and its result replaces _report only if it completes without throwing.
        try { _report = await ViewerScope.Run(Build); }
        finally { _busy = false; }
    }

    private Report Build()
    {
        // Roots of kind Reserved are left out of the library and drive views. Growth and folders
        // are computed from all queried files, so files under those roots still count there.
        var roots = Roots.Roots.Values.Where(r => r.Kind != LibraryKind.Reserved).ToList();
        var files = Catalog.QueryMedia(new() { IncludeMissing = false }).ToList();
        // Roots with no catalogued files have no entry in this dictionary. The lookups below
        // handle that case.
        var byRoot = files.GroupBy(f => f.RootId).ToDictionary(g => g.Key, g => g.ToList());
        // Captured once so the library 30-day figure and both growth windows measure from the same
        // instant.
        var now = DateTime.UtcNow;

        var libraries = roots.Select(r =>
        {
            byRoot.TryGetValue(r.Id, out var list);
            // A root with no files still appears, with zero size and count, instead of being
            // dropped.
            list ??= [];
            // Arguments in order: label, path, total bytes, file count, bytes modified within 30
            // days, and bytes per kind. The list is then sorted by total size, largest first.
            return new LibraryUse(r.Label, r.Path, list.Sum(f => f.Size), list.Count,
                list.Where(f => f.ModifiedUtc > now.AddDays(-30)).Sum(f => f.Size),
                list.GroupBy(f => f.Kind).ToDictionary(g => g.Key, g => g.Sum(f => f.Size)));
        }).OrderByDescending(l => l.Size).ToList();

        // Roots are grouped by their drive root, case-insensitively, so libraries on "c:\" and
        // "C:\" merge into one drive. Their files are pooled into that drive's figures.
        var drives = roots.GroupBy(r => DriveOf(r.Path), StringComparer.OrdinalIgnoreCase).Select(g =>
        {
            // Gathers the files of every root on this drive. A root with no files adds nothing.
            var rs = g.SelectMany(r => byRoot.TryGetValue(r.Id, out var ls) ? ls : []).ToList();
            var byKind = rs.GroupBy(f => f.Kind).ToDictionary(k => k.Key, k => k.Sum(f => f.Size));
            var libSize = rs.Sum(f => f.Size);
            long total = 0, free = 0;
            string name = g.Key;
            try
            {
                var di = new DriveInfo(g.Key);
                // Only a ready drive supplies total and free space. Its name then becomes the
                // volume label with the trimmed root, so "D:\" labelled Media shows as "Media
                // (D:)". A drive without a label shows just "D:".
                if (di.IsReady) { total = di.TotalSize; free = di.AvailableFreeSpace; name = !string.IsNullOrEmpty(di.VolumeLabel) ? $"{di.VolumeLabel} ({g.Key.TrimEnd('\\')})" : g.Key.TrimEnd('\\'); }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { /* unmapped / no permission */ }
            // Other is the space used by anything outside the catalogued libraries, clamped at
            // zero. Example: total 1000, free 300 and libraries 500 give 200. A drive that was not
            // ready has total 0, so Other is also 0.
            return new DriveUse(name, total, free, libSize, Math.Max(0, total - free - libSize), byKind);
        }).OrderByDescending(d => d.Libraries).ToList();

        // growth: files new/changed recently, by their own dates
        var growth = new[] { 30, 365 }.ToDictionary(days => days, days =>
            files.Where(f => f.ModifiedUtc > now.AddDays(-days)).GroupBy(f => f.Kind)
                 .ToDictionary(g => g.Key, g => g.Sum(f => f.Size)));

        // Maps root ids to labels for the folder keys. Files from roots absent here, such as
        // reserved ones, fall back to "Library".
        var labels = roots.ToDictionary(r => r.Id, r => r.Label);

        // biggest folders: aggregate by the first path segment under each library
        var folders = files.Where(f => f.RelativeFolder.Length > 0)
            .SelectMany(f =>
            {
                // Each file counts toward its first folder segment and, when nested deeper, also
                // toward its first two segments. For "Trips\2020\Rome" the keys are "Lib › Trips"
                // and "Lib › Trips › 2020". A parent and its child can therefore both appear in
                // the list with overlapping sizes.
                var segs = f.RelativeFolder.Split('\\');
                var sets = new List<(string Key, MediaFile F)>();
                var libLabel = labels.GetValueOrDefault(f.RootId, "Library");
                sets.Add((libLabel + " › " + segs[0], f));
                if (segs.Length > 1) sets.Add((libLabel + " › " + segs[0] + " › " + segs[1], f));
                return sets;
            })
            .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new FolderUse(g.Key, g.Sum(x => x.F.Size), g.Count()))
            .OrderByDescending(f => f.Size).Take(12).ToList();

        // Drives are sorted by library bytes, largest first. Libraries and folders are sorted by
        // size, and only the top twelve folders are kept.
        return new Report(drives, libraries, growth, folders);
    }

    /// <summary>Drive letter (or root) of a path, for grouping.</summary>
    private static string DriveOf(string path)
    {
        // Resolves the path to a full path and takes its root, such as "C:\" or a "\\server\share"
        // prefix. If that fails, the raw path is returned, so an unresolvable path forms its own
        // drive group. DriveInfo rejects a UNC root with ArgumentException, which Build catches,
        // so such a share is shown as not connected.
        try { return Path.GetPathRoot(Path.GetFullPath(path)) ?? path; }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException) { return path; }
    }

    /// <summary>
    /// This order drives the legend, every stacked bar and the growth table's columns. Adding an
    /// entry here adds it to all of them.
    /// </summary>
    private static readonly KindInfo[] Kinds =
    [
        new(MediaKind.Photo, "Photos", "#ec4899"),
        new(MediaKind.Video, "Videos", "#f97316"),
        new(MediaKind.Audio, "Music", "#10b981"),
        new(MediaKind.Document, "Documents", "#3b82f6"),
    ];

    private sealed record KindInfo(MediaKind Kind, string Label, string Color);
    /// <summary>
    /// Libraries holds the bytes of catalogued files on the drive. Other holds the remaining used
    /// space. Total and Free are zero when the drive was not ready.
    /// </summary>
    private sealed record DriveUse(string Name, long Total, long Free, long Libraries, long Other, Dictionary<MediaKind, long> ByKind);
    private sealed record LibraryUse(string Name, string Path, long Size, int Count, long Last30, Dictionary<MediaKind, long> ByKind);
    private sealed record FolderUse(string Name, long Size, int Count);
    /// <summary>
    /// Growth is keyed by window length in days. Each value maps a kind to the bytes of files
    /// modified within that window.
    /// </summary>
    private sealed record Report(List<DriveUse> Drives, List<LibraryUse> Libraries, Dictionary<int, Dictionary<MediaKind, long>> Growth, List<FolderUse> Folders);

    /// <summary>
    /// A whole of zero or less gives "0%". Otherwise the result is at least 0.4%, so tiny parts
    /// stay visible. For example, a part of 1 in a whole of 3 gives "33.33%". Invariant culture
    /// keeps the decimal point a "." in the CSS regardless of locale.
    /// </summary>
    private static string Pct(long part, long whole) => ((whole <= 0 ? 0 : Math.Max(0.4, part * 100.0 / whole))).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%";
}
