/*
 * Stores and reads per-media facts for the organiser in SQLite: genres and
 * title/artist/album/year, the per-model AI analysis cache, key/value settings, the backup
 * activity log, movie details, and the row moves that follow file and folder renames on disk. Each
 * public method takes the `_gate` lock before using `_conn`, so calls from different threads run
 * one at a time. Writes made of several statements run in one transaction. Cached analyses are
 * only trusted while their stored size and mtime still equal those on the `media` row. Readers
 * join on `media` to drop stale or orphaned rows. The migration methods create the tables the rest
 * relies on and drop those of the retired sorter.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Prinotor.Core.Model;
using Microsoft.Data.Sqlite;

namespace Prinotor.Core.Catalog;

public sealed partial class CatalogDb : IDisposable
{
    // ---- Genres ------------------------------------------------------------

    /// <summary>
    /// Sets or clears the genre of specific movies (a batch).
    /// <see cref="GenreSource.You"/> always wins; <see cref="GenreSource.Ai"/> never
    /// overwrites a value already there. Returns how many rows changed.
    /// </summary>
    public int SetGenre(IEnumerable<long> mediaIds, string? genre, GenreSource source)
    {
        // Several sources can each bring a bit of the same genre ("Sci-Fi; Thriller; Action"
        // and "Sci-Fi; Action") — keep only the distinct ones, first come first served.
        string? value = string.IsNullOrWhiteSpace(genre)
            ? null
            : string.Join("; ", MediaInfo.SplitGenres(genre).Distinct(StringComparer.OrdinalIgnoreCase));
        // Counts only rows the UPDATEs really changed, so ids without a media row, or AI writes
        // that were refused, add nothing.
        int changed = 0;

        lock (_gate)
        {
            // One transaction for the whole batch, so either every id gets its genre or none does
            // if a statement throws.
            using var tx = _conn.BeginTransaction();

            // Duplicate ids are collapsed so the same row is not updated and counted twice.
            foreach (long id in mediaIds.Distinct())
            {
                // Makes sure a media_info row exists for the UPDATE below to hit, using -1 as the
                // size and mtime. INSERT OR IGNORE leaves an existing row untouched. An id with no
                // media row selects nothing, so no row is made and the UPDATE changes 0.
                Exec("INSERT OR IGNORE INTO media_info(media_id, size, mtime_ticks)\r\n" +
                     "SELECT id, -1, -1 FROM media WHERE id = $id",
                    tx, ("$id", id));

                // A user clear (null value) records the source as None, not You. That lets the AI
                // branch fill the genre again later, because it skips rows whose source is 'You'
                // and rows whose genre is set. For example, a user-set "Drama" blocks the AI,
                // while a user-cleared genre leaves the AI free to write "Comedy".
                changed += source == GenreSource.You
                    ? Exec("UPDATE media_info SET genre = $g, genre_source = $s WHERE media_id = $id", tx,
                           ("$g", value), ("$s", value == null ? GenreSource.None.ToString() : GenreSource.You.ToString()), ("$id", id))
                    : Exec("UPDATE media_info SET genre = $g, genre_source = 'Ai' WHERE media_id = $id AND genre IS NULL AND genre_source <> 'You'", tx,
                           ("$g", value), ("$id", id));
            }

            tx.Commit();
        }

        // Sum of rows changed across the batch. For example, 3 ids where 1 already has a genre and
        // the source is Ai gives 2.
        return changed;
    }

    /// <summary>
    /// What the organiser knows about media — title/artist/album/year, and the genre.
    /// Title/artist/album/year fall back to the details already looked up for music
    /// (and, for the year, movies).
    /// </summary>
    public IReadOnlyDictionary<long, MediaInfo> GetMediaInfo()
    {
        // Each COALESCE prefers the organiser's own value and falls back to lookups that were
        // found (found = 1). For example, with no own year, no track details and a movie year of
        // 1999, the year reads 1999.
        lock (_gate)
        using (var cmd = Cmd(
            "SELECT i.media_id, COALESCE(i.title, t.title), COALESCE(i.artist, t.artist), COALESCE(i.album, t.album), i.genre,\r\n" +
            "       COALESCE(i.year, t.year, d.year), i.track, i.genre_source\r\n" +
            "FROM media_info i\r\n" +
            "LEFT JOIN track_details t ON t.media_id = i.media_id AND t.found = 1\r\n" +
            "LEFT JOIN movie_details d ON d.media_id = i.media_id AND d.found = 1"))
        using (var rdr = cmd.ExecuteReader())
        {
            var result = new Dictionary<long, MediaInfo>();
            while (rdr.Read())
            {
                long mediaId = rdr.GetInt64(0);
                // A genre_source text that does not name a GenreSource member falls back to None
                // instead of throwing.
                result[mediaId] = new MediaInfo(
                    mediaId,
                    Str(rdr, 1), Str(rdr, 2), Str(rdr, 3), Str(rdr, 4),
                    rdr.IsDBNull(5) ? null : rdr.GetInt32(5), rdr.IsDBNull(6) ? null : rdr.GetInt32(6),
                    Enum.TryParse(rdr.GetString(7), out GenreSource gs) ? gs : GenreSource.None);
            }
            return result;
        }
    }

    /// <summary>
    /// Live movies without a genre yet — what the offline genre AI looks at.
    /// </summary>
    public IReadOnlyList<MediaFile> GetMoviesWithoutGenre()
    {
        // The LEFT JOIN also returns movies with no media_info row at all, since their genre reads
        // as NULL. The CASE hands back sha256 only when the hash was taken at the file's current
        // size and mtime, so a stale hash comes back as null. Missing files are left out.
        lock (_gate)
        using (var cmd = Cmd(
            "SELECT m.id, m.root_id, m.rel_path, m.file_name, m.ext, m.kind, m.size, m.mtime_ticks, " +
            "CASE WHEN m.hash_size = m.size AND m.hash_mtime = m.mtime_ticks THEN m.sha256 END, m.missing, m.hidden " +
            "FROM media m JOIN roots r ON r.id = m.root_id\r\n" +
            "LEFT JOIN media_info i ON i.media_id = m.id\r\n" +
            "WHERE r.kind = 'Movies' AND m.kind = 'Video' AND m.missing = 0 AND (i.genre IS NULL)\r\n" +
            "ORDER BY m.rel_path"))
            return ReadMedia(cmd, false);
    }

    /// <summary>
    /// Reads a nullable text column, turning DBNull into null.
    /// </summary>
    private static string? Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running this on a database that already has the
    /// tables does nothing. media_ai has media_id as its primary key, so a file holds one analysis
    /// at a time, whatever the model. The embedding column holds the raw float bytes that
    /// SaveAnalysis writes.
    /// </summary>
    private void MigrateToV2(SqliteTransaction tx) => Exec(
        "CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY, value TEXT NOT NULL);\r\n\r\n" +
        "CREATE TABLE IF NOT EXISTS categories(\r\n" +
        "    id     INTEGER PRIMARY KEY,\r\n" +
        "    name   TEXT NOT NULL,\r\n" +
        "    folder TEXT NOT NULL,\r\n" +
        "    prompt TEXT NOT NULL,\r\n" +
        "    sort   INTEGER NOT NULL DEFAULT 0);\r\n\r\n" +
        "CREATE TABLE IF NOT EXISTS media_ai(\r\n" +
        "    media_id     INTEGER PRIMARY KEY REFERENCES media(id) ON DELETE CASCADE,\r\n" +
        "    model        TEXT NOT NULL,\r\n" +
        "    size         INTEGER NOT NULL,\r\n" +
        "    mtime_ticks  INTEGER NOT NULL,\r\n" +
        "    embedding    BLOB NULL,\r\n" +
        "    taken_ticks  INTEGER NULL,\r\n" +
        "    error        TEXT NULL,\r\n" +
        "    analyzed_utc TEXT NOT NULL);\r\n\r\n" +
        "CREATE TABLE IF NOT EXISTS media_review(\r\n" +
        "    media_id    INTEGER PRIMARY KEY REFERENCES media(id) ON DELETE CASCADE,\r\n" +
        "    category_id INTEGER NULL REFERENCES categories(id) ON DELETE CASCADE,\r\n" +
        "    decision    TEXT NOT NULL);\r\n\r\n" +
        "CREATE TABLE IF NOT EXISTS organize_runs(\r\n" +
        "    id           INTEGER PRIMARY KEY,\r\n" +
        "    created_utc  TEXT NOT NULL,\r\n" +
        "    dest_root    TEXT NOT NULL,\r\n" +
        "    mode         TEXT NOT NULL,\r\n" +
        "    state        TEXT NOT NULL,\r\n" +
        "    finished_utc TEXT NULL,\r\n" +
        "    summary      TEXT NULL);\r\n\r\n" +
        "CREATE TABLE IF NOT EXISTS organize_ops(\r\n" +
        "    id           INTEGER PRIMARY KEY,\r\n" +
        "    run_id       INTEGER NOT NULL REFERENCES organize_runs(id) ON DELETE CASCADE,\r\n" +
        "    seq          INTEGER NOT NULL,\r\n" +
        "    media_id     INTEGER NULL,\r\n" +
        "    src_root_id  INTEGER NOT NULL,\r\n" +
        "    src_rel      TEXT NOT NULL,\r\n" +
        "    dst_rel      TEXT NOT NULL,\r\n" +
        "    size         INTEGER NOT NULL,\r\n" +
        "    sha256       TEXT NULL,\r\n" +
        "    state        TEXT NOT NULL,\r\n" +
        "    error        TEXT NULL,\r\n" +
        "    is_companion INTEGER NOT NULL DEFAULT 0);\r\n" +
        "CREATE INDEX IF NOT EXISTS ix_orgops_run ON organize_ops(run_id, seq);\r\n\r\n" +
        "CREATE TABLE IF NOT EXISTS backup_runs(\r\n" +
        "    id           INTEGER PRIMARY KEY,\r\n" +
        "    started_utc  TEXT NOT NULL,\r\n" +
        "    finished_utc TEXT NULL,\r\n" +
        "    target       TEXT NOT NULL,\r\n" +
        "    stamp        TEXT NOT NULL,\r\n" +
        "    state        TEXT NOT NULL,\r\n" +
        "    summary      TEXT NULL);\r\n\r\n" +
        "CREATE TABLE IF NOT EXISTS backup_ops(\r\n" +
        "    id          INTEGER PRIMARY KEY,\r\n" +
        "    run_id      INTEGER NOT NULL REFERENCES backup_runs(id) ON DELETE CASCADE,\r\n" +
        "    action      TEXT NOT NULL,\r\n" +
        "    root_folder TEXT NOT NULL,\r\n" +
        "    rel_path    TEXT NOT NULL,\r\n" +
        "    size        INTEGER NOT NULL,\r\n" +
        "    state       TEXT NOT NULL,\r\n" +
        "    error       TEXT NULL);\r\n" +
        "CREATE INDEX IF NOT EXISTS ix_bkops_run ON backup_ops(run_id);",
        tx);

    /// <summary>
    /// Returns null when the key is absent. SetSetting deletes a key when given null, so the two
    /// cases look the same to a caller.
    /// </summary>
    public string? GetSetting(string key)
    {
        lock (_gate)
            return Scalar<string?>("SELECT value FROM settings WHERE key=$k", null, ("$k", key));
    }

    /// <summary>
    /// A null value deletes the key. Any other value is upserted through ON CONFLICT, so setting an
    /// existing key overwrites it.
    /// </summary>
    public void SetSetting(string key, string? value)
    {
        lock (_gate)
        {
            if (value is null)
                Exec("DELETE FROM settings WHERE key=$k", null, ("$k", key));
            else
                Exec("INSERT INTO settings(key, value) VALUES($k, $v) ON CONFLICT(key) DO UPDATE SET value=$v",
                    null, ("$k", key), ("$v", value));
        }
    }

    /// <summary>
    /// Only the sorter's own settings keys are deleted. The settings table stays, and so do the
    /// media_ai and backup tables made in V2.
    /// </summary>
    private void MigrateToV12(SqliteTransaction tx) => Exec(
        // The tables and settings of the retired photo/video sorter are dropped
        // rather than left behind as orphans.
        "DROP TABLE IF EXISTS media_review;\r\n" +
        "DROP TABLE IF EXISTS organize_ops;\r\n" +
        "DROP TABLE IF EXISTS organize_runs;\r\n" +
        "DROP TABLE IF EXISTS categories;\r\n" +
        "DELETE FROM settings WHERE key IN (" +
        "'categories_seeded', 'organize.dest', 'organize.layout', 'organize.threshold', 'ui.organize.filter');",
        tx);

    // ---- AI analysis (media_ai) -------------------------------------------

    public void SaveAnalysis(long mediaId, string model, long size, DateTime mtimeUtc,
        float[]? embedding, DateTime? takenLocal, string? error)
    {
        // The existence check and the insert run under the same lock, so no other call on this
        // object can slip in between them.
        lock (_gate)
        {
            // A result for a file that was deleted while analysing is dropped — caching it
            // would insert an orphan row that no later query (all join on media) can see.
            if (!MediaExists(mediaId)) return;

            // The upsert is keyed on media_id alone. Saving a result from a different model
            // therefore replaces the earlier model's row, and GetAnalyses for the old model stops
            // seeing it. The embedding is stored as raw float bytes in the machine's byte order:
            // 512 floats make 2048 bytes. takenLocal keeps only its ticks, so its DateTimeKind is
            // lost. analyzed_utc uses the round-trip "O" format.
            using var cmd = Cmd(
                "INSERT INTO media_ai(media_id, model, size, mtime_ticks, embedding, taken_ticks, error, analyzed_utc)\r\n" +
                "VALUES($m, $model, $s, $t, $e, $taken, $err, $now)\r\n" +
                "ON CONFLICT(media_id) DO UPDATE SET model=$model, size=$s, mtime_ticks=$t, embedding=$e, taken_ticks=$taken, error=$err, analyzed_utc=$now",
                ("$m", mediaId),
                ("$model", model),
                ("$s", size),
                ("$t", mtimeUtc.Ticks),
                ("$e", embedding is null ? null : System.Runtime.InteropServices.MemoryMarshal.AsBytes(embedding.AsSpan()).ToArray()),
                ("$taken", takenLocal?.Ticks),
                ("$err", error),
                ("$now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Cached analyses that still match the current file (size+mtime), by media id.</summary>
    public IReadOnlyDictionary<long, MediaAnalysis> GetAnalyses(string model)
    {
        // A row counts only for the asked model, only if its stored size and mtime equal the
        // file's current ones, and only if the file is not hidden. Anything else is treated as not
        // cached.
        lock (_gate)
        using (var cmd = Cmd(
            "SELECT a.media_id, a.model, a.embedding, a.taken_ticks, a.error\r\n" +
            "FROM media_ai a JOIN media m ON m.id = a.media_id\r\n" +
            "WHERE a.model = $model AND a.size = m.size AND a.mtime_ticks = m.mtime_ticks AND m.hidden = 0",
            ("$model", model)))
        using (var rdr = cmd.ExecuteReader())
        {
            var result = new Dictionary<long, MediaAnalysis>();
            while (rdr.Read())
            {
                float[]? embedding = null;
                if (!rdr.IsDBNull(2))
                {
                    // Reverses SaveAnalysis by reading the blob back as floats. For example, 2048
                    // bytes give 512 floats. This relies on the bytes having been written on a
                    // machine with the same byte order.
                    var bytes = (byte[])rdr.GetValue(2);
                    embedding = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(bytes).ToArray();
                }
                // The capture time comes back with Unspecified kind, because only the local ticks
                // were stored.
                result[rdr.GetInt64(0)] = new MediaAnalysis(
                    rdr.GetInt64(0),
                    rdr.GetString(1),
                    embedding,
                    rdr.IsDBNull(3) ? null : new DateTime(rdr.GetInt64(3), DateTimeKind.Unspecified),
                    rdr.IsDBNull(4) ? null : rdr.GetString(4));
            }
            return result;
        }
    }

    /// <summary>Cached capture dates that still match the current file, by media id.</summary>
    public IReadOnlyDictionary<long, DateTime> GetTakenDates(string model)
    {
        // Uses the same freshness rule as GetAnalyses, limited to rows that carry a capture time,
        // so analyses with no date do not appear.
        lock (_gate)
        using (var cmd = Cmd(
            "SELECT a.media_id, a.taken_ticks\r\n" +
            "FROM media_ai a JOIN media m ON m.id = a.media_id\r\n" +
            "WHERE a.model = $model AND a.taken_ticks IS NOT NULL AND a.size = m.size AND a.mtime_ticks = m.mtime_ticks AND m.hidden = 0",
            ("$model", model)))
        using (var rdr = cmd.ExecuteReader())
        {
            var result = new Dictionary<long, DateTime>();
            while (rdr.Read()) result[rdr.GetInt64(0)] = new DateTime(rdr.GetInt64(1), DateTimeKind.Unspecified);
            return result;
        }
    }

    /// <summary>Personal media without a current analysis for this model — what the AI must still read.</summary>
    public IReadOnlyList<MediaFile> GetMediaNeedingAnalysis(string model)
    {
        // The model, size and mtime checks sit in the LEFT JOIN's ON clause, not in WHERE. A row
        // for another model, or one saved before the file changed, then fails to join, and the
        // file counts as still needing analysis. Results come in id order.
        lock (_gate)
        using (var cmd = Cmd(
            "SELECT m.id, m.root_id, m.rel_path, m.file_name, m.ext, m.kind, m.size, m.mtime_ticks, " +
            "CASE WHEN m.hash_size = m.size AND m.hash_mtime = m.mtime_ticks THEN m.sha256 END, m.missing, m.hidden " +
            "FROM media m JOIN roots r ON r.id = m.root_id\r\n" +
            "LEFT JOIN media_ai a ON a.media_id = m.id AND a.model = $model AND a.size = m.size AND a.mtime_ticks = m.mtime_ticks\r\n" +
            "WHERE r.kind = 'PersonalMedia' AND m.kind IN ('Photo', 'Video') AND m.missing = 0 AND a.media_id IS NULL\r\n" +
            "ORDER BY m.id",
            ("$model", model)))
            return ReadMedia(cmd, false);
    }

    // Backup agent: the drive backup's activity log.

    public long CreateBackupRun(string target, string stamp, long? setId = null)
    {
        // RETURNING id hands back the new run's id for AddBackupOp and FinishBackupRun. The run
        // stays 'Running' until FinishBackupRun or MarkInterruptedRuns changes it.
        lock (_gate)
        using (var cmd = Cmd(
            "INSERT INTO backup_runs(started_utc, target, stamp, state, set_id) VALUES($t, $g, $s, 'Running', $set) RETURNING id",
            ("$t", FormatUtc(DateTime.UtcNow)), ("$g", target), ("$s", stamp), ("$set", setId)))
            return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// action and state are stored by enum name. GetBackupFailures reads them back with Enum.Parse,
    /// so renaming a member makes older rows throw when read.
    /// </summary>
    public void AddBackupOp(long runId, BackupAction action, string rootFolder, string relPath,
        long size, OpState state, string? error)
    {
        lock (_gate)
            Exec("INSERT INTO backup_ops(run_id, action, root_folder, rel_path, size, state, error) VALUES($r, $a, $f, $p, $s, $st, $e)",
                null, ("$r", runId), ("$a", action.ToString()), ("$f", rootFolder), ("$p", relPath),
                ("$s", size), ("$st", state.ToString()), ("$e", error));
    }

    /// <summary>
    /// Stamps the finish time with the current UTC time, not a time passed by the caller.
    /// </summary>
    public void FinishBackupRun(long runId, RunState state, string summary)
    {
        lock (_gate)
            Exec("UPDATE backup_runs SET state=$s, summary=$sum, finished_utc=$f WHERE id=$id",
                null, ("$s", state.ToString()), ("$sum", summary),
                ("$f", FormatUtc(DateTime.UtcNow)), ("$id", runId));
    }

    /// <summary>
    /// Each SUM over a comparison counts the ops that match, and COALESCE turns a run with no ops
    /// (all NULLs from the LEFT JOIN) into zeros. The byte total covers Done ops except Archive.
    /// For example, Copy Done 100, Update Done 50, Archive Done 30 and Copy Failed 10 give copies
    /// 1, updates 1, archives 1, failures 1 and 150 bytes. Runs come newest first, at most `limit`
    /// of them.
    /// </summary>
    public IReadOnlyList<BackupRun> GetBackupRuns(int limit = 50)
    {
        lock (_gate)
        using (var cmd = Cmd(
            "SELECT r.id, r.started_utc, r.finished_utc, r.target, r.stamp, r.state, r.summary, r.set_id,\r\n" +
            "       COALESCE(SUM(o.action='Copy' AND o.state='Done'),0), COALESCE(SUM(o.action='Update' AND o.state='Done'),0),\r\n" +
            "       COALESCE(SUM(o.action='Archive' AND o.state='Done'),0), COALESCE(SUM(o.state='Failed'),0),\r\n" +
            "       COALESCE(SUM(CASE WHEN o.state='Done' AND o.action<>'Archive' THEN o.size ELSE 0 END),0)\r\n" +
            "FROM backup_runs r LEFT JOIN backup_ops o ON o.run_id = r.id\r\n" +
            "GROUP BY r.id ORDER BY r.id DESC LIMIT $l", ("$l", limit)))
        using (var rdr = cmd.ExecuteReader())
        {
            var result = new List<BackupRun>();
            // Columns are read out of select order: set_id (column 7) goes last to the
            // constructor, after the counts in columns 8–12.
            while (rdr.Read()) result.Add(new BackupRun(
                rdr.GetInt64(0), ParseUtc(rdr.GetString(1)), rdr.IsDBNull(2) ? null : ParseUtc(rdr.GetString(2)),
                rdr.GetString(3), rdr.GetString(4), Enum.Parse<RunState>(rdr.GetString(5)),
                rdr.IsDBNull(6) ? null : rdr.GetString(6), rdr.GetInt32(8), rdr.GetInt32(9),
                rdr.GetInt32(10), rdr.GetInt32(11), rdr.GetInt64(12),
                rdr.IsDBNull(7) ? null : rdr.GetInt64(7)));
            return result;
        }
    }

    /// <summary>
    /// Returns only the ops of that run whose state is 'Failed', in no stated order.
    /// </summary>
    public IReadOnlyList<BackupOp> GetBackupFailures(long runId)
    {
        lock (_gate)
        using (var cmd = Cmd(
            "SELECT id, run_id, action, root_folder, rel_path, size, state, error FROM backup_ops WHERE run_id=$r AND state='Failed'",
            ("$r", runId)))
        using (var rdr = cmd.ExecuteReader())
        {
            var result = new List<BackupOp>();
            while (rdr.Read()) result.Add(new BackupOp(rdr.GetInt64(0), rdr.GetInt64(1),
                Enum.Parse<BackupAction>(rdr.GetString(2)), rdr.GetString(3), rdr.GetString(4), rdr.GetInt64(5),
                Enum.Parse<OpState>(rdr.GetString(6)), rdr.IsDBNull(7) ? null : rdr.GetString(7)));
            return result;
        }
    }

    /// <summary>
    /// Every run still in 'Running' becomes 'Interrupted' with the current time as its finish. A
    /// run that is really in progress when this is called is marked as well.
    /// </summary>
    public void MarkInterruptedRuns()
    {
        lock (_gate)
            Exec("UPDATE backup_runs SET state='Interrupted', finished_utc=$f WHERE state='Running'",
                null, ("$f", FormatUtc(DateTime.UtcNow)));
    }

    /// <summary>
    /// When newRootId is null, DBNull is bound, so COALESCE falls back to the row's current root.
    /// Both the delete and the update then use the same target root.
    /// </summary>
    public void MoveMedia(long mediaId, string newRelativePath, string newFileName, long? newRootId = null)
    {
        lock (_gate)
        {
            // Another row may already own the destination — replace it rather than fail.
            using var tx = _conn.BeginTransaction();
            // Deletes any other row that already sits at the target path in the target root, so
            // the UPDATE below leaves a single row there.
            Exec("DELETE FROM media WHERE id<>$id AND rel_path=$rel AND root_id=COALESCE($root, (SELECT root_id FROM media WHERE id=$id))", tx,
                ("$id", mediaId), ("$rel", newRelativePath), ("$root", newRootId ?? (object)DBNull.Value));
            // missing is reset to 0 because the file is known to be at its new place.
            Exec("UPDATE media SET rel_path=$rel, file_name=$name, missing=0, root_id=COALESCE($root, root_id) WHERE id=$id", tx,
                ("$id", mediaId), ("$rel", newRelativePath), ("$name", newFileName), ("$root", newRootId ?? (object)DBNull.Value));
            // The delete and the update commit together, so a failure cannot leave the destination
            // row deleted while this row is still unmoved.
            tx.Commit();
        }
    }

    /// <summary>Renames a folder: point the file (and subfolder) rows under it, and the scan bookmarks.</summary>
    public int MoveFolder(long rootId, string oldFolder, string newFolder)
    {
        // Both prefixes end in one separator, so "Trips" does not match rows under "Trips2".
        char sep = Path.DirectorySeparatorChar;
        // Worked example on Windows: oldFolder "Trips\2019" gives the prefix "Trips\2019\" of
        // length 11. A row "Trips\2019\a.jpg" keeps substr from position 12 ("a.jpg", since SQL
        // substr is 1-based) and gets newPrefix put in front.
        string oldPrefix = oldFolder.TrimEnd(sep) + sep, newPrefix = newFolder.TrimEnd(sep) + sep;
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            // The prefix goes through EscapeLike to match the ESCAPE '\' clause before the
            // trailing %. n counts only the media rows moved, not the scan_folders rows.
            int n = Exec(
                "UPDATE media SET rel_path = $new || substr(rel_path, $len + 1)\r\n" +
                "WHERE root_id=$r AND rel_path LIKE $like ESCAPE '\\'", tx,
                ("$new", newPrefix), ("$len", oldPrefix.Length), ("$r", rootId),
                ("$like", EscapeLike(oldPrefix) + "%"));
            // The scan bookmarks move too, with their folder mtime cleared.
            Exec("UPDATE scan_folders SET mtime_ticks = 0,\r\n" +
                "    rel_path = CASE WHEN rel_path = $old THEN $newFolder ELSE $new || substr(rel_path, $len + 1) END\r\n" +
                "WHERE root_id=$r AND (rel_path = $old OR rel_path LIKE $like ESCAPE '\\')", tx,
                ("$old", oldFolder.TrimEnd('\\')), ("$newFolder", newFolder.TrimEnd('\\')),
                ("$new", newPrefix), ("$len", oldPrefix.Length), ("$r", rootId),
                ("$like", EscapeLike(oldPrefix) + "%"));
            // The media and scan_folders updates commit together, so the two tables cannot end up
            // pointing at different folders.
            tx.Commit();
            // The caller gets the number of file rows under the renamed folder.
            return n;
        }
    }

    // Movies: what each one is about.

    private void MigrateToV27(SqliteTransaction tx) => Exec(
        "CREATE TABLE IF NOT EXISTS movie_details(\r\n" +
        "    media_id    INTEGER PRIMARY KEY REFERENCES media(id) ON DELETE CASCADE,\r\n" +
        "    found       INTEGER NOT NULL DEFAULT 0,\r\n" +
        "    title       TEXT NULL,\r\n" +
        "    year        INTEGER NULL,\r\n" +
        "    genres      TEXT NULL,    -- \"; \"-separated\r\n" +
        "    directors   TEXT NULL,\r\n" +
        "    cast_names  TEXT NULL,\r\n" +
        "    about       TEXT NULL,\r\n" +
        "    link        TEXT NULL,\r\n" +
        "    checked_utc TEXT NOT NULL);",
        tx);

    // Lists stay as lists — joined with the "; " the reader splits them back on, so a name
    // with a comma survives and the edit screen gets back what was stored.
    private static string? Join(IReadOnlyList<string> items) =>
        items.Count == 0 ? null : string.Join("; ", items);
    /// <summary>
    /// The reverse of Join. A null gives an empty list, entries are trimmed and blanks dropped. For
    /// example, "A; B;" gives ["A", "B"].
    /// </summary>
    private static IReadOnlyList<string> Split(string? s) =>
        s is null ? Array.Empty<string>() : s.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Upserts one row per movie and sets every column from `d`. A null in `d` therefore clears
    /// what was stored before. Rows with Found false are kept but ignored by GetMediaInfo, which
    /// joins only on found = 1.
    /// </summary>
    public void SaveMovieDetails(MovieDetails d)
    {
        lock (_gate)
        {
            // A file deleted while its details were being looked up is skipped, so no orphan row
            // is left behind.
            if (!MediaExists(d.MediaId)) return;
            // The ON CONFLICT branch uses excluded.* so the update takes the same bound values as
            // the insert. checked_utc uses the round-trip "O" format.
            Exec(
                "INSERT INTO movie_details(media_id, found, title, year, genres, directors, cast_names, about, link, checked_utc)\r\n" +
                "VALUES($id, $found, $title, $year, $genres, $dir, $cast, $about, $link, $when)\r\n" +
                "ON CONFLICT(media_id) DO UPDATE SET found=excluded.found, title=excluded.title, year=excluded.year,\r\n" +
                "    genres=excluded.genres, directors=excluded.directors, cast_names=excluded.cast_names,\r\n" +
                "    about=excluded.about, link=excluded.link, checked_utc=excluded.checked_utc",
                null, ("$id", d.MediaId), ("$found", d.Found ? 1 : 0), ("$title", d.Title), ("$year", d.Year),
                ("$genres", Join(d.Genres)), ("$dir", Join(d.Directors)), ("$cast", Join(d.Cast)),
                ("$about", d.About), ("$link", d.Link), ("$when", d.CheckedUtc.ToString("O")));
        }
    }
}
