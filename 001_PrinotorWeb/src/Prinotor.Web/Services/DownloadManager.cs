namespace Prinotor.Web.Services;

/// <summary>
/// One downloaded file: where it came from, what it's doing, and where it landed.
/// </summary>
public sealed class DownloadItem
{
    public required int Id { get; init; }
    public required Uri Url { get; init; }
    public DownloadState State { get; internal set; }
    public string? FileName { get; internal set; }
    public string? SavedTo { get; internal set; }
    public long Received { get; internal set; }
    public long? Total { get; internal set; }
    public double BytesPerSecond { get; internal set; }
    public string? Error { get; internal set; }
    public string? Method { get; internal set; }
    public double? Fraction { get; internal set; }
    public double? Duration { get; internal set; }
    internal CancellationTokenSource? Cts { get; set; }
    public long? RootId { get; init; }
    public required string Folder { get; init; }
    public int Part { get; internal set; } = 1;
    /// <summary>
    /// Queued and Downloading are the only unfinished states. Done, Failed and Cancelled are final,
    /// and Total stays null while the size is unknown.
    /// </summary>
    public bool IsActive => State is DownloadState.Queued or DownloadState.Downloading;
}

/// <summary>Where a download is: waiting its turn, coming in, saved, failed or stopped.</summary>
public enum DownloadState { Queued, Downloading, Done, Failed, Cancelled }
