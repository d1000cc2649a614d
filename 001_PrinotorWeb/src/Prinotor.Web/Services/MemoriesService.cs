using System.Globalization;
using Prinotor.Core.Model;
using Prinotor.Core.Organize;
using Microsoft.Extensions.Configuration;

namespace Prinotor.Web.Services;

/// <summary>A memory together with the files behind its card - all of its photographs, and the
/// up to four covers that stand for it.</summary>
public sealed record MemoryCard(Memory Memory, IReadOnlyList<MediaFile> Photos, IReadOnlyList<MediaFile> Covers);

/// <summary>"On this day" - finds the anniversaries of today and turns them into the cards the web
/// app puts on the memories page. <see cref="Prinotor.Core.Organize.OnThisDay"/> decides what
/// matches; this builds the cards.</summary>
public sealed class MemoriesService
{
    private BestShots shots;
    private FileLog log;
    private IConfiguration config;

    /// <summary>The day the memories are counted from - today, unless the Prinotor:TestToday
    /// setting pins another date.</summary>
    public DateTime Today
    {
        get
        {
            IConfiguration config = this.config;
            return DateTime.TryParse(config["Prinotor:TestToday"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value)
                ? value.Date
                : DateTime.Today;
        }
    }

    public MemoriesService(BestShots shots, FileLog log, IConfiguration config)
    {
        this.shots = shots;
        this.log = log;
        this.config = config;
    }

    /// <summary>The memories for <see cref="Today"/> among the library's photographs, as cards;
    /// empty if they cannot be built.</summary>
    public IReadOnlyList<MemoryCard> Find(IReadOnlyList<MediaFile> files)
    {
        List<MediaFile> photos;
        IReadOnlyDictionary<long, DateTime> dates;
        Dictionary<long, MediaFile> byId;
        try
        {
            photos = files.Where(f => f.Kind == MediaKind.Photo && !CleanupService.IsScreenshot(f)).ToList();
            dates = shots.TakenDates();
            byId = photos.ToDictionary(f => f.Id);

            return OnThisDay.Find(
                photos.Where(f => dates.ContainsKey(f.Id)).Select(f => (f.Id, dates[f.Id])),
                Today)
                .Select(m =>
                {
                    List<MediaFile> covers = m.Ids.Select(id => byId[id]).ToList();
                    List<MediaFile> shown = covers.Count <= 4 ? covers : shots.Best(covers, 4);
                    // if the best picks come back short, fill up to four from the rest of the day
                    if (shown.Count < Math.Min(4, covers.Count))
                    {
                        List<MediaFile> filled = [.. shown];
                        filled.AddRange(covers.Except(shown).Take(4 - shown.Count));
                        shown = filled;
                    }
                    return new MemoryCard(m, covers, shown);
                })
                .ToList();
        }
        catch (Exception ex)
        {
            log.Error(ex, "On this day");
            return Array.Empty<MemoryCard>();
        }
    }
}
