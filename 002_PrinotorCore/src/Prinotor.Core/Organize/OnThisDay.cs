namespace Prinotor.Core.Organize;

/// <summary>One memory: the photos of one earlier year taken on today's date, or, when no year has any, in the
/// week around it.</summary>
public sealed record Memory(DateTime Day, int YearsAgo, bool ThisWeek, IReadOnlyList<long> Ids);

/// <summary>Finds "on this day" memories among photos and their capture times.</summary>
public static class OnThisDay
{
    /// <summary>Days either side of the date that still count as its week.</summary>
    public const int WeekSlack = 3;

    /// <summary>
    /// One memory per earlier year that has photos taken on today's date, the most recent year first. When no
    /// year has any, the same for the week around the date, so the strip isn't empty on a quiet day. 29 February
    /// falls on the 28th in other years.
    /// </summary>
    public static IReadOnlyList<Memory> Find(IEnumerable<(long Id, DateTime Taken)> photos, DateTime today)
    {
        var list = photos.Where(p => p.Taken.Year < today.Year).ToList();
        var sameDay = Group(list.Where(p => p.Taken.Date == Anniversary(today, p.Taken.Year)), today, thisWeek: false);
        if (sameDay.Count > 0) return sameDay;
        return Group(list.Where(p => Math.Abs((p.Taken.Date - Anniversary(today, p.Taken.Year)).TotalDays) <= WeekSlack),
            today, thisWeek: true);
    }

    private static List<Memory> Group(IEnumerable<(long Id, DateTime Taken)> photos, DateTime today, bool thisWeek) =>
        photos.GroupBy(p => p.Taken.Year)
            .OrderByDescending(g => g.Key)
            .Select(g => new Memory(Anniversary(today, g.Key), today.Year - g.Key, thisWeek,
                g.OrderBy(p => p.Taken).Select(p => p.Id).ToList()))
            .ToList();

    /// <summary>Today's month and day in another year.</summary>
    private static DateTime Anniversary(DateTime today, int year) =>
        new(year, today.Month, Math.Min(today.Day, DateTime.DaysInMonth(year, today.Month)));
}
