using System.Numerics;
using Prinotor.Core.Duplicates;

namespace Prinotor.Premium.Ai;

/// <summary>
/// Grouping photos by how they LOOK, using the CLIP vector of each photo.
///
/// Time never separates two groups. It is read only to choose how strictly
/// a photo is compared with a group: one taken close to a group's shots is
/// held to the looser threshold.
/// </summary>
public static class SimilarGroups
{
    /// <summary>Above this many photos the pass compares each photo only with likely groups.</summary>
    public const int ExhaustiveUpTo = 3000;

    /// <summary>
    /// Two minutes. A photo taken this close to a group's first or last shot
    /// is judged by the looser threshold.
    /// </summary>
    public static readonly TimeSpan BurstWindow = TimeSpan.FromMinutes(2);

    /// <summary>How long a group stays among the recently seen groups after its last dated shot.</summary>
    private static readonly TimeSpan RecentWindow = TimeSpan.FromHours(1);

    /// <summary>
    /// What counts as the same picture, per sensitivity: the bar in general,
    /// and the bar for a photo taken near the group's shots.
    /// </summary>
    public static (float closeness, float consider) Thresholds(
        SimilarLevel level) => level switch
    {
        SimilarLevel.NearlyIdentical => (0.97f, 0.95f),
        SimilarLevel.VerySimilar => (0.93f, 0.89f),
        _                     => (0.90f, 0.86f),
    };

    /// <summary>
    /// The group each photo belongs in, on how it LOOKS.
    ///
    /// One pass in time order. A photo joins the cluster whose picture it
    /// best agrees with when that agreement clears the bar for its time,
    /// and the new photo moves that cluster's picture to suit itself.
    /// A photo close to nothing starts a group of its own. Only groups of
    /// two or more are returned, largest first.
    /// </summary>
    public static IReadOnlyList<SimilarGroup> Find(
        IReadOnlyList<SimilarItem> items,
        SimilarLevel level,
        CancellationToken ct = default,
        Action<double>? progress = null,
        int exhaustiveUpTo = ExhaustiveUpTo)
    {
        // Fewer than two photos cannot form a group of two, so nothing is returned.
        var (closeness, consider) = Thresholds(level);
        if (items.Count < 2) return Array.Empty<SimilarGroup>();

        // Order in time, undated photos at the end.
        var order = Enumerable.Range(0, items.Count)
            .OrderBy(i => items[i].Taken ?? DateTime.MaxValue).ThenBy(i => items[i].Id).ToList();

        // Above the exhaustive size a photo is only compared with the groups
        // filed under its index cells, plus the groups seen recently.
        var index = items.Count > exhaustiveUpTo ? CoarseIndex.Build(items, ct) : null;
        // One list of groups per index cell; a group is filed in each cell it has been added to.
        var bucket = index == null ? null : Enumerable.Range(0, index.CellCount)
                                                     .Select(_ => new List<Cluster>()).ToArray();
        // Groups that took a dated photo within the last hour.
        var recent = new List<Cluster>();
        var candidates = new List<Cluster>();

        var clusters = new List<Cluster>();
        // Grown to twice the candidate count when too small, so it is rarely reallocated; only the
        // first candidates.Count entries hold this photo's scores.
        float[] scores = new float[1024];    // reused, size varies per photo
        int seenMark = 0;
        int p = 0;
        foreach (var i in order)
        {
            ct.ThrowIfCancellationRequested();
            p++;
            // Reports every 1000 photos: the 1000th of 3000 reports about 0.333.
            if (progress != null && p % 1000 == 0) progress((double)p / items.Count);
            var it = items[i];
            Cluster? best = null;
            float bestScore = float.MinValue;

            // Ties keep the earliest group because the test is strict and groups are in creation
            // order, the same rule as the Order tie-break below.
            if (index == null)
            {
                // Every dot product is independent, so they are computed
                // in parallel first.
                var all = new float[clusters.Count];
                Parallel.For(0, clusters.Count, c => all[c] = Dot(clusters[c].Centroid, it.Embedding));
                for (int c = 0; c < clusters.Count; c++)
                {
                    // A photo near the group's time span is held to the looser bar.
                    float agree = clusters[c].NearInTime(it.Taken) ? consider : closeness;
                    if (all[c] >= agree && all[c] > bestScore) { best = clusters[c]; bestScore = all[c]; }
                }
            }
            else
            {
                // Photos come in time order, so a group whose last dated shot is over an hour
                // before this one, or that has no dated shot, is dropped from the recent list.
                if (it.Taken is { } t)
                    recent.RemoveAll(c =>
                    {
                        bool drop = c.To is not { } e || e < t - RecentWindow;
                        if (drop) c.InRecent = false;
                        return drop;
                    });
                else if (recent.Count > 0)
                {
                    // Undated photos come last and are never near in time, so the recent list is
                    // emptied once for good.
                    foreach (var c in recent) c.InRecent = false;
                    recent.Clear();
                }

                // A fresh mark per photo means a group whose Mark equals it is already a
                // candidate, with no need to reset marks.
                seenMark++;
                candidates.Clear();
                foreach (var c in recent)
                    if (c.Mark != seenMark) { c.Mark = seenMark; candidates.Add(c); }
                // The groups filed under any of this photo's nearest cells.
                foreach (int cell in index.Probes[i])
                    foreach (var c in bucket![cell])
                        if (c.Mark != seenMark) { c.Mark = seenMark; candidates.Add(c); }

                if (scores.Length < candidates.Count) scores = new float[candidates.Count * 2];
                float[] emb = it.Embedding;
                // Parallel only from 512 candidates, in chunks of 256: 600 candidates run as
                // 0–255, 256–511 and 512–599.
                if (candidates.Count >= 512)
                    Parallel.For(0, (candidates.Count + 255) / 256, chunk =>
                    {
                        for (int k = chunk * 256, end = Math.Min(candidates.Count, k + 256); k < end; k++)
                            scores[k] = Dot(candidates[k].Centroid, emb);
                    });
                else
                    for (int k = 0; k < candidates.Count; k++) scores[k] = Dot(candidates[k].Centroid, emb);
                for (int k = 0; k < candidates.Count; k++)
                {
                    var c = candidates[k];
                    float sim = scores[k];
                    if (sim < (c.NearInTime(it.Taken) ? consider : closeness)) continue;
                    // Since sim cleared a bar above float.MinValue, equal scores mean best is
                    // already set; the lower Order wins.
                    if (sim > bestScore || (sim == bestScore && c.Order < best!.Order)) { best = c; bestScore = sim; }
                }
            }

            if (best == null)
            {
                // The new group's Order is its position in the clusters list.
                best = new Cluster(clusters.Count, i, it.Embedding);
                clusters.Add(best);
            }
            else best.Add(i, it.Embedding);

            // After joining, so the group's time span includes this photo.
            best.Seen(it.Taken);
            if (index != null)
            {
                // A group is filed only under the nearest cell of each photo it takes; the set
                // stops it being filed twice.
                int cell = index.Probes[i][0];
                if (best.Cells.Add(cell)) bucket![cell].Add(best);
                // Only dated photos put a group on the recent list, and InRecent keeps it there
                // once.
                if (it.Taken != null && !best.InRecent) { best.InRecent = true; recent.Add(best); }
            }
        }
        progress?.Invoke(1);

        // Groups of two or more, ids in time order with undated last, scored by the member least
        // like the final centroid.
        return clusters.Where(c => c.Members.Count > 1)
                       .Select(c => new SimilarGroup(
                           c.Members.Select(i => items[i]).OrderBy(x => x.Taken ?? DateTime.MaxValue)
                                    .ThenBy(x => x.Id).Select(x => x.Id).ToList(),
                           c.Members.Min(i => Dot(c.Centroid, items[i].Embedding))))
                       .OrderByDescending(g => g.Ids.Count).ToList();
    }

