using Microsoft.Data.Sqlite;
using Prinotor.Core.Profiles;
using Prinotor.Core.Model;
using System.Text.RegularExpressions;

namespace Prinotor.Core.Catalog;

/// <summary>
/// The local catalogue of everything the watch folders contain.
/// <para>
/// One connection, serialised behind a lock — rows are small and the UI thread
/// might read while the watcher's worker writes.
/// </para>
/// </summary>
public sealed partial class CatalogDb : IDisposable
{
    /// <summary>
    /// ALTER TABLE has no IF NOT EXISTS, so only the CREATE's own guard makes a re-run of this step
    /// harmless. Deleting a face row drops its skip with it through the cascade.
    /// </summary>
    private void MigrateToV19(SqliteTransaction tx)
    {
        // The skip list. Keyed by the face row id so renames, reclustering and new
        // scans all leave a skip intact.
        Exec("""
            CREATE TABLE IF NOT EXISTS face_skipped(
                face_id     INTEGER PRIMARY KEY REFERENCES media_faces(id) ON DELETE CASCADE,
                created_utc TEXT NOT NULL);
            """, tx);
    }

    /// <summary>The faces on the skip list.</summary>
    public HashSet<long> GetSkippedFaces()
    {
        lock (_gate)
        {
            // Returns every skipped face id with no profile or scope filter. An empty table gives
            // an empty set, never null.
            using var cmd = Cmd("SELECT face_id FROM face_skipped");
            using var r = cmd.ExecuteReader();
            var set = new HashSet<long>();
            while (r.Read())
                set.Add(r.GetInt64(0));
            return set;
        }
    }

    /// <summary>Skip or un-skip faces in one go. Faces that no longer exist are ignored.</summary>
    public int SetFacesSkipped(IEnumerable<long> faceIds, bool skipped)
    {
        // The count covers only rows really changed. An already skipped face adds 0 through INSERT
        // OR IGNORE, and un-skipping a face that wasn't skipped deletes 0 rows.
        var n = 0;
        lock (_gate)
        {
            // One transaction for the whole batch, so a failure partway leaves the skip list as it
            // was.
            using var tx = _conn.BeginTransaction();
            var now = FormatUtc(DateTime.UtcNow);
            // Distinct keeps duplicate ids from doing the same statement twice. The sequence is
            // enumerated inside the lock.
            foreach (var id in faceIds.Distinct())
            {
                // The insert reads from media_faces, so an id with no face row inserts nothing
                // instead of failing the foreign key.
                n += skipped
                    ? Exec("INSERT OR IGNORE INTO face_skipped(face_id, created_utc) "
                         + "SELECT id, $t FROM media_faces WHERE id=$f",
                           tx, ("$f", id), ("$t", now))
                    : Exec("DELETE FROM face_skipped WHERE face_id=$f", tx, ("$f", id));
            }
            tx.Commit();
        }
        return n;
    }

    /// <summary>Empty the skip list — every face is a candidate again.</summary>
    public int ClearSkippedFaces()
    {
        // Returns the number of rows removed, 0 when the list was already empty.
        lock (_gate)
            return Exec("DELETE FROM face_skipped");
    }

    private void MigrateToV4(SqliteTransaction tx)
    {
        Exec("""
            CREATE TABLE IF NOT EXISTS favorites(
                media_id    INTEGER PRIMARY KEY REFERENCES media(id) ON DELETE CASCADE,
                created_utc TEXT NOT NULL);
            """, tx);
    }

