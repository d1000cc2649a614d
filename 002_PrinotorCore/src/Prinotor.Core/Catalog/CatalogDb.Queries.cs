/*
 * Reads and writes the catalog's per-item extras in SQLite: scene notes with start and end times,
 * user tags with per-item AI-tag rejects and a global hidden AI-tag list, looked-up song details,
 * and the watch-later list. Every public method takes _gate before touching the connection, so
 * calls from different threads run one at a time. Writes that span several statements also open a
 * transaction on _conn and commit only at the end, so a throw part-way leaves the earlier
 * statements uncommitted. EnsureTag is shared by the create, set and add paths and expects its
 * caller to hold the gate already. The MigrateToV8, V18 and V28 steps create, inside the caller's
 * transaction, the tables the other methods read.
 */
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Microsoft.Data.Sqlite;

namespace Prinotor.Core.Catalog;

/// <summary>
/// Scenes, user tags, song details and the watch-later list. All of it runs on the catalog's dedicated
/// connection and serialises on its gate.
/// </summary>
public sealed partial class CatalogDb
{
    /// <summary>
    /// Scene-note counts per media item - the viewer's scene strip, or the video tooltip in a list.
    /// </summary>
    public Dictionary<long, int> GetSceneCounts()
    {
        lock (_gate)
        {
            // GROUP BY gives one row per item, so items with no scenes are simply absent from the
            // map rather than mapped to zero.
            using var cmd = Cmd("SELECT media_id, COUNT(*) FROM media_scenes GROUP BY media_id");
            using var r = cmd.ExecuteReader();
            var map = new Dictionary<long, int>();
            while (r.Read()) map[r.GetInt64(0)] = r.GetInt32(1);
            return map;
        }
    }


    /// <summary>
    /// Adds a scene (Id 0) or updates one. The start and end are rounded to the hundredth of a second.
    /// </summary>
    public long SaveScene(long mediaId, VideoScene scene)
    {
        // A null note becomes empty, and trimming happens before the length check so surrounding
        // whitespace doesn't count toward the 500 limit.
        var note = (scene.Note ?? "").Trim();
        // NaN must be caught here because every comparison with NaN is false, so a NaN end would
        // otherwise slip past the End <= Start test below.
        if (double.IsNaN(scene.Start) || double.IsNaN(scene.End) || scene.Start < 0)
            throw new ArgumentException("The start time isn't valid.");
        if (scene.End <= scene.Start)
            throw new ArgumentException("The end time must be after the start time.");
        if (note.Length > 500)
            throw new ArgumentException("Scene notes can be at most 500 characters.");
        // Rounding happens after validation, to two decimal places: a start of 12.3456 is stored
        // as 12.35.
        var start = Math.Round(scene.Start, 2);
        var end = Math.Round(scene.End, 2);

        lock (_gate)
        {
            var now = FormatUtc(DateTime.UtcNow);
            // Id 0 marks a scene that hasn't been stored yet; any other id is treated as an
            // update.
            if (scene.Id == 0)
            {
                Exec("INSERT INTO media_scenes(media_id, start_sec, end_sec, kind, note, updated_utc) VALUES($m, $s, $e, $k, $n, $t)",
                     null, ("$m", mediaId), ("$s", start), ("$e", end), ("$k", scene.Kind.ToString()), ("$n", note), ("$t", now));
                // last_insert_rowid is per connection, and the gate is still held, so no other
                // insert can run between the INSERT and this read.
                return Scalar<long>("SELECT last_insert_rowid()");
            }
            // Matching on media_id as well as id means a scene id belonging to another item
            // updates nothing; zero rows changed is reported as a vanished scene.
            if (Exec("UPDATE media_scenes SET start_sec=$s, end_sec=$e, kind=$k, note=$n, updated_utc=$t WHERE id=$id AND media_id=$m",
                     null, ("$m", mediaId), ("$id", scene.Id), ("$s", start), ("$e", end),
                     ("$k", scene.Kind.ToString()), ("$n", note), ("$t", now)) == 0)
                throw new ArgumentException("That scene no longer exists.");
            return scene.Id;
        }
    }

