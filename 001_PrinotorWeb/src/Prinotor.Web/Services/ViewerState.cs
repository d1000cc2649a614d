namespace Prinotor.Web.Services;

using Prinotor.Core.Model;

/// <summary>
/// Which photo set is open in the full-size viewer (filtered and searched set). A component opens
/// it with the pictures that follow the filters and a start; the shell shows the navigator.
/// </summary>
public sealed class ViewerState
{
    public IReadOnlyList<MediaFile> Items { get; private set; } = [];

    public int Index { get; private set; }

    public bool IsOpen { get; private set; }

    /// <summary>The item on screen, or null when the viewer is closed.</summary>
    public MediaFile? Current => IsOpen && Index < Items.Count ? Items[Index] : null;

    private Action<MediaFile>? _playVideo;

    public event Action? Changed;

    /// <summary>Open a set of pictures at <paramref name="start"/>.</summary>
    public void Open(IReadOnlyList<MediaFile> photos, MediaFile start)
        => Open(photos, start, null);

    /// <summary>
    /// Open a gallery's pictures and videos together at <paramref name="start"/>. Stepping onto a
    /// video closes the viewer and hands the clip to <paramref name="playVideo"/>; without it only
    /// the pictures are kept.
    /// </summary>
    public void Open(IReadOnlyList<MediaFile> items, MediaFile start, Action<MediaFile>? playVideo)
    {
        _playVideo = playVideo;
        // Without playVideo, videos are dropped so Move never lands on one it can't hand off.
        Items = items.Where(i => i.Kind == MediaKind.Photo
                              || (playVideo is not null && i.Kind == MediaKind.Video)).ToList();
        // A start missing from the kept set, such as a video with no playVideo, gives -1, and Max
        // turns that into 0.
        Index = Math.Max(0, Items.ToList().FindIndex(p => p.Id == start.Id));
        IsOpen = true;
        Changed?.Invoke();
    }

    public void Close()
    {
        IsOpen = false;
        Items = [];
        _playVideo = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Drop any of these from the open set (they were deleted from the disk): the next is shown and
    /// the viewer closes when none are left.
    /// </summary>
    public void Remove(IReadOnlyCollection<long> ids)
    {
        if (!IsOpen || !Items.Any(i => ids.Contains(i.Id))) return;

        // Captured before the list shrinks, so the same item can be found again.
        var current = Current?.Id;
        var fewer = Items.Where(i => !ids.Contains(i.Id)).ToList();
        if (fewer.Count == 0)
        {
            Close();
            return;
        }

        // A surviving current item is followed to its new index. A deleted one keeps the position,
        // clamped: with 5 items at index 4 and the last deleted, the index becomes 3.
        Index = current is { } c && !ids.Contains(c)
            ? fewer.FindIndex(i => i.Id == c)
            : Math.Min(Index, fewer.Count - 1);
        Items = fewer;

        // The one now on screen isn't a picture, so pick the nearest picture.
        if (Items[Index].Kind != MediaKind.Photo)
        {
            var nearby = Items.Select((f, i) => (f, i)).Where(x => x.f.Kind == MediaKind.Photo)
                              .OrderBy(x => Math.Abs(x.i - Index)).FirstOrDefault();
            // The default tuple has a null f, meaning no picture is left.
            if (nearby.f is null)
            {
                Close();
                return;
            }
            Index = nearby.i;
        }
        Changed?.Invoke();
    }

    /// <summary>Step to the previous or the next item (with wrap-around); stepping onto a video plays it.</summary>
    public void Move(int step)
    {
        if (Items.Count == 0) return;
        // Adding Count keeps the value non-negative when stepping back from 0: (0 - 1 + 5) % 5 =
        // 4. This holds for steps no larger than Count.
        var next = (Index + step + Items.Count) % Items.Count;

        if (Items[next].Kind == MediaKind.Video && _playVideo is { } play)
        {
            var clip = Items[next];
            // Close clears _playVideo, which is why the callback was copied into play first. The
            // viewer is already closed when the clip's handler runs.
            Close();
            play(clip);
            return;
        }
        Index = next;
        Changed?.Invoke();
    }
}