    /// <summary>Ids of every favourited file.</summary>
    public HashSet<long> GetFavorites()
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT media_id FROM favorites WHERE profile_id=$p",
                ("$p", ViewerScope.ProfileKey));
            using var r = cmd.ExecuteReader();
            var set = new HashSet<long>();
            while (r.Read())
                set.Add(r.GetInt64(0));
            return set;
        }
    }

    /// <summary>Star or un-star one file. Missing files can be unstarred too, so the star doesn't outlive them.</summary>
    public void SetFavorite(long mediaId, bool favorite)
    {
        // The profile key is read at call time, so each profile's stars are kept apart.
        lock (_gate)
        {
            if (favorite)
                Exec("INSERT OR IGNORE INTO favorites(profile_id, media_id, created_utc) VALUES($p, $m, $t)",
                    null, ("$p", ViewerScope.ProfileKey), ("$m", mediaId), ("$t", FormatUtc(DateTime.UtcNow)));
            else
                Exec("DELETE FROM favorites WHERE profile_id=$p AND media_id=$m",
                    null, ("$p", ViewerScope.ProfileKey), ("$m", mediaId));
        }
    }

    // Folders the scanner has settled on — what lets a restart skip a watch
    // folder whose mtime hasn't changed instead of re-walking the whole tree.
    private void MigrateToV30(SqliteTransaction tx)
    {
        // rel_path is NOCASE, so "Trips" and "trips" are the same key for the primary key and for
        // every comparison below.
        Exec("""
            CREATE TABLE IF NOT EXISTS scan_folders(
                root_id        INTEGER NOT NULL REFERENCES roots(id) ON DELETE CASCADE,
                rel_path       TEXT NOT NULL COLLATE NOCASE,
                mtime_ticks    INTEGER NOT NULL,
                last_seen_scan INTEGER NOT NULL,
                PRIMARY KEY(root_id, rel_path));
            """, tx);
    }

    /// <summary>The folders already scanned for a root — relative path (<c>""</c> is the root itself) to its mtime ticks.</summary>
    public Dictionary<string, long> GetFolders(long rootId)
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT rel_path, mtime_ticks FROM scan_folders WHERE root_id=$r",
                ("$r", rootId));
            using var r = cmd.ExecuteReader();
            // OrdinalIgnoreCase matches the column's NOCASE, so lookups agree with how the table
            // keys its rows.
            var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            while (r.Read())
                map[r.GetString(0)] = r.GetInt64(1);
            return map;
        }
    }

    /// <summary>How many folders a root has settled on — zero means the fast path can't be trusted yet.</summary>
    public int CountFolders(long rootId)
    {
        // COUNT(*) always yields one row; the ?? 0 covers only a null from Scalar.
        lock (_gate)
            return (int)(Scalar<long?>("SELECT COUNT(*) FROM scan_folders WHERE root_id=$r", null, ("$r", rootId)) ?? 0);
    }

    /// <summary>Record folders a full scan settled on, with the mtime each had then.</summary>
    public void SaveFolders(long rootId, long scanId,
        IReadOnlyCollection<(string rel, long mtimeTicks)> folders)
    {
        // An empty batch returns before taking the lock or opening a transaction.
        if (folders.Count == 0)
            return;

        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            // One prepared statement is reused for every folder, with only path and mtime rebound
            // per row. A folder seen before is overwritten in place, not duplicated.
            using var cmd = Cmd(
                "INSERT INTO scan_folders(root_id, rel_path, mtime_ticks, last_seen_scan) VALUES($r, $p, $m, $s)\r\n" +
                "ON CONFLICT(root_id, rel_path) DO UPDATE SET mtime_ticks=excluded.mtime_ticks, last_seen_scan=excluded.last_seen_scan");
            // Microsoft.Data.Sqlite rejects a command run while the connection has a pending
            // transaction unless that transaction is set on it.
            cmd.Transaction = tx;
            var pr = cmd.Parameters.Add("$r", SqliteType.Integer);
            var pp = cmd.Parameters.Add("$p", SqliteType.Text);
            var pm = cmd.Parameters.Add("$m", SqliteType.Integer);
            var ps = cmd.Parameters.Add("$s", SqliteType.Integer);
            pr.Value = rootId;
            ps.Value = scanId;
            foreach (var (rel, ticks) in folders)
            {
                pp.Value = rel;
                pm.Value = ticks;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>The folder separator in stored relative paths, and the character after it (where a folder's range ends).</summary>
    private static readonly string Sep = Path.DirectorySeparatorChar.ToString(), AfterSep = ((char)(Path.DirectorySeparatorChar + 1)).ToString();

    /// <summary>
    /// Stamp a folder — and, for a subtree, everything under it — as seen this scan.
    /// <para>
    /// A scan the user cancels stops files partway through, so those folders must
    /// keep their old stamp or the next scan would take their contents at their word.
    /// </para>
    /// </summary>
    public void KeepFolderTree(long rootId, long scanId, string rel)
    {
        lock (_gate)
        {
            // An empty rel means the whole root, so every folder row of it is stamped.
            if (rel.Length == 0)
                Exec("UPDATE scan_folders SET last_seen_scan=$s WHERE root_id=$r",
                    null, ("$r", rootId), ("$s", scanId));
            else
                Exec("UPDATE scan_folders SET last_seen_scan=$s WHERE root_id=$r AND (rel_path=$p OR (rel_path >= $lo AND rel_path < $hi))",
                    null, ("$r", rootId), ("$s", scanId), ("$p", rel), ("$lo", rel + Sep), ("$hi", rel + AfterSep));
            // A folder the walker never reached — including one created in the middle
            // of the scan — is unknown, not unchanged: zero it so the next scan walks it.
            Exec("INSERT INTO scan_folders(root_id, rel_path, mtime_ticks, last_seen_scan) VALUES($r, $p, 0, $s) "
               + "ON CONFLICT(root_id, rel_path) DO UPDATE SET mtime_ticks=0, last_seen_scan=$s",
                null, ("$r", rootId), ("$p", rel), ("$s", scanId));
        }
    }

    /// <summary>Add folders that have none yet, without touching the ones we have.</summary>
    public void AddFolders(long rootId, IEnumerable<string> rels)
    {
        // Empty paths are skipped, so this never creates the root's own row. OR IGNORE leaves an
        // existing row's mtime and stamp alone, and a new row's stamp of 0 makes it unseen until a
        // scan stamps it.
        lock (_gate)
            foreach (var rel in rels.Where(r => r.Length > 0))
                Exec("INSERT OR IGNORE INTO scan_folders(root_id, rel_path, mtime_ticks, last_seen_scan) "
                   + "VALUES($r, $p, 0, 0)", null, ("$r", rootId), ("$p", rel.TrimEnd('\\')));
    }

    /// <summary>Forget every folder the scan didn't reach — the source changed under it.</summary>
    public void DropUnseenFolders(long rootId, long scanId)
    {
        // Rows stamped by KeepFolderTree or SaveFolders with this scan id survive. Everything else
        // under the root goes.
        lock (_gate)
            Exec("DELETE FROM scan_folders WHERE root_id=$r AND last_seen_scan<>$s",
                null, ("$r", rootId), ("$s", scanId));
    }

    /// <summary>Forget a folder and everything under it, so the next scan re-walks it.</summary>
    public void RemoveFolderTree(long rootId, string rel)
    {
        // Same half-open range as KeepFolderTree, plus the folder's own row.
        lock (_gate)
            Exec("DELETE FROM scan_folders WHERE root_id=$r AND (rel_path=$p OR (rel_path >= $lo AND rel_path < $hi))",
                null, ("$r", rootId), ("$p", rel), ("$lo", rel + Sep), ("$hi", rel + AfterSep));
    }

    /// <summary>How many files <c>MarkUnseenInMissing</c> would mark missing — for a diligence report.</summary>
    public int CountUnseenIn(long rootId, long scanId, string rel)
    {
        // Counts direct children only. With rel "A", "A\x.jpg" counts and "A\B\y.jpg" doesn't.
        // With rel "", only files sitting in the root itself count. Keep this WHERE identical to
        // MarkUnseenInMissing so the reported number matches what gets marked.
        lock (_gate)
            return (int)(Scalar<long?>("SELECT COUNT(*) FROM media WHERE root_id=$r AND missing=0 AND (CASE WHEN $p = '' THEN instr(rel_path, $sep) = 0\r\n    ELSE rel_path >= $lo AND rel_path < $hi AND instr(substr(rel_path, length($lo) + 1), $sep) = 0 END) AND last_seen_scan<>$s",
                null, ("$r", rootId), ("$s", scanId), ("$p", rel), ("$lo", rel + Sep), ("$hi", rel + AfterSep), ("$sep", Sep)) ?? 0);
        
    }

    /// <summary>
    /// Mark rows under a folder but never seen this scan as missing (never
    /// deleted — same policy as the root-wide pass).
    /// </summary>
    public int MarkUnseenInMissing(long rootId, long scanId, string rel)
    {
        // missing=0 in the filter means the return value counts only rows newly flagged.
        lock (_gate)
            return Exec("UPDATE media SET missing=1 WHERE root_id=$r AND missing=0 AND (CASE WHEN $p = '' THEN instr(rel_path, $sep) = 0\r\n    ELSE rel_path >= $lo AND rel_path < $hi AND instr(substr(rel_path, length($lo) + 1), $sep) = 0 END) AND last_seen_scan<>$s",
                null, ("$r", rootId), ("$s", scanId), ("$p", rel), ("$lo", rel + Sep), ("$hi", rel + AfterSep), ("$sep", Sep));
    }

    /// <summary>How many current files sit under a folder — the count a matching hash walk is checked against.</summary>
    public int CountUnder(long rootId, string rel)
    {
        // Counts everything under the folder at any depth, unlike the direct-children test in
        // CountUnseenIn.
        lock (_gate)
            return (int)(Scalar<long?>("SELECT COUNT(*) FROM media WHERE root_id=$r AND missing=0 AND rel_path >= $lo AND rel_path < $hi",
                null, ("$r", rootId), ("$lo", rel + Sep), ("$hi", rel + AfterSep)) ?? 0);
    }

    /// <summary>Mark every known file under a folder missing — its source is gone for good (never deleted).</summary>
    public int MarkUnderMissing(long rootId, string rel)
    {
        lock (_gate)
            return Exec("UPDATE media SET missing=1 WHERE root_id=$r AND missing=0 AND rel_path >= $lo AND rel_path < $hi",
                null, ("$r", rootId), ("$lo", rel + Sep), ("$hi", rel + AfterSep));
    }

    private void MigrateToV16(SqliteTransaction tx)
    {
        // ALTER TABLE ADD COLUMN fails if the column exists, so a re-run migration must check
        // first.
        if (!ColumnExists("media", "hidden", tx))
        {
            // DEFAULT 0 backfills every existing row as shown, so nothing "disappears".
            Exec("ALTER TABLE media ADD COLUMN hidden INTEGER NOT NULL DEFAULT 0;", tx);
        }
    }

    /// <summary>Hide or restore specific files. Returns how many actually changed.</summary>
    public int SetHidden(IEnumerable<long> mediaIds, bool hidden)
    {
        var n = 0;
        lock (_gate)
        {
            // One transaction, so a partial batch never commits.
            using var tx = _conn.BeginTransaction();
            // Skip rows already in the target state so the count means something.
            foreach (var id in mediaIds.Distinct())
                n += Exec("UPDATE media SET hidden = $h\nWHERE id = $id AND hidden <> $h", tx,
                    ("$h", hidden ? 1 : 0), ("$id", id));
            tx.Commit();
        }
        return n;
    }

    /// <summary>Every hidden file — the management view bypasses scope filters (hiding is personal, not a parental control).</summary>
    public IReadOnlyList<MediaFile> GetHiddenMedia()
    {
        lock (_gate)
        {
            // The hash comes back only while its stamp still matches the row's size and mtime. A
            // changed file reads as unhashed.
            using var cmd = Cmd("SELECT m.id, m.root_id, m.rel_path, m.file_name, m.ext, m.kind, m.size, m.mtime_ticks, CASE WHEN m.hash_size = m.size AND m.hash_mtime = m.mtime_ticks THEN m.sha256 END, m.missing, m.hidden FROM media m WHERE m.hidden = 1 ORDER BY m.rel_path, m.id");
            // includeHidden lets hidden rows through. ReadMedia still applies the viewer filter
            // when one is set.
            return ReadMedia(cmd, includeHidden: true);
        }
    }

    public int CountHidden()
    {
        lock (_gate)
            return (int)(Scalar<long?>("SELECT COUNT(*) FROM media WHERE hidden = 1") ?? 0);
    }

    // ---- play history ----

    public long AddPlay(long profileId, long mediaId, DateTime startedUtc, double seconds, double position, double duration)
    {
        lock (_gate)
        {
            // The started time is stored as round-trip UTC text, so string order is time order for
            // the ORDER BY in GetPlays.
            Exec("INSERT INTO play_history(profile_id, media_id, started_utc, seconds, position, duration)\r\nVALUES($p, $m, $at, $s, $pos, $d)",
                null, ("$p", profileId), ("$m", mediaId), ("$at", FormatUtc(startedUtc)),
                ("$s", seconds), ("$pos", position), ("$d", duration));
            // last_insert_rowid is per connection, and the lock keeps another insert from landing
            // between the two statements.
            return Scalar<long>("SELECT last_insert_rowid()")!;
        }
    }

    public void UpdatePlay(long id, double seconds, double position, double duration)
    {
        lock (_gate)
            Exec("UPDATE play_history SET seconds=$s, position=$pos, duration=$d WHERE id=$id",
                null, ("$s", seconds), ("$pos", position), ("$d", duration), ("$id", id));
    }

    /// <summary>Most recent plays, newest first. Entries whose file has gone missing are skipped.</summary>
    public IReadOnlyList<PlayRecord> GetPlays(long? profileId, int max = 500)
    {
        lock (_gate)
        {
            // A null profile id lists every profile's plays. The id breaks ties between plays with
            // the same start time.
            using var cmd = Cmd("SELECT h.id, h.profile_id, h.started_utc, h.seconds, h.position, h.duration, m.id, m.root_id, m.rel_path, m.file_name, m.ext, m.kind, m.size, m.mtime_ticks, CASE WHEN m.hash_size = m.size AND m.hash_mtime = m.mtime_ticks THEN m.sha256 END, m.missing, m.hidden\r\nFROM play_history h JOIN media m ON m.id = h.media_id\r\nWHERE ($p IS NULL OR h.profile_id = $p) AND m.missing = 0\r\nORDER BY h.started_utc DESC, h.id DESC LIMIT $max",
                ("$p", profileId), ("$max", max));
            // The filter is read once, so the whole list is judged by one viewer.
            var filter = ViewerScope.Filter;

            using var r = cmd.ExecuteReader();
            var list = new List<PlayRecord>();
            while (r.Read())
            {
                // A file hidden after it was played leaves history on the next read.
                var media = ReadMediaRow(r, 6);
                // LIMIT runs before these skips, so the list can hold fewer than max entries even
                // when more history exists.
                if (media.IsHidden) continue;
                if (filter != null && !filter.Allows(media))
                    continue;

                list.Add(new PlayRecord(
                    r.GetInt64(0), r.GetInt64(1), media,
                    ParseUtc(r.GetString(2)), r.GetDouble(3), r.GetDouble(4), r.GetDouble(5)));
            }
            return list;
        }
    }

    public void RemovePlay(long id, long? profileId)
    {
        // A null profile lets any entry be removed. Otherwise an id belonging to another profile
        // deletes nothing.
        lock (_gate)
            Exec("DELETE FROM play_history WHERE id=$id AND ($p IS NULL OR profile_id=$p)",
                null, ("$id", id), ("$p", profileId));
    }

    public int ClearPlays(long? profileId)
    {
        lock (_gate)
            return Exec("DELETE FROM play_history WHERE $p IS NULL OR profile_id=$p",
                null, ("$p", profileId));
    }

    private void MigrateToV10(SqliteTransaction tx)
    {
        // name is NOCASE UNIQUE, so "Films" and "films" can't coexist even if the checks above it
        // are bypassed.
        Exec("""
            CREATE TABLE IF NOT EXISTS custom_libraries(
                id          INTEGER PRIMARY KEY,
                name        TEXT NOT NULL COLLATE NOCASE UNIQUE,
                content     TEXT NOT NULL,
                created_utc TEXT NOT NULL);
            """, tx);

        if (Scalar<long>("SELECT COUNT(*) FROM pragma_table_info('roots') WHERE name='library_id'", tx) == 0)
            Exec("ALTER TABLE roots ADD COLUMN library_id INTEGER NULL REFERENCES custom_libraries(id) ON DELETE CASCADE;", tx);
    }

    /// <summary>Tidy a name (collapsed whitespace, sensible length) or throw <see cref="ArgumentException"/>.</summary>
    private static string CleanLibraryName(string name)
    {
        // Runs of whitespace collapse to one space before trimming, so "  My   Films " becomes "My
        // Films". A null name becomes empty and is rejected.
        var t = Regex.Replace(name ?? "", @"\s+", " ").Trim();
        if (t.Length == 0) throw new ArgumentException("Give the library a name.");
        if (t.Length > MaxLibraryNameLength) throw new ArgumentException($"Library names can be at most {MaxLibraryNameLength} characters.");
        // Case-insensitive, so "music" is refused when a built-in is named "Music".
        if (BuiltInNames.Contains(t, StringComparer.OrdinalIgnoreCase)) throw new ArgumentException($"“{t}” is already a built-in library. Pick another name.");
        return t;
    }

    public IReadOnlyList<CustomLibrary> GetCustomLibraries()
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT id, name, content, created_utc FROM custom_libraries ORDER BY name COLLATE NOCASE");
            using var r = cmd.ExecuteReader();
            var list = new List<CustomLibrary>();
            while (r.Read())
            {
                // An unrecognised stored value falls back to default(LibraryContent) instead of
                // throwing.
                var content = Enum.TryParse<LibraryContent>(r.GetString(2), out var parsed) ? parsed : default;
                list.Add(new CustomLibrary(r.GetInt64(0), r.GetString(1), content, ParseUtc(r.GetString(3))));
            }
            return list;
        }
    }

    /// <summary>Create a library. Names must be unique (case-insensitive) and not a built-in name.</summary>
    public long CreateCustomLibrary(string name, LibraryContent content)
    {
        var n = CleanLibraryName(name);
        lock (_gate)
        {
            // The lookup uses the column's NOCASE, so a name differing only in case is caught here
            // with a readable message, before the UNIQUE constraint fails.
            if (Scalar<long?>("SELECT id FROM custom_libraries WHERE name=$n", null, ("$n", n)).HasValue)
                throw new ArgumentException($"You already have a library called “{n}”.");
            Exec("INSERT INTO custom_libraries(name, content, created_utc) VALUES($n, $c, $t)",
                null, ("$n", n), ("$c", content.ToString()), ("$t", FormatUtc(DateTime.UtcNow)));
            return Scalar<long>("SELECT last_insert_rowid()")!;
        }
    }

    /// <summary>Rename/retype a library. Watch folders keep pointing at it (they reference it).</summary>
    public void UpdateCustomLibrary(long id, string name, LibraryContent content)
    {
        var n = CleanLibraryName(name);
        lock (_gate)
        {
            // The library's own id is excluded, so changing only the case of its name is allowed.
            if (Scalar<long?>("SELECT id FROM custom_libraries WHERE name=$n AND id<>$i", null, ("$n", n), ("$i", id)).HasValue)
                throw new ArgumentException($"You already have a library called “{n}”.");
            Exec("UPDATE custom_libraries SET name=$n, content=$c WHERE id=$i",
                null, ("$n", n), ("$c", content.ToString()), ("$i", id));
        }
    }

    /// <summary>Delete a library and any watch folders assigned to it (they live inside it).</summary>
    public void DeleteCustomLibrary(long id)
    {
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            // Roots are deleted explicitly in the same transaction before the library, so they go
            // whether or not the connection enforces the cascade.
            Exec("DELETE FROM roots WHERE library_id=$i", tx, ("$i", id));
            Exec("DELETE FROM custom_libraries WHERE id=$i", tx, ("$i", id));
            tx.Commit();
        }
    }

    private void MigrateToV17(SqliteTransaction tx)
    {
        Exec("""
            CREATE TABLE IF NOT EXISTS media_info(
                media_id     INTEGER PRIMARY KEY REFERENCES media(id) ON DELETE CASCADE,
                size         INTEGER NOT NULL,          -- the file version the details were read from
                mtime_ticks  INTEGER NOT NULL,
                title        TEXT NULL,
                artist       TEXT NULL,
                album        TEXT NULL,
                genre        TEXT NULL,                 -- "Rock; Pop"
                genre_source TEXT NOT NULL DEFAULT 'None',
                year         INTEGER NULL,
                track        INTEGER NULL);
            """, tx);
    }

    /// <summary>Audio / video whose details haven't been read yet (or are stale — file changed size/date).</summary>
    public IReadOnlyList<MediaFile> GetMediaNeedingInfo(int max = 500)
    {
        lock (_gate)
        {
            // Size and mtime sit in the LEFT JOIN's ON clause. Details read from an older version
            // of the file fail to match, so that file comes back here as needing info.
            using var cmd = Cmd(
                $"SELECT {MediaColumns} FROM media m JOIN roots r ON r.id = m.root_id\r\n" +
                "LEFT JOIN media_info i ON i.media_id = m.id AND i.size = m.size AND i.mtime_ticks = m.mtime_ticks\r\n" +
                $"WHERE r.kind IN {InfoKinds} AND m.kind IN ('Audio', 'Video') AND m.missing = 0 AND i.media_id IS NULL\r\n" +
                "ORDER BY m.id LIMIT $max",
                ("$max", max));
            return ReadMedia(cmd, includeHidden: false);
        }
    }

    public void SaveFileInfo(long mediaId, long size, DateTime modifiedUtc,
        string? title, string? artist, string? album, string? genre, int? year, int? track)
    {
        lock (_gate)
        {
            // Silently no-ops if the file no longer exists, rather than
            // throwing on a FOREIGN KEY failure.
            if (!MediaExists(mediaId)) return;

            // Genre precedence on update: You beats a genre read from the file, which beats a kept
            // Ai/Web one, which beats None. Example: an Ai "Jazz" with no file genre stays
            // "Jazz"/Ai; a file genre "Rock" replaces it as "Rock"/File; a You genre is never
            // replaced.
            Exec("""
                INSERT INTO media_info(media_id, size, mtime_ticks, title, artist, album, genre, genre_source, year, track)
                VALUES($id, $size, $mtime, $title, $artist, $album, $genre, CASE WHEN $genre IS NULL THEN 'None' ELSE 'File' END, $year, $track)
                ON CONFLICT(media_id) DO UPDATE SET
                    size = excluded.size, mtime_ticks = excluded.mtime_ticks,
                    title = excluded.title, artist = excluded.artist, album = excluded.album,
                    year = excluded.year, track = excluded.track,
                    genre = CASE WHEN media_info.genre_source = 'You' THEN media_info.genre
                                 WHEN excluded.genre IS NOT NULL THEN excluded.genre
                                 WHEN media_info.genre_source IN ('Ai', 'Web') THEN media_info.genre
                                 ELSE NULL END,
                    genre_source = CASE WHEN media_info.genre_source = 'You' THEN 'You'
                                        WHEN excluded.genre IS NOT NULL THEN 'File'
                                        WHEN media_info.genre_source IN ('Ai', 'Web') THEN media_info.genre_source
                                        ELSE 'None' END
                """,
                null, ("$id", mediaId), ("$size", size), ("$mtime", modifiedUtc.Ticks),
                ("$title", title), ("$artist", artist), ("$album", album), ("$genre", genre),
                ("$year", year), ("$track", track));
        }
    }
}
