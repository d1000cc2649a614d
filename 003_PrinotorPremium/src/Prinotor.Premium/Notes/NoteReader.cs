using System.Text.RegularExpressions;
using Prinotor.Core.Catalog;

namespace Prinotor.Premium.Notes;

/// <summary>
/// Premium extra over the free "person / tag" line: reads a moment's note for the tags worth signalling
/// — written <c>#hashtags</c>, well-known tags that appear as words, and gatherings ("Sam's birthday") —
/// and its place: a known stored place named in the note, else an "at/in …" phrase.
/// Notes start empty; this only READS what's written, and never names a person (that's the line above).
/// </summary>
public static partial class NoteReader
{
    /// <summary>
    /// Both lists come back empty for a null, empty or whitespace note. Tags keep the order they
    /// were found in, and a later spelling of a tag already held (ignoring case) is dropped.
    /// </summary>
    public static (List<string> Tags, List<MediaField> Fields) Read(string? note,
        IEnumerable<string> knownTags, IEnumerable<string> knownPlaces, IEnumerable<string> people)
    {
        var tags = new List<string>();
        var fields = new List<MediaField>();
        if (string.IsNullOrWhiteSpace(note))
            return (tags, fields);

        var text = note.Trim();

        // 1. Explicit #hashtags — what you write is exactly a tag (an underscore shows as a space).
        foreach (Match m in Hashtag().Matches(text)) Add(Spaced(m.Groups[1].Value));

        // 2. Gatherings named in words.
        foreach (var (pattern, tag) in Occasions)
            if (Regex.IsMatch(text, $@"\b(?:{pattern})\b", RegexOptions.IgnoreCase)) Add(tag);

        // 3. Known tags (your vocabulary) appearing as whole words — "beach", "dogs", "steel drum".
        foreach (var t in knownTags.Where(k => k.Length >= 3))
            if (Regex.IsMatch(text, $@"(?<![\w#]){Regex.Escape(t)}\b", RegexOptions.IgnoreCase)) Add(t);

        // 4. The place: the longest stored place named, else "in/at …" (an "in" phrase first) —
        //    where the words after it name a gathering (at Christmas) or a name you've used as a
        //    person (with Sam), it is not a place.
        var peopleSet = people.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Longest first, so a stored place that contains a shorter stored name wins over that
        // name. Names under 3 characters are never looked for.
        var place = knownPlaces.Where(p => p.Length >= 3).OrderByDescending(p => p.Length)
            .FirstOrDefault(p => Regex.IsMatch(text, $@"\b{Regex.Escape(p)}\b", RegexOptions.IgnoreCase));
        if (place is null)
            foreach (Match m in InOrAt().Matches(text).OrderByDescending(m => m.Value.StartsWith("in", StringComparison.OrdinalIgnoreCase)))
            {
                // A phrase that is a known person's name, or is wholly a gathering word, is passed
                // over in favour of the next phrase.
                var candidate = m.Groups[1].Value.Trim();
                if (peopleSet.Contains(candidate)) continue;
                if (Occasions.Any(o => Regex.IsMatch(candidate, $@"^(?:{o.Pattern})$", RegexOptions.IgnoreCase))) continue;
                place = candidate; break;
            }
        if (place is not null) fields.Add(new MediaField("Location", place));

        return (tags, fields);

        void Add(string t)
        {
            t = t.Trim();
            int len = t.Length;
            // Length is checked after Spaced, so a 40-character camelCase hashtag can grow past 40
            // and be dropped. "#touristsVail" is kept as "tourists Vail" (13 characters).
            if (len is >= 2 and <= 40 && !tags.Contains(t, StringComparer.OrdinalIgnoreCase)) tags.Add(t);
        }
    }

    /// <summary>A tag as written: underscores become spaces, and so does camelCase —
    /// <c>touristsVail</c> shows as "tourists Vail" rather than reading as one word.</summary>
    private static string Spaced(string tag) =>
        Regex.Replace(tag.Replace('_', ' '), "(?<=[a-z])(?=[A-Z])", " ");

    /// <summary>
    /// Each pattern is a regex fragment placed inside a group with word boundaries, and list order
    /// sets the order of the tags. The same patterns also reject place candidates that match one
    /// whole.
    /// </summary>
    private static readonly (string Pattern, string Tag)[] Occasions =
    [
        ("birthday|b-?day", "Birthday"), ("wedding|married|marriage", "Wedding"), ("anniversary", "Anniversary"),
        ("christmas|xmas", "Christmas"), ("diwali|deepavali", "Diwali"), ("holi", "Holi"), ("eid", "Eid"),
        ("thanksgiving", "Thanksgiving"), ("halloween", "Halloween"), ("easter", "Easter"), ("new year'?s?", "New Year"),
        ("graduation|graduated|convocation", "Graduation"), ("baby shower", "Baby shower"),
        ("first day of school", "First day of school"), ("vacation|holiday|trip|travel(?:led|ing)?", "Trip"),
        ("picnic", "Picnic"), ("concert|gig", "Concert"), ("party|celebration", "Party"), ("hike|hiking|trek", "Hike"),
        ("beach", "Beach"), ("camping", "Camping"), ("festival", "Festival"), ("reunion", "Reunion"), ("recital", "Recital"),
    ];

    /// <summary>"in/at [the] Place" — capitalised place names (proper nouns),
    /// which lowercase prose fails.</summary>
    [GeneratedRegex(@"\b(?:in|at)\s+(?:the\s+)?((?:[A-Z][\p{L}'’.-]*)(?:\s+(?:[A-Z][\p{L}'’.-]*|of|de|la))*)")]
    private static partial Regex InOrAt();

    /// <summary>
    /// "#a" is not a tag. A longer run yields only its first 40 characters.
    /// </summary>
    [GeneratedRegex(@"#([\p{L}\p{N}_]{2,40})")]
    private static partial Regex Hashtag();
}
