namespace Prinotor.Premium.Ai;

/// <summary>
/// A page's share of a large, similarity-ranked set that spreads across it
/// instead of reading down it.
///
/// Greedy: each round takes the photo least like anything already chosen
/// (or, without a vector, the one farthest in rank from the chosen ones),
/// with a bonus for brightness and a slight preference for higher rank.
/// </summary>
public static class VariedPick
{
    /// <summary>Item1 is the photo's id, item2 its CLIP vector, item3 the brightness.</summary>
    public static List<long> Pick(IReadOnlyList<(long Id, float[]? Clip, float Luma)> items, int count)
    {
        int n = items.Count;
        // When asking for all of them or more, they come back in their given order.
        if (count >= n) return items.Select(i => i.Id).ToList();
        var chosen = new List<int>();
        var nearest = new float[n];
        // -1 marks a photo not yet compared with any chosen vector.
        Array.Fill(nearest, -1f);
        var taken = new bool[n];
        for (int round = 0; round < count; round++)
        {
            int bestAt = -1; float best = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                if (taken[i]) continue;
                // Without a vector, gap is rank distance to the nearest chosen photo over n/count,
                // capped at 1: with 1000 photos and 10 wanted, one 50 places away scores 0.5.
                float gap = items[i].Clip == null ? chosen.Count == 0 ? 1 : Math.Min(1, (float)chosen.Min(j => Math.Abs(j - i)) / Math.Max(1, n / Math.Max(1, count)))
                                                  : chosen.Count == 0 ? 1 : 1 - nearest[i];
                // The tiny rank term breaks ties toward higher-ranked photos.
                float score = gap + 0.25f * items[i].Luma - 0.0001f * i;
                if (score > best) { best = score; bestAt = i; }
            }
            if (bestAt < 0) break;
            taken[bestAt] = true; chosen.Add(bestAt);
            // A chosen photo without a vector leaves the other photos' nearest scores unchanged.
            if (items[bestAt].Clip is not { } c) continue;
            for (int i = 0; i < n; i++)
                if (!taken[i] && items[i].Clip is { } cc)
                    nearest[i] = Math.Max(nearest[i], ClipModel.Dot(c, cc));
        }
        return chosen.Select(i => items[i].Id).ToList();
    }
}