    /// <summary>How alike two vectors are: their dot product.</summary>
    public static float Dot(float[] a, float[] b)
    {
        // Only the shorter length is compared; extra entries are ignored.
        int n = Math.Min(a.Length, b.Length);
        float s = 0;
        int i = 0;
        if (Vector.IsHardwareAccelerated)
        {
            int w = Vector<float>.Count;
            var acc = Vector<float>.Zero;
            // Whole vector widths first; the remainder runs in the scalar loop. 512 entries at
            // width 8 take 64 steps and leave none.
            for (; i <= n - w; i += w) acc += new Vector<float>(a, i) * new Vector<float>(b, i);
            // The dot with all ones adds up the lanes.
            s = Vector.Dot(acc, Vector<float>.One);
        }
        for (; i < n; i++) s += a[i] * b[i];
        return s;
    }

    /// <summary>
    /// A group being built: its members, the running sum and normalised
    /// centroid of their vectors, and the span of time they were taken in.
    /// </summary>
    private sealed class Cluster(int order, int first, float[] embedding)
    {
        public readonly int Order = order;                     // for a deterministic tie-break
        public readonly List<int> Members = [first];           // indices into items
        /// <summary>
        /// Cloned because Add writes into Sum; the item's own vector must stay unchanged.
        /// </summary>
        public readonly float[] Sum = (float[])embedding.Clone(); // running total of members' vectors
        public float[] Centroid = embedding;                   // the picture the group is measured against
        public DateTime? From, To;
        /// <summary>Adds a member and moves the centroid to the normalised sum.</summary>
        public void Add(int i, float[] e)
        {
            Members.Add(i);
            // Only the entries both vectors have are added.
            for (int k = 0; k < Sum.Length && k < e.Length; k++) Sum[k] += e[k];
            // Cost is one vector per photo, independent of group size.
            float norm = MathF.Sqrt(Dot(Sum, Sum));
            // A zero sum cannot be normalised, so it is used as it stands.
            if (norm <= 0) { Centroid = Sum; return; }
            var unit = new float[Sum.Length];
            for (int k = 0; k < unit.Length; k++) unit[k] = Sum[k] / norm;
            Centroid = unit;
        }

