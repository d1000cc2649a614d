namespace Prinotor.Core.Model;

/// <summary>
/// Record equality compares every field, so two rows that differ only in IsHidden are not equal.
/// </summary>
public sealed record MediaFile(
    long Id,
    long RootId,
    string RelativePath,
    string FileName,
    string Extension,
    MediaKind Kind,
    long Size,
    DateTime ModifiedUtc,
    string Sha256,
    bool IsMissing,
    bool IsHidden = false)
{
    /// <summary>The folder part of <see cref="RelativePath"/> ("" for a file at the root).</summary>
    public string RelativeFolder => Path.GetDirectoryName(RelativePath) ?? "";
}

public sealed record Playlist(long Id, string Name, DateTime CreatedUtc, int ItemCount);

/// <summary>One track in a playlist: its position and the media.</summary>
public sealed record PlaylistEntry(long EntryId, long PlaylistId, int Position, MediaFile Media);

/// <summary>
/// All files in a group share one hash and one Size, so keeping one copy frees Size × (count − 1).
/// For example, three 2,000-byte copies waste 4,000 bytes.
/// </summary>
public sealed record DuplicateGroup(string Sha256, long Size, IReadOnlyList<MediaFile> Files)
{
    /// <summary>Space that could be reclaimed by keeping a single copy.</summary>
    public long WastedBytes => Size * (Files.Count - 1);
}
