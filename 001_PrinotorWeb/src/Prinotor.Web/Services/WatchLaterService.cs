using Prinotor.Core.Catalog;
using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

/// <summary>
/// The watch-later queue, kept in the catalog database, raising a signal when it changes so whatever shows it can repaint.
/// </summary>
public sealed class WatchLaterService
{
    private readonly CatalogDb _catalog;

    public WatchLaterService(CatalogDb catalog) => _catalog = catalog;

    public event Action? Changed;

    /// <summary>The ids in the queue.</summary>
    public HashSet<long> All() => _catalog.GetWatchLater().Select(w => w.MediaId).ToHashSet();

    /// <summary>
    /// Reads the whole queue on every call.
    /// </summary>
    public bool Contains(long mediaId) => _catalog.GetWatchLater().Any(w => w.MediaId == mediaId);

    /// <summary>The queued videos with their media, in the order the catalog gives them.</summary>
    public IReadOnlyList<(MediaFile File, DateTime AddedUtc)> Items()
    {
        var queued = _catalog.GetWatchLater();
        var files = _catalog.GetMediaByIds(queued.Select(s => s.MediaId).ToList()).ToDictionary(f => f.Id);
        // Entries whose media the catalog no longer returns are dropped; the queue's order is
        // kept.
        return queued.Where(s => files.ContainsKey(s.MediaId)).Select(s => (files[s.MediaId], s.AddedUtc)).ToList();
    }

    /// <summary>Adds the videos among what's given. Returns how many were added.</summary>
    public int Add(IEnumerable<MediaFile> files)
    {
        // Non-videos are skipped here, and Changed fires only when the catalog reports a change.
        var n = _catalog.SetWatchLater(files.Where(f => f.Kind == MediaKind.Video).Select(f => f.Id), true);
        if (n > 0) Changed?.Invoke();
        return n;
    }

    public void Remove(IEnumerable<long> mediaIds)
    {
        // No signal when nothing was removed.
        if (_catalog.SetWatchLater(mediaIds, false) > 0) Changed?.Invoke();
    }

    /// <summary>Add, or take off if it's already there. Returns whether it's queued afterwards.</summary>
    public bool Toggle(MediaFile file)
    {
        // A non-video is never queued; the queue is left alone and no signal is raised.
        if (file.Kind != MediaKind.Video) return false;
        var queued = !Contains(file.Id);
        _catalog.SetWatchLater(new[] { file.Id }, queued);
        // Raised on every toggle, unlike Add and Remove, which check the count first.
        Changed?.Invoke();
        return queued;
    }

    /// <summary>Take it off once it's been played.</summary>
    public void Watched(long mediaId) => Remove(new[] { mediaId });
}
