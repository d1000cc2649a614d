using Prinotor.Core.Ai;

namespace Prinotor.Premium.Ai;

/// <summary>Finding photos by describing them in words.</summary>
public static class TextMatcher
{
    /// <summary>
    /// The description as a vector, so it can be compared with photo
    /// vectors: the normalised sum of the description wrapped as two
    /// captions and as written.
    /// </summary>
    public static float[] Describe(IClipEmbedder model, string description)
    {
        // Trimmed so stray spaces do not change the captions.
        var d = description.Trim();
        var captions = new[] { "a photo of " + d, "a picture of " + d, d };
        // The vector length is taken from the model's output for the first caption.
        var acc = new float[model.EmbedText(captions[0]).Length];
        foreach (var c in captions)
        {
            var v = model.EmbedText(c);
            // Each caption's vector is assumed to be at least as long as the first.
            for (int i = 0; i < acc.Length; i++) acc[i] += v[i];
        }
        return ClipModel.Normalize(acc);
    }

    /// <summary>
    /// Photos by how much better they match the description than the
    /// baseline, best first. </summary>
    public static IReadOnlyList<AiMatch> Rank(
        float[] description, float[] baseline, IEnumerable<(long Id, float[] Clip)> images)
        => images.Select(i => new AiMatch(i.Id, ClipModel.Dot(i.Clip, description) - ClipModel.Dot(i.Clip, baseline)))
                 .OrderByDescending(m => m.Score).ToList();
}
