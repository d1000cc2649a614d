using System.Text.RegularExpressions;

namespace Prinotor.Core.Editing;

/// <summary>
/// Screens image-edit prompts against a small blocklist of explicit/sexual terms and supplies a
/// matching negative prompt (NSFW + basic quality) for generation. It can be switched off.
/// </summary>
public static partial class PromptGuard
{
    /// <summary>The switch for the guard. On by default.</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// Left out of Negative when the guard is off.
    /// </summary>
    private const string Explicit =
        "nsfw, nude, naked, nipples, sexual";

    /// <summary>
    /// Always part of Negative, whether or not the guard is on.
    /// </summary>
    private const string Quality =
        "lowres, blurry, deformed, distorted, disfigured, watermark, text, logo, frame";

    /// <summary>The negative prompt applied to every generation (quality terms only when the guard is off).</summary>
    public static string Negative => Enabled ? $"{Explicit}, {Quality}" : Quality;

    /// <summary>The negative prompt used for photo edits; the same as <see cref="Negative"/>.</summary>
    public static string PhotoEditNegative => Negative;

    /// <summary>Word-boundary, case-insensitive.</summary>
    [GeneratedRegex(@"\b(nude|nudes|naked|nsfw|undress\w*|strip(ped|ping)?|topless|bottomless|lingerie|underwear|bikini|swimsuit|swimwear|bathing suit|shirtless|revealing|see[- ]through|cleavage|thong|bra|panties|sexy|sexual|sex|porn\w*|erotic|explicit|boobs?|breasts?|nipples?|genitals?|without (clothes|clothing)|no clothes|take off (her|his|their) clothes)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Blocked();

    /// <summary>The same blocklist for photo edits, but without the swimwear terms
    /// ("bikini", "swimsuit", "swimwear", "bathing suit").</summary>
    [GeneratedRegex(@"\b(nude|nudes|naked|nsfw|undress\w*|strip(ped|ping)?|topless|bottomless|lingerie|underwear|shirtless|revealing|see[- ]through|cleavage|thong|bra|panties|sexy|sexual|sex|porn\w*|erotic|explicit|boobs?|breasts?|nipples?|genitals?|without (clothes|clothing)|no clothes|take off (her|his|their) clothes)\b", RegexOptions.IgnoreCase)]
    private static partial Regex PhotoEditBlocked();

    /// <summary>Reason this photo edit is refused, or null if it's fine.</summary>
    public static string? CheckPhotoEdit(string prompt) =>
        Enabled && PhotoEditBlocked().IsMatch(prompt ?? "")
            ? "Prinotor doesn't make revealing or sexual changes to photos."
            : null;

    /// <summary>The reason this prompt is refused, or null if it's fine. Shown to the user verbatim.</summary>
    public static string? Check(string prompt)
    {
        // Null and whitespace-only prompts both become empty here, so they get the "describe"
        // message rather than a blocklist check.
        var p = (prompt ?? "").Trim();
        if (p.Length == 0) return "Describe what to add, e.g. “fireworks in the sky”.";
        // Length is measured after trimming, so surrounding spaces don't count toward the
        // 300-character limit.
        if (p.Length > 300) return "That description is too long; keep it to a sentence.";
        // The empty and length checks run even when the guard is off; only the blocklist match
        // depends on Enabled.
        return Enabled && Blocked().IsMatch(p)
            ? "Prinotor doesn't make revealing or sexual edits of photos."
            : null;
    }
}
