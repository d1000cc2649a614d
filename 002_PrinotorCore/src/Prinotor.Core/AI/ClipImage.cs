namespace Prinotor.Core.Ai;

/// <summary>One thing we know about a photo: how well one text describes it, -1 (the opposite of what we asked) to 1 (exactly it).</summary>
public sealed record AiMatch(long MediaId, float Score);

/// <summary>

/// One photo placed against another: its similarity score, how much the two look alike, and whether

/// they were taken at about the same time.

/// </summary>

public sealed record SimilarMatch(long MediaId, float Score, float LooksAlike, bool SameTime);

/// <summary>

/// The words the tags were scored with, for the details to show.

/// </summary>

public static class AiTagWords
{
    /// <summary>The tag words; empty until set.</summary>

    public static IReadOnlyList<string> Tags { get; set; } = [];
}

/// <summary>
/// The facts BestShot scores a photo on.
/// </summary>
public sealed record ShotFacts(double? Sharpness, float? Looks, int Faces, float BiggestFace, bool Favorite, bool NamedPeople, bool NotAPhoto);

/// <summary>

/// Which copy of a shot to keep, for the "one of these is probably enough" review.

///

/// Nothing in it knows Prinotor or photos: given the same facts it always gives the same score, so the

/// rule can be checked by hand.

///

/// </summary>
public static class BestShot
{
    /// <summary>Sharpness (Laplacian variance) below which a photo counts as blurry.</summary>
    public const double BlurryBelow = 45;

    /// <summary>
    /// The result is in 0 to 1, with weights of 0.35 for sharpness, 0.30 for looks and 0.20 for
    /// faces. For sharpness, 45 gives 0, 150 gives ln(150/45)/ln(600/45) ≈ 0.46, and 600 or more
    /// gives 1. For looks, -0.03 gives 0, 0 gives 0.5 and 0.03 or more gives 1. For faces, one face
    /// with a BiggestFace of 0.075 already gives 1.
    /// </summary>
    public static double Score(ShotFacts f)
    {
        // Anything flagged as not a photo scores 0 whatever its other facts.
        if (f.NotAPhoto) return 0;

        // Sharpness: unknown counts as middling, blurry as nothing, and from there up on a log scale that is full at 600.
        double sharpness = f.Sharpness is not { } v || v < 0 ? 0.55 : v < BlurryBelow ? 0 : Math.Clamp(Math.Log(v / BlurryBelow) / Math.Log(600.0 / BlurryBelow), 0, 1);

        // Looks: how much closer the photo is to the good descriptions than to the bad ones, mapped onto 0 to 1; unknown is middling.
        double looks = f.Looks is { } l ? Math.Clamp((l + 0.03) / 0.06, 0, 1) : 0.5;

        // Faces: none counts a little, bigger faces count more, and a crowd of more than 12 a bit less.
        double faces = f.Faces == 0 ? 0.35 : Math.Clamp(0.55 + (f.BiggestFace * 6), 0, 1) - ((f.Faces > 12) ? 0.15 : 0);

        // Favourites and named people add a little on top, enough to break a tie but not to rescue a blurry shot.
        double prefKeep = 0.35 * sharpness + 0.30 * looks + 0.20 * faces + (f.Favorite ? .12 : 0) + (f.NamedPeople ? 0.06 : 0);
        // A known blurry shot, with sharpness from 0 up to but not including 45, is cut to 40%. At
        // best it gets 0.30 + 0.20 + 0.12 + 0.06 = 0.68, which becomes 0.272. The clamp caps a
        // perfect shot's 1.03 at 1.
        return Math.Clamp(f.Sharpness is { } s2 && s2 >= 0 && s2 < BlurryBelow ? prefKeep * 0.4 : prefKeep, 0, 1);
    }

    public static readonly string[] GoodLooks = ["a beautiful, well composed photograph", "a stunning professional photo", "a lovely family photo with everyone smiling"];
    public static readonly string[] BadLooks = ["a blurry, badly lit, boring photo", "an accidental photo of the floor", "a dark, out of focus snapshot"];
}
