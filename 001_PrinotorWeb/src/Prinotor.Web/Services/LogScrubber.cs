using System.Text.RegularExpressions;

namespace Prinotor.Web.Services;

/// <summary>
/// Takes the sting out of anything we want a reader to see - the diagnostics bundle and any error message the UI shows.
///
/// There are two layers, and they are not interchangeable.
///
/// The first is a list of EXACTLY what is sensitive. The library roots and their ids, the
/// account names, the user profile directory. Those are already known, so taking them out
/// is a straight string replacement and cannot miss: a Videos folder comes out as
/// [Library 2], the signed-in account comes out as [name], wherever it appears, with
/// either kind of slash. A library's root is reduced to its own token rather than
/// deleted, so a reader can still tell which library a line is about.
///
/// The second is pattern matching, and it is only a safety net for what we did not
/// already know about: another path, a key, an address, a MAC address. It cannot be
/// complete, and ours is not presented as if it were. An account name is matched only
/// where it is bounded on both sides, and ordinary words such as "Photos" are never
/// treated as names.
/// </summary>
public sealed partial class LogScrubber
{
    /// <summary>
    /// Library roots to remove outright before anything else runs, longest first, so a
    /// root nested inside another is replaced before the one that contains it.
    /// </summary>
    private readonly List<(string Path, string Token)> _libraries;

    private readonly string? _userProfile;
    private readonly Regex? _names;

