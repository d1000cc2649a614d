/*
 * Turns search-box text into free text plus field terms, compares field values, and writes terms
 * back as box text. Parse sends the query through Tokenize, which splits on unquoted whitespace
 * and records which characters were inside quotes. TrySplitField then tests each token for a field
 * operator, using those flags so that quoted operators are ignored. Compare and MatchesText
 * evaluate the terms Parse returns. Format builds text that Parse can read back into the same
 * term.
 */
using System.Globalization;
using System.Text;

namespace Prinotor.Core.Catalog;

/// <summary>
/// Search-bar syntax: free terms match the title and any annotation;
/// field:term matches a specific field (Subject:terramechanics,
/// Dimension:>30, Date:2025). Quotes protect spaces and operators.
/// </summary>
public static class AnnotationSearch
{
    public static ParsedQuery Parse(string query)
    {
        var text = new List<string>();
        var terms = new List<FieldTerm>();
        // A null query is treated as empty. Tokens that fail the field test go into the free text
        // with their quote marks already removed.
        foreach (var t in Tokenize(query ?? ""))
        {
            if (TrySplitField(t, out var term)) terms.Add(term!);
            else if (t.Text.Length > 0) text.Add(t.Text);
        }
        return new ParsedQuery(string.Join(' ', text), terms);
    }

    /// <summary>True when the annotation's note or any field holds the
    /// term, or the term names the field itself (so "Subject" finds
    /// entries with a Subject field).</summary>
    public static bool MatchesText(MediaAnnotation? a, string text)
    {
        // An empty search text matches nothing, not everything.
        if (a == null || text.Length == 0) return false;
        return a.Note.Contains(text, StringComparison.OrdinalIgnoreCase)
            || a.Fields.Any(f => f.Value.Contains(text, StringComparison.OrdinalIgnoreCase)
                              || f.Name.Equals(text, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>actual op expected: numeric when both parse, dates
    /// when both parse, else case-insensitive text (Contains → :).</summary>
    public static bool Compare(string actual, FieldOp op, string expected)
    {
        actual = actual.Trim(); expected = expected.Trim();
        if (op == FieldOp.Contains)
            return actual.Contains(expected, StringComparison.OrdinalIgnoreCase);
        int cmp;
        // Numbers are tried first, then dates, then text. For "45" > "30" both sides parse as
        // numbers, so 45 compares above 30 and the term matches. For "abc" against "30" only one
        // side parses, so the values are compared as text in the current culture.
        if (TryNumber(actual, out var a) && TryNumber(expected, out var b)) cmp = a.CompareTo(b);
        else if (TryDate(actual, out var da) && TryDate(expected, out var db)) cmp = da.CompareTo(db);
        else cmp = string.Compare(actual, expected, StringComparison.CurrentCultureIgnoreCase);
        // The default arm handles LessOrEqual.
        return op switch
        {
            FieldOp.Equals => cmp == 0,
            FieldOp.Greater => cmp > 0,
            FieldOp.GreaterOrEqual => cmp >= 0,
            FieldOp.Less => cmp < 0,
            _ => cmp <= 0,
        };
    }

    /// <summary>Canonical box text for a term — quotes only where
    /// spaces/operators require them.</summary>
    public static string Format(FieldTerm t)
    {
        // Quotes a value only when it is empty or holds whitespace or a character the tokenizer
        // would act on. Quote marks inside the value are dropped because the tokenizer has no
        // escape for them.
        static string Q(string s) => s.Length > 0 && !s.Any(c => char.IsWhiteSpace(c) || c == '"' || c == ':'
            || c == '=' || c == '<' || c == '>') ? s : "\"" + s.Replace("\"", "") + "\"";
        string op = t.Op switch
        {
            FieldOp.Equals => "=", FieldOp.Greater => ">", FieldOp.GreaterOrEqual => ">=",
            FieldOp.Less => "<", FieldOp.LessOrEqual => "<=", _ => ":",
        };
        // An empty Contains value is written as a bare "Field:", which TrySplitField accepts
        // again.
        return Q(t.Field) + op + (t.Value.Length == 0 && t.Op == FieldOp.Contains ? "" : Q(t.Value));
    }

    private static bool TryNumber(string s, out double v) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
        || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out v);

    private static bool TryDate(string s, out DateTime v) =>
        DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out v)
        || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out v);

    private sealed record Token(string Text, bool[] Quoted);

    private static IEnumerable<Token> Tokenize(string s)
    {
        var sb = new StringBuilder();
        var quoted = new List<bool>();
        bool inQuote = false;
        foreach (var c in s)
        {
            // Quote marks toggle quoting and are never kept. An unclosed quote runs to the end of
            // the input.
            if (c == '"') { inQuote = !inQuote; continue; }
            if (char.IsWhiteSpace(c) && !inQuote)
            {
                if (sb.Length > 0) { yield return new Token(sb.ToString(), quoted.ToArray()); sb.Clear(); quoted.Clear(); }
                continue;
            }
            sb.Append(c);
            // Quoted is kept parallel to the token text, one flag per kept character.
            quoted.Add(inQuote);
        }
        if (sb.Length > 0) yield return new Token(sb.ToString(), quoted.ToArray());
    }

    private static bool TrySplitField(Token token, out FieldTerm? term)
    {
        term = null;
        var s = token.Text;
        // The loop stops at the first unquoted operator, and everything after it is the value.
        for (int i = 1; i < s.Length; i++) // field name must be non-empty
        {
            if (token.Quoted[i]) continue;
            char c = s[i];
            if (c != ':' && c != '<' && c != '=' && c != '>') continue;
            int valueStart = i + 1;
            // A colon followed by an unquoted operator uses that operator instead. For
            // "Dimension:>=30" the colon is replaced by '>', the '=' makes it GreaterOrEqual, and
            // the value is "30".
            if (c == ':' && valueStart < s.Length && !token.Quoted[valueStart]
                && (s[valueStart] == '<' || s[valueStart] == '=' || s[valueStart] == '>'))
                c = s[valueStart++];
            var op = c switch { ':' => FieldOp.Contains, '=' => FieldOp.Equals, '<' => FieldOp.Less, _ => FieldOp.Greater };
            if ((c == '<' || c == '>') && valueStart < s.Length
                && s[valueStart] == '=' && !token.Quoted[valueStart])
            {
                op = c == '<' ? FieldOp.LessOrEqual : FieldOp.GreaterOrEqual;
                valueStart++;
            }
            var field = s[..i].Trim();
            var value = s[valueStart..].Trim();
            // A field made only of quoted spaces trims to empty, so the token is rejected.
            if (field.Length == 0) return false;
            // Comparison operators need a value. A token such as "a=" is rejected and becomes free
            // text.
            if (value.Length == 0 && op != FieldOp.Contains) return false;
            term = new FieldTerm(field, op, value);
            return true;
        }
        return false;
    }
}
