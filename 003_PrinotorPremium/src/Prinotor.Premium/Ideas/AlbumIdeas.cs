/*
 * Suggests photo albums from a library in three ways. Find sorts camera-dated photos by time, cuts
 * them into sessions, joins away-from-home sessions at one place into trips and names each group
 * by place, child's party, tagged occasion or family. Themes turns outside theme matches into
 * ideas and drops those that mostly repeat ideas already found. FamilyIdeas builds child-by-year,
 * couple, whole-family and grandparent groups from the relations map. All three skip dismissed
 * keys and groups that one album already mostly holds, and use the four highest-Best photos as
 * covers.
 */
using System.Globalization;

namespace Prinotor.Premium.Ideas;

public static class AlbumIdeas
{
    /// <summary>
    /// A time gap larger than this between two neighbouring photos starts a new session.
    /// </summary>
    public static readonly TimeSpan Gap = TimeSpan.FromHours(4);
    /// <summary>
    /// Two sessions at the same away-from-home place are joined only if this much time or less
    /// separates them.
    /// </summary>
    public static readonly TimeSpan TripGap = TimeSpan.FromHours(40);
    /// <summary>
    /// MinPhotos applies to Find groups and child-by-year ideas. MinTheme applies to themes and the
    /// other family ideas.
    /// </summary>
    public const int MinPhotos = 12, MinTheme = 8, MaxIdeas = 24;

    /// <summary>
    /// Checked in order, and the first tag on at least 30% of a group wins, so a group tagged both
    /// wedding and party is named a wedding.
    /// </summary>
    private static readonly (string tag, string label)[] Occasions =
    [
        ("wedding","Wedding"), ("party","Party"), ("cake","Celebration"), ("beach","Beach day"),
        ("snow","Snow day"), ("mountains","Mountains"), ("sports","Sports day"), ("boat","Boat trip"),
        ("lake","By the lake"), ("forest","Walk in the woods"), ("garden","In the garden"),
        ("landmark","Sightseeing"),
    ];

    public static List<AlbumIdea> Find(
        IReadOnlyList<IdeaPhoto> photos,
        Func<long, IReadOnlyCollection<long>> inAlbum,
        IReadOnlySet<string> dismissed,
        int max = MaxIdeas,
        IReadOnlyDictionary<string, string>? relations = null)
    {
        relations ??= new Dictionary<string, string>();
        // Photos without a camera date are left out because their times cannot place them in a
        // session.
        var sorted = photos.Where(p => p.CameraDate).OrderBy(p => p.Taken).ToList();
        if (sorted.Count < MinPhotos) return [];

        // A share of 0 makes Home return the most common named place whatever its share. Ties go
        // to the place seen first in time order.
        var home = Home(sorted);
        var sessions = new List<List<IdeaPhoto>>();
        foreach (var p in sorted)
        {
            // Each photo is compared with the last photo of the current session, so a chain can
            // run long: 09:00, 12:00 and 15:30 form one session, and a photo at 20:00 starts a new
            // one.
            if (sessions.Count == 0 || p.Taken - sessions[^1][^1].Taken > Gap) sessions.Add([]);
            sessions[^1].Add(p);
        }

        var groups = new List<List<IdeaPhoto>>();
        foreach (var s in sessions)
        {
            // A session has a place only if it holds at least half of the session's named places.
            var place = Main(s.Select(p => p.Place), 0.5);
            // Stay from last night still counts when it's in the same place
            if (groups.Count > 0 && place is not null && !SamePlace(place, home))
            {
                var last = Main(groups[^1].Select(p => p.Place), 0.5);
                // Example: a Paris group ending Friday 22:00 takes a Paris session starting Sunday
                // 10:00, 36 hours later. Sessions at home are never joined this way.
                if (last is not null && SamePlace(last, place) && s[0].Taken - groups[^1][^1].Taken <= TripGap)
                {
                    groups[^1].AddRange(s);
                    continue;
                }
            }
            groups.Add(s.ToList());
        }

        // Photos already mostly in one album are skipped — grouping by date and
        // place would just mirror somebody's hand-sorting back.
        var ideas = new List<AlbumIdea>();
        foreach (var g in groups)
        {
            // Groups spanning more than 21 days are skipped as well as small ones.
            if (g.Count < MinPhotos || g[^1].Taken - g[0].Taken > TimeSpan.FromDays(21) ||
                MostlyAnAlbum(g.Select(p => p.Id).ToList(), inAlbum)) continue;
            var name = Name(g, home, relations);
            if (name is null || dismissed.Contains(name.Value.key)) continue;
            ideas.Add(new AlbumIdea(name.Value.key, name.Value.name, g[0].Taken, g[^1].Taken,
                                    g.Select(p => p.Id).ToList(),
                                    g.OrderByDescending(p => p.Best).Take(4).Select(p => p.Id).ToList(), name.Value.why));
        }

        // Place-based ideas come first, then the newest, and the list is then cut to max.
        return ideas.OrderByDescending(i => i.Why.StartsWith("Taken in", StringComparison.Ordinal))
                    .ThenByDescending(i => i.From).Take(max).ToList();
    }

