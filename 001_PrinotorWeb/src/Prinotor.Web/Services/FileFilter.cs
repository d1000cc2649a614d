using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

/// <summary>
/// Everything the filter panel is built from, the same wherever files are listed.
/// </summary>
public sealed class FileFilter
{
    /// <summary>The "from" choices for the size filter, in bytes; 0 = anything at all.</summary>
    public static readonly (long Bytes, string Label)[] SizeSteps =
    [
        (0, "Any size"),
        (1L << 20, "1 MB+"),
        (10L << 20, "10 MB+"),
        (100L << 20, "100 MB+"),
        (1L << 30, "1 GB+"),
    ];

    public string Search { get; set; } = "";
    public HashSet<long> Roots { get; } = new();
    public HashSet<string> Types { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<int> Years { get; } = new();
    public HashSet<string> People { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Tags { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool FavoritesOnly { get; set; }
    public long MinBytes { get; set; }

    public bool Thumbs { get; set; }

    /// <summary>What the People, Tags and Favorites filters need - only worked out when one is on.</summary>
    public FilterLookups? Lookups { get; set; }

    /// <summary>
    /// Each set counts once per picked value, and each flag counts as 1. For example, two types
    /// plus favorites gives 3. Search is not counted, which is why IsOn checks it separately.
    /// </summary>
    public int Count => Roots.Count + Types.Count + Years.Count + People.Count + Tags.Count + (FavoritesOnly ? 1 : 0) + (MinBytes > 0 ? 1 : 0);
    public bool IsOn => Count > 0 || !string.IsNullOrWhiteSpace(Search);

    /// <summary>Whether the panel needs anything it isn't given yet - the callers check before paying for it.</summary>
    public bool NeedsLookups => People.Count > 0 || Tags.Count > 0 || FavoritesOnly;

    /// <summary>
    /// Thumbs and Lookups are left as they are, since they are not filters.
    /// </summary>
    public void Clear()
    {
        Search = "";
        Roots.Clear();
        Types.Clear();
        Years.Clear();
        People.Clear();
        Tags.Clear();
        FavoritesOnly = false;
        MinBytes = 0;
    }

    /// <summary>Whether a file passes: every set filter has to match (across filters AND, within one OR).</summary>
    public bool Matches(FilterItem i)
    {
        // A file with no RootId never passes while a root filter is set.
        if (Roots.Count > 0 && !(i.RootId is { } r && Roots.Contains(r)))
        {
            return false;
        }

        if (Types.Count > 0 && !Types.Contains(i.Type))
        {
            return false;
        }

        if (Years.Count > 0 && !Years.Contains(i.Year))
        {
            return false;
        }

        // MinBytes of 0 means the size filter is off, matching the "Any size" step.
        if (MinBytes > 0 && i.Size < MinBytes)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(Search))
        {
            // Every word must appear in the name or the folder, though not necessarily the same
            // one. For example, "beach 2019" matches "beach.jpg" in a folder containing "2019".
            foreach (string word in Search.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!i.Name.Contains(word, StringComparison.OrdinalIgnoreCase)
                    && !i.Folder.Contains(word, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
        }

        if (NeedsLookups)
        {
            // Files with no MediaId, or no Lookups yet, fail every people, tag or favourite
            // filter.
            if (Lookups is not { } k || i.MediaId is not { } id)
            {
                return false; // asked for people/tags/favourites, but there's nothing to match them against
            }

            if (FavoritesOnly && !k.Favorites.Contains(id))
            {
                return false;
            }

            if (People.Count > 0)
            {
                // The file has to show every person that was picked.
                IReadOnlyList<string>? calls = k.People.GetValueOrDefault(id);
                if (calls is null || !People.All(p => calls.Contains(p, StringComparer.OrdinalIgnoreCase)))
                {
                    return false;
                }
            }

            if (Tags.Count > 0)
            {
                FileTags? tags = k.Tags.GetValueOrDefault(id);
                // Like People, this is AND within the filter: every picked tag must be on the
                // file.
                if (tags is null || !Tags.All(tags.Has))
                {
                    return false;
                }
            }
        }

        return true;
    }

    public bool Matches(MediaFile f) => Matches(FilterItem.Of(f));
}
