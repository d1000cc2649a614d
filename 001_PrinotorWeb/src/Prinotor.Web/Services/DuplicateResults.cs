namespace Prinotor.Web.Services;

using Prinotor.Core.Duplicates;
using Prinotor.Core.Model;

/// <summary>
/// The last duplicate scan's results, kept on the web host so they survive leaving and
/// coming back to the page (that's the only reason this isn't just component state). A new
/// scan replaces them.
/// </summary>
public sealed class DuplicateResults
{
    /// <summary>
    /// The scan's result. Mutable so the page can drop picture rows as it deletes
    /// them, rather than wait for a rescan.
    /// </summary>
    public List<DuplicateGroup>? Groups { get; private set; }
    public string? Summary { get; set; }

    /// <summary>
    /// ToList copies, so Forget can swap in a filtered list without touching the caller's.
    /// </summary>
    public void Set(IReadOnlyList<DuplicateGroup> groups, string? summary)
    {
        Groups = groups.ToList();
        Summary = summary;
    }

    /// <summary>Photos that look alike but aren't identical, one list per group.</summary>
    public List<List<MediaFile>>? Similar { get; set; }
    public string? SimilarSummary { get; set; }
    public SimilarLevel SimilarLevel { get; set; } = SimilarLevel.Similar;

    /// <summary>When each similar photo was taken, keyed by id.</summary>
    public Dictionary<long, DateTime> Taken { get; set; } = [];

    /// <summary>Whether the page shows the similar groups rather than the identical ones.</summary>
    public bool ShowSimilar { get; set; }

    /// <summary>
    /// Drop these files from the stored results (they were just deleted from disk),
    /// emptying any group left with a single file so the page repaints without them.
    /// </summary>
    public void Forget(IReadOnlyCollection<long> ids)
    {
        // Rebuilds only when a deleted id is actually present; otherwise the scan's own summary
        // stays.
        if (Groups is { } groups && groups.Any(g => g.Files.Any(f => ids.Contains(f.Id))))
        {
            // A group left with one file is no longer a duplicate. For example, three copies with
            // two deleted leaves one file, so the group is dropped.
            Groups = groups
                .Select(g => g with { Files = g.Files.Where(f => !ids.Contains(f.Id)).ToList() })
                .Where(g => g.Files.Count > 1)
                .ToList();
            Summary = Groups.Count == 0
                ? "No exact copies left"
                : $"{Groups.Count:N0} group(s) · {Format.Size(Groups.Sum(g => g.WastedBytes))} to free";
        }
        // Same rule for lookalikes. The summary counts photos across groups: groups of 2 and 3
        // read "2 group(s) · 5 photos".
        if (Similar is { } lookalikes && lookalikes.Any(g => g.Any(f => ids.Contains(f.Id))))
        {
            Similar = lookalikes
                .Select(g => g.Where(f => !ids.Contains(f.Id)).ToList())
                .Where(g => g.Count > 1)
                .ToList();
            SimilarSummary = Similar.Count == 0
                ? "No lookalikes left"
                : $"{Similar.Count:N0} group(s) · {Similar.Sum(g => g.Count):N0} photos";
        }
    }
}