    /// <summary>Photos that look like the same kind of moment whenever and wherever
    /// they were taken.</summary>
    public static List<AlbumIdea> Themes(
        IReadOnlyList<ThemeMatch> themes,
        IReadOnlyDictionary<long, IdeaPhoto> photos,
        Func<long, IReadOnlyCollection<long>> inAlbum,
        IReadOnlySet<string> dismissed,
        IReadOnlyList<AlbumIdea> already)
    {
        var ideas = new List<AlbumIdea>();
        foreach (var theme in themes)
        {
            // Ids missing from photos are dropped, and duplicates are removed before counting.
            var ids = theme.Ids.Where(photos.ContainsKey).Distinct().ToList();
            if (ids.Count < MinTheme) continue;
            var key = "theme|" + theme.Key;
            if (dismissed.Contains(key) || MostlyAnAlbum(ids, inAlbum)) continue;

            var set = ids.ToHashSet();
            // Example: a theme of 10 photos is skipped when any earlier idea holds 7 or more of
            // them.
            if (already.Any(a => a.Ids.Count(set.Contains) >= ids.Count * 0.7)) continue;

            var inGroup = ids.Select(id => photos[id]).ToList();
            var dated = inGroup.Where(p => p.CameraDate).Select(p => p.Taken).ToList();
            // Camera dates are preferred for the range, and every photo's Taken is used only when
            // none are dated.
            var from = dated.Count > 0 ? dated.Min() : inGroup.Min(p => p.Taken);
            var to = dated.Count > 0 ? dated.Max() : inGroup.Max(p => p.Taken);
            // The month label is added only when every photo is dated and they span 45 days or
            // less. This label takes the constructor slot that Find fills with the name.
            var why = dated.Count == inGroup.Count && to - from <= TimeSpan.FromDays(45)
                ? theme.Name + " · " + from.ToString("MMMM yyyy", CultureInfo.InvariantCulture)
                : theme.Name;
            ideas.Add(new AlbumIdea(key, why, from, to, ids,
                                    inGroup.OrderByDescending(p => p.Best).Take(4).Select(p => p.Id).ToList(),
                                    $"{ids.Count} photos that look like {theme.What}"));
        }
        return ideas.OrderByDescending(i => i.Ids.Count).ToList();
    }

    /// <summary>
    /// Counts how many of these photos each album holds and is true when one album has at least
    /// 60%. Example: 12 of 20. An empty id list gives 0 &gt;= 0, which is true.
    /// </summary>
    private static bool MostlyAnAlbum(IReadOnlyList<long> ids, Func<long, IReadOnlyCollection<long>> inAlbum) =>
        ids.SelectMany(inAlbum).GroupBy(a => a).Select(a => a.Count()).DefaultIfEmpty(0).Max() >= ids.Count * 0.6;

    internal static string? Home(IReadOnlyList<IdeaPhoto> photos) =>
        Main(photos.Select(p => p.Place), 0);

    /// <summary>
    /// Matching ignores case and returns the spelling seen first. Example: 5 of 10 named places at
    /// share 0.5 passes because 5 &gt;= 5.
    /// </summary>
    internal static string? Main(IEnumerable<string?> places, double share = 0.5)
    {
        var named = places.OfType<string>().ToList();
        if (named.Count == 0) return null;
        var best = named.GroupBy(p => p, StringComparer.OrdinalIgnoreCase).OrderByDescending(x => x.Count()).First();
        return best.Count() >= named.Count * share ? best.Key : null;
    }

    /// <summary>
    /// Null never matches anything, including another null.
    /// </summary>
    private static bool SamePlace(string? a, string? b) => a is not null && b is not null &&
                                                           a.Equals(b, StringComparison.OrdinalIgnoreCase);

    private static (string name, string why, string key)? Name(
        List<IdeaPhoto> g, string? home, IReadOnlyDictionary<string, string> relations)
    {
        var from = g[0].Taken;
        var to = g[^1].Taken;
        // Counts calendar days inclusively: 23:00 on 3 May to 01:00 on 4 May gives 2, so the title
        // says trip.
        var days = (to.Date - from.Date).Days + 1;
        var when = days == 1 ? from.ToString("d MMM yyyy", CultureInfo.InvariantCulture)
                 : from.Month == to.Month && from.Year == to.Year ? from.ToString("MMMM yyyy", CultureInfo.InvariantCulture)
                 : from.ToString("d MMM", CultureInfo.InvariantCulture) + " – " + to.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        // The start date starts every key, so the same kind of event on another day gets its own
        // key.
        var dayKey = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var place = Main(g.Select(p => p.Place));
        // Only the text before the first comma of the place is used in the title.
        var city = place?.Split(',')[0].Trim();
        // Names count only if they are on at least 30% of the photos. The top two are kept, and
        // spelling must match exactly.
        var people = g.SelectMany(p => p.People).GroupBy(n => n)
                      .Where(x => x.Count() >= g.Count * 0.3)
                      .OrderByDescending(x => x.Count()).Take(2).Select(x => x.Key).ToList();
        var who = people.Count == 0 ? "" : " with " + string.Join(" and ", people);

        // An away place is checked first. With no home known, any named place counts as away.
        if (city is not null && !SamePlace(place, home))
            return ($"{city} {(days > 1 ? "trip" : "day")} · {when}",
                    $"Taken in {place}{who}, {g.Count} photos",
                    dayKey + "|" + city.ToLowerInvariant());

        // Returns whatever relation the name has, not only Child.
        string? IsChild(string n) => relations.TryGetValue(n, out var r) ? r : null;
        var kid = people.FirstOrDefault(n => IsChild(n) == "Child");
        // Needs a Child among the top people and at least 25% of photos tagged party or cake, and
        // here the case must match.
        if (kid is not null && g.Count(p => p.Tags.Any(t => t is "party" or "cake")) >= g.Count * 0.25)
            return ($"{kid}'s party · {when}", $"A party with {kid}, {g.Count} photos",
                    dayKey + "|party|" + kid.ToLowerInvariant());
        foreach (var (tag, label) in Occasions)
        {
            if (g.Count(p => p.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase)) >= g.Count * 0.3)
                return ($"{label} · {when}", $"Looks like a {label.ToLowerInvariant()}{who}, {g.Count} photos",
                        dayKey + "|" + tag);
        }

