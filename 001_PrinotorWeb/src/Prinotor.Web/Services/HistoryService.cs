using Prinotor.Core.Catalog;
using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>What has been played, per profile, kept in the catalog's play history. The player starts a record once
/// something has played long enough to count and keeps it up to date; the history page lists, removes and clears.</summary>
public sealed class HistoryService(CatalogDb catalog)
{
    /// <summary>Raised when a record is started, removed or cleared.</summary>
    public event Action? Changed;

    /// <summary>Records a play for the current profile; returns its row for <see cref="Update"/>.</summary>
    public long Start(long mediaId, double seconds, double position, double duration)
    {
        var id = catalog.AddPlay(ViewerScope.ProfileKey, mediaId, DateTime.UtcNow, seconds, position, duration);
        Changed?.Invoke();
        return id;
    }

    /// <summary>How long a started play has gone on, and where it got to.</summary>
    public void Update(long id, double seconds, double position, double duration) =>
        catalog.UpdatePlay(id, seconds, position, duration);

    /// <summary>The current profile's plays, newest first; everyone's when the owner asks for them all.</summary>
    public IReadOnlyList<PlayRecord> List(bool everyone) => catalog.GetPlays(Whose(everyone));

    /// <summary>Takes one record off the current profile's list (the owner's: anyone's).</summary>
    public void Remove(long id)
    {
        catalog.RemovePlay(id, Whose(true));
        Changed?.Invoke();
    }

    /// <summary>Empties the current profile's list; everyone's when the owner asks.</summary>
    public void Clear(bool everyone)
    {
        catalog.ClearPlays(Whose(everyone));
        Changed?.Invoke();
    }

    /// <summary>The profile whose records are meant: null (all) only for the owner asking for everyone.</summary>
    private static long? Whose(bool everyone) =>
        everyone && ViewerScope.Role == ProfileRole.Owner ? null : ViewerScope.ProfileKey;
}
