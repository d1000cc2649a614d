using Prinotor.Core.Model;

namespace Prinotor.Core.Catalog;

/// <summary>
/// What the background passes learned per file (its place, its sharpness), valid while the file's size and mtime
/// match; the phone items already imported; marked scenes and face rejections.
/// </summary>
public sealed partial class CatalogDb
{
    #region Places

    /// <summary>Every present file with a GPS position, with the place names found for it (null where none was).</summary>
    public IReadOnlyDictionary<long, MediaPlace> GetPlaces()
    {
        lock (_gate)
        {
            using var cmd = Cmd("""
                SELECT g.media_id, g.lat, g.lon, g.city, g.region, g.country FROM media_geo g JOIN media m ON m.id = g.media_id
                WHERE g.lat IS NOT NULL AND g.lon IS NOT NULL AND m.missing = 0 AND g.size = m.size AND g.mtime_ticks = m.mtime_ticks
                """);
            using var r = cmd.ExecuteReader();
            var map = new Dictionary<long, MediaPlace>();
            while (r.Read())
                map[r.GetInt64(0)] = new MediaPlace(r.GetInt64(0), r.GetDouble(1), r.GetDouble(2),
                    r.IsDBNull(3) ? null : r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5));
            return map;
        }
    }

    /// <summary>Forgets every position and place, so every photo and video is read again.</summary>
    public void ClearGeoNames()
    {
        lock (_gate) Exec("DELETE FROM media_geo");
    }

    /// <summary>Photos and videos of personal media whose place hasn't been read at their current size and mtime.</summary>
    public IReadOnlyList<MediaFile> GetMediaNeedingGeo(int max)
    {
        lock (_gate)
        using (var cmd = Cmd(
            $"SELECT {MediaColumns} FROM media m JOIN roots r ON r.id = m.root_id\n" +
            "LEFT JOIN media_geo g ON g.media_id = m.id AND g.size = m.size AND g.mtime_ticks = m.mtime_ticks\n" +
            "WHERE r.kind = 'PersonalMedia' AND m.kind IN ('Photo', 'Video') AND m.missing = 0 AND g.media_id IS NULL\n" +
            "ORDER BY m.id LIMIT $max",
            ("$max", max)))
            return ReadMedia(cmd, false);
    }

    /// <summary>Saves what was read for one file version: no position is saved too, so the file isn't read again.</summary>
    public void SaveGeo(long mediaId, long size, DateTime modifiedUtc, double? lat, double? lon, string? city, string? region, string? country)
    {
        lock (_gate)
        {
            if (!MediaExists(mediaId)) return;
            Exec("""
                INSERT INTO media_geo(media_id, size, mtime_ticks, lat, lon, city, region, country)
                VALUES($m, $s, $t, $lat, $lon, $city, $region, $country)
                ON CONFLICT(media_id) DO UPDATE SET size=excluded.size, mtime_ticks=excluded.mtime_ticks, lat=excluded.lat,
                    lon=excluded.lon, city=excluded.city, region=excluded.region, country=excluded.country
                """, null, ("$m", mediaId), ("$s", size), ("$t", modifiedUtc.Ticks), ("$lat", lat), ("$lon", lon),
                ("$city", city), ("$region", region), ("$country", country));
        }
    }

    #endregion

    #region Quality

    /// <summary>Sharpness scores of files unchanged since they were measured, by media id; null where the photo
    /// couldn't be decoded.</summary>
    public Dictionary<long, double?> GetSharpness()
    {
        lock (_gate)
        {
            using var cmd = Cmd("""
                SELECT q.media_id, q.sharpness FROM media_quality q JOIN media m ON m.id = q.media_id
                WHERE q.size = m.size AND q.mtime_ticks = m.mtime_ticks
                """);
            using var r = cmd.ExecuteReader();
            var map = new Dictionary<long, double?>();
            while (r.Read()) map[r.GetInt64(0)] = r.IsDBNull(1) ? null : r.GetDouble(1);
            return map;
        }
    }

    /// <summary>Saves one file version's sharpness, pixel size and capture time (null where its EXIF has none); a null
    /// score marks a photo that couldn't be decoded.</summary>
    public void SaveSharpness(long mediaId, long size, DateTime modifiedUtc, double? score, int? width, int? height, DateTime? taken)
    {
        lock (_gate)
        {
            if (!MediaExists(mediaId)) return;
            Exec("""
                INSERT INTO media_quality(media_id, size, mtime_ticks, sharpness, width, height, taken_ticks) VALUES($m, $s, $t, $q, $w, $h, $k)
                ON CONFLICT(media_id) DO UPDATE SET size=excluded.size, mtime_ticks=excluded.mtime_ticks, sharpness=excluded.sharpness,
                    width=excluded.width, height=excluded.height, taken_ticks=excluded.taken_ticks
                """, null, ("$m", mediaId), ("$s", size), ("$t", modifiedUtc.Ticks), ("$q", score), ("$w", width), ("$h", height),
                ("$k", taken?.Ticks));
        }
    }

    #endregion

    #region Phone import

    /// <summary>The keys of the items already imported from a phone.</summary>
    public IReadOnlySet<string> GetPhoneImported(string deviceId)
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT item_key FROM phone_imported WHERE device_id=$d", ("$d", deviceId));
            using var r = cmd.ExecuteReader();
            var keys = new HashSet<string>();
            while (r.Read()) keys.Add(r.GetString(0));
            return keys;
        }
    }

    public void AddPhoneImported(string deviceId, string key)
    {
        lock (_gate)
            Exec("INSERT OR IGNORE INTO phone_imported(device_id, item_key, imported_utc) VALUES($d, $k, $t)", null,
                ("$d", deviceId), ("$k", key), ("$t", FormatUtc(DateTime.UtcNow)));
    }

    /// <summary>Forgets what was imported from a phone; returns how many items it forgot.</summary>
    public int ForgetPhoneImported(string deviceId)
    {
        lock (_gate)
            return Exec("DELETE FROM phone_imported WHERE device_id=$d", null, ("$d", deviceId));
    }

    #endregion

    /// <summary>The marked scenes of one video, in playing order.</summary>
    public IReadOnlyList<VideoScene> GetScenes(long mediaId)
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT id, start_sec, end_sec, kind, note FROM media_scenes WHERE media_id=$m ORDER BY start_sec, end_sec, id",
                ("$m", mediaId));
            using var r = cmd.ExecuteReader();
            var list = new List<VideoScene>();
            while (r.Read())
                list.Add(new VideoScene(r.GetInt64(0), r.GetDouble(1), r.GetDouble(2),
                    Enum.TryParse<SceneKind>(r.GetString(3), out var kind) ? kind : SceneKind.Other, r.GetString(4)));
            return list;
        }
    }

    /// <summary>For each face, the people it was said not to be.</summary>
    public Dictionary<long, HashSet<long>> GetFaceRejections()
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT face_id, person_id FROM face_rejections");
            using var r = cmd.ExecuteReader();
            var map = new Dictionary<long, HashSet<long>>();
            while (r.Read())
            {
                if (!map.TryGetValue(r.GetInt64(0), out var people)) map[r.GetInt64(0)] = people = [];
                people.Add(r.GetInt64(1));
            }
            return map;
        }
    }
}