        // Kin are people with any relation other than Friend or Me.
        var kin = people.Where(n => IsChild(n) is { } r && r != "Friend" && r != "Me").ToList();
        // Two kin are needed, or one if that one is a Child.
        if (kin.Count >= 2 || (kin.Count == 1 && IsChild(kin[0]) == "Child"))
            return ($"{(days > 1 ? "Days" : "Day")} with {string.Join(" and ", kin)} · {when}",
                    $"{g.Count} photos with {string.Join(" and ", kin)}", dayKey + "|family");
        return null;
    }

    /// <summary>People's names can repeat (two Sarahs), so the family is whoever we've
    /// been told about rather than whoever appears to have a certain name.</summary>
    public static List<AlbumIdea> FamilyIdeas(
        IReadOnlyList<IdeaPhoto> photos,
        IReadOnlyDictionary<string, string> relations,
        Func<long, IReadOnlyCollection<long>> inAlbum,
        IReadOnlySet<string> dismissed)
    {
        var ideas = new List<AlbumIdea>();
        // Without relations no family idea can be named.
        if (relations.Count == 0) return ideas;

        // Takes the first key with that relation, and null when none has it.
        string? Named(string relation) => relations.FirstOrDefault(r => r.Value == relation).Key;
        var me = Named("Me");
        var partner = Named("Partner");
        var children = relations.Where(r => r.Value == "Child").Select(r => r.Key).ToList();
        // Me and Partner count as family here. Only Friend is left out.
        var family = relations.Where(r => r.Value != "Friend").Select(r => r.Key).ToHashSet();

        foreach (var kid in children)
        {
            // One idea per child per year, newest year first, and each needs MinPhotos rather than
            // MinTheme.
            foreach (var y in photos.Where(p => p.CameraDate && p.People.Contains(kid))
                                    .GroupBy(p => p.Taken.Year).OrderByDescending(y => y.Key))
                Add($"people|child|{kid.ToLowerInvariant()}|{y.Key}",
                    $"{kid} in {y.Key}", $"{y.Count()} photos of {kid} from {y.Key}", y.ToList(), MinPhotos);
        }

        if (me is not null && partner is not null)
            Add("people|couple", me + " & " + partner,
                $"{photos.Count(p => p.People.Contains(me) && p.People.Contains(partner))} photos of the two of you",
                photos.Where(p => p.People.Contains(me) && p.People.Contains(partner)).ToList());

        // A photo counts only when three or more distinct family names are tagged on it.
        var allFamily = photos.Where(p => p.People.Count(family.Contains) >= 3).ToList();
        Add("people|all-of-us", "All of us", $"{allFamily.Count} photos with three or more of your family together", allFamily);

        foreach (var gp in relations.Where(r => r.Value == "Grandparent").Select(r => r.Key))
        {
            var with = photos.Where(p => p.People.Contains(gp) && p.People.Any(children.Contains)).ToList();
            // Lists only the children who actually appear with this grandparent.
            var names = string.Join(" and ", children.Where(c => with.Any(p => p.People.Contains(c))));
            Add("people|grand|" + gp.ToLowerInvariant(), names + " with " + gp,
                $"{with.Count} photos of {names} with {gp}", with);
        }
        return ideas;

        // Shared filter for every family idea. The group is sorted only to get its date range, and
        // covers are picked by Best.
        void Add(string key, string name, string why, List<IdeaPhoto> group, int min = MinTheme)
        {
            if (group.Count < min || dismissed.Contains(key) ||
                MostlyAnAlbum(group.Select(p => p.Id).ToList(), inAlbum)) return;
            var g = group.OrderBy(p => p.Taken).ToList();
            ideas.Add(new AlbumIdea(key, name, g[0].Taken, g[^1].Taken,
                                    g.Select(p => p.Id).ToList(),
                                    group.OrderByDescending(p => p.Best).Take(4).Select(p => p.Id).ToList(), why));
        }
    }
}
