using Prinotor.Core.Model;
using Microsoft.JSInterop;

namespace Prinotor.Web.Services;

/// <summary>
/// The one place that turns "the user wants these files" into a browser download. A single file
/// downloads as itself; several become a zip. It checks that each file is actually reachable
/// first: handing the browser a path on a disconnected drive would otherwise produce no download
/// at all, with no explanation.
/// </summary>
public sealed class Downloader
{
    private IJSRuntime _js;
    private DownloadTickets _tickets;
    private RootRegistry _roots;

    public Downloader(IJSRuntime js, DownloadTickets tickets, RootRegistry roots)
    {
        _js = js;
        _tickets = tickets;
        _roots = roots;
    }

    public async Task<string> FileAsync(MediaFile f)
    {
        if (_roots.AvailabilityOf(f) != Availability.Online)
        {
            return $"“{f.FileName}” isn't available right now (its drive may be disconnected).";
        }

        await _js.InvokeVoidAsync("prinotor.download", $"/media/{f.Id}/download");
        return $"Downloading “{f.FileName}”";
    }

    public async Task<string> ManyAsync(IEnumerable<MediaFile> files, string what)
    {
        // Files are de-duplicated by Id first, so a file picked twice is zipped once and the
        // skipped count uses the de-duplicated total.
        List<MediaFile> all = files.DistinctBy(f => f.Id).ToList();
        List<MediaFile> ok = all.Where(f => _roots.AvailabilityOf(f) == Availability.Online).ToList();
        int skipped = all.Count - ok.Count;
        string note = skipped > 0 ? $" ({skipped:N0} skipped: not available right now)" : "";
        if (ok.Count == 0)
        {
            // An empty selection and a selection where every file is offline get different
            // messages.
            return all.Count == 0 ? "Nothing to download." : "None of them are available right now (their drive may be disconnected).";
        }

        // The skipped note is still appended to the single-file message, so the user still learns
        // what was left out.
        if (ok.Count == 1)
        {
            // A zip of one file is just a waste of the user's time.
            return await FileAsync(ok[0]) + note;
        }

        string name = ZipName(what);
        // The browser fetches the zip through this token alone, so the ids and the zip name are
        // bound to it here.
        string token = _tickets.ForFiles(ok.Select(f => f.Id), name);
        await _js.InvokeVoidAsync("prinotor.download", $"/media/download/{token}");
        return $"Downloading {ok.Count:N0} files ({Format.Size(ok.Sum(f => f.Size))}) as {name}{note}";
    }

    /// <summary>
    /// The no-UI version, for places that offer no place to report the outcome (a list row's
    /// download button): report back only when nothing was delivered - the browser has no native
    /// notice of its own for a download that legitimately produced none.
    /// </summary>
    public async Task QuietAsync(IEnumerable<MediaFile> files, string what)
    {
        List<MediaFile> list = files.ToList();
        string message = await ManyAsync(list, what);
        // Every successful result from FileAsync and ManyAsync starts with "Downloading". If that
        // wording changes, every success here would raise an alert.
        if (!message.StartsWith("Downloading"))
        {
            await _js.InvokeVoidAsync("alert", message);
        }
    }

    /// <summary>Bytes Prinotor prepared itself (a screenshot, a contact sheet).</summary>
    public async Task BytesAsync(byte[] bytes, string fileName, string contentType)
    {
        string token = _tickets.ForBytes(bytes, DownloadTickets.SafeName(fileName), contentType);
        await _js.InvokeVoidAsync("prinotor.download", $"/media/download/{token}");
    }

    /// <summary>
    /// SafeName runs before ".zip" is added, so the extension can't be altered by it. The date is
    /// local time, in yyyy-MM-dd form.
    /// </summary>
    public static string ZipName(string what) => DownloadTickets.SafeName($"{what} {DateTime.Now:yyyy-MM-dd}") + ".zip";
}
