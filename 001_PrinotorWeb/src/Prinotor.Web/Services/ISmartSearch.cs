using Prinotor.Core.Ai;
using Prinotor.Core.Duplicates;
using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

/// <summary>Photo search by what a picture shows: the AI's looks at each photo, and what they find.
/// NoSmartSearch until Premium's AI model is there.</summary>
public interface ISmartSearch
{
    /// <summary>Whether the chosen model is downloaded and ready to run.</summary>
    bool IsInstalledCurrent { get; }
    /// <summary>The name of the model in use, or null when there is none.</summary>
    string? ModelName { get; }
    /// <summary>How well a description must fit a photo before it counts as a match.</summary>
    float MatchLevel { get; }
    /// <summary>How many photos still wait for their look.</summary>
    int PendingAnalysisCount();
    /// <summary>Looks at every photo that waits for it, reporting (done, total, name) as it goes.</summary>
    Task AnalyzeAsync(Action<int, int, string?> progress, CancellationToken ct);
    /// <summary>When each photo looked at was taken, by media id.</summary>
    IReadOnlyDictionary<long, DateTime> TakenDates();
    /// <summary>The AI's tags for each photo, by media id.</summary>
    IReadOnlyDictionary<long, IReadOnlyList<string>> BuildTags();
    /// <summary>Photos that fit a description, best first.</summary>
    IReadOnlyList<AiMatch> FindMatches(string description);
    /// <summary>Photos among the others that look like the ones in the folder, best first.</summary>
    IReadOnlyList<SimilarMatch> SimilarTo(IEnumerable<MediaFile> folder, IEnumerable<MediaFile> others);
    /// <summary>Groups of photos that show the same thing, at the chosen closeness.</summary>
    IReadOnlyList<SimilarGroup> SimilarGroups(IEnumerable<MediaFile> photos, SimilarLevel level,
        CancellationToken ct = default, Action<double>? progress = null);
    /// <summary>The photos looked at with the model in use.</summary>
    IReadOnlyCollection<long> AnalysedIds();
    /// <summary>Each photo's good-or-bad-shot score, by media id.</summary>
    IReadOnlyDictionary<long, float> Looks();
    /// <summary>How much each photo looks like the given one, by media id.</summary>
    IReadOnlyDictionary<long, float> LooksAlikeTo(long mediaId);
    /// <summary>Up to count ids, mixed so that pictures too alike aren't picked together.</summary>
    List<long> PickVaried(IReadOnlyList<MediaFile> photos, int count, Func<MediaFile, float> bonus);
}
