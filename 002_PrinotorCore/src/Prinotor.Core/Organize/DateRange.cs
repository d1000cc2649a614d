using System.Globalization;
using System.Text.RegularExpressions;

namespace Prinotor.Core.Organize;

/// <summary>A date window the asker means — &quot;last summer&quot;, &quot;in June&quot;, &quot;this year&quot; — always the same one for the same words.</summary>
public sealed record DateRange(DateTime From, DateTime To, string Label)
{
    /// <summary>Whether a moment falls inside the window (from inclusive, to exclusive).</summary>
    public bool Contains(DateTime when) => when >= From && when < To;

    /// <summary>
    /// Kept in calendar order, because the index found here plus one is the month number.
    /// </summary>
    static readonly string[] Months =
    [
        "january", "february", "march", "april", "may", "june",
        "july", "august", "september", "october", "november", "december"
    ];

    /// <summary>
    /// Every alternative begins with its month's first three letters, and the lookup below relies
    /// on that.
    /// </summary>
    const string MonthPattern = "jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|aug(?:ust)?"
                              + "|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?";

    /// <summary>
    /// The window a sentence means, or null if it doesn't name one we know. Deterministic on purpose:
    /// &quot;last summer&quot; is the same three months every time it is asked on the same day.
    /// </summary>
    public static DateRange? Find(string text, DateTime now)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Pad the edges so a match can demand a word boundary without worrying about what precedes it.
        var s = " " + Regex.Replace(text.ToLowerInvariant(), @"[^\p{L}\p{N}\-' ]+", " ") + " ";
        var today = now.Date;

        // Checks run in a fixed order and the first match wins, so "today" beats any other phrase
        // in the same sentence.
        if (Regex.IsMatch(s, @"\btoday\b")) return new DateRange(today, today.AddDays(1), "today");
        if (Regex.IsMatch(s, @"\byesterday\b")) return new DateRange(today.AddDays(-1), today, "yesterday");

        // "last N days/weeks/months/years" and "N weeks ago".
        var m = Regex.Match(s, @"\b(?:last|past|previous)\s+(\d+|a|one|two|three|four|five|six|seven|eight|nine|ten|twelve|few|couple of)\s+(day|week|month|year)s?\b");
        if (m.Success)
        {
            // Number clamps digits to 1–100, so "0" or a huge count cannot push a date out of
            // range.
            var count = Number(m.Groups[1].Value);
            var unit = m.Groups[2].Value;
            // "last 3 days" includes today; a week, month or year is the run of days back from today.
            var from = unit switch
            {
                "day" => today.AddDays(-count + 1),
                "week" => today.AddDays(-7 * count + 1),
                "month" => today.AddMonths(-count),
                _ => today.AddYears(-count),
            };
            // With today 10 March, "last 3 days" gives 8 March up to 11 March exclusive.
            return new DateRange(from, today.AddDays(1), $"in the last {count} {unit}{(count == 1 ? "" : "s")}");
        }

        m = Regex.Match(s, @"\b(\d+|a|one|two|three|four|five|six|seven|eight|nine|ten)\s+(week|month|year)s?\s+ago\b");
        if (m.Success)
        {
            var count = Number(m.Groups[1].Value);
            switch (m.Groups[2].Value)
            {
                case "year":
                {
                    var year = now.Year - count;
                    return new DateRange(new DateTime(year, 1, 1), new DateTime(year + 1, 1, 1), year.ToString(CultureInfo.InvariantCulture));
                }
                case "month":
                {
                    var start = new DateTime(now.Year, now.Month, 1).AddMonths(-count);
                    return new DateRange(start, start.AddMonths(1), start.ToString("MMMM yyyy", CultureInfo.InvariantCulture));
                }
                default:
                {
                    // A week back, with a little slack either side: "two weeks ago" is not minutes from now.
                    var start = today.AddDays(-7 * count - 3);
                    return new DateRange(start, start.AddDays(7), $"{count} week{(count == 1 ? "" : "s")} ago");
                }
            }
        }

        if (Regex.IsMatch(s, @"\b(recently|recent|lately|latest|newest|just taken|these days)\b"))
            return new DateRange(today.AddMonths(-3), today.AddDays(1), "in the last 3 months");

