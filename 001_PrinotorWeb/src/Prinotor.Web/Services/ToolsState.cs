namespace Prinotor.Web.Services;

/// <summary>
/// The tools page's choices, kept on the web host like <see cref="DuplicateResults"/> so leaving the
/// page and coming back keeps the tab, the filters and what was ticked; a scan's results live there.
/// </summary>
public sealed class ToolsState
{
    /// <summary>
    /// The page opens on the "videos" tab until one is picked.
    /// </summary>
    public string Tab { get; set; } = "videos";

    public FileFilter CleanupFilter { get; } = new();
    /// <summary>
    /// Only the duplicate filter starts with Thumbs on.
    /// </summary>
    public FileFilter DuplicateFilter { get; } = new() { Thumbs = true };
    public FileFilter BiggestFilter { get; } = new();

    /// <summary>What Find the junk found, drawn up in the order to review it (null until it's run).</summary>
    public List<CleanupItem>? Cleanup { get; set; }
    /// <summary>
    /// Ticks are compared case-insensitively, so entries differing only in case count as one.
    /// </summary>
    public HashSet<string> PickedCleanup { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public ToolsOutput Output { get; set; } = new(null, "");
}
