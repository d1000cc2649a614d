using Prinotor.Web.Services;

namespace Prinotor.Premium.Tools;

/// <summary>State shared by the three shrink pages (Videos / Photos / RAW) across navigation.</summary>
public sealed class ShrinkState
{
    /// <summary>
    /// Null means no list is held yet, which is a different state from an empty scan result.
    /// </summary>
    public List<ShrinkCandidate>? Videos { get; set; }
    public List<ShrinkCandidate>? Photos { get; set; }
    public ShrinkReport? VideoReport { get; set; }
    public ShrinkReport? PhotoReport { get; set; }
    public bool? UseGpu { get; set; }

    public List<ShrinkCandidate>? Raws { get; set; }
    public ShrinkReport? RawReport { get; set; }
    /// <summary>How many of the scanned RAW frames already have a same-name JPEG sibling.</summary>
    public int RawsWithJpeg { get; set; }

    /// <summary>Explicit tickbox overrides; the keep banners decide until a file is hand-picked.</summary>
    public HashSet<long> PickedVideos { get; set; } = new();
    /// <summary>Explicit tickbox overrides; the keep banner decides until a file is hand-picked.</summary>
    public HashSet<long> PickedPhotos { get; set; } = new();
    /// <summary>Explicit tickbox overrides; the keep banner decides until a file is hand-picked.</summary>
    public HashSet<long> PickedRaws { get; set; } = new();

    /// <summary>
    /// Whether the "keep the JPEG, drop the RAW" banner holds: RAW rows are dimmed and left unticked out
    /// of the conversion, while the scan still lists them for reference.
    /// </summary>
    public bool KeepRaw { get; set; }

    /// <summary>
    /// Whether the "keep the original, skip the shrunk copy" banner holds on Videos.
    /// </summary>
    public bool KeepVideos { get; set; }

    /// <summary>
    /// Whether the "keep the original, skip the shrunk copy" banner holds on Photos.
    /// </summary>
    public bool KeepPhotos { get; set; }

    /// <summary>
    /// No setter: each filter lives as long as this state and is changed in place, never replaced,
    /// so a page's filter settings outlast navigation.
    /// </summary>
    public FileFilter VideoFilter { get; } = new();
    public FileFilter PhotoFilter { get; } = new();
    public FileFilter RawFilter { get; } = new();

    /// <summary>
    /// A candidate passes only when its file id was hand-picked and the filter matches it, in the
    /// order of items. An empty picked set always gives an empty list, whatever the keep banners
    /// say.
    /// </summary>
    public static List<ShrinkCandidate> Chosen(IEnumerable<ShrinkCandidate> items, HashSet<long> picked, FileFilter filter)
        => items.Where(c => picked.Contains(c.File.Id) && filter.Matches(c.File)).ToList();
}
