using System.Net;
using System.Text.RegularExpressions;

namespace Prinotor.Core.Downloads;

/// <summary>Reads what a web page declares about itself: Open Graph and Twitter Card meta tags.
/// Stores expose their product photo there (that's what link previews and social shares
/// are built from), and the file at the end of those tags is exactly the picture the user
/// would right-click and "Save image as…". Fetching it ourselves replaces that manual step
/// for any page whose publisher bothered to keep the tag.</summary>
public static partial class PageMeta
{
    /// <summary>One sentence for "the site is throttling downloads right now". The ending
    /// tells the user what to do: press Later to keep the link.</summary>
    public const string TooManyRequests =
        "That site is limiting downloads right now (too many requests). Try again later: press Later to keep the link.";

    // One element's attributes, then each attribute separately.
    [GeneratedRegex(@"<meta\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex MetaTag();

    /// <summary>
    /// The first of property, name or itemprop in the tag supplies the key, and only a quoted value
    /// counts.
    /// </summary>
    [GeneratedRegex(@"\b(?:property|name|itemprop)\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase)]
    private static partial Regex KeyAttr();

    /// <summary>
    /// Group 1 holds a double-quoted value and group 2 a single-quoted one. An unquoted content
    /// value does not match, so that tag is skipped.
    /// </summary>
    [GeneratedRegex(@"\bcontent\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase)]
    private static partial Regex ContentAttr();

    /// <summary>Every meta tag carrying both a name and a content value, keys lower-cased.
    /// Entity-decoded: `&amp;` in a URL is how an HTML attribute spells an ampersand.</summary>
    public static IReadOnlyList<(string Key, string Value)> Read(string html)
    {
        var found = new List<(string, string)>();
        foreach (Match tag in MetaTag().Matches(html))
        {
            var key = KeyAttr().Match(tag.Value);
            var content = ContentAttr().Match(tag.Value);
            // A tag with only one of the two, such as a charset declaration, is dropped. Keys are
            // lower-cased so OG:Image still matches og:image.
            if (key.Success && content.Success)
                found.Add((key.Groups[1].Value.Trim().ToLowerInvariant(),
                           WebUtility.HtmlDecode(content.Groups[1].Success ? content.Groups[1].Value : content.Groups[2].Value).Trim()));
        }
        return found;
    }

    // Searched in this order; the first one holding an http(s) address wins.
    private static readonly string[] ImageKeys =
        ["og:image:secure_url", "og:image", "og:image:url", "twitter:image", "twitter:image:src", "image"];

    /// <summary>The page's own declaration of its hero picture, or null when it makes none.
    /// Relative URLs are resolved against the page.</summary>
    public static Uri? MainImage(string html, Uri page)
    {
        var tags = Read(html);
        foreach (var key in ImageKeys)
        {
            // Only the first tag with this key is tried. A missing key yields a null Value, which
            // the blank check below turns away.
            var value = tags.FirstOrDefault(m => m.Key == key).Value;
            if (!string.IsNullOrWhiteSpace(value) && Uri.TryCreate(page, value, out var image) &&
                image.Scheme is "http" or "https")
                return image;
        }
        return null;
    }

    /// <summary>True when the page's og:type describes it as a product.</summary>
    public static bool IsProductPage(string html) =>
        Read(html).Any(m => m.Key == "og:type" && m.Value.Contains("product", StringComparison.OrdinalIgnoreCase));

    /// <summary>What we say for a refusal, in plain English rather than the bare
    /// HTTP reason phrase.</summary>
    public static string Refusal(int status, string reason) => status switch
    {
        403 => "That site doesn't let apps download from it (403 Forbidden). Open the page in your browser and save the picture there.",
        404 or 410 => $"That page or file isn't there any more ({status}).",
        429 => TooManyRequests,
        401 => $"That site needs you to sign in first (401), so Prinotor can't download it.",
        >= 500 => $"That site had a problem ({status}). Try again later.",
        _ => $"The server said {status} {reason}.",
    };
}
