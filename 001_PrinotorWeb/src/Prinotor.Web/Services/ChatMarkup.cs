/*
 * Render splits the answer into lines and tracks which list (ul, ol or none) is open, closing and
 * opening list tags as the line kinds change. Each line's text passes through Inline, which
 * HTML-encodes it first and then adds the bold, code and link tags.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;

namespace Prinotor.Web.Services;

/// <summary>Prinotor's answers as HTML: the little Markdown they use (## headings, **bold**, `code`,
/// "- " and "1. " lists, links), everything else encoded, so nothing in an answer becomes markup.</summary>
public static partial class ChatMarkup
{
    public static MarkupString Render(string text)
    {
        var html = new StringBuilder();
        string? list = null;
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            var item = Bullet().Match(line) is { Success: true } b ? ("ul", b.Groups[1].Value)
                : Numbered().Match(line) is { Success: true } n ? ("ol", n.Groups[1].Value)
                : (null, line);
            // Tags change only when the line's kind changes, so "- a" then "1. b" gives
            // "</ul><ol>". A blank line has kind null, so it closes the open list.
            if (list != item.Item1)
            {
                if (list != null) html.Append("</").Append(list).Append('>');
                if (item.Item1 != null) html.Append('<').Append(item.Item1).Append('>');
                list = item.Item1;
            }
            if (list != null) html.Append("<li>").Append(Inline(item.Item2)).Append("</li>");
            else if (line.StartsWith("#")) html.Append("<h4>").Append(Inline(line.TrimStart('#').Trim())).Append("</h4>");
            else if (line.Length > 0) html.Append("<p>").Append(Inline(line)).Append("</p>");
        }
        // Closes a list still open when the text ends on an item.
        if (list != null) html.Append("</").Append(list).Append('>');
        return new MarkupString(html.ToString());
    }

    /// <summary>One line: encoded, then bold, code and links.</summary>
    private static string Inline(string line)
    {
        var s = WebUtility.HtmlEncode(line);
        // Runs on the encoded text, so only the tags added here become markup.
        s = Bold().Replace(s, "<strong>$1</strong>");
        s = Code().Replace(s, "<code>$1</code>");
        s = Link().Replace(s, m => $"<a href=\"{m.Value}\" target=\"_blank\" rel=\"noopener\">{m.Value}</a>");
        return s;
    }

    [GeneratedRegex(@"^[-*•] (.*)$")]
    private static partial Regex Bullet();

    /// <summary>
    /// Takes both "1. " and "1) ".
    /// </summary>
    [GeneratedRegex(@"^\d+[.)] (.*)$")]
    private static partial Regex Numbered();

    [GeneratedRegex(@"\*\*(.+?)\*\*")]
    private static partial Regex Bold();

    [GeneratedRegex(@"`([^`]+)`")]
    private static partial Regex Code();

    [GeneratedRegex(@"https?://[^\s<)""]+")]
    private static partial Regex Link();
}
