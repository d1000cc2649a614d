using Prinotor.Core.Catalog;

namespace Prinotor.Web.Services;

/// <summary>Viewer-scoped thin wrapper around the catalog's playback progress — viewer-owned,
/// never media (mirrors the AlbumService/ShareService split).</summary>
public sealed class ProgressService(CatalogDb catalog)
{
	/// <summary>Fired when a save changes engagement or jumps position, and on every actual
	/// clear.</summary>
	public event Action<long>? Changed;
	public PlaybackProgress? Get(long mediaId) => catalog.GetProgress(mediaId);
	public Dictionary<long, PlaybackProgress> All() => catalog.GetAllProgress();
	public void Save(long mediaId, double position, double duration)
	{
		// Read before saving so the comparison below sees the prior stored state.
		PlaybackProgress? before = catalog.GetProgress(mediaId);
		bool stored = catalog.SaveProgress(mediaId, position, duration);
		// Beacon when the stored state flipped or the position jumped by more than 30 s,
		// never on ordinary heartbeats.
		if (stored != (before is not null) || (before is not null && Math.Abs(before.Position - position) > 30))
			Changed?.Invoke(mediaId);
	}

	/// <summary>Bulk clear: ids already unwatched are skipped and never
	/// counted; one Changed per actually cleared id. Returns the cleared count for the bulk
	/// bar's toast.</summary>
	public int Clear(IEnumerable<long> mediaIds)
	{
		int cleared = 0;
		// Distinct keeps a repeated id from being counted twice.
		foreach (long id in mediaIds.Distinct())
			if (catalog.GetProgress(id) is not null) { Clear(id); cleared++; }
		return cleared;
	}

	public void Clear(long mediaId)
	{
		// An id with no stored progress is a no-op and raises no Changed.
		if (catalog.GetProgress(mediaId) is null) return;
		catalog.ClearProgress(mediaId);
		Changed?.Invoke(mediaId);
	}
}
