namespace Prinotor.Web.Services;

/// <summary>The faces recognised in photos and the people they belong to (Premium's FaceService).</summary>
public interface IPeople
{
    /// <summary>Whether the face models are downloaded and can run.</summary>
    bool IsInstalled { get; }
    /// <summary>Whether the face models are downloaded.</summary>
    bool IsDownloaded { get; }
    /// <summary>How many bytes the download takes.</summary>
    long DownloadSize { get; }
    /// <summary>Downloads the face models, reporting (bytes done, bytes in all).</summary>
    Task DownloadAsync(Action<long, long> progress, CancellationToken ct);
    /// <summary>The names of the people in each photo, by media id.</summary>
    IReadOnlyDictionary<long, IReadOnlyList<string>> NamesByMedia();
    /// <summary>How many photos still wait to be looked at for faces.</summary>
    int PendingScanCount();
    /// <summary>Looks for faces in the photos still waiting, reporting (done, in all, file name).</summary>
    Task ScanAsync(Action<int, int, string?> progress, CancellationToken ct);
    /// <summary>How many faces found have no name yet.</summary>
    int UnknownFaceCount();
    /// <summary>Photos and the people sure to be in them.</summary>
    IReadOnlyList<(long MediaId, long PersonId)> SureMatches();
}

/// <summary>Used when there is no face recognition: nothing is installed, no one is known.</summary>
public sealed class NoPeople : IPeople
{
    public bool IsInstalled => false;
    public bool IsDownloaded => false;
    public long DownloadSize => 0;
    public Task DownloadAsync(Action<long, long> progress, CancellationToken ct) => Task.CompletedTask;
    public IReadOnlyDictionary<long, IReadOnlyList<string>> NamesByMedia() => new Dictionary<long, IReadOnlyList<string>>();
    public int PendingScanCount() => 0;
    public Task ScanAsync(Action<int, int, string?> progress, CancellationToken ct) => Task.CompletedTask;
    public int UnknownFaceCount() => 0;
    public IReadOnlyList<(long MediaId, long PersonId)> SureMatches() => [];
}
