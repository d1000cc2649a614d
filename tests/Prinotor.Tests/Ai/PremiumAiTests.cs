/*
 * Checks two self-contained parts of AI search: ranking by cosine against a query vector, and the
 * CLIP tokenizer's rank-ordered merges and fixed-length output.
 */
using Prinotor.Premium.Ai;
using Xunit;

namespace Prinotor.Tests.Ai;

public sealed class PremiumAiTests
{
    [Fact]
    public void PhotosRankByCosineAboveTheBaselineAndTheTokenizerMergesByRank()
    {
        float[] beach = ClipModel.Normalize([1, 0, 0]), plain = ClipModel.Normalize([0, 0, 1]);
        // Cosines with beach: item 2 about 0.98, item 3 about 0.71 and item 1 zero, giving the
        // order 2, 3, 1.
        var ranked = TextMatcher.Rank(beach, plain,
        [
            (1, ClipModel.Normalize([0, 1, 1])),
            (2, ClipModel.Normalize([1, 0, .2f])),
            (3, ClipModel.Normalize([1, 1, 0])),
        ]);
        Assert.Equal([2L, 3L, 1L], ranked.Select(m => m.MediaId));
        Assert.Equal(1f, ClipModel.Dot(beach, beach), 4);

        using var dir = new TempFolder();
        var vocab = dir.File("vocab.json", """{"<|startoftext|>":0,"<|endoftext|>":1,"d":2,"o":3,"g</w>":4,"do":5,"dog</w>":6,"a</w>":7}""");
        var merges = dir.File("merges.txt", "#version: 0.2\nd o\ndo g</w>\n");
        // A becomes a</w> (7), and dog merges d o into do, then do g</w> into dog</w> (6), between
        // start 0 and end 1, padded with 1 to Length.
        var ids = new ClipTokenizer(vocab, merges).Encode("A  DOG");
        Assert.Equal(ClipTokenizer.Length, ids.Length);
        Assert.Equal([0L, 7, 6, 1, 1], ids.Take(5));
    }
}
