using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Prinotor.Premium.Ai;

/// <summary>
/// CLIP's byte-pair tokenizer over the model's <c>vocab.json</c> and <c>merges.txt</c>: the text in
/// lower case, split into words, each word's bytes merged pair by pair in the order the merges list
/// gives, then framed by the start and end tokens and padded with the end token to 77.
/// </summary>
public sealed partial class ClipTokenizer
{
    public const int Length = 77;
    const string Start = "<|startoftext|>", End = "<|endoftext|>";

    readonly Dictionary<string, int> _vocab;
    readonly Dictionary<(string, string), int> _ranks = [];
    static readonly string[] ByteChars = BytesToUnicode();

    public ClipTokenizer(string vocabPath, string mergesPath)
    {
        _vocab = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(vocabPath)) ?? [];
        int rank = 0;
        foreach (var line in File.ReadLines(mergesPath))
        {
            if (line.StartsWith("#version") || line.Length == 0) continue;
            var parts = line.Split(' ');
            if (parts.Length == 2) _ranks.TryAdd((parts[0], parts[1]), rank++);
        }
    }

    public int StartId => _vocab.GetValueOrDefault(Start, 49406);
    public int EndId => _vocab.GetValueOrDefault(End, 49407);

    /// <summary>The token ids of a text, 77 long: start, the words' pieces (cut short to fit), end, then end again as padding.</summary>
    public long[] Encode(string text)
    {
        var ids = new List<long> { StartId };
        string clean = Spaces().Replace(text, " ").Trim().ToLowerInvariant();
        foreach (Match word in Words().Matches(clean))
        {
            string mapped = string.Concat(Encoding.UTF8.GetBytes(word.Value).Select(b => ByteChars[b]));
            foreach (var piece in Bpe(mapped))
                if (_vocab.TryGetValue(piece, out int id)) ids.Add(id);
        }
        if (ids.Count > Length - 1) ids.RemoveRange(Length - 1, ids.Count - (Length - 1));
        while (ids.Count < Length) ids.Add(EndId);
        return [.. ids];
    }

    /// <summary>One word's pieces: its characters, the last marked as ending the word, merged by rank until no known pair is left.</summary>
    string[] Bpe(string word)
    {
        var parts = word.Select(c => c.ToString()).ToList();
        parts[^1] += "</w>";
        while (parts.Count > 1)
        {
            int best = -1, bestRank = int.MaxValue;
            for (int i = 0; i < parts.Count - 1; i++)
                if (_ranks.TryGetValue((parts[i], parts[i + 1]), out int r) && r < bestRank) { bestRank = r; best = i; }
            if (best < 0) break;
            var (a, b) = (parts[best], parts[best + 1]);
            var merged = new List<string>(parts.Count);
            for (int i = 0; i < parts.Count; i++)
            {
                if (i < parts.Count - 1 && parts[i] == a && parts[i + 1] == b) { merged.Add(a + b); i++; }
                else merged.Add(parts[i]);
            }
            parts = merged;
        }
        return [.. parts];
    }

    /// <summary>GPT-2's table giving each byte a printable character, which vocab.json and merges.txt are written in.</summary>
    static string[] BytesToUnicode()
    {
        var map = new string[256];
        int extra = 0;
        for (int b = 0; b < 256; b++)
        {
            bool printable = b is >= '!' and <= '~' or >= 0xA1 and <= 0xAC or >= 0xAE and <= 0xFF;
            map[b] = ((char)(printable ? b : 256 + extra++)).ToString();
        }
        return map;
    }

    [GeneratedRegex(@"\s+")] private static partial Regex Spaces();
    [GeneratedRegex(@"<\|startoftext\|>|<\|endoftext\|>|'s|'t|'re|'ve|'m|'ll|'d|[\p{L}]+|[\p{N}]|[^\s\p{L}\p{N}]+", RegexOptions.IgnoreCase)]
    private static partial Regex Words();
}
