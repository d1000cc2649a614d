using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;

namespace Prinotor.Premium.Places
{
    /// <summary>The current place of every photo or video that has a GPS position.</summary>
    public sealed class PlaceService : Microsoft.Extensions.Hosting.BackgroundService, IPlaces
    {
        private readonly CatalogDb _catalog;
        private readonly RootRegistry _roots;
        private readonly PlaceNames _names;
        private readonly FileLog _log;
        private readonly SemaphoreSlim _wake = new(0);
        private readonly object _gate = new();
        private IReadOnlyDictionary<long, MediaPlace>? _cache;

        // Bump when the place reading process changes : every photo and video is read again.
        private const string ReaderSetting = "places.reader";
        private const string ReaderVersion = "2";

        public PlaceService(CatalogDb catalog, RootRegistry roots, PlaceNames names, FileLog log)
        {
            _catalog = catalog;
            _roots = roots;
            _names = names;
            _log = log;
        }

        /// <summary>Raised on the worker thread when the places total changes.</summary>
        public event Action? Changed;
        /// <summary>True while a fill pass is running.</summary>
        public bool Busy { get; private set; }

        /// <summary>Where every positioned photo or video is : its media id, its place and its map link.</summary>
        public IReadOnlyDictionary<long, MediaPlace> All()
        {
            // The dictionary is built once from the catalog and kept until Refresh drops it, so
            // the next call reads the catalog again.
            lock (_gate)
                return _cache ??= _catalog.GetPlaces();
        }

        /// <summary>Where one photo or video is, or null when it has none.</summary>
        public MediaPlace? Of(long mediaId) => All().GetValueOrDefault(mediaId);

        /// <summary>Asks for a pass over the photos and videos and their place, right now.</summary>
        public void Poke()
        {
            // Releases only when the count is zero, so many pokes before the worker wakes end up
            // as a single extra pass, not a queue of passes.
            if (_wake.CurrentCount == 0)
                _wake.Release();
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _roots.Changed += Poke;
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(8), stoppingToken);
                if (_catalog.GetSetting(ReaderSetting) != ReaderVersion)
                {
                    // A missing or older reader version clears the stored place names before the
                    // version is stored.
                    _catalog.ClearGeoNames();
                    _catalog.SetSetting(ReaderSetting, ReaderVersion);
                }
                while (!stoppingToken.IsCancellationRequested)
                {
                    try { await ReadPendingAsync(stoppingToken); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _log.Error(ex, "Reading photo places");
                    }
                    // Reset even when the pass failed, so Busy never stays true while the worker
                    // waits.
                    Busy = false;
                    // New media is noticed by Poke ; otherwise the place pass runs
                    // again on its own every ten minutes.
                    await _wake.WaitAsync(TimeSpan.FromMinutes(10), stoppingToken);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Unsubscribes so root changes no longer poke a stopped service.
                _roots.Changed -= Poke;
            }
        }

        /// <summary>
        /// Reads the GPS position of every photo or video whose place is not known
        /// yet, on a loaded volume, then turns the positions into place names.
        /// Memory stays bounded : one file at a time.
        /// </summary>
        private async Task ReadPendingAsync(CancellationToken ct)
        {
            // Media on volumes that are not online is left out of this pass.
            var todo = _catalog.GetMediaNeedingGeo(int.MaxValue)
                .Where(f => _roots.IsOnline(f.RootId))
                .ToList();
            if (todo.Count == 0)
                return;

            Busy = true;
            var found = 0;
            var saved = 0;
            var lastNotify = DateTime.UtcNow;
            foreach (var file in todo)
            {
                ct.ThrowIfCancellationRequested();
                // A file whose path can't be resolved is skipped without saving, so nothing is
                // recorded for it on this pass.
                if (_roots.TryResolve(file, out _) is not { } path)
                    continue;

                var position = await Task.Run(() => FileDetails.ReadGps(path), ct);
                var place = position is { } p ? _names.Nearest(p.Lat, p.Lon) : null;
                // A file without a GPS position is saved too, with empty position and place
                // values.
                _catalog.SaveGeo(file.Id, file.Size, file.ModifiedUtc,
                    position?.Lat, position?.Lon, place?.City, place?.Region, place?.Country);
                saved++;
                if (place is not null)
                    found++;
                // Listeners are told at most once every three seconds during a pass, not once per
                // file.
                if (DateTime.UtcNow - lastNotify > TimeSpan.FromSeconds(3))
                {
                    lastNotify = DateTime.UtcNow;
                    Refresh();                         // the totals for the places list
                }
                if (saved % 40 == 0)
                    await Task.Delay(15, ct);          // let the videos and the shares breathe
            }

            if (found > 0)
                _log.Info($"Places: {found:N0} photo(s)/video(s) with a GPS position.");
            Refresh();
        }

        private void Refresh()
        {
            lock (_gate)
                _cache = null;
            Changed?.Invoke();
        }
    }
}
