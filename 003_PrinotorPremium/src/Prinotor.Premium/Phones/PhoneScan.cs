namespace Prinotor.Premium.Phones;

using Prinotor.Core.Model;

/// <summary>
/// Result of scanning a device for media to import.
/// </summary>
public sealed record PhoneScan(
    PhoneDevice Device,
    int Total,
    IReadOnlyList<PhoneItem> New,
    int AlreadyImported
)
{

    /// <summary>
    /// The count of new photos.
    /// </summary>
    public int NewPhotos =>
        New.Count(static i => i.Kind == MediaKind.Photo);
    /// <summary>
    /// The count of new videos.
    /// </summary>
    public int NewVideos =>
        New.Count(static i => i.Kind == MediaKind.Video);
    /// <summary>
    /// The total size in bytes of the new items.
    /// </summary>
    public long NewBytes =>
        New.Sum(static i => i.Size);
}

/// <summary>
/// End report after processing a phone import.
/// </summary>
public sealed record PhoneImportReport(
    int Imported,
    int AlreadyThere,
    IReadOnlyList<string> Problems,
    long Bytes,
    bool Cancelled,
    IReadOnlyList<string> Folders
);
