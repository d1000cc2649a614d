namespace Prinotor.Premium.Notes;

/// <summary>A moment viewed as signals — all the caller fills in (a view of their catalogue).</summary>
public sealed record MomentFacts(
    long Id,
    DateTime Taken,
    /// <summary>Taken is the camera's own date — otherwise it is when the file was added, which clusters unrelated moments.</summary>
    bool CameraDate,
    double? Lat,
    double? Lon,
    string? Place,
    IReadOnlyList<string> People,
    /// <summary>Similarity between the two frames, 0–1 — the visual what neither a place nor a tag carries.</summary>
    float? LooksAlike,
    /// <summary>Where the moment lives now — the same folder is usually the same moment ("the other ones in this folder").</summary>
    string Folder,
    /// <summary>Confidently known to be at home — two moments at home share a place without being the same occasion.</summary>
    bool AtHome = false);

/// <summary>
/// Why holds the reasons in the order they were scored, shown to the person.
/// </summary>
public sealed record MomentMatch(long Id, int Score, IReadOnlyList<string> Why);

/// <summary>
/// "Similar moments" is agreement, not guessing — a match is offered only when an actual association
/// (close in time, same place, shared people) confirms it, and its score clears <see cref="MinScore"/>.
/// Closeness of a few days, looks and folder only add weight.
/// </summary>
public static class SimilarMoments
{
    /// <summary>Below this a match is chance proximity, not a pairing worth offering.</summary>
    public const int MinScore = 4;

    /// <summary>Most matches offered, best first.</summary>
    public const int Max = 80;

    /// <param name="candidates">The candidates — all your moments, or just one subject name's.</param>
    public static List<MomentMatch> Find(MomentFacts source, IEnumerable<MomentFacts> candidates, int max = Max)
    {
        // A candidate is kept only when a real association set together and the score reached
        // MinScore. The source itself is skipped by Id.
        var found = new List<MomentMatch>();
        foreach (var c in candidates)
        {
            if (c.Id == source.Id) continue;
            var why = new List<string>();
            int score = 0;
            bool together = false;     // an actual association — a few days apart or looking alike alone doesn't count

            // Closeness in time only counts when both dates come from the camera.
            if (source.CameraDate && c.CameraDate)
            {
                // Duration makes the gap the same whichever moment came first.
                var gap = (c.Taken - source.Taken).Duration();
                // Within 4 hours is worth 4, which reaches MinScore by itself.
                if (gap <= TimeSpan.FromHours(4)) { score += 4; why.Add("same moment"); together = true; }
                else if (c.Taken.Date == source.Taken.Date) { score += 2; why.Add("same day"); together = true; }
                else if (gap <= TimeSpan.FromDays(3)) { score += 1; why.Add("same few days"); }
            }
            // Coordinates are used only when both moments have both latitude and longitude.
            // Otherwise the named place is compared.
            if (source.Lat is double slat && source.Lon is double slon && c.Lat is double clat && c.Lon is double clon)
            {
                var km = Km(slat, slon, clat, clon);
                bool both = source.AtHome && c.AtHome;       // both at home = a shared place, but not a shared occasion
                // Two home moments within 1 km get 1 point and never set together. The |= keeps an
                // association already found through time.
                if (km <= 1) { score += both ? 1 : 4; why.Add(both ? "at home" : "same place"); together |= !both; }
                // Within 25 km is nearby — the same outing even when the GPS points differ.
                else if (km <= 25 && !both) { score += 2; why.Add(source.Place is { } bp ? $"near {bp.Split(',')[0]}" : "nearby"); together = true; }
            }
            // Without coordinates, the same named place counts — unless both are at home.
            else if (source.Place is { } sp && c.Place is { } cp && sp.Equals(cp, StringComparison.OrdinalIgnoreCase)
                     && !(source.AtHome && c.AtHome))
            {
                // Only the text before the first comma is shown: "Paris, France" becomes "in
                // Paris".
                score += 2; why.Add($"in {sp.Split(',')[0]}"); together = true;
            }
            // People (or pets) named in both.
            var shared = source.People.Intersect(c.People, StringComparer.OrdinalIgnoreCase).ToList();
            if (shared.Count > 0)
            {
                // Each shared person is worth 2, capped at 4, so one person gives 2 and two or
                // more give 4. At most three names are listed.
                score += Math.Min(4, 2 * shared.Count);
                why.Add("with " + string.Join(" and ", shared.Take(3)));
                together = true;
            }
            // Frames that look alike add weight, but don't confirm a match on their own.
            if (c.LooksAlike is { } la)
            {
                if (la >= 0.88f) { score += 2; why.Add("looks alike"); }
                else if (la >= 0.80f) score += 1;
            }

            // The same folder is usually the same occasion — the person's own organising, and often the only
            // signal for moments without coordinates.
            if (source.Folder.Length > 0 && c.Folder.Equals(source.Folder, StringComparison.OrdinalIgnoreCase)) score++;

            // A near-identical frame within a few days is a burst — an association on its own.
            if (!together && c.LooksAlike is { } near && near >= 0.92f && why.Contains("same few days")) together = true;

            // Example: same few days (1), a frame at 0.92 or above (2) and the same folder (1)
            // make 4, which is offered as a burst.
            if (together && score >= MinScore) found.Add(new MomentMatch(c.Id, score, why));
        }
        // The sort is stable, so equal scores keep the candidates' order. A max of 0 or less
        // returns nothing.
        return [.. found.OrderByDescending(m => m.Score).Take(max)];
    }

    internal static double Km(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = (lat2 - lat1) * Math.PI / 180;
        var dLon = (lon2 - lon1) * Math.PI / 180;
        var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Haversine distance, where 12742 is Earth's mean diameter in km. Min(1, …) keeps rounding
        // from pushing Asin's argument past 1.
        return 12742 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }
}
