using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Prinotor.Web.Services;

/// Feeds the page's scrubber script, which tolerates being called several
/// times across re-renders.
public sealed class ScrubberFeed
{
    private string? _sent;

    /// One value per row, turned into the scrub bar's data: the headers that
    /// split the timeline, and the hover tooltip for every row.
    public static (string[] Tips, object[][] Marks) For<T>(
        IReadOnlyList<T> rows, Func<T, object> value, bool marks = true)
    {
        // The selector runs exactly once per row. Tips and headers are both built from this array.
        var values = new object[rows.Count];
        for (var i = 0; i < rows.Count; i++) values[i] = value(rows[i]);

        var tips = values.Select(Label).ToArray();
        var headers = new List<object[]>();

        if (marks)
        {
            // Header months only when all dates share one year: "Jan" over
            // a 2023–2024 strip would be ambiguous, so a multi-year strip is
            // headed by years, plain digits in any culture.
            var dates = values.OfType<DateTime>().Select(Local).ToList();
            // Zero dates gives false, which is harmless because no row then yields a date header.
            var oneYear = dates.Count > 0 && dates.Select(d => d.Year).Distinct().Count() < 2;

            string? last = null;

            for (var i = 0; i < values.Length; i++)
            {
                string? header = values[i] switch
                {
                    DateTime date => oneYear
                        ? Local(date).ToString("MMM", System.Globalization.CultureInfo.CurrentCulture)
                        : Local(date).Year.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    string name => Initial(name),
                    _ => null
                };

                // A header is emitted only where it changes. Rows "apple", "avocado", "banana"
                // give [0,"A"] and [2,"B"]. Dates Dec 2023 and Jan 2024 give [0,"2023"] and
                // [1,"2024"].
                if (header is not null && header != last) headers.Add([i, header]);
                // A row with no header keeps the previous one. A stray non-date row therefore does
                // not restart the run or repeat a header.
                last = header ?? last;
            }
        }

        return (tips, headers.ToArray());
    }

    /// One scrub-tip row. Dates read as a month.
    public static string Label(object? value)
    {
        return value switch
        {
            DateTime date => Local(date).ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture),
            long bytes => Format.Size(bytes),
            string name => Initial(name),
            null => "",
            _ => Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? ""
        };
    }

    /// The bar's header letter for a name: '#' for anything not starting with
    /// a letter. One partition everywhere.
    public static string Initial(string name)
    {
        // An empty name or one starting with a digit or symbol falls under "#".
        return name.Length > 0 && char.IsLetter(name[0])
            ? char.ToUpper(name[0], System.Globalization.CultureInfo.CurrentCulture).ToString()
            : "#";
    }

    /// <summary>
    /// Local and Unspecified values are used as they stand. Only UTC is converted.
    /// </summary>
    static DateTime Local(DateTime d) => d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d;

    public async Task SendAsync<T>(IJSRuntime js, ElementReference list, string signature,
        IReadOnlyList<T> rows, Func<T, object> value, bool marks = true)
    {
        // An unchanged signature skips the JS call. A null Context means the element has not been
        // rendered yet.
        if (signature == _sent || list.Context is null) return;
        // Recorded before the await so an overlapping re-render with the same signature does not
        // send twice. A failure clears it so the next call retries.
        _sent = signature;
        var (tips, markers) = For(rows, value, marks);

        try { await js.InvokeVoidAsync("prinotor.scrubber.set", list, tips, markers); }
        catch (Exception e) when (e is JSException or JSDisconnectedException or TaskCanceledException or InvalidOperationException) { _sent = null; }
    }

    /// <summary>
    /// Forces the next SendAsync to resend even if the signature is unchanged.
    /// </summary>
    public void Reset() => _sent = null;

    public static async Task DetachAsync(IJSRuntime js, ElementReference list)
    {
        if (list.Context is null) return;
        // Detach often runs during teardown or after the circuit drops, so these failures are
        // ignored.
        try { await js.InvokeVoidAsync("prinotor.scrubber.detach", list); }
        catch (Exception e) when (e is JSException or JSDisconnectedException or TaskCanceledException or ObjectDisposedException or InvalidOperationException) { }
    }
}