    public void DeleteScene(long mediaId, long sceneId)
    {
        // Deleting a scene that doesn't exist, or belongs to another item, changes nothing and
        // raises no error.
        lock (_gate)
            Exec("DELETE FROM media_scenes WHERE id=$id AND media_id=$m", null, ("$id", sceneId), ("$m", mediaId));
    }

    /// <summary>
    /// Version 8: user tags, rejects for AI ones and the hidden AI-tag list. Purely additive - the rest of the
    /// catalog doesn't change.
    /// </summary>
    private void MigrateToV8(SqliteTransaction tx)
    {
        // COLLATE NOCASE on tags.name makes its UNIQUE constraint case-insensitive, so 'Beach' and
        // 'beach' can't both exist. Rejects and hidden AI tags are keyed by name rather than by
        // tags.id, and their NOCASE keys make them case-insensitive too.
        Exec("""
            CREATE TABLE IF NOT EXISTS tags(
                id          INTEGER PRIMARY KEY,
                name        TEXT NOT NULL COLLATE NOCASE UNIQUE,
                created_utc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS media_tags(
                media_id INTEGER NOT NULL REFERENCES media(id) ON DELETE CASCADE,
                tag_id   INTEGER NOT NULL REFERENCES tags(id) ON DELETE CASCADE,
                PRIMARY KEY(media_id, tag_id));
            CREATE INDEX IF NOT EXISTS ix_media_tags_tag ON media_tags(tag_id);
            CREATE TABLE IF NOT EXISTS media_tag_rejects(
                media_id INTEGER NOT NULL REFERENCES media(id) ON DELETE CASCADE,
                name     TEXT NOT NULL COLLATE NOCASE,
                PRIMARY KEY(media_id, name));
            CREATE TABLE IF NOT EXISTS hidden_ai_tags(name TEXT PRIMARY KEY COLLATE NOCASE);
            """, tx);
    }

    // ------------------------------------------------------------------------ user tags

    /// <summary>
    /// Every user tag with its counts per library kind - only the kinds that actually have tagged items. Items
    /// that are excluded or missing don't count.
    /// </summary>
    public IReadOnlyList<UserTag> GetUserTags()
    {
        lock (_gate)
        {
            // Tag id to per-kind counts, filled from the grouped query below; only items that are
            // neither missing nor hidden are joined in.
            var perKind = new Dictionary<long, Dictionary<LibraryKind, int>>();
            using (var tagCounts = Cmd("""
                SELECT mt.tag_id, r.kind, COUNT(*) FROM media_tags mt
                JOIN media m ON m.id = mt.media_id JOIN roots r ON r.id = m.root_id
                WHERE m.missing = 0 AND m.hidden = 0 GROUP BY mt.tag_id, r.kind
                """))
            using (var r = tagCounts.ExecuteReader())
                while (r.Read())
                {
                    // A roots.kind value that doesn't parse as a LibraryKind is skipped, so it
                    // contributes to no count.
                    if (!Enum.TryParse<LibraryKind>(r.GetString(1), out var kind)) continue;
                    // The inner dictionary is created the first time a tag id is seen, then shared
                    // by that tag's later rows.
                    if (!perKind.TryGetValue(r.GetInt64(0), out var layout)) perKind[r.GetInt64(0)] = layout = [];
                    layout[kind] = r.GetInt32(2);
                }
            // Every tag is listed, not only those counted above; a tag used only by missing or
            // hidden items gets an empty count dictionary.
            using var cmd = Cmd("SELECT id, name FROM tags ORDER BY name COLLATE NOCASE");
            using var reader = cmd.ExecuteReader();
            var tags = new List<UserTag>();
            while (reader.Read())
                tags.Add(new UserTag(reader.GetInt64(0), reader.GetString(1),
                                     perKind.GetValueOrDefault(reader.GetInt64(0)) ?? new Dictionary<LibraryKind, int>()));
            return tags;
        }
    }