    /// <param name="names">
    /// Account names worth removing outright. Everything else on the machine is caught by
    /// the generic rules below.
    /// </param>
    public LogScrubber(IEnumerable<(string Path, int LibraryId)> libraries, IEnumerable<string> names, string? userProfile)
    {
        // Trailing separators are trimmed so the rest of the path stays after the token for
        // LibraryTail. A drive root such as "D:\" trims to two characters and is dropped. A
        // library at a drive root is therefore never tokenised and is left to the generic path
        // rule.
        _libraries = libraries
            .Where(l => !string.IsNullOrWhiteSpace(l.Path))
            .Select(l => (Path: l.Path.Trim().TrimEnd('\\', '/'), Token: $"[Library {l.LibraryId}]"))
            .Where(l => l.Path.Length >= 3)
            .OrderByDescending(l => l.Path.Length)
            .ToList();

        // Only backslashes are trimmed here, unlike the library paths.
        _userProfile = string.IsNullOrWhiteSpace(userProfile) ? null : userProfile.Trim().TrimEnd('\\');

        // Null or blank names become empty and are dropped, along with one-character names and
        // Plain words. Longest first, so the alternation takes "Ann Marie" over "Ann" where both
        // fit. Escaping makes a name's dots or brackets match literally.
        var alternatives = names
            .Select(n => n?.Trim() ?? "")
            .Where(n => n.Length >= 2 && !Plain.Contains(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(n => n.Length)
            .Select(Regex.Escape)
            .ToList();

        if (alternatives.Count > 0)
        {
            // The lookarounds stop "Ann" matching inside "Annual" or "ann_x". A match that runs
            // past five seconds throws RegexMatchTimeoutException out of Scrub.
            _names = new Regex(
                @"(?<![\p{L}\p{N}_])(?:" + string.Join("|", alternatives) + @")(?![\p{L}\p{N}_])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(5));
        }
    }

    // -------------------------------------------------------------------------

    public string Scrub(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null and empty come back unchanged; the ! only silences the nullable warning.
            return text!;
        }

        // Credentials, identifiers and plain content first. Order between these three is
        // not critical because no pattern below reintroduces a path: they produce file
        // names, numbers and placeholder words.
        text = LicenceKey().Replace(text, "[licence key]");
        text = ApiKey().Replace(text, "[api key]");
        text = Bearer().Replace(text, "Bearer [token]");
        text = Email().Replace(text, "[email]");
        text = JsonText().Replace(text, "$1\"…\"");
        text = MediaTag().Replace(text, "$1…");
        text = Coordinates().Replace(text, "[location]");
        text = QueryValue().Replace(text, "$1…");
        text = CastLink().Replace(text, "/cast/…");

        // 1) Exactly our own libraries, as written with backslashes and again with
        //    forward slashes.
        foreach (var (path, token) in _libraries)
        {
            // Case-insensitive because Windows paths are. The token contains no '$', so it is
            // inserted literally.
            text = Regex.Replace(text, Regex.Escape(path), token, RegexOptions.IgnoreCase);
            var collapsed = path.Replace('\\', '/');
            // Skipped when the path has no backslash, since both forms are then the same.
            if (!ReferenceEquals(collapsed, path) && collapsed != path)
            {
                text = Regex.Replace(text, Regex.Escape(collapsed), token, RegexOptions.IgnoreCase);
            }
        }

        // The user's profile directory becomes its environment variable.
        if (_userProfile != null)
        {
            // Runs after the libraries, so a library inside the profile keeps its own token rather
            // than becoming %USERPROFILE%.
            text = Regex.Replace(text, Regex.Escape(_userProfile), "%USERPROFILE%", RegexOptions.IgnoreCase);
        }

        // 2) Anything left rooted in a LIBRARY token keeps only its file kind.
        text = LibraryTail().Replace(text, m => m.Groups["lib"].Value + Tail(m.Groups["rest"].Value));

        // 3) Under the profile, keep the locations Prinotor itself uses and the NuGet and
        //    WinGet stores, and take everything of the user's own out of it.
        text = ProfileTail().Replace(text, m => KeepAppFolder(m.Groups["rest"].Value)
            ? m.Value
            : "%USERPROFILE%" + Tail(m.Groups["rest"].Value));

        // 4) Any other absolute path: a drive letter the user chose, or another account on
        //    the machine. A UNC path loses its server and file names, which can each be
        //    someone's name.
        text = AnyPath().Replace(text, m =>
        {
            // Example: "E:\Holiday\clip.mkv" becomes "E:\…\.mkv", while
            // "C:\Windows\System32\x.dll" is kept whole.
            var p = m.Value;
            if (p.StartsWith(@"\\", StringComparison.Ordinal))
            {
                var rest = p[2..];
                // Example: "\\nas\share\a.mkv" becomes "\\[server]\…\.mkv"; the share name goes
                // with the rest.
                return @"\\[server]" + Tail(rest);
            }
            // lead is the drive letter and colon; tail starts with its backslash, as
            // KeepSystemFolder expects.
            var lead = p[..2];
            var tail = p[2..];
            return KeepSystemFolder(tail) ? p : lead + Tail(tail);
        });

        // 5) The known account names, wherever they are left.
        if (_names != null)
        {
            // Runs after all path rules, so a name inside a path has usually gone with the path
            // already.
            text = _names.Replace(text, "[name]");
        }

        text = MacAddress().Replace(text, "[mac]");

        // A host on the network, anywhere an address can appear. The loopback and
        // unspecified addresses carry no secret, so they are left alone.
        text = Ipv4().Replace(text, m => m.Value is @"127.0.0.1" or @"0.0.0.0" ? m.Value : "[ip]");
        // Covers five to eight groups written out in full, and link-local fe80:: addresses.
        text = Ipv6().Replace(text, "[ip]");

        // Anything else secret-shaped: a long unbroken run of word characters.
        text = LongToken().Replace(text, "[token]");

        return text;
    }

    // -------------------------------------------------------------------------

    /// <summary>
    /// Replaces the rest of a path with an ellipsis, keeping the file's kind, so "an .mkv
    /// would not play" is still said about a file whose own name is gone, along with any
    /// trailing whitespace and whatever followed the path (a quote, a bracket, the end of
    /// the line).
    /// </summary>
    private static string Tail(string rest)
    {
        // Empty input, and a path of nothing but whitespace and separators, come back as given.
        if (rest.Length == 0)
        {
            return rest;
        }

        // None of these characters can appear in a Windows path, so the path ends at the first of
        // them. Everything from there on is kept verbatim.
        var cut = rest.IndexOfAny(['"', '\'', '<', '>', '|', '\r', '\n']);
        var path = cut < 0 ? rest : rest[..cut];
        var after = cut < 0 ? "" : rest[cut..];

        if (path.Trim().Trim('\\', '/').Length == 0)
        {
            return rest;
        }

        var kind = FileKind().Match(path);
        var trimmed = path.TrimEnd();
        var spaces = path.Length - trimmed.Length;
        // Example: rest \Films\Heat.mkv" x gives \…\.mkv" x. With no trailing whitespace,
        // path[^0..] is empty.
        return @"\…" + (kind.Success ? @"\." + kind.Groups[1].Value : "") + path[^spaces..] + after;
    }

    /// <summary>
    /// Where under the profile Prinotor itself keeps something, and so may appear in an
    /// issue, plus the NuGet and WinGet stores. Those are generic infrastructure, not one
    /// user's files.
    /// </summary>
    private static bool KeepAppFolder(string rest) =>
        rest.StartsWith(@"\AppData\Local\Prinotor", StringComparison.OrdinalIgnoreCase) ||
        rest.StartsWith(@"\AppData\Local\WindowsMediaManager", StringComparison.OrdinalIgnoreCase) ||
        rest.StartsWith(@"\AppData\Local\Programs\Prinotor", StringComparison.OrdinalIgnoreCase) ||
        rest.StartsWith(@"\AppData\Local\Microsoft\WinGet", StringComparison.OrdinalIgnoreCase) ||
        rest.StartsWith(@"\.nuget", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Folders a path can live under that carry no personal information either, because
    /// every user and every app on the machine shares them.
    /// </summary>
    private static bool KeepSystemFolder(string rest) =>
        rest.StartsWith(@"\Windows\", StringComparison.OrdinalIgnoreCase) ||
        rest.StartsWith(@"\Program Files", StringComparison.OrdinalIgnoreCase) ||
        rest.StartsWith(@"\ProgramData\Microsoft", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Scrubs each element in turn and keeps the long logs usable: the result never grows
    /// past the given size. The most recent lines are kept, which is the part anyone
    /// asking for a log means.
    /// </summary>
    public string ScrubAll(IEnumerable<string> lines, int maxChars)
    {
        // Works from the newest line back and stops at the first line that does not fit, so the
        // kept lines are always contiguous. Each line is budgeted two characters for its line
        // break. Example: with maxChars 100 and 48-character lines, the last two lines are kept.
        // If the newest line alone is too long, the result is empty.
        var kept = new List<string>();
        var total = 0;
        foreach (var line in lines.Reverse())
        {
            var cleaned = Scrub(line);
            if (total + cleaned.Length + 2 > maxChars)
            {
                break;
            }
            kept.Add(cleaned);
            total += cleaned.Length + 2;
        }
        kept.Reverse();
        // total already covers the text plus two characters per line.
        var sb = new System.Text.StringBuilder(total);
        foreach (var line in kept)
        {
            sb.AppendLine(line);
        }
        return sb.ToString();
    }

    // -------------------------------------------------------------------------
    // Tokens. Every one says what it covers, because a scrubber that is trusted and
    // wrong is worse than one that is obviously partial.

    // Our own licence key, wherever one turns up in a log line or an error message.
    [GeneratedRegex(@"PRINOTOR(?:ACT)?1\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+")]
    private static partial Regex LicenceKey();

    // API keys, by the prefixes the providers put in front of them.
    [GeneratedRegex(@"\b(?:sk-(?:ant-)?[A-Za-z0-9_\-]{12,}|pdl_[A-Za-z0-9_]{12,}|re_[A-Za-z0-9_]{16,}|AIza[A-Za-z0-9_\-]{20,}|gh[pousr]_[A-Za-z0-9]{20,})")]
    private static partial Regex ApiKey();

    // A token in an authorization header, which has no leading prefix to recognise.
    [GeneratedRegex(@"Bearer\s+[^\s""']+", RegexOptions.IgnoreCase)]
    private static partial Regex Bearer();

    // Somebody's address. Anywhere, not only after "mailto:": it can appear in a
    // document's metadata or anywhere else a user's content is logged.
    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
    private static partial Regex Email();

    // The value of a key=value pair, which is where a site's query strings carry their
    // API tokens. The key is kept so a reader can see WHICH parameter it was - apikey=
    // and token= are very different facts from q=.
    [GeneratedRegex(@"([?&][A-Za-z0-9_.\-]+=)[^&\s""'#]+")]
    private static partial Regex QueryValue();

    // Free text written out as JSON. The field is kept - knowing WHICH field a failure
    // was in is the whole reason for the log - and only its string content is taken out.
    [GeneratedRegex(@"(""[A-Za-z_][A-Za-z0-9_]*""\s*:\s*)""(?:[^""\\]|\\.)*""")]
    private static partial Regex JsonText();

    // What was written to a media file's own tags. These are the user's or the scraper's
    // content about one film or recording, not anything Prinotor knows about - a Photos
    // library's title is a family member's name, a scraped comment can be anybody's.
    // ffmpeg prints tags as "    <name>: <value>" inside its Metadata section, and the
    // name is kept so the report still says WHICH tag was wrong rather than merely that
    // the file had one.
    [GeneratedRegex(@"^(\s*(?:title|artist|album_artist|album|comment|description|location(?:-\w+)?|com\.apple\.quicktime\.[\w.]+|author|copyright|composer|performer|genre|lyrics|synopsis|show|episode_id|network|make|model|keywords|subject)\s*:\s).+$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex MediaTag();

    // A precise position, as the GPS coordinate tag and a latitude/longitude pair are
    // written - "+53.4808-002.2426", "-122.3321,  47.6062" - rather than a bare degrees
    // figure (11.5, 2005), which means nothing to a stranger and is the everyday content
    // of a log line ("110.9 GB free").
    [GeneratedRegex(@"[+\-]\d{1,2}\.\d{3,}[+\-]\d{1,3}\.\d{3,}|-?\b\d{1,3}\.\d{4,},\s*-?\d{1,3}\.\d{4,}\b")]
    private static partial Regex Coordinates();

    // A casting room's address.
    [GeneratedRegex(@"/cast/[^/\s""']+")]
    private static partial Regex CastLink();

    // A library alias with the rest of the real path still after it.
    [GeneratedRegex(@"(?<lib>\[Library \d+\])(?<rest>[\\/][^\r\n]*)")]
    private static partial Regex LibraryTail();

    // A path under the user's profile, once the profile itself has been replaced.
    [GeneratedRegex(@"%USERPROFILE%(?<rest>[\\/](?:(?!%USERPROFILE%)[^\r\n])*)")]
    private static partial Regex ProfileTail();

    /// <summary>
    /// Compared case-insensitively after trimming; a multi-word entry matches only a name of
    /// exactly those words.
    /// </summary>
    private static readonly HashSet<string> Plain = new(StringComparer.OrdinalIgnoreCase)
    {
        // Words that are also ordinary English or an ordinary folder name, so removing
        // them by name would be wrong half the time. They are kept instead by the path
        // they normally live in being taken out: a Videos folder under the profile is not
        // the word "videos" in a sentence.
        "photos", "photo", "videos", "video", "music", "movies", "movie", "documents",
        "pictures", "downloads", "desktop", "personal", "owner", "family", "kids",
        "guest", "favorites", "favourites", "library", "libraries", "prinotor", "all",
        "new", "home", "media", "tv", "shows", "home videos", "my photos", "my videos",
        "my music", "camera", "screenshots",
    };

    // Any absolute path, on a drive letter or a UNC share, up to the end of the line or
    // the start of the next such path.
    [GeneratedRegex(@"(?<![\w%\]])(?:[A-Za-z]:\\|\\\\[^\\\s""']+\\)(?:(?!(?<![\w%\]])(?:[A-Za-z]:\\|\\\\[^\\\s""']+\\))[^\r\n])*")]
    private static partial Regex AnyPath();

    // A dot followed by a short run of letters or digits - a file's extension - is kept,
    // because knowing WHICH file type a failure concerned is the difference between a
    // diagnosable report and an anecdote. The lookahead keeps only a whole extension
    // and never a piece of a longer folder name with a dot in it.
    [GeneratedRegex(@"\.([A-Za-z0-9]{1,5})(?=$|[\s,;:]|\.(?:\s|$))")]
    private static partial Regex FileKind();

    /// <summary>
    /// Six hex pairs joined by colons or hyphens.
    /// </summary>
    [GeneratedRegex(@"\b(?:[0-9A-Fa-f]{2}[:\-]){5}[0-9A-Fa-f]{2}\b")]
    private static partial Regex MacAddress();

    /// <summary>
    /// Each octet is limited to 0–255.
    /// </summary>
    [GeneratedRegex(@"\b(?:25[0-5]|2[0-4]\d|1?\d?\d)(?:\.(?:25[0-5]|2[0-4]\d|1?\d?\d)){3}\b")]
    private static partial Regex Ipv4();

    [GeneratedRegex(@"(?<![\w:])(?:[0-9A-Fa-f]{1,4}:){4,7}[0-9A-Fa-f]{1,4}(?![\w:])|\bfe80::[0-9A-Fa-f:%\w]+")]
    private static partial Regex Ipv6();

    /// <summary>
    /// Forty or more letters, digits, underscores or hyphens between word boundaries.
    /// </summary>
    [GeneratedRegex(@"\b[A-Za-z0-9_\-]{40,}\b")]
    private static partial Regex LongToken();
}
