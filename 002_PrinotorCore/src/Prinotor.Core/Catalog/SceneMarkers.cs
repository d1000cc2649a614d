namespace Prinotor.Core.Catalog;

/// <summary>
/// A timestamped video moment, wherever it came from. User bookmarks,
/// advisory content cautions, a chapter file, interest markers. All one
/// thing: a labelled point on the video that you reach with the buttons
/// or the strip, and have listed somewhere.
/// </summary>
public sealed record VideoScene(long Id, double Start, double End, SceneKind Kind, string Note)
{
    public double Length => End - Start;
}

/// <summary>
/// Pure helpers for the scene timeline: labels, time text, and where the
/// player is relative to the scene list.
/// </summary>
public static class SceneTimeline
{
    public static string Label(SceneKind kind) => kind switch
    {
        SceneKind.Violence => "Violence",
        SceneKind.Nudity => "Nudity",
        SceneKind.Sexual => "Sexual content",
        SceneKind.Language => "Strong language",
        SceneKind.Scary => "Scary",
        _ => "Other",
    };

    /// <summary>Hours only once they exist.</summary>
    public static string Format(double seconds)
    {
        // Fractions are dropped and negative input shows as 0:00. For example, 3725.9 gives
        // "1:02:05" and 125 gives "2:05".
        var time = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
            : $"{time.Minutes}:{time.Seconds:00}";
    }

    /// <summary>Accepts M:SS, H:MM:SS, and bare seconds. Null on anything else.</summary>
    public static double? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parts = text.Trim().Split(':');
        if (parts.Length > 3) return null;
        double total = 0;
        for (var i = 0; i < parts.Length; i++)
        {
            var last = i == parts.Length - 1;
            if (!double.TryParse(parts[i], System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var value)) return null;
            // Only the last field may carry a fraction. A sign is rejected because
            // AllowDecimalPoint does not allow one, and an empty field such as in "1:" fails the
            // parse.
            if (!last && value != Math.Floor(value)) return null;
            // The leading field has no upper bound. Later fields must be under 60, so "1:02:03.5"
            // gives 3723.5 and "1:60" is rejected.
            if (i > 0 && value >= 60) return null;
            total = total * 60 + value;
        }
        return total;
    }

    /// <summary>
    /// The scene the player is in, or the nearest next one within the
    /// lookahead, so a caution can show before the moment arrives.
    /// </summary>
    public static (VideoScene? Scene, bool Inside) At(IReadOnlyList<VideoScene> scenes, double t, double lookahead)
    {
        VideoScene? upcoming = null;
        foreach (var scene in scenes)
        {
            // End is exclusive. Being inside a scene wins at once, even over an upcoming scene
            // already found.
            if (t >= scene.Start && t < scene.End) return (scene, true);
            // Among scenes starting within the lookahead, the earliest start wins, and on a tie
            // the first in the list wins.
            if (scene.Start > t && scene.Start - t <= lookahead
                && (upcoming is null || scene.Start < upcoming.Start)) upcoming = scene;
        }
        return (upcoming, false);
    }

    /// <summary>
    /// Skipping past overlapping moments as one jump. An advisory and a
    /// dated bookmark that describe the same cut should not need two skips.
    /// </summary>
    public static double? SkipTarget(IReadOnlyList<VideoScene> scenes, double t)
    {
        double? end = null;
        var cursor = t;
        bool moved;
        // Repeat until no scene contains the cursor, so chained scenes become one jump. For
        // example, with 10–20 and 18–30 at t=12, the cursor goes to 20 and then 30. Each move
        // strictly increases the cursor, so the loop ends. The result is null when t is inside no
        // scene.
        do
        {
            moved = false;
            foreach (var scene in scenes)
            {
                if (cursor < scene.Start || cursor >= scene.End) continue;
                cursor = scene.End;
                end = cursor;
                moved = true;
            }
        } while (moved);
        return end;
    }
}
