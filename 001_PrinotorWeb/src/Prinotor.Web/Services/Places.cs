using Prinotor.Core.Catalog;

namespace Prinotor.Web.Services;

/// <summary>Where each photo or video was taken, from its GPS position (Premium's PlaceService).</summary>
public interface IPlaces
{
    /// <summary>Raised when the places change.</summary>
    event Action? Changed;
    /// <summary>True while places are being read.</summary>
    bool Busy { get; }
    /// <summary>The place of every positioned photo or video, by media id.</summary>
    IReadOnlyDictionary<long, MediaPlace> All();
    /// <summary>Where one photo or video is, or null when it has no place.</summary>
    MediaPlace? Of(long mediaId);
}

/// <summary>Used when there is no place reader: nothing has a place and nothing changes.</summary>
public sealed class NoPlaces : IPlaces
{
    public event Action? Changed { add { } remove { } }
    public bool Busy => false;
    public IReadOnlyDictionary<long, MediaPlace> All() => new Dictionary<long, MediaPlace>();
    public MediaPlace? Of(long mediaId) => null;
}
