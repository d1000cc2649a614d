using Prinotor.Core.Ai;
using Prinotor.Core.Catalog;
using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>Everything tags, in one place.
/// What you said plus what the machine sees, and they are not the same set.
/// Your word always wins: the machine may add names, it may not remove yours.</summary>
public sealed class TagService
{
    private readonly CatalogDb _catalog;
    private readonly ISmartSearch _ai;
    public TagService(CatalogDb catalog, ISmartSearch ai) { _catalog = catalog; _ai = ai; }

    /// <summary>Something about the set changed. Fired after every change made through here.</summary>
    public event Action? Changed;

    /// <summary>You first, then what the machine guessed, without hidden words, without the ones you
    /// removed and without repeats of your own.</summary>
    public Dictionary<long, FileTags> All()
    {
        var own = _catalog.GetAllMediaTags();
        var guessed = _ai.BuildTags();
        var gone = _catalog.GetAllTagRejects();
        var hidden = _catalog.GetHiddenAiTags();
        var map = new Dictionary<long, FileTags>();
        // The union covers files that have only your tags or only guessed ones.
        foreach (var id in own.Keys.Union(guessed.Keys))
        {
            var mine = own.GetValueOrDefault(id) ?? [];
            var removed = gone.GetValueOrDefault(id);
            // Hidden words are dropped everywhere, removed ones only on that file. Your own tags
            // are matched ignoring case, so a guessed "beach" is dropped next to your "Beach".
            var another = (guessed.GetValueOrDefault(id) ?? [])
                .Where(t => !hidden.Contains(t) && removed?.Contains(t) != true && !mine.Contains(t, StringComparer.OrdinalIgnoreCase))
                .ToList();
            // Files left with nothing are not in the map, so a missing key means no tags.
            if (mine.Count > 0 || another.Count > 0)
                map[id] = new FileTags(mine, another);
        }
        return map;
    }

    /// <summary>Just this one file, filtered the same way as <see cref="All"/>.</summary>
    public FileTags Of(long mediaId)
    {
        var own = _catalog.GetMediaTags(mediaId);
        var removed = _catalog.GetAllTagRejects().GetValueOrDefault(mediaId);
        var hidden = _catalog.GetHiddenAiTags();
        var another = (_ai.BuildTags().GetValueOrDefault(mediaId) ?? [])
            .Where(t => !hidden.Contains(t) && removed?.Contains(t) != true && !own.Contains(t, StringComparer.OrdinalIgnoreCase))
            .ToList();
        // Returns the shared Empty value instead of a new empty pair.
        return own.Count > 0 || another.Count > 0 ? new FileTags(own, another) : FileTags.Empty;
    }

    public IReadOnlyList<UserTag> Mine() => _catalog.GetUserTags();

    /// <summary>The machine said this, the person deleted it, and showing it back on the photo would
    /// undo that.</summary>
    public IReadOnlyCollection<string> RemovedFrom(long mediaId) =>
        _catalog.GetAllTagRejects().GetValueOrDefault(mediaId) ?? [];

    /// <summary>Every word the machine chooses between that it has used or that is hidden, and how many
    /// times it has chosen it this far.</summary>
    public IReadOnlyList<AiTagInfo> AiTags()
    {
        var hidden = _catalog.GetHiddenAiTags();
        var gone = _catalog.GetAllTagRejects();
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // A guess removed from a file does not count for that word. Counts merge words differing
        // only in case.
        foreach (var (id, tags) in _ai.BuildTags())
            foreach (var t in tags)
                if (gone.GetValueOrDefault(id)?.Contains(t) != true)
                    counts[t] = counts.GetValueOrDefault(t) + 1;
        // Only words from the pool are listed. A hidden word stays listed at count 0 so it can
        // still be unhidden. Ties sort by name.
        return AiTagWords.Tags
            .Where(t => counts.ContainsKey(t) || hidden.Contains(t))
            .Select(t => new AiTagInfo(t, counts.GetValueOrDefault(t), hidden.Contains(t)))
            .OrderByDescending(t => t.Count).ThenBy(t => t.Name).ToList();
    }

    /// <summary>Yours first and in the order you made them, then the pool the machine names from.</summary>
    public IReadOnlyList<string> Suggestions()
    {
        var hidden = _catalog.GetHiddenAiTags();
        // Distinct keeps the first spelling it meets, so your tag wins over a pool word differing
        // only in case.
        return Mine().Select(t => t.Name).Concat(AiTagWords.Tags.Where(t => !hidden.Contains(t)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The whole list at once. <paramref name="removedAi"/> is the machine tags you deleted,
    /// remembered so they are not shown again.</summary>
    public void Save(long mediaId, IEnumerable<string> mine, IEnumerable<string> removedAi)
    {
        // The kids check runs before anything is written and before Changed fires.
        ViewerScope.DenyKids("change tags");
        _catalog.SetMediaTags(mediaId, mine, removedAi);
        Changed?.Invoke();
    }

    /// <summary>Put one name on every photo in the set.</summary>
    public void AddToMany(IEnumerable<long> mediaIds, string name)
    {
        ViewerScope.DenyKids("change tags");
        _catalog.AddTagToMedia(mediaIds, name);
        Changed?.Invoke();
    }

    // ── kids may not change tags. ──

    public long Create(string name) { ViewerScope.DenyKids("change tags"); var id = _catalog.CreateTag(name); Changed?.Invoke(); return id; }
    public long Rename(long id, string name) { ViewerScope.DenyKids("change tags"); var rename = _catalog.RenameTag(id, name); Changed?.Invoke(); return rename; }
    public void Delete(long id) { ViewerScope.DenyKids("change tags"); _catalog.DeleteTag(id); Changed?.Invoke(); }
    public void SetAiHidden(string name, bool hidden) { ViewerScope.DenyKids("change tags"); _catalog.SetAiTagHidden(name, hidden); Changed?.Invoke(); }

    /// <summary>A stable colour for a tag, so the same name is the same colour everywhere without storing one more thing.</summary>
    public static string ColorOf(string name)
    {
        var palette = new[] { "#8b5cf6", "#ec4899", "#f59e0b", "#10b981", "#0ea5e9", "#ef4444", "#14b8a6", "#6366f1", "#f97316", "#84cc16" };
        var hash = 0;
        // Lower-casing gives "Beach" and "beach" one colour. unchecked lets the hash wrap instead
        // of throwing.
        foreach (var c in name.ToLowerInvariant()) hash = unchecked(hash * 31 + c);
        // Masking off the sign bit keeps the index non-negative. "a" hashes to 97, and 97 % 10 = 7
        // gives "#6366f1".
        return palette[(hash & int.MaxValue) % palette.Length];
    }
}
