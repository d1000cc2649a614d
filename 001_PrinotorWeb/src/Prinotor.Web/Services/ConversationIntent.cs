using System.Text.RegularExpressions;

namespace Prinotor.Services;

/// <summary>
/// The classified intent of a chat message. Most messages are Normal; a
/// concern about missing photos / files / media is classified separately so
/// it can be routed to the dedicated flow for that.
/// </summary>
public enum ConversationIntent
{
    Normal,
    MissingMedia
}

/// <summary>
/// Cheap keyword classifier. Catches the common shapes of "photos
/// disappeared", "where did my videos go", "lost my files", etc.
///
/// Deliberately conservative: short media-only mentions like "my photos" or
/// "those videos" do NOT trigger redirection on their own — every regular
/// Prinotor chat reply mentions media. We require a media noun AND a problem
/// noun (or an explicit "where did/have my X go" phrase) to avoid false
/// positives.
/// </summary>
public static partial class ConversationIntentClassifier
{
    // Pre-regex gate.
    //
    // Before running the regex we scan the lowered input for media nouns and
    // bail on the majority of messages that have no photo/video/file/picture
    // reference at all. The regex is only entered when at least one media
    // noun is present.
    //
    // NOTE: every new prefix added here MUST also appear in the regex's
    // alternation (IntentRegex below).
    private static readonly string[] MediaPrefixes = { "photo", "picture", "pic", "video", "file", "song", "music", "movie", "album", "folder" };

    public static ConversationIntent Classify(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return ConversationIntent.Normal;

        // Fast reject: the IndexOf scan below short-circuits on the first hit.
        ReadOnlySpan<char> lower = message.ToLowerInvariant().AsSpan();
        bool hasMedia = false;
        for (int i = 0; i < MediaPrefixes.Length; i++)
        {
            if (lower.IndexOf(MediaPrefixes[i], StringComparison.Ordinal) >= 0)
            {
                hasMedia = true;
                break;
            }
        }
        if (!hasMedia)
            return ConversationIntent.Normal;

        return IntentRegex.IsMatch(lower)
            ? ConversationIntent.MissingMedia
            : ConversationIntent.Normal;
    }

    // Match either:
    //   (a) a media noun followed on the same line by a "missing"-type phrase, OR
    //   (b) a "where did/have my X go" question, OR
    //   (c) a "lost/missing [my] X" entity-first phrasing.
    //
    // The "[\w\s]{0,30}" between the determiner and the verb tolerates
    // constructs like "where did all my holiday pictures go" without
    // spawning regex catastrophic backtracking.
    [System.Text.RegularExpressions.GeneratedRegex(
        @"\b(photos?|pictures?|pics|videos?|files?|songs?|music|movies?|albums?|folders?)\b.*\b(missing|disappeared|vanished|gone|lost|went missing|not showing|don'?t show|aren'?t showing|deleted by mistake)\b|where (did|have) (my|all my|the) [\w\s]{0,30}(go|gone)|(lost|missing) (my |some |all )?(photos|pictures|videos|files)", RegexOptions.None)]
    internal static partial Regex IntentRegex { get; }
}
