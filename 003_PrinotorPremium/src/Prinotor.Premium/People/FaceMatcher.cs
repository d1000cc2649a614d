namespace Prinotor.Premium.People;

/// <summary>
/// Who a face is, decided by its own embedding rather than the subject's words — a year of
/// photos of a hat can never outvote the face it happens to be over (PEOPLE.md §15.3,
/// §17.2). Plain arithmetic over the vectors: no models, no box.
/// </summary>
public static class FaceMatcher
{
    /// <summary>
    /// The winner must clear the runner-up by this much before anyone is let off asking —
    /// the same bar the old text match used, aimed at faces instead.
    /// </summary>
    public const float SureMargin = 0.06f;

    public sealed record Match(long PersonId, float Similarity, bool Sure = false);

    /// <summary>
    /// One face against every person's references. A person with several references is
    /// scored on their best, blended with their strongest few (PEOPLE.md §9.4): a posed
    /// reference and a profile one fill different corners of the space, and what they share
    /// is the person.
    /// </summary>
    /// <param name="rejected">Asked before and said no (PEOPLE.md §12.4).</param>
    public static Match? Best(float[] face, IEnumerable<(long person, float[] vector)> references,
        ISet<long>? rejected = null, float threshold = FaceEngine.SamePersonThreshold) =>
        new Index(references).Rank(face, rejected, threshold).FirstOrDefault();

    /// <summary>
    /// People already confirmed are off the table; of the rest, the most similar face claims
    /// its person first, so two of a photo's faces can't both become one person
    /// (PEOPLE.md §10.4-C).
    /// </summary>
    public static Dictionary<long, Match> Assign(
        IEnumerable<(long face, IReadOnlyList<Match> candidates)> faces,
        IEnumerable<long> confirmedPeople)
    {
        // Confirmed people count as taken before any face claims one.
        var taken = confirmedPeople.ToHashSet();
        var result = new Dictionary<long, Match>();

        // Most confident face takes its person first; nobody claims one twice.
        foreach (var (face, match) in faces.SelectMany(f => f.candidates.Select(m => (face: f.face, match: m)))
                                           .OrderByDescending(x => x.match.Similarity))
        {
            // A face whose candidates are all taken ends up with no entry in the result.
            if (result.ContainsKey(face) || taken.Contains(match.PersonId))
                continue;
            result[face] = match;
            taken.Add(match.PersonId);
        }
        return result;
    }

    /// <summary>
    /// The references, grouped by person once and then asked face after face, instead of
    /// regrouped on every call (PEOPLE.md §10.4-E). Faces known not to be a person keep that
    /// person from matching anything at least as close to them.
    /// </summary>
    public sealed class Index
    {
        /// <summary>
        /// Repeated entries for one person add more references to that person.
        /// </summary>
        private readonly Dictionary<long, List<float[]>> _refs = new();

        public Index(IEnumerable<(long person, float[] vector)> references, IEnumerable<(long person, float[] vector)>? notThem = null)
        {
            foreach (var (person, vector) in references)
            {
                if (!_refs.TryGetValue(person, out var list))
                    list = _refs[person] = new List<float[]>();
                list.Add(vector);
            }
            _not = new();
            foreach (var (person, vector) in notThem ?? Array.Empty<(long, float[])>())
            {
                if (!_not.TryGetValue(person, out var list))
                    list = _not[person] = new List<float[]>();
                list.Add(vector);
            }
        }

        private readonly Dictionary<long, List<float[]>> _not;

        /// <summary>The person's best reference, blended with the mean of their top three once they have three (PEOPLE.md §9.4).</summary>
        public float Score(float[] face, long person)
        {
            // A person with no references scores 0, which is below both thresholds.
            if (!_refs.TryGetValue(person, out var vectors))
                return 0;
            // For unit vectors, −1 is the lowest possible cosine.
            float best = -1, second = -1, third = -1;
            foreach (var vector in vectors)
            {
                var sim = Ai.ClipModel.Dot(face, vector);
                if (sim > best) { third = second; second = best; best = sim; }
                else if (sim > second) { third = second; second = sim; }
                else if (sim > third) third = sim;
            }
            // Example: a best of 0.6 with 0.5 and 0.4 behind it gives 0.65·0.6 + 0.35·0.5 = 0.565.
            // The blend never exceeds best.
            return vectors.Count < 3 ? best : 0.65f * best + 0.35f * ((best + second + third) / 3);
        }

        /// <summary>
        /// Who a face is, best first — the same ranking <see cref="FaceMatcher.Best"/> does.
        /// Empty when nobody clears the threshold, rejected people aside. Only the top match
        /// can be sure, and only when it clears the auto-name bar and the runner-up by
        /// <see cref="SureMargin"/>.
        /// </summary>
                public IReadOnlyList<Match> Rank(float[] face, ISet<long>? rejected = null, float threshold = FaceEngine.SamePersonThreshold)
        {
            var ranked = new List<(long person, float sim)>();
            foreach (var person in _refs.Keys)
            {
                if (rejected?.Contains(person) == true)
                    continue;
                var score = Score(face, person);
                if (score < threshold)
                    continue;
                // Any known-not-them face that is at least as similar as the person's score vetoes
                // that person.
                if (_not.TryGetValue(person, out var nots) && nots.Any(n => Ai.ClipModel.Dot(face, n) >= score))
                    continue;
                ranked.Add((person, score));
            }
            // Descending by similarity, so index 0 is the top match.
            ranked.Sort((x, y) => y.sim.CompareTo(x.sim));
            // Only index 0 can be sure. A lone match needs only the 0.55 bar; otherwise it also
            // needs a 0.06 lead.
            return ranked.Select((x, i) => new Match(x.person, x.sim, i == 0 && x.sim >= FaceEngine.AutoNameThreshold
                                && (ranked.Count == 1 || x.sim - ranked[1].sim >= SureMargin))).ToList();
        }
    }
}
