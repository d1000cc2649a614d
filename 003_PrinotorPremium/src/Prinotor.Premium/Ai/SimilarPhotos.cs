using Prinotor.Core.Ai;

namespace Prinotor.Premium.Ai;

/// <summary>
/// "Find Similar" from examples rather than one photo: several pictures of
/// one subject against a whole library. Each candidate is scored by the
/// example it looks most like.
/// </summary>
public static class SimilarPhotos
{
    /// <summary>
    /// A candidate is kept when it looks this much like an example, or the
    /// lower amount when it was also taken around the examples' time.
    /// </summary>
    public const float StrongLook = 0.84f, LookIfSameTime = 0.62f;
    public static readonly TimeSpan SameTimeWindow = TimeSpan.FromHours(12);

    public static IReadOnlyList<SimilarMatch> Rank(
        IReadOnlyList<(float[] Clip, DateTime? Taken)> examples,
        IEnumerable<(long Id, float[] Clip, DateTime? Taken)> candidates,
        int max = 200)
    {
        // With no examples, nothing can match.
        if (examples.Count == 0) return Array.Empty<SimilarMatch>();
        // Time only counts when the dated examples lie within three weeks of
        // each other; the window then reaches twelve hours past either end.
        var spread = examples.Where(e => e.Taken != null).Select(e => e.Taken!.Value).OrderBy(d => d).ToList();
        // When false, from is DateTime.MaxValue and to DateTime.MinValue, so no candidate counts
        // as same time.
        bool atTime = spread.Count > 0 && spread[^1] - spread[0] <= TimeSpan.FromDays(21);
        var from = atTime ? spread[0] - SameTimeWindow : DateTime.MaxValue;
        var to   = atTime ? spread[^1] + SameTimeWindow : DateTime.MinValue;
        // Above 300 examples an evenly spaced selection of them is compared.
        IReadOnlyList<(float[] Clip, DateTime? Taken)> pool =
            examples.Count > 300 ? examples.Where((_, i) => i % (examples.Count / 300 + 1) == 0).ToList() : examples;
        var scored = new List<SimilarMatch>();
        foreach (var (id, c, taken) in candidates)
        {
            float best = -1;
            foreach (var (ec, _) in pool) { float s = Dot(ec, c); if (s > best) best = s; }
            bool time = taken is { } t && t >= from && t <= to;
            if (best >= StrongLook || (time && best >= LookIfSameTime))
                scored.Add(new SimilarMatch(id, best + (time ? 0.1f : 0), best, time));
        }
        return scored.OrderByDescending(r => r.Score).Take(max).ToList();
    }

    private static float Dot(float[] a, float[] b)
    {
        int n = Math.Min(a.Length, b.Length);
        float s = 0;
        for (int i = 0; i < n; i++) s += a[i] * b[i];
        return s;
    }
}
