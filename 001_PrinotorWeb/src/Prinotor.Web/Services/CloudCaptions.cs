using Prinotor.Core.Catalog;

namespace Prinotor.Web.Services;

/// <summary>What a cloud AI said about photos (Premium's CloudAiService).</summary>
public interface ICloudCaptions
{
    /// <summary>How many photos have a cloud description.</summary>
    int DescribedCount { get; }
    /// <summary>The display name of a cloud model, from its id.</summary>
    string ModelName(string id);
    /// <summary>The cloud description of one file, or null when it has none.</summary>
    CloudDescription? Of(long mediaId);
}

/// <summary>Used when there is no cloud AI: nothing is described.</summary>
public sealed class NoCloudCaptions : ICloudCaptions
{
    public int DescribedCount => 0;
    public string ModelName(string id) => id;
    public CloudDescription? Of(long mediaId) => null;
}