        if (Regex.IsMatch(s, @"\bthis week\b")) return new DateRange(StartOfWeek(today), today.AddDays(1), "this week");
        if (Regex.IsMatch(s, @"\blast week\b"))
        {
            var start = StartOfWeek(today).AddDays(-7);
            return new DateRange(start, start.AddDays(7), "last week");
        }

        // "This month", "this week" and "this year" end at tomorrow, never at the calendar end.
        if (Regex.IsMatch(s, @"\bthis month\b")) return new DateRange(new DateTime(now.Year, now.Month, 1), today.AddDays(1), "this month");
        if (Regex.IsMatch(s, @"\blast month\b"))
        {
            var start = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
            return new DateRange(start, start.AddMonths(1), start.ToString("MMMM yyyy", CultureInfo.InvariantCulture));
        }

        if (Regex.IsMatch(s, @"\bthis year\b")) return new DateRange(new DateTime(now.Year, 1, 1), today.AddDays(1), "this year");
        if (Regex.IsMatch(s, @"\blast year\b")) return Year(now.Year - 1);

        // Seasons and holidays, with or without a year: "last summer", "on Christmas 2023", "Thanksgiving".
        m = Regex.Match(s, @"\b(?:(last|this|past)\s+|(in|during|over|from|the)\s+(?:the\s+)?)?(?<s>summer|winter|spring|autumn|fall)(?:\s+(?:of\s+)?(?<y>(?:19|20)\d\d))?\b");
        // A bare season word needs a qualifier or a year before it counts; otherwise the text
        // falls through to the later patterns.
        if (m.Success && (m.Groups[1].Success || m.Groups[2].Success || m.Groups["y"].Success))
        {
            return Season(m.Groups["s"].Value,
                          m.Groups[1].Value,
                          m.Groups["y"].Success ? int.Parse(m.Groups["y"].Value, CultureInfo.InvariantCulture) : null,
                          now);
        }
        m = Regex.Match(s, @"\b(?:(last|this)\s+)?(christmas|xmas|new year'?s?(?: eve)?|halloween|thanksgiving)(?:\s+((?:19|20)\d\d))?\b");
        if (m.Success)
        {
            return Holiday(m.Groups[2].Value,
                           m.Groups[1].Value,
                           m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : null,
                           now);
        }