    public Dictionary<long, List<string>> GetAllMediaTags()
    {
        lock (_gate)
        {
            // Because rows come back sorted by tag name and are appended in read order, each
            // item's list ends up alphabetical.
            using var cmd = Cmd("SELECT mt.media_id, t.name FROM media_tags mt JOIN tags t ON t.id = mt.tag_id ORDER BY t.name COLLATE NOCASE");
            using var r = cmd.ExecuteReader();
            var map = new Dictionary<long, List<string>>();
            while (r.Read()) (map.TryGetValue(r.GetInt64(0), out var l) ? l : map[r.GetInt64(0)] = []).Add(r.GetString(1));
            return map;
        }
    }

    /// <summary>
    /// Returns the item's tag names alphabetically, or an empty list when it has none.
    /// </summary>
    public IReadOnlyList<string> GetMediaTags(long mediaId)
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT t.name FROM media_tags mt JOIN tags t ON t.id = mt.tag_id WHERE mt.media_id=$m ORDER BY t.name COLLATE NOCASE",
                                ("$m", mediaId));
            using var r = cmd.ExecuteReader();
            var list = new List<string>();
            while (r.Read()) list.Add(r.GetString(0));
            return list;
        }
    }

    /// <summary>
    /// The sets compare case-insensitively, matching the NOCASE column, so a rejected 'Sunset' also
    /// blocks 'sunset' in lookups.
    /// </summary>
    public Dictionary<long, HashSet<string>> GetAllTagRejects()
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT media_id, name FROM media_tag_rejects");
            using var r = cmd.ExecuteReader();
            var map = new Dictionary<long, HashSet<string>>();
            while (r.Read())
                (map.TryGetValue(r.GetInt64(0), out var s) ? s : map[r.GetInt64(0)] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Add(r.GetString(1));
            return map;
        }
    }

    /// <summary>
    /// Names come back in a case-insensitive set, so callers can test AI tags against it regardless
    /// of case.
    /// </summary>
    public HashSet<string> GetHiddenAiTags()
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT name FROM hidden_ai_tags");
            using var r = cmd.ExecuteReader();
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (r.Read()) set.Add(r.GetString(0));
            return set;
        }
    }

    /// <summary>
    /// Creates a user tag, or returns the existing one when the name is already taken (names are case-insensitive).
    /// </summary>
    public long CreateTag(string name)
    {
        // The name is cleaned before the gate is taken.
        var clean = TagRules.Clean(name);
        lock (_gate)
            return EnsureTag(clean, null);
    }

    private long EnsureTag(string clean, SqliteTransaction? tx)
    {
        // The lookup uses the column's NOCASE collation, so asking for 'beach' when 'Beach' exists
        // returns the existing id and keeps its stored spelling.
        if (Scalar<long?>("SELECT id FROM tags WHERE name=$n", tx, ("$n", clean)) is { } existing) return existing;
        Exec("INSERT INTO tags(name, created_utc) VALUES($n, $t)", tx, ("$n", clean), ("$t", FormatUtc(DateTime.UtcNow)));
        // Read on the same connection right after the insert, and under the caller's lock, so it
        // is this insert's row id.
        return Scalar<long>("SELECT last_insert_rowid()", tx);
    }

    /// <summary>
    /// Renames a tag. An existing tag with the clashing name is kept, and this one's items move onto it (which merges
    /// them - the usual "you typed 'photo' and already had 'photos'"); returns the id of the surviving tag.
    /// </summary>
    public long RenameTag(long id, string newName)
    {
        var clean = TagRules.Clean(newName);
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            // The existence check runs inside the transaction, so a missing tag throws before
            // anything changes.
            if (Scalar<long?>("SELECT id FROM tags WHERE id=$i", tx, ("$i", id)) is null)
                throw new ArgumentException("That tag no longer exists.");
            // Excluding the tag's own id means a case-only rename, say 'photo' to 'Photo', updates
            // in place instead of merging the tag with itself.
            if (Scalar<long?>("SELECT id FROM tags WHERE name=$n AND id<>$i", tx, ("$n", clean), ("$i", id)) is { } clash)
            {
                // OR IGNORE skips items already carrying the surviving tag: if item 5 has both tag
                // 1 and tag 2 and tag 1 merges into 2, the copied (5, 2) row already exists and is
                // dropped.
                Exec("INSERT OR IGNORE INTO media_tags(media_id, tag_id) SELECT media_id, $t FROM media_tags WHERE tag_id=$i", tx, ("$t", clash), ("$i", id));
                Exec("DELETE FROM tags WHERE id=$i", tx, ("$i", id));
                tx.Commit();
                return clash;
            }
            Exec("UPDATE tags SET name=$n WHERE id=$i", tx, ("$n", clean), ("$i", id));
            tx.Commit();
            return id;
        }
    }

    /// <summary>Deletes the tag from everything.</summary>
    public void DeleteTag(long id)
    {
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            // The links are removed explicitly before the tag row, in the same transaction, so the
            // pair commits together.
            Exec("DELETE FROM media_tags WHERE tag_id=$i", tx, ("$i", id));
            Exec("DELETE FROM tags WHERE id=$i", tx, ("$i", id));
            tx.Commit();
        }
    }

    /// <summary>
    /// Replaces every tag on the item. Rejects are the AI suggestions you took off - kept against the item, so the
    /// scanner doesn't put them back.
    /// </summary>
    public void SetMediaTags(long mediaId, IEnumerable<string> names, IEnumerable<string> rejectedAiTags)
    {
        // Duplicates are removed case-insensitively after cleaning, so ['Beach', 'beach'] yields
        // one tag; the first spelling is kept, and if the tag already exists EnsureTag reuses its
        // stored name.
        var clean = names.Select(TagRules.Clean).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Rejects are only trimmed, not passed through TagRules.Clean; blank entries are dropped.
        var rejects = rejectedAiTags.Select(n => n.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            // The item's links are wiped and rebuilt, so passing no names clears all its tags.
            Exec("DELETE FROM media_tags WHERE media_id=$m", tx, ("$m", mediaId));
            foreach (var name in clean)
                Exec("INSERT OR IGNORE INTO media_tags(media_id, tag_id) VALUES($m, $t)", tx, ("$m", mediaId), ("$t", EnsureTag(name, tx)));
            // Rejects are replaced the same way, so an empty reject list forgets every earlier
            // rejection for the item.
            Exec("DELETE FROM media_tag_rejects WHERE media_id=$m", tx, ("$m", mediaId));
            foreach (var name in rejects)
                Exec("INSERT OR IGNORE INTO media_tag_rejects(media_id, name) VALUES($m, $n)", tx, ("$m", mediaId), ("$n", name));
            tx.Commit();
        }
    }

    /// <summary>Adds a tag (creating it) to many items. Returns the tag id.</summary>
    public long AddTagToMedia(IEnumerable<long> mediaIds, string name)
    {
        var clean = TagRules.Clean(name);
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            // The tag is found or created once, inside the transaction, and its id is reused for
            // every item.
            var id = EnsureTag(clean, tx);
            // Repeated ids, or items that already carry the tag, hit the primary key and are
            // ignored rather than failing the batch.
            foreach (var mediaId in mediaIds)
                Exec("INSERT OR IGNORE INTO media_tags(media_id, tag_id) VALUES($m, $t)", tx, ("$m", mediaId), ("$t", id));
            tx.Commit();
            return id;
        }
    }

    public void RemoveTagFromMedia(IEnumerable<long> mediaIds, long tagId)
    {
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            // Items that don't carry the tag delete nothing.
            foreach (var mediaId in mediaIds)
                Exec("DELETE FROM media_tags WHERE media_id=$m AND tag_id=$t", tx, ("$m", mediaId), ("$t", tagId));
            tx.Commit();
        }
    }

    /// <summary>Hides an AI tag everywhere, or shows it again.</summary>
    public void SetAiTagHidden(string name, bool hidden)
    {
        // Only surrounding whitespace is removed here; a blank name returns without touching the
        // database.
        var clean = name.Trim();
        if (clean.Length == 0) return;
        lock (_gate)
        {
            // Hiding an already hidden name is ignored; showing compares through the NOCASE key,
            // so 'SUNSET' un-hides 'sunset'.
            if (hidden) Exec("INSERT OR IGNORE INTO hidden_ai_tags(name) VALUES($n)", null, ("$n", clean));
            else Exec("DELETE FROM hidden_ai_tags WHERE name=$n", null, ("$n", clean));
        }
    }

    // ------------------------------------------------------------------------ song details

    /// <summary>
    /// Version 28: song details. Nullable columns throughout - a single or a soundtrack turns up with no release year.
    /// </summary>
    private void MigrateToV28(SqliteTransaction tx)
    {
        // found records whether a lookup matched anything; a row with found = 0 marks a lookup
        // that ran and came back empty.
        Exec("""
            CREATE TABLE IF NOT EXISTS track_details(
                media_id    INTEGER PRIMARY KEY REFERENCES media(id) ON DELETE CASCADE,
                found       INTEGER NOT NULL DEFAULT 0,
                title       TEXT NULL,
                artist      TEXT NULL,
                album       TEXT NULL,
                year        INTEGER NULL,
                genres      TEXT NULL,
                link        TEXT NULL,
                checked_utc TEXT NOT NULL);
            """, tx);
    }

    public void SaveTrackDetails(TrackDetails d)
    {
        // The save is skipped silently when the media row doesn't exist, checked under the same
        // lock as the write.
        lock (_gate)
            if (MediaExists(d.MediaId))
                Exec("""
                    INSERT INTO track_details(media_id, found, title, artist, album, year, genres, link, checked_utc)
                    VALUES($id, $found, $title, $artist, $album, $year, $genres, $link, $when)
                    ON CONFLICT(media_id) DO UPDATE SET found=excluded.found, title=excluded.title, artist=excluded.artist,
                        album=excluded.album, year=excluded.year, genres=excluded.genres, link=excluded.link, checked_utc=excluded.checked_utc
                    """, null, ("$id", d.MediaId), ("$found", d.Found ? 1 : 0), ("$title", d.Title), ("$artist", d.Artist), ("$album", d.Album),
                    ("$year", d.Year), ("$genres", Join(d.Genres)), ("$link", d.Link), ("$when", d.CheckedUtc.ToString("O")));
    }

    public IReadOnlyDictionary<long, TrackDetails> GetTrackDetails()
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT media_id, found, title, artist, album, year, genres, link, checked_utc FROM track_details");
            using var r = cmd.ExecuteReader();
            var map = new Dictionary<long, TrackDetails>();
            // A NULL year stays null, and an unparsable check time becomes DateTime.MinValue
            // instead of throwing.
            while (r.Read())
                map[r.GetInt64(0)] = new TrackDetails(r.GetInt64(0), r.GetInt64(1) != 0, Str(r, 2), Str(r, 3), Str(r, 4),
                    r.IsDBNull(5) ? null : r.GetInt32(5), Split(Str(r, 6)), Str(r, 7),
                    DateTime.TryParse(r.GetString(8), null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : DateTime.MinValue);
            return map;
        }
    }

    /// <summary>
    /// The music that tag reading didn't fill in and that has no details yet, or whose failed lookup is more
    /// than thirty days old.
    /// </summary>
    public IReadOnlyList<MediaFile> GetTracksNeedingDetails()
    {
        lock (_gate)
        {
            // The CASE yields sha256 only while the stored hash's size and mtime match the file's
            // current ones, so a stale hash is read as null. A row whose lookup found something is
            // never picked again; one that found nothing returns once its check time is more than
            // thirty days back.
            using var cmd = Cmd("""
                SELECT m.id, m.root_id, m.rel_path, m.file_name, m.ext, m.kind, m.size, m.mtime_ticks, CASE WHEN m.hash_size = m.size AND m.hash_mtime = m.mtime_ticks THEN m.sha256 END, m.missing, m.hidden FROM media m JOIN roots r ON r.id = m.root_id
                LEFT JOIN custom_libraries cl ON cl.id = r.library_id
                JOIN media_info i ON i.media_id = m.id
                LEFT JOIN track_details t ON t.media_id = m.id
                WHERE (r.kind = 'Music' OR (r.kind = 'Custom' AND cl.content = 'Music'))
                  AND m.kind IN ('Audio', 'Video') AND m.missing = 0
                  AND (i.artist IS NULL OR i.album IS NULL OR i.year IS NULL OR i.genre IS NULL)
                  AND (t.media_id IS NULL OR (t.found = 0 AND t.checked_utc < $retry))
                ORDER BY m.rel_path
                """, ("$retry", DateTime.UtcNow.AddDays(-30).ToString("O")));
            // ReadMedia gets a column list in the order selected above.
            return ReadMedia(cmd);
        }
    }

    /// <summary>
    /// Removing the row makes the item eligible again in GetTracksNeedingDetails if its tags are
    /// still incomplete.
    /// </summary>
    public void ForgetTrackDetails(long mediaId)
    {
        lock (_gate)
            Exec("DELETE FROM track_details WHERE media_id=$id", null, ("$id", mediaId));
    }

    // ------------------------------------------------------------------------ watch later

    /// <summary>
    /// Version 18: the watch-later list.
    /// </summary>
    private void MigrateToV18(SqliteTransaction tx)
    {
        // media_id is the primary key.
        Exec("""
            CREATE TABLE IF NOT EXISTS watch_later(
                media_id  INTEGER PRIMARY KEY REFERENCES media(id) ON DELETE CASCADE,
                added_utc TEXT NOT NULL);
            """, tx);
    }

    /// <summary>
    /// The current profile's watch-later pile, oldest first.
    /// </summary>
    public IReadOnlyList<(long MediaId, DateTime AddedUtc)> GetWatchLater()
    {
        lock (_gate)
        {
            // media_id breaks ties between rows with the same added_utc, so the order is stable
            // between calls.
            using var cmd = Cmd("SELECT media_id, added_utc FROM watch_later WHERE profile_id=$p ORDER BY added_utc, media_id", ("$p", ViewerScope.ProfileKey));
            using var r = cmd.ExecuteReader();
            var list = new List<(long, DateTime)>();
            while (r.Read()) list.Add((r.GetInt64(0), ParseUtc(r.GetString(1))));
            return list;
        }
    }

    /// <summary>Pins items to watch later (or takes them off). Returns how many rows actually changed.</summary>
    public int SetWatchLater(IEnumerable<long> mediaIds, bool on)
    {
        // Counts the rows each Exec reports as changed: an ignored insert or a delete that finds
        // nothing adds zero.
        var changed = 0;
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            // Each added row gets its own added_utc instead of the whole batch one stamp: FIFO needs a real order.
            var stamp = DateTime.UtcNow;
            // The profile key is read once, so the whole batch is written against one profile.
            var profile = ViewerScope.ProfileKey;
            // Distinct keeps a repeated id from being processed twice. Each added id takes the
            // stamp one tick later than the previous one, so ids [7, 3] get stamp+1 and stamp+2
            // ticks.
            foreach (var id in mediaIds.Distinct())
                changed += on
                    ? Exec("INSERT OR IGNORE INTO watch_later(profile_id, media_id, added_utc) VALUES($p, $m, $t)", tx, ("$p", profile), ("$m", id), ("$t", FormatUtc(stamp = stamp.AddTicks(1))))
                    : Exec("DELETE FROM watch_later WHERE profile_id=$p AND media_id=$m", tx, ("$p", profile), ("$m", id));
            tx.Commit();
        }
        // The count is returned after the lock and transaction are released; it already reflects
        // the committed changes.
        return changed;
    }

    /// <summary>
    /// Six fixed library display names.
    /// </summary>
    private static readonly string[] BuiltInNames =
        ["Photos & videos", "Photos", "Movies", "Music", "Downloads", "Libraries"];

    /// <summary>
    /// Already parenthesised and quoted, so the text can follow IN directly in an SQL string.
    /// </summary>
    private static readonly string InfoKinds = "('Music', 'Movies', 'Custom')";

    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions RulesJson = new(System.Text.Json.JsonSerializerDefaults.Web);
}
