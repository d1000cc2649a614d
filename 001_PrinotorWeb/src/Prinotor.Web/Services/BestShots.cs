using Prinotor.Core.Ai;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

/// <summary>
/// When photos were taken, and which of them are the best ones to show: the capture dates the background helper
/// read (and the AI's, where it read more), and <see cref="BestShot"/>'s score on what the catalog knows of each photo.
/// </summary>
public sealed class BestShots(CatalogDb catalog, ISmartSearch ai)
{
    /// <summary>When each photo was taken, by media id, for the photos whose date is known.</summary>
    public IReadOnlyDictionary<long, DateTime> TakenDates()
    {
        var dates = new Dictionary<long, DateTime>(catalog.GetQualityTaken());
        foreach (var (id, taken) in ai.TakenDates()) dates.TryAdd(id, taken);
        return dates;
    }

    /// <summary>When the photo was taken, else when the file was last changed.</summary>
    public DateTime Taken(MediaFile f, IReadOnlyDictionary<long, DateTime> taken) =>
        taken.TryGetValue(f.Id, out var d) ? d : f.ModifiedUtc.ToLocalTime();

    /// <summary>Each photo's best-pick score, 0 to 100, by media id.</summary>
    public IReadOnlyDictionary<long, double> Scores(IEnumerable<MediaFile> files)
    {
        var sharpness = catalog.GetSharpness();
        var favorites = catalog.GetFavorites();
        return files.DistinctBy(f => f.Id).ToDictionary(f => f.Id, f => 100 * BestShot.Score(new ShotFacts(
            sharpness.GetValueOrDefault(f.Id, -1), null, 0, 0, favorites.Contains(f.Id), false, f.Kind != MediaKind.Photo)));
    }

    /// <summary>The <paramref name="count"/> best of the files, best first.</summary>
    public List<MediaFile> Best(IReadOnlyList<MediaFile> files, int count)
    {
        var scores = Scores(files);
        return files.OrderByDescending(f => scores[f.Id]).Take(count).ToList();
    }
}