        /// <summary>Whether the group is in the list of recently seen groups.</summary>
        public bool InRecent;
        /// <summary>The index cells this group is filed under.</summary>
        public readonly HashSet<int> Cells = [];

        /// <summary>A group seen once, so it is not measured twice for the same photo.</summary>
        public int Mark = -1;

        public void Seen(DateTime? t)
        {
            // Undated photos do not widen the span.
            if (t is not { } d) return;
            if (From == null || d < From) From = d;
            if (To == null || d > To) To = d;
        }

        /// <summary>
        /// True only when both photo and group are dated. A group shot 10:00–10:05 counts 10:06 as
        /// near, but not 10:08.
        /// </summary>
        public bool NearInTime(DateTime? t)
            => t is { } d && From is { } a && To is { } b &&
               d >= a - BurstWindow && d <= b + BurstWindow;
    }

    /// <summary>
    /// Cells for the large-library pass: k-means centres over a sample of
    /// the photos, and each photo's nearest few centres, so a photo is only
    /// compared with the groups filed under those cells.
    /// </summary>
    private sealed class CoarseIndex
    {
        public required int CellCount { get; init; }
        public required int[][] Probes { get; init; }

        /// <summary>
        /// K-means over a random sample, then every photo's <see cref="ProbeCount"/>
        /// nearest centres, nearest first.
        /// </summary>
        private const int ProbeCount = 8;
        private const int SampleSize = 20000;
        private const int Rounds = 6;

        public static CoarseIndex Build(IReadOnlyList<SimilarItem> items,
            System.Threading.CancellationToken ct)
        {
            int n = items.Count;
            // A fixed seed gives the same cells, and so the same groups, on every run over the
            // same photos.
            var rng = new Random(42);
            var order = Enumerable.Range(0, n).OrderBy(_ => rng.Next()).ToArray();
            var sample = order.Take(Math.Min(n, SampleSize)).ToArray();
            int dim = items[0].Embedding.Length;
            // About 2√n cells, kept within 16..4096 and the sample size: 10,000 photos give 200;
            // five million give 4096.
            int k = Math.Min(sample.Length, Math.Clamp(2 * (int)Math.Sqrt(n), 16, 4096));
            // The first k photos of the shuffled sample seed the centres.
            var centers = sample.Take(k).Select(i => (float[])items[i].Embedding.Clone()).ToArray();
            var assign = new int[sample.Length];
            for (int pass = 0; pass < Rounds; pass++)
            {
                ct.ThrowIfCancellationRequested();
                Parallel.For(0, sample.Length, s => assign[s] = Nearest(centers, items[sample[s]].Embedding));
                var sum = new float[k][];
                for (int c = 0; c < k; c++) sum[c] = new float[dim];
                for (int s = 0; s < sample.Length; s++)
                {
                    var e = items[sample[s]].Embedding;
                    var v = sum[assign[s]];
                    for (int d = 0; d < dim && d < e.Length; d++) v[d] += e[d];
                }
                for (int c = 0; c < k; c++)
                {
                    float norm = MathF.Sqrt(Dot(sum[c], sum[c]));
                    // A cell that drew no photos keeps its previous centre.
                    if (norm <= 0) continue;
                    for (int d = 0; d < dim; d++) sum[c][d] /= norm;
                    centers[c] = sum[c];
                }
            }
            var probes = new int[n][];
            // Never more probes than cells.
            int probe = Math.Min(ProbeCount, k);
            Parallel.For(0, n, new System.Threading.Tasks.ParallelOptions { CancellationToken = ct }, i =>
            {
                var e = items[i].Embedding;
                var best = new int[probe]; var bestScore = new float[probe];
                Array.Fill(bestScore, float.MinValue);
                for (int c = 0; c < k; c++)
                {
                    var s = Dot(centers[c], e);
                    // The probe list is kept sorted best first; a score not beating the last entry
                    // is skipped, otherwise it is shifted into place.
                    if (s <= bestScore[probe - 1]) continue;
                    int at = probe - 1;
                    while (at > 0 && bestScore[at - 1] < s) { bestScore[at] = bestScore[at - 1]; best[at] = best[at - 1]; at--; }
                    bestScore[at] = s; best[at] = c;
                }
                probes[i] = best;
            });
            return new CoarseIndex { CellCount = k, Probes = probes };
        }

        private static int Nearest(float[][] centers, float[] e)
        {
            int at = 0;
            float best = float.MinValue;
            for (int c = 0; c < centers.Length; c++)
            {
                float s = Dot(centers[c], e);
                if (s > best) { best = s; at = c; }
            }
            return at;
        }
    }
}
