/*
 * Stands in for the smart-search service when no model is present: it reports not installed, no
 * model name and zero match level, finishes analysis at once without calling progress, and answers
 * every query with an empty result, so callers never get null.
 */
using Prinotor.Core.Ai;
using Prinotor.Core.Duplicates;
using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

/// Null object: no model downloaded yet. The UI shows the fetch prompt
/// and every feature keeps working unchanged until it's installed.
public sealed class NoSmartSearch : ISmartSearch
{
    public bool IsInstalledCurrent => false;
    public string? ModelName => null;
    public float MatchLevel => 0;
    public int PendingAnalysisCount() => 0;
    public Task AnalyzeAsync(Action<int, int, string>? progress, CancellationToken ct) => Task.CompletedTask;
    public IReadOnlyDictionary<long, DateTime> TakenDates() => new Dictionary<long, DateTime>();
    public IReadOnlyDictionary<long, IReadOnlyList<string>> BuildTags() => new Dictionary<long, IReadOnlyList<string>>();
    public IReadOnlyList<AiMatch> FindMatches(string description) => [];
    public IReadOnlyList<SimilarMatch> SimilarTo(IEnumerable<MediaFile> folder, IEnumerable<MediaFile> others) => [];
    public IReadOnlyList<SimilarGroup> SimilarGroups(IEnumerable<MediaFile> photos, SimilarLevel level,
        CancellationToken ct = default, Action<double>? progress = null) => [];
    public IReadOnlyCollection<long> AnalysedIds() => [];
    public IReadOnlyDictionary<long, float> Looks() => new Dictionary<long, float>();
    public IReadOnlyDictionary<long, float> LooksAlikeTo(long mediaId) => new Dictionary<long, float>();

    /// <summary>
    /// Picks without a model, highest bonus first: bonuses 0.2, 0.9, 0.5 with count 2 give the ids
    /// of the 0.9 and 0.5 photos; ties keep input order, and a count of zero or less gives none.
    /// </summary>
    public List<long> PickVaried(IReadOnlyList<MediaFile> photos, int count, Func<MediaFile, float> bonus) =>
        photos.OrderByDescending(bonus).Take(count).Select(f => f.Id).ToList();
}