        // A bare month: "June", "in March 2024", "last July". A lone "may" counts only as "in may" or with a year or "last"/"this".
        m = Regex.Match(s, $@"\b(?:(last|this)\s+)?({MonthPattern})\b(?:\s+(?:of\s+)?((?:19|20)\d\d))?");
        // A lone "may" is usually the verb, so it needs one of these extra cues.
        if (m.Success
            && (m.Groups[2].Value != "may" || m.Groups[3].Success || m.Groups[1].Success || Regex.IsMatch(s, @"\bin may\b")))
        {
            // "sept", "jun" and "june" all cut down to three letters that only one month starts
            // with.
            var month = Array.FindIndex(Months, x => x.StartsWith(m.Groups[2].Value[..3], StringComparison.Ordinal)) + 1;
            // With no year and no "this", a month after the current one, or the current one with
            // "last", means last year. In March 2025 "June" is June 2024, "March" is March 2025
            // and "last March" is March 2024.
            var year = m.Groups[3].Success
                ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)
                : m.Groups[1].Value == "this"
                    ? now.Year
                    : month >= now.Month && !(month == now.Month && m.Groups[1].Value != "last")
                        ? now.Year - 1
                        : now.Year;
            if (m.Groups[1].Value == "last" && month >= now.Month && !m.Groups[3].Success) year = now.Year - 1;
            var start = new DateTime(year, month, 1);
            return new DateRange(start, start.AddMonths(1), start.ToString("MMMM yyyy", CultureInfo.InvariantCulture));
        }

        // A decade.
        m = Regex.Match(s, @"\b((?:19|20)\d)0'?s\b");
        if (m.Success)
        {
            var start = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 10;
            return new DateRange(new DateTime(start, 1, 1), new DateTime(start + 10, 1, 1), $"the {start}s");
        }
        m = Regex.Match(s, @"(?:^|\s)'?([1-9])0'?s\b");
        if (m.Success)
        {
            // Digits 1 and 2 read as the 2010s and 2020s, and 3 to 9 as the 1930s to 1990s.
            var start = (m.Groups[1].Value[0] - '0') < 3 ? 2000 : 1900;
            start += (m.Groups[1].Value[0] - '0') * 10;
            return new DateRange(new DateTime(start, 1, 1), new DateTime(start + 10, 1, 1), $"the {start}s");
        }

        // A bare year: "from 2019", "in 2024" — the window is the calendar year.
        m = Regex.Match(s, @"\b((?:19|20)\d\d)\b");
        if (m.Success) return Year(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));

        return null;
    }

    private static DateRange Year(int y) =>
        new(new DateTime(y, 1, 1), new DateTime(y + 1, 1, 1), y.ToString(CultureInfo.InvariantCulture));

    /// <summary>The Monday that starts the week of a day.</summary>
    private static DateTime StartOfWeek(DateTime day) => day.AddDays(-(((int)day.DayOfWeek + 6) % 7));

    /// <summary>The number a phrase spells — "three", "a", or plainly "3".</summary>
    private static int Number(string word) => word switch
    {
        "a" or "one" => 1,
        "two" or "couple of" => 2,
        "few" or "three" => 3,
        "four" => 4,
        "five" => 5,
        "six" => 6,
        "seven" => 7,
        "eight" => 8,
        "nine" => 9,
        "ten" => 10,
        "twelve" => 12,
        _ => int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? Math.Clamp(n, 1, 100) : 1,
    };

    /// <summary>
    /// The window a season means: three months from its first. Winter is labelled with the year it ends in;
    /// when no year is named, the season under way or the one just past.
    /// </summary>
    private static DateRange? Season(string name, string which, int? year, DateTime now)
    {
        // Seasons start on the first of June, September, December and March. Spring is also the
        // fallback, though the pattern admits only these five names.
        var (startMonth, label) = name switch
        {
            "summer" => (6, "summer"),
            "autumn" or "fall" => (9, "autumn"),
            "winter" => (12, "winter"),
            _ => (3, "spring"),
        };
        DateTime Start(int y) => new(y, startMonth, 1);

        DateTime start;
        if (year is { } named)
        {
            // "Winter 2024" runs from December 2023 to March 2024.
            start = startMonth == 12 ? Start(named - 1) : Start(named);
        }
        else
        {
            start = Start(now.Year);
            // In July 2025 "summer" is June 2025 and "last summer" is June 2024, since the current
            // one hasn't ended. In February 2025 "winter" starts December 2024.
            if (start > now) start = start.AddYears(-1);       // this season hasn't happened yet
            if (which is "last" or "past" && now < start.AddMonths(3)) start = start.AddYears(-1);
        }

        var end = start.AddMonths(3);
        var shown = startMonth == 12 ? end.Year : start.Year;
        return new(start, end, $"{label} {shown}");
    }

    /// <summary>A holiday, over a few days from just before the day.</summary>
    private static DateRange? Holiday(string name, string which, int? year, DateTime now)
    {
        // Each window opens before the day: Christmas runs 20 Dec to 1 Jan, Halloween 28 Oct to 2
        // Nov, Thanksgiving 20 Nov to 2 Dec, covering any fourth Thursday, and New Year 31 Dec to
        // 2 Jan.
        var (month, day, span, label) = name switch
        {
            "christmas" or "xmas" => (12, 20, 12, "Christmas"),
            "halloween" => (10, 28, 5, "Halloween"),
            "thanksgiving" => (11, 20, 12, "Thanksgiving"),
            _ => (12, 31, 2, "New Year"),
        };

        int Year()
        {
            if (year is { } named) return named;
            // Without a year, "this" means the current year. Otherwise it is the current year once
            // the window's first day is reached, and the year before until then.
            return which is "this" || new DateTime(now.Year, month, day) <= now ? now.Year : now.Year - 1;
        }

        var y = Year();
        var start = new DateTime(y, month, day);
        return new DateRange(start, start.AddDays(span), $"{label} {y}");
    }
}
