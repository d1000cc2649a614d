namespace Prinotor.Web.Services;

/// <summary>Error carrying a user-facing message (shown by the pages).</summary>
public sealed class DownloadProblem(string message) : Exception(message);

/// <summary>
/// Re-sorts an already-loaded page (Explorer, Inbox, room lists) by a column
/// click. Re-sorting is instant and needs no store query.
/// </summary>
public sealed class TableSort(params string[] descFirst)
{
    private readonly HashSet<string> _descFirst = new(descFirst, StringComparer.Ordinal);

    public string? Key { get; private set; }
    public bool Desc { get; private set; }
    public bool IsOn => Key != null;

    /// <summary>
    /// Cycles the column through three states. The first click picks the column's natural direction
    /// (descending when listed in descFirst). The second flips it. The third, found by the
    /// direction differing from the natural one, turns sorting off. Example with "size" in
    /// descFirst: descending, then ascending, then unsorted.
    /// </summary>
    public void Click(string key)
    {
        if (Key != key)
        {
            Key = key;
            Desc = _descFirst.Contains(key);
        }
        else if (Desc != _descFirst.Contains(key))
        {
            Key = null;                                        // third click
        }
        else
        {
            Desc = !Desc;
        }
    }

    public void Clear() => Key = null;

    // Cached on (source list, key, direction): re-rendering the page must not
    // re-sort.
    private object? _cachedFrom;
    private int _cachedCount;
    private string? _cachedKey;
    private bool _cachedDesc;
    private object? _cached;

    /// <summary>Stable order for string, number and DateTime* keys; blanks
    /// always sort last.</summary>
    public List<T> Apply<T>(List<T> rows, Func<T, string, IComparable?> keyOf)
    {
        string? key = Key;
        if (key == null)
        {
            return rows;
        }

        // The cache hits only for the same list object, key and direction. The count check catches
        // rows added to or removed from that same list since the last sort.
        if (_cachedFrom == rows && _cachedCount == rows.Count
            && _cachedKey == key && _cachedDesc == Desc && _cached is List<T> hit)
        {
            return hit;
        }

        bool desc = Desc;
        List<(T Row, int At, IComparable? K)> keyed = rows
            .Select((r, i) => (Row: r, At: i, K: keyOf(r, key)))
            .ToList();
        // Blank keys are placed before the direction is applied, so they stay last in both
        // ascending and descending order.
        keyed.Sort((a, b) =>
        {
            bool ba = IsBlank(a.K), bb = IsBlank(b.K);
            if (ba != bb)
            {
                return ba ? 1 : -1;
            }

            int c = ba ? 0 : Compare(a.K!, b.K!);
            if (c != 0)
            {
                return desc ? -c : c;
            }

            // List.Sort is not stable. Breaking ties on the original index keeps equal keys in
            // their loaded order.
            return a.At.CompareTo(b.At);                       // ties keep store order
        });
        List<T> sorted = keyed.Select(x => x.Row).ToList();

        _cachedFrom = rows;
        _cachedCount = rows.Count;
        _cachedKey = key;
        _cachedDesc = desc;
        _cached = sorted;
        return sorted;
    }

    private static bool IsBlank(IComparable? v) => v is null or "";

    /// <summary>
    /// Strings compare by current culture, ignoring case. Any other key uses its own CompareTo, so
    /// every row should yield the same key type for a column.
    /// </summary>
    private static int Compare(IComparable a, IComparable b)
        => a is string sa && b is string sb
            ? StringComparer.CurrentCultureIgnoreCase.Compare(sa, sb)
            : a.CompareTo(b);
}

/// <summary>
/// The tag editor's state of mind: the file's tags as the user is arranging
/// them, plus which AI tags were removed, so saving needs no second request
/// and a cancel leaves everything untouched.
/// </summary>
public sealed class TagDraft
{
    public List<string> Mine { get; } = [];
    public List<string> Ai { get; } = [];
    public List<string> RemovedAi { get; } = [];

    /// <summary>The tags the file had when the editor opened (to tell what
    /// the user added).</summary>
    public List<string> Before { get; } = [];

    public IReadOnlyList<string> Suggestions { get; private set; } = [];
    public string NewTag { get; set; } = "";
    public string? Error { get; set; }

    /// <summary>Copies the file's current tags.</summary>
    public static TagDraft For(TagService tags, long mediaId)
    {
        FileTags current = tags.Of(mediaId);
        var draft = new TagDraft();
        draft.Mine.AddRange(current.Mine);
        draft.Ai.AddRange(current.Ai);
        // Both the user's and the AI's tags count as existing. Moving an AI tag into Mine is then
        // not reported by NewTags.
        draft.Before.AddRange(current.Mine.Concat(current.Ai));
        draft.RemovedAi.AddRange(tags.RemovedFrom(mediaId));
        draft.Suggestions = tags.Suggestions();
        return draft;
    }

    /// <summary>The tags the user added while editing (for room rules).</summary>
    public List<string> NewTags => Mine.Where(t => !Before.Contains(t, StringComparer.OrdinalIgnoreCase)).ToList();

    public bool Add()
    {
        try
        {
            // Clean throws ArgumentException for a name it rejects. The message becomes Error, and
            // the box keeps the text.
            string name = Prinotor.Core.Catalog.TagRules.Clean(NewTag);
            if (!Mine.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                Mine.Add(name);
            }

            // An added tag becomes the user's own. It leaves the AI list and the removed list, so
            // the save never both keeps and removes it.
            Ai.RemoveAll(t => t.Equals(name, StringComparison.OrdinalIgnoreCase));
            RemovedAi.RemoveAll(t => t.Equals(name, StringComparison.OrdinalIgnoreCase));
            NewTag = "";
            Error = null;
            return true;
        }
        catch (ArgumentException ex)
        {
            Error = ex.Message;
            return false;
        }
    }

    public void RemoveAi(string tag)
    {
        // List.Remove matches exactly, while the removed list is kept free of case-insensitive
        // duplicates.
        Ai.Remove(tag);
        if (!RemovedAi.Contains(tag, StringComparer.OrdinalIgnoreCase))
        {
            RemovedAi.Add(tag);
        }
    }

    /// <summary>Adds whatever was typed if it names something; true when the
    /// editor can be saved. False means the box holds text that wasn't
    /// committed - saving then would silently drop it.</summary>
    public bool Commit() => string.IsNullOrWhiteSpace(NewTag) || Add();

    public void Save(TagService tags, long mediaId) => tags.Save(mediaId, Mine, RemovedAi);
}
