/*
 * Stores catalog data in SQLite on the shared connection `_conn`: records of deleted items, paired
 * devices, text extracted from documents with its FTS5 full-text index, and media rows. Each
 * database call runs under the `_gate` lock, built through Cmd, Exec and Scalar, which bind
 * parameters and attach an optional transaction. The MigrateToV* methods create tables
 * idempotently inside the caller's transaction. Document text moves in a loop:
 * GetDocumentsNeedingText lists documents whose stored text is stale or absent, SaveDocumentText
 * writes the preview and index body, and SearchDocumentText turns user input into an FTS
 * expression through FtsQuery and builds excerpts with snippet() or ExcerptOf.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using Prinotor.Core.Model;

namespace Prinotor.Core.Catalog;

public sealed partial class CatalogDb : IDisposable
{
    /// <summary>Deletions move files into a folder inside the source. Excluded from scans.</summary>
    public static bool IsInHoldingFolder(string path) =>
        path.Contains("\\.prinotor-deleted\\", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith("\\.prinotor-deleted", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads eleven consecutive columns starting at offset o, so a SELECT must list id, root_id,
    /// rel_path, file_name, ext, kind, size, mtime_ticks, hash, missing, hidden in that order; kind
    /// is stored as the enum name and Enum.Parse throws on any other text, ticks become a UTC
    /// DateTime, and missing and hidden are true for any nonzero value.
    /// </summary>
    private static MediaFile ReadMediaRow(SqliteDataReader r, int o) => new(
        r.GetInt64(o), r.GetInt64(o + 1), r.GetString(o + 2), r.GetString(o + 3),
        r.GetString(o + 4), Enum.Parse<MediaKind>(r.GetString(o + 5)), r.GetInt64(o + 6),
        new DateTime(r.GetInt64(o + 7), DateTimeKind.Utc),
        r.IsDBNull(o + 8) ? null : r.GetString(o + 8),
        r.GetInt64(o + 9) != 0, r.GetInt64(o + 10) != 0);

    /// <summary>
    /// A null value is bound as DBNull.Value so SQLite receives NULL; the caller owns and disposes
    /// the returned command.
    /// </summary>
    private SqliteCommand Cmd(string sql, params (string Name, object? Value)[] args)
    {
        var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Attaches tx so migrations and SaveDocumentText run inside their transaction, and returns the
    /// affected row count.
    /// </summary>
    private int Exec(string sql, SqliteTransaction? tx = null, params (string Name, object? Value)[] param)
    {
        using var cmd = Cmd(sql, param);
        cmd.Transaction = tx;
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A NULL or empty result gives default(T): null for long? but 0 for long. Otherwise the value
    /// is converted to the underlying type of a nullable T, so an Int64 from COUNT(*) serves
    /// Scalar&lt;long?&gt; as well as Scalar&lt;long&gt;.
    /// </summary>
    private T? Scalar<T>(string sql, SqliteTransaction? tx = null, params (string Name, object? Value)[] args)
    {
        using var cmd = Cmd(sql, args);
        cmd.Transaction = tx;
        var result = cmd.ExecuteScalar();
        if (result is null or DBNull) return default;
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T)Convert.ChangeType(result, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Adds the table of deleted items. Idempotent.
    /// </summary>
    private void MigrateToV26(SqliteTransaction tx)
    {
        // deleted_utc holds FormatUtc text, and its index supports the newest-first listing in
        // GetDeleted.
        Exec("""
            CREATE TABLE IF NOT EXISTS deleted_items(
                id            INTEGER PRIMARY KEY AUTOINCREMENT,
                is_folder     INTEGER NOT NULL DEFAULT 0,
                name          TEXT NOT NULL,
                original_path TEXT NOT NULL,
                held_path     TEXT NOT NULL,
                size          INTEGER NOT NULL DEFAULT 0,
                files         INTEGER NOT NULL DEFAULT 1,
                media_kind    TEXT,
                root_id       INTEGER,
                deleted_utc   TEXT NOT NULL,
                snapshot      TEXT);
            CREATE INDEX IF NOT EXISTS ix_deleted_items_when ON deleted_items(deleted_utc);
            """, tx);
    }

    public long AddDeleted(DeletedItem item)
    {
        lock (_gate)
        {
            // Insert and id read share one lock so no other insert on the connection can come
            // between them.
            Exec("""
                INSERT INTO deleted_items(is_folder, name, original_path, held_path, size, files, media_kind, root_id, deleted_utc, snapshot)
                VALUES($f, $n, $o, $h, $s, $c, $k, $r, $t, $j)
                """, null,
                ("$f", item.IsFolder ? 1 : 0), ("$n", item.Name), ("$o", item.OriginalPath), ("$h", item.HeldPath),
                ("$s", item.Size), ("$c", item.Files), ("$k", item.MediaKind), ("$r", item.RootId),
                ("$t", FormatUtc(item.DeletedUtc)), ("$j", item.Snapshot));

            // last_insert_rowid() is per connection, which is why it must follow the insert under
            // the same lock; a NULL result falls back to 0.
            return Scalar<long?>("SELECT last_insert_rowid()") ?? 0;
        }
    }

    public IReadOnlyList<DeletedItem> GetDeleted()
    {
        lock (_gate)
        {
            // Newest first, with id breaking ties between items sharing a timestamp.
            using var cmd = Cmd("""
                SELECT id, is_folder, name, original_path, held_path, size, files, media_kind, root_id, deleted_utc, snapshot
                FROM deleted_items ORDER BY deleted_utc DESC, id DESC
                """);
            using var r = cmd.ExecuteReader();
            var list = new List<DeletedItem>();
            // is_folder is true only for the value 1; media_kind, root_id and snapshot may be NULL
            // and map to null.
            while (r.Read())
                list.Add(new DeletedItem(
                    r.GetInt64(0), r.GetInt64(1) == 1, r.GetString(2), r.GetString(3), r.GetString(4),
                    r.GetInt64(5), r.GetInt32(6), r.IsDBNull(7) ? null : r.GetString(7),
                    r.IsDBNull(8) ? null : r.GetInt64(8), ParseUtc(r.GetString(9)), r.IsDBNull(10) ? null : r.GetString(10)));
            return list;
        }
    }

    /// <summary>
    /// Loads the whole list and filters in memory, giving null when the id is absent.
    /// </summary>
    public DeletedItem? GetDeletedItem(long id) => GetDeleted().FirstOrDefault(d => d.Id == id);

    public void RemoveDeleted(long id)
    {
        lock (_gate)
        {
            Exec("DELETE FROM deleted_items WHERE id=$id", null, ("$id", id));
        }
    }

    public (int Count, long Bytes) DeletedTotals()
    {
        lock (_gate)
        {
            // COALESCE turns the NULL sum of an empty table into 0, so an empty table yields (0,
            // 0).
            using var cmd = Cmd("SELECT COUNT(*), COALESCE(SUM(size),0) FROM deleted_items");
            using var r = cmd.ExecuteReader();
            return r.Read() ? (r.GetInt32(0), r.GetInt64(1)) : (0, 0);
        }
    }

    /// <summary>Collections a file belongs to.</summary>
    public IReadOnlyList<long> GetCollectionIdsFor(long mediaId)
    {
        lock (_gate)
        {
            // A file can sit in several collections; none gives an empty list.
            using var cmd = Cmd("SELECT collection_id FROM collection_items WHERE media_id=$m", ("$m", mediaId));
            using var r = cmd.ExecuteReader();
            var list = new List<long>();
            while (r.Read()) list.Add(r.GetInt64(0));
            return list;
        }
    }

    /// <summary>Id of the catalog row for a file, whether or not it is still on disk.</summary>
    public long? FindMediaId(long rootId, string relativePath)
    {
        lock (_gate)
        {
            // The path comparison uses NOCASE, so "Photos/A.jpg" finds "photos/a.jpg"; rows marked
            // missing are still returned, and no match gives null.
            return Scalar<long?>(
                "SELECT id FROM media WHERE root_id=$r AND rel_path=$p COLLATE NOCASE",
                null, ("$r", rootId), ("$p", relativePath));
        }
    }

    /// <summary>Adds the table of paired devices. Idempotent.</summary>
    private void MigrateToV23(SqliteTransaction tx)
    {
        // secret_hash is UNIQUE, so adding a second device with the same digest throws;
        // last_seen_utc stays NULL until TouchPairedDevice runs.
        Exec("""
            CREATE TABLE IF NOT EXISTS paired_devices(
                id            INTEGER PRIMARY KEY,
                name          TEXT NOT NULL,
                secret_hash   TEXT NOT NULL UNIQUE,
                created_utc   TEXT NOT NULL,
                last_seen_utc TEXT NULL);
            """, tx);
    }

    public long AddPairedDevice(string name, string secretHash)
    {
        // A blank or null name becomes "Device", any other is trimmed, e.g. "  Phone  " → "Phone",
        // then cut to MaxFieldNameLength.
        var clean = string.IsNullOrWhiteSpace(name) ? "Device" : name.Trim();
        if (clean.Length > MaxFieldNameLength) clean = clean[..MaxFieldNameLength];

        lock (_gate)
        {
            Exec("INSERT INTO paired_devices(name, secret_hash, created_utc) VALUES($n, $h, $c)",
                null, ("$n", clean), ("$h", secretHash), ("$c", FormatUtc(DateTime.UtcNow)));

            // Read under the same lock as the insert so the id belongs to this device.
            return Scalar<long>("SELECT last_insert_rowid()");
        }
    }

    public IReadOnlyList<PairedDevice> GetPairedDevices()
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT id, name, created_utc, last_seen_utc FROM paired_devices ORDER BY created_utc DESC, id DESC");
            using var r = cmd.ExecuteReader();
            var list = new List<PairedDevice>();
            while (r.Read())
                list.Add(new PairedDevice(
                    r.GetInt64(0), r.GetString(1), ParseUtc(r.GetString(2)),
                    r.IsDBNull(3) ? null : ParseUtc(r.GetString(3))));
            return list;
        }
    }

    /// <summary>Digest → device id, for device authentication.</summary>
    public Dictionary<string, long> GetPairedSecrets()
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT secret_hash, id FROM paired_devices");
            using var r = cmd.ExecuteReader();
            // Ordinal keys make digest lookup exact and case-sensitive; since the column is
            // unique, each digest maps to one id.
            var map = new Dictionary<string, long>(StringComparer.Ordinal);
            while (r.Read()) map[r.GetString(0)] = r.GetInt64(1);
            return map;
        }
    }

    public void TouchPairedDevice(long id)
    {
        lock (_gate)
        {
            // An unknown id updates no rows and is silently ignored.
            Exec("UPDATE paired_devices SET last_seen_utc=$t WHERE id=$id", null,
                 ("$t", FormatUtc(DateTime.UtcNow)), ("$id", id));
        }
    }

    public void RenamePairedDevice(long id, string name)
    {
        // Unlike AddPairedDevice, a blank name leaves the stored name as it is instead of
        // substituting "Device".
        var clean = (name ?? "").Trim();
        if (clean.Length == 0) return;
        if (clean.Length > MaxFieldNameLength) clean = clean[..MaxFieldNameLength];

        lock (_gate)
        {
            Exec("UPDATE paired_devices SET name=$n WHERE id=$id", null, ("$n", clean), ("$id", id));
        }
    }

    public void RemovePairedDevice(long id)
    {
        lock (_gate)
        {
            Exec("DELETE FROM paired_devices WHERE id=$id", null, ("$id", id));
        }
    }

    // ---- Documents: extracted text --------------------------------------

    /// <summary>
    /// Adds the document-text table, its full-text index and the trigger that keeps them in step.
    /// Idempotent.
    /// </summary>
    private void MigrateToV11(SqliteTransaction tx)
    {
        // One doc_text row per media id, declared to cascade on media deletion; doc_fts uses the
        // media id as its rowid, and remove_diacritics 2 lets "cafe" match "café". The trigger
        // drops the index row whenever a doc_text row is deleted, cascades included.
        Exec("""
            CREATE TABLE IF NOT EXISTS doc_text(
                media_id      INTEGER PRIMARY KEY REFERENCES media(id) ON DELETE CASCADE,
                size          INTEGER NOT NULL,
                mtime_ticks   INTEGER NOT NULL,
                chars         INTEGER NOT NULL,
                preview       TEXT NOT NULL,
                error         TEXT NULL,
                extracted_utc TEXT NOT NULL);
            CREATE VIRTUAL TABLE IF NOT EXISTS doc_fts USING fts5(body, tokenize = 'unicode61 remove_diacritics 2');
            CREATE TRIGGER IF NOT EXISTS doc_text_cleanup AFTER DELETE ON doc_text BEGIN
                DELETE FROM doc_fts WHERE rowid = old.media_id;
            END;
            """, tx);
    }

    /// <summary>
    /// Documents on disk with no text for their current size and timestamp.
    /// </summary>
    public IReadOnlyList<MediaFile> GetDocumentsNeedingText()
    {
        lock (_gate)
        {
            // The join matches only text recorded for the file's current size and mtime, so an
            // edited document appears here again; rows saved with an error still match and are not
            // retried. The hash column is NULL unless it was computed for the current size and
            // mtime.
            using var cmd = Cmd("""
                SELECT m.id, m.root_id, m.rel_path, m.file_name, m.ext, m.kind, m.size, m.mtime_ticks,
                       CASE WHEN m.hash_size = m.size AND m.hash_mtime = m.mtime_ticks THEN m.sha256 END,
                       m.missing, m.hidden FROM media m
                LEFT JOIN doc_text d ON d.media_id = m.id AND d.size = m.size AND d.mtime_ticks = m.mtime_ticks
                WHERE m.kind = 'Document' AND m.missing = 0 AND d.media_id IS NULL
                ORDER BY m.mtime_ticks DESC
                """);
            return ReadMedia(cmd, false);
        }
    }

    public DocumentIndexStatus GetDocumentIndexStatus()
    {
        lock (_gate)
        {
            // Example: 10 present documents with 6 current successes, 1 current failure and 3
            // stale or never extracted give (10, 6, 1); stale rows count in neither done nor
            // failed.
            var total = Scalar<long>("SELECT COUNT(*) FROM media WHERE kind='Document' AND missing=0");
            var done = Scalar<long>("""
                SELECT COUNT(*) FROM doc_text d JOIN media m ON m.id = d.media_id
                WHERE m.missing = 0 AND d.size = m.size AND d.mtime_ticks = m.mtime_ticks AND d.error IS NULL
                """);
            var failed = Scalar<long>("""
                SELECT COUNT(*) FROM doc_text d JOIN media m ON m.id = d.media_id
                WHERE m.missing = 0 AND d.size = m.size AND d.mtime_ticks = m.mtime_ticks AND d.error IS NOT NULL
                """);
            return new DocumentIndexStatus((int)total, (int)done, (int)failed);
        }
    }

    public void SaveDocumentText(MediaFile file, string text, string? error)
    {
        text ??= "";
        lock (_gate)
        {
            // Skips files whose media row has gone, so no text is stored for a vanished id.
            if (!MediaExists(file.Id)) return;
            using var tx = _conn.BeginTransaction();
            // Clears any previous index body first, since a rowid can hold only one FTS row and
            // empty text must leave none. The upsert below updates in place rather than deleting,
            // so the cleanup trigger does not fire.
            Exec("DELETE FROM doc_fts WHERE rowid=$m", tx, ("$m", file.Id));
            // Size and mtime record which version of the file was extracted; the preview keeps the
            // first 1200 characters while chars keeps the full length, e.g. 5000-character text
            // stores 1200 and 5000.
            Exec("""
                INSERT INTO doc_text(media_id, size, mtime_ticks, chars, preview, error, extracted_utc)
                VALUES($m, $s, $t, $c, $p, $e, $u)
                ON CONFLICT(media_id) DO UPDATE SET size=excluded.size, mtime_ticks=excluded.mtime_ticks, chars=excluded.chars,
                    preview=excluded.preview, error=excluded.error, extracted_utc=excluded.extracted_utc
                """, tx,
                ("$m", file.Id), ("$s", file.Size), ("$t", file.ModifiedUtc.Ticks), ("$c", text.Length),
                ("$p", text.Length > 1200 ? text[..1200] : text), ("$e", error), ("$u", FormatUtc(DateTime.UtcNow)));
            // Empty text, as with a failed extraction, gets no index row and never matches a
            // search, yet its doc_text row still marks the document as processed.
            if (text.Length > 0)
                Exec("INSERT INTO doc_fts(rowid, body) VALUES($m, $b)", tx, ("$m", file.Id), ("$b", text));
            // One commit keeps doc_text and doc_fts in step.
            tx.Commit();
        }
    }

    /// <summary>The stored preview and true length of a document, or null if not indexed.</summary>
    public (string Preview, int Chars, string? Error)? GetDocumentPreview(long mediaId)
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT preview, chars, error FROM doc_text WHERE media_id=$m", ("$m", mediaId));
            using var r = cmd.ExecuteReader();
            // Null when the document has no doc_text row.
            return r.Read() ? (r.GetString(0), r.GetInt32(1), r.IsDBNull(2) ? null : r.GetString(2)) : null;
        }
    }

    /// <summary>Documents whose text matches the query, with an excerpt around the match.</summary>
    public IReadOnlyList<DocumentHit> SearchDocumentText(string query, int limit = 500, int excerpts = 40)
    {
        // Input with no letters or digits gives an empty expression and an empty result without
        // querying.
        var fts = FtsQuery(query);
        if (fts.Length == 0) return Array.Empty<DocumentHit>();

        var ids = new List<long>();
        lock (_gate)
        {
            // At most limit ids, in the order the index returns them, which is the order the
            // results keep.
            using var cmd = Cmd("SELECT rowid FROM doc_fts WHERE doc_fts MATCH $q LIMIT $l",
                ("$q", fts), ("$l", limit));
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
        }
        if (ids.Count == 0) return Array.Empty<DocumentHit>();

        // snippet() does the surrounding-text work; only the first few get one.
        var snippets = new Dictionary<long, string>();
        // Only the first `excerpts` hits get snippet(): column 0, markers [[ and ]], an ellipsis,
        // and at most 24 tokens. The ids are integers read from the database, so joining them into
        // the IN list yields only numbers.
        var head = ids.Take(excerpts).ToList();
        lock (_gate)
        {
            using var cmd = Cmd(
                $"SELECT rowid, snippet(doc_fts, 0, '[[', ']]', '…', 24) FROM doc_fts WHERE doc_fts MATCH $q AND rowid IN ({string.Join(',', head)})",
                ("$q", fts));
            using var r = cmd.ExecuteReader();
            while (r.Read()) snippets[r.GetInt64(0)] = r.GetString(1);
        }

        // The rest get an excerpt cut from their stored preview.
        var rest = ids.Skip(excerpts).ToList();
        if (rest.Count > 0)
        {
            // Words are cut from the raw query with quotes and asterisks removed and searched as
            // plain substrings of the preview; a match beyond its first 1200 characters falls back
            // to the preview's opening.
            var words = query.Replace('"', ' ').Replace('*', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            lock (_gate)
            {
                // These ids come from the MATCH query above, so the list holds only integers.
                using var cmd = Cmd($"SELECT media_id, preview FROM doc_text WHERE media_id IN ({string.Join(',', rest)})");
                using var r = cmd.ExecuteReader();
                while (r.Read()) snippets[r.GetInt64(0)] = r.IsDBNull(1) ? "" : ExcerptOf(r.GetString(1), words);
            }
        }

        // Keeps the match order; an id with no excerpt gets "".
        return ids.Select(id => new DocumentHit(id, snippets.GetValueOrDefault(id) ?? "")).ToList();
    }

    /// <summary>A short window around the first occurrence of any of the words, with the match bracketed.</summary>
    public static string ExcerptOf(string text, IReadOnlyList<string> words)
    {
        // Collapses every whitespace run to one space so windows are measured in plain characters.
        var flat = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
        foreach (var word in words)
        {
            // Words are tried in the given order, so the first word found wins even if another
            // occurs earlier in the text.
            var at = flat.IndexOf(word, StringComparison.CurrentCultureIgnoreCase);
            if (at < 0) continue;

            // Starts just after the last space at or before 70 characters ahead of the match; with
            // none, LastIndexOf gives -1 and start is 0. E.g. match at 100 with a space at 25
            // starts at 26; over 90 characters of unbroken text starts at the match itself.
            var start = Math.Max(0, flat.LastIndexOf(' ', Math.Max(0, at - 70)) + 1);
            if (at - start > 90) start = at;
            // Ends at the first space from 70 characters past the match, or at the text end.
            var end = flat.IndexOf(' ', Math.Min(flat.Length, at + word.Length + 70));
            if (end < 0) end = flat.Length;
            // The bracket extends to the end of the word, so "inv" brackets the whole "invoice".
            var wordEnd = at + word.Length;
            while (wordEnd < flat.Length && char.IsLetterOrDigit(flat[wordEnd])) wordEnd++;

            return (start > 0 ? "…" : "") + flat[start..at] + "[[" + flat[at..wordEnd] + "]]" +
                   flat[wordEnd..end] + (end < flat.Length ? "…" : "");
        }
        // No word found: up to 160 characters return whole; longer text is cut at the last space
        // at or before 160, or hard at 160, plus an ellipsis.
        return flat.Length <= 160 ? flat : flat[..(flat.LastIndexOf(' ', 160) is var cut && cut > 0 ? cut : 160)] + "…";
    }

    /// <summary>
    /// "invoice 2023" → all words, prefix-matched, and a quoted string stays a phrase:
    /// <c>"invoice"* AND "2023"*</c>.
    /// </summary>
    public static string FtsQuery(string text)
    {
        // Example: invoice "due date" 2023 becomes "invoice"* AND "due date" AND "2023"*. An
        // unclosed quote takes the rest of the input as a phrase, and null or blank input gives
        // "".
        var clauses = new List<string>();
        var t = (text ?? "").Trim();
        var i = 0;
        while (i < t.Length)
        {
            if (char.IsWhiteSpace(t[i])) { i++; continue; }
            if (t[i] == '"')
            {
                var close = t.IndexOf('"', i + 1);
                var phrase = WordsOnly((close < 0 ? t[(i + 1)..] : t[(i + 1)..close]).Replace("\"", ""));
                if (phrase.Length > 0) clauses.Add("\"" + phrase + "\"");
                i = close < 0 ? t.Length : close + 1;
                continue;
            }
            var j = i;
            while (j < t.Length && !char.IsWhiteSpace(t[j])) j++;
            // Punctuation splits a token, so e-mail becomes "e"* AND "mail"*; only letters, digits
            // and spaces reach the expression, so typed words such as OR or NEAR stay quoted terms
            // rather than operators.
            foreach (var word in WordsOnly(t[i..j]).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                clauses.Add("\"" + word + "\"*");
            i = j;
        }
        return string.Join(" AND ", clauses);
    }

    private static string WordsOnly(string s)
    {
        // Replaces each character that is not a letter or digit with a space, then collapses runs,
        // e.g. "a--b " → "a b".
        var sb = new StringBuilder(s.Length);
        foreach (var c in s) sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    public MediaFile AddMedia(long rootId, string relativePath, MediaKind kind, long size, DateTime modifiedUtc)
    {
        var name = Path.GetFileName(relativePath);
        // The extension is lowercased and includes its dot, e.g. ".PDF" → ".pdf".
        var ext = Path.GetExtension(relativePath).ToLowerInvariant();

        lock (_gate)
        {
            // Upsert keyed on root and path. A new row takes the root's highest last_seen_scan, or
            // 0 if it has none; an existing row gets new name, kind, size and time and is marked
            // present, keeping its id, hashes, hidden flag and last_seen_scan.
            Exec("""
                INSERT INTO media(root_id, rel_path, file_name, ext, kind, size, mtime_ticks, missing, last_seen_scan)
                VALUES($root, $rel, $name, $ext, $kind, $size, $mtime, 0,
                       COALESCE((SELECT MAX(last_seen_scan) FROM media WHERE root_id=$root), 0))
                ON CONFLICT(root_id, rel_path) DO UPDATE SET
                    file_name = excluded.file_name, ext = excluded.ext, kind = excluded.kind,
                    size = excluded.size, mtime_ticks = excluded.mtime_ticks, missing = 0
                """, null, ("$root", rootId), ("$rel", relativePath), ("$name", name), ("$ext", ext),
                 ("$kind", kind.ToString()), ("$size", size), ("$mtime", modifiedUtc.Ticks));

            // Re-reads the row whether it was inserted or updated, so the caller always gets its
            // id and stored state; Single throws if the row is not found.
            using var cmd = Cmd("""
                SELECT m.id, m.root_id, m.rel_path, m.file_name, m.ext, m.kind, m.size, m.mtime_ticks,
                       CASE WHEN m.hash_size = m.size AND m.hash_mtime = m.mtime_ticks THEN m.sha256 END,
                       m.missing, m.hidden FROM media m WHERE m.root_id=$root AND m.rel_path=$rel
                """, ("$root", rootId), ("$rel", relativePath));
            return ReadMedia(cmd, false).Single();
        }
    }
}
