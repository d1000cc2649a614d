using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

/// <summary>One file, reduced to what the filter panel can offer and be asked about.</summary>
public sealed record FilterItem(long? MediaId, long? RootId, string Name, string Folder, long Size, DateTime ModifiedUtc)
{
    /// <summary>The filter counts extensionless files as a file type too - "(none)" names them.</summary>
    public string Type => Path.GetExtension(Name).TrimStart('.').ToUpperInvariant() is { Length: > 0 } t ? t : "(none)";
    /// <summary>
    /// The year comes from local time, so a file modified around midnight on New Year's Eve can
    /// fall into a different year than its UTC date.
    /// </summary>
    public int Year => ModifiedUtc.ToLocalTime().Year;

    /// <summary>
    /// MediaId is taken from the file's Id.
    /// </summary>
    public static FilterItem Of(MediaFile f) =>
        new(f.Id, f.RootId, f.FileName, f.RelativeFolder, f.Size, f.ModifiedUtc);
}

/// <summary>
/// What the filter panel can be asked about: the favourites, the people and the tags of
/// the files - worked out only when one of those filters is on, once for a whole list.
/// </summary>
public sealed record FilterLookups(
    HashSet<long> Favorites,
    IReadOnlyDictionary<long, IReadOnlyList<string>> People,
    IReadOnlyDictionary<long, FileTags> Tags);
