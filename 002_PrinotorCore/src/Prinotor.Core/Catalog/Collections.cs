using System.Globalization;
using System.Text.RegularExpressions;
using Prinotor.Core.Model;

namespace Prinotor.Core.Catalog;

/// <summary>
/// A playlist-like grouping.
/// </summary>
public sealed record MediaCollection(long Id, string Name, CollectionKind Kind, int ItemCount,
    long? CoverMediaId);

/// <summary>A file within a <see cref="MediaCollection"/>, in play order.</summary>
public sealed record CollectionItem(int Position, MediaFile Media, string Label);

public static partial class CollectionRules
{
    public const int MaxNameLength = 80;

    /// <summary>
    /// What to call one item inside a series or anthology: the part of its filename that
    /// identifies which item it is, or empty when the filename carries no such cue.
    /// "Some Film Pt. 2 (1999)" becomes "Part 2".
    /// </summary>
    public static string Label(string fileName)
    {
        var file = Path.GetFileNameWithoutExtension(fileName);

        // Season-and-episode forms go before EpisodeOnly, which would otherwise read "S01 E02" as
        // just "E02" and lose the season.
        var seasonEpisode = SeasonEpisode().Match(file);
        if (seasonEpisode.Success)
        {
            // Pads to two digits, so "s1e5" gives "S01E05". A three-digit episode stays "E100".
            // Groups hold at most three digits, so int.Parse cannot overflow.
            return $"S{int.Parse(seasonEpisode.Groups[1].Value, CultureInfo.InvariantCulture):00}"
                 + $"E{int.Parse(seasonEpisode.Groups[2].Value, CultureInfo.InvariantCulture):00}";
        }

        var cross = CrossEpisode().Match(file);
        if (cross.Success)
        {
            return $"S{int.Parse(cross.Groups[1].Value, CultureInfo.InvariantCulture):00}"
                 + $"E{int.Parse(cross.Groups[2].Value, CultureInfo.InvariantCulture):00}";
        }

        var wordy = WordyEpisode().Match(file);
        if (wordy.Success)
        {
            return $"S{int.Parse(wordy.Groups[1].Value, CultureInfo.InvariantCulture):00}"
                 + $"E{int.Parse(wordy.Groups[2].Value, CultureInfo.InvariantCulture):00}";
        }

        var episode = EpisodeOnly().Match(file);
        if (episode.Success)
        {
            return $"E{int.Parse(episode.Groups[1].Value, CultureInfo.InvariantCulture):00}";
        }

        // Part is tried last, so an episode cue wins when a name has both.
        var part = Part().Match(file);
        if (part.Success)
        {
            return "Part " + Roman(part.Groups[2].Value);
        }

        return "";
    }

    /// <summary>
    /// Orders within a collection. The cue leads, or else the year, so S01E09 still sits
    /// before S01E10; the filename with its numbers padded breaks ties.
    /// </summary>
    public static string SortKey(string fileName)
    {
        var file = Path.GetFileNameWithoutExtension(fileName);
        var label = Label(fileName);
        string head;

        if (label.StartsWith('S'))
        {
            // Pads each number to three digits so keys compare as text. "S01E09" becomes
            // "S001E009", which comes ahead of "S001E010".
            head = Digits().Replace(label, m => m.Value.PadLeft(3, '0'));
        }
        else if (label.StartsWith('E'))
        {
            // Episode-only labels get season zero, so "E07" becomes "S000E007".
            head = "S000" + Digits().Replace(label, m => m.Value.PadLeft(3, '0'));
        }
        else if (label.StartsWith("Part ", StringComparison.Ordinal)
                 && int.TryParse(label[5..], out var partNumber))
        {
            head = $"P{partNumber:000}";
        }
        else if (Year().Match(file) is { Success: true } year)
        {
            head = "Y" + year.Groups[1].Value;
        }
        else
        {
            head = "";
        }

        // Pads digit runs to eight so "clip2" sorts before "clip10". Lowercasing keeps case from
        // affecting order.
        return head + "|" + Digits().Replace(file.ToLowerInvariant(),
            m => m.Value.PadLeft(8, '0'));
    }

    /// <summary>Turns "iv" into 4 so the caption reads naturally; leaves the rest alone.</summary>
    private static string Roman(string value)
    {
        if (int.TryParse(value, out var number))
        {
            return number.ToString(CultureInfo.InvariantCulture);
        }

        var map = new Dictionary<char, int> { ['i'] = 1, ['v'] = 5, ['x'] = 10 };
        var total = 0;
        var previous = 0;
        foreach (var c in value.ToLowerInvariant().Reverse())
        {
            var current = map.GetValueOrDefault(c);
            // Reading right to left, a numeral below the largest seen so far is subtracted. For
            // "iv", 5 then -1 gives 4.
            total += current < previous ? -current : current;
            previous = Math.Max(previous, current);
        }

        return total > 0 ? total.ToString(CultureInfo.InvariantCulture) : value;
    }

    [GeneratedRegex(@"\bS(\d{1,2})\s*E(\d{1,3})\b", RegexOptions.IgnoreCase)]
    private static partial Regex SeasonEpisode();

    // "1x01", a common rip style.
    [GeneratedRegex(@"\b(\d{1,2})x(\d{2,3})\b", RegexOptions.IgnoreCase)]
    private static partial Regex CrossEpisode();

    /// <summary>
    /// Up to four characters may sit between the season number and "Episode", such as " - ".
    /// </summary>
    [GeneratedRegex(@"Season\s*(\d{1,2}).{0,4}Episode\s*(\d{1,3})", RegexOptions.IgnoreCase)]
    private static partial Regex WordyEpisode();

    [GeneratedRegex(@"\b(?:Episode|Ep|E)\.?\s*(\d{1,3})\b", RegexOptions.IgnoreCase)]
    private static partial Regex EpisodeOnly();

    // Part/Chapter/Volume, numbered as "2" or roman. Arabic first so "Part 1" can never be
    // matched as a roman numeral "I".
    [GeneratedRegex(@"\b(Part|Pt|Chapter|Vol(?:ume)?)\.?\s*(\d{1,2}|[IVX]{1,5})\b", RegexOptions.IgnoreCase)]
    private static partial Regex Part();

    /// <summary>
    /// A bracket or space must sit on both sides, as in "(1999)" or " 2010 ".
    /// </summary>
    [GeneratedRegex(@"[(\[ ]((?:19|20)\d{2})[)\] ]")]
    private static partial Regex Year();

    [GeneratedRegex(@"\d+")]
    private static partial Regex Digits();
}
