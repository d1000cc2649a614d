using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;

namespace Prinotor.Core.Catalog;

/// <summary>The local media catalog: one SQLite file holds media, roots and playlists.</summary>
public sealed partial class CatalogDb : IDisposable
{
    private readonly object _gate = new();
    // Per-table write counters. The update hook fires on every INSERT/UPDATE/DELETE,
    // so a table's counter advances whenever any statement actually changes it.
    private readonly ConcurrentDictionary<string, long> _tableVersions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Opens (or creates) the catalog at <paramref name="databasePath"/> and runs migrations.</summary>
    public CatalogDb(string databasePath)
    {
        DatabasePath = databasePath;
        // GetFullPath lets a bare file name still resolve to a directory. CreateDirectory does
        // nothing when the directory exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        _conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            // Each CatalogDb is one long-lived connection always closed by Dispose,
            // so pooling is off.
            Pooling = false
        }.ToString());
        _conn.Open();
        // Held in a field so the delegate handed to native SQLite stays reachable for as long as
        // the connection lives.
        _onRowChanged = (_, _, _, table, _) =>
            // Invoked on the connection's own thread mid-statement — no gate needed.
            _tableVersions.AddOrUpdate(table.utf8_to_string(), 1L, (_, v) => v + 1);
        raw.sqlite3_update_hook(_conn.Handle, _onRowChanged, null);
        // These run before Migrate opens its transaction, because SQLite ignores a foreign_keys
        // change made inside one. The ON DELETE CASCADE clauses that DeleteCollection relies on
        // only act while foreign_keys is on for this connection.
        Exec("PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA synchronous=NORMAL;");
        // The update hook is already installed, so migration writes also advance the table
        // counters.
        Migrate();
    }

    /// <summary>Path of the catalog database file.</summary>
    public string DatabasePath { get; }

    /// <summary>Sum of the write counters of the given tables.</summary>
    public long TableVersion(params string[] tables)
    {
        // Counters start at 0 when this instance opens and only grow. Any change in the sum means
        // a write happened. Unknown table names add 0.
        long total = 0;
        foreach (string table in tables)
            total += _tableVersions.GetValueOrDefault(table);
        return total;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Taken under the gate so the connection is not closed while another thread is using it.
        lock (_gate) _conn.Dispose();
    }

    // ------------------------------------------------------------------ schema

    /// <summary>Brings the schema up to version 30, one step per version, in one transaction.</summary>
    private void Migrate()
    {
        Exec("CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT NOT NULL);");
        // A missing meta row gives null, which counts as version 0.
        long version = Scalar<long?>("SELECT CAST(value AS INTEGER) FROM meta WHERE key='schema_version'", null) ?? 0;
        // A file already at or above this schema version is left untouched.
        if (version >= SchemaVersion) return;

        // The array length must equal SchemaVersion. The loop runs to steps.Length, but the stored
        // version is SchemaVersion, so the two must move together.
        var steps = new Action<SqliteTransaction>[]
        {
            CreateV1, MigrateToV2, MigrateToV3, MigrateToV4, MigrateToV5, MigrateToV6, MigrateToV7, MigrateToV8,
            MigrateToV9, MigrateToV10, MigrateToV11, MigrateToV12, MigrateToV13, MigrateToV14, MigrateToV15,
            MigrateToV16, MigrateToV17, MigrateToV18, MigrateToV19, MigrateToV20, MigrateToV21, MigrateToV22,
            MigrateToV23, MigrateToV24, MigrateToV25, MigrateToV26, MigrateToV27, MigrateToV28, MigrateToV29,
            MigrateToV30,
        };

        // One transaction covers every step and the version row. If a step throws, disposing the
        // uncommitted transaction rolls all of it back, and the next open retries from the same
        // version.
        using var tx = _conn.BeginTransaction();
        // Step i brings the schema from version i to version i + 1.
        for (long i = Math.Max(0, version); i < steps.Length; i++)
            steps[i](tx);
        // Upsert, so the same statement works for a new file and for one that already has a
        // version row.
        Exec("INSERT INTO meta(key, value) VALUES('schema_version', $v) ON CONFLICT(key) DO UPDATE SET value=$v;", tx,
            ("$v", SchemaVersion.ToString(CultureInfo.InvariantCulture)));
        tx.Commit();
    }

    /// <summary>The first schema: roots, media and playlists.</summary>
    private void CreateV1(SqliteTransaction tx) => Exec(@"CREATE TABLE IF NOT EXISTS roots(
    id            INTEGER PRIMARY KEY,
    kind          TEXT NOT NULL,
    path          TEXT NOT NULL,
    label         TEXT NOT NULL,
    created_utc   TEXT NOT NULL,
    last_scan_utc TEXT NULL);

CREATE TABLE IF NOT EXISTS media(
    id             INTEGER PRIMARY KEY,
    root_id        INTEGER NOT NULL REFERENCES roots(id) ON DELETE CASCADE,
    rel_path       TEXT NOT NULL COLLATE NOCASE,
    file_name      TEXT NOT NULL,
    ext            TEXT NOT NULL,
    kind           TEXT NOT NULL,
    size           INTEGER NOT NULL,
    mtime_ticks    INTEGER NOT NULL,
    sha256         TEXT NULL,
    hash_size      INTEGER NULL,
    hash_mtime     INTEGER NULL,
    missing        INTEGER NOT NULL DEFAULT 0,
    last_seen_scan INTEGER NOT NULL,
    UNIQUE(root_id, rel_path));
CREATE INDEX IF NOT EXISTS ix_media_root_kind ON media(root_id, kind);
CREATE INDEX IF NOT EXISTS ix_media_size ON media(size);
CREATE INDEX IF NOT EXISTS ix_media_sha ON media(sha256);

CREATE TABLE IF NOT EXISTS playlists(
    id          INTEGER PRIMARY KEY,
    name        TEXT NOT NULL,
    created_utc TEXT NOT NULL);

CREATE TABLE IF NOT EXISTS playlist_items(
    id          INTEGER PRIMARY KEY,
    playlist_id INTEGER NOT NULL REFERENCES playlists(id) ON DELETE CASCADE,
    media_id    INTEGER NOT NULL REFERENCES media(id) ON DELETE CASCADE,
    position    INTEGER NOT NULL);
CREATE INDEX IF NOT EXISTS ix_pli_playlist ON playlist_items(playlist_id, position);", tx);

    // ------------------------------------------------------------------ roots

    /// <summary>Every library root, ordered by kind and then label.</summary>
    public IReadOnlyList<LibraryRoot> GetRoots()
    {
        lock (_gate)
        using (var cmd = Cmd("SELECT id, kind, path, label, created_utc, last_scan_utc, library_id FROM roots ORDER BY kind, label"))
        using (var r = cmd.ExecuteReader())
        {
            var list = new List<LibraryRoot>();
            while (r.Read())
                list.Add(new LibraryRoot(
                    r.GetInt64(0), Enum.Parse<LibraryKind>(r.GetString(1)), r.GetString(2), r.GetString(3),
                    ParseUtc(r.GetString(4)),
                    r.IsDBNull(5) ? null : ParseUtc(r.GetString(5)),
                    r.IsDBNull(6) ? null : r.GetInt64(6)));
            return list;
        }
    }

    /// <summary>Adds a library root. Only the owner may do this; a folder of a custom library
    /// must name its library, and other kinds never store one.</summary>
    public LibraryRoot AddRoot(LibraryKind kind, string path, string label, long? libraryId = null)
    {
        ViewerScope.OwnerOnly("change libraries");
        if (kind == LibraryKind.Custom && libraryId is null)
            throw new ArgumentException("A folder of your own library needs the library's id.");
        lock (_gate)
        {
            DateTime created = DateTime.UtcNow;
            // Non-custom kinds always store NULL, even when the caller passed an id.
            long? library = kind == LibraryKind.Custom ? libraryId : null;
            using var cmd = Cmd("INSERT INTO roots(kind, path, label, created_utc, library_id) VALUES($k, $p, $l, $c, $lib) RETURNING id",
                ("$k", kind.ToString()), ("$p", path), ("$l", label), ("$c", FormatUtc(created)), ("$lib", library));
            long id = (long)cmd.ExecuteScalar()!;
            return new LibraryRoot(id, kind, path, label, created, null, library);
        }
    }

    // ------------------------------------------------------------ What does Prinotor think this is?

    /// <summary>Stores a vision model's description for a media, tagged with the size and
    /// modified time it was made of. A failure is stored too, with its cause in
    /// <paramref name="error"/>. An existing row for the media is replaced; nothing is stored
    /// for a media that no longer exists.</summary>
    public void SaveCloudDescription(
        long mediaId, string? model, long size, DateTime modifiedUtc,
        string? caption, IEnumerable<string> tags, string? text, string? error)
    {
        lock (_gate)
        {
            // The existence check and the upsert share one lock hold, so no other gated call can
            // run between them.
            if (!MediaExists(mediaId)) return;
            // The ON CONFLICT(media_id) target needs media_id to be unique in media_cloud, so
            // there is at most one row per media.
            Exec(@"INSERT INTO media_cloud(media_id, model, size, mtime_ticks, caption, tags, text, error, created_utc)
VALUES($id, $m, $s, $t, $c, $g, $x, $e, $u)
ON CONFLICT(media_id) DO UPDATE SET model=$m, size=$s, mtime_ticks=$t, caption=$c, tags=$g, text=$x, error=$e, created_utc=$u",
                (SqliteTransaction?)null,
                ("$id", mediaId), ("$m", model), ("$s", size), ("$t", modifiedUtc.Ticks),
                ("$c", Clip(caption, 600)),
                ("$g", string.Join('|', tags.Select(t => t.Trim()).Where(t => t.Length > 0))),
                ("$x", Clip(text, 2000)),
                ("$e", error),
                ("$u", FormatUtc(DateTime.UtcNow)));
        }
    }

    /// <summary>Loads every successful stored description, keyed by media id.</summary>
    public Dictionary<long, CloudDescription> GetCloudDescriptions()
    {
        lock (_gate)
        using (var cmd = Cmd("SELECT media_id, model, caption, tags, text, created_utc FROM media_cloud WHERE error IS NULL"))
        using (var r = cmd.ExecuteReader())
        {
            // Failed rows are excluded.
            var result = new Dictionary<long, CloudDescription>();
            while (r.Read())
            {
                // RemoveEmptyEntries matters for a row saved with no tags. Its "" would otherwise
                // split into one empty tag.
                string[] splitTags = r.GetString(3).Split('|', StringSplitOptions.RemoveEmptyEntries);
                result[r.GetInt64(0)] = new CloudDescription(
                    r.GetInt64(0), r.GetString(1), r.GetString(2), splitTags, r.GetString(4), ParseUtc(r.GetString(5)));
            }
            return result;
        }
    }

    /// <summary>How many files have a successful description.</summary>
    public int CountCloudDescriptions()
    {
        lock (_gate)
            return (int)(Scalar<long?>("SELECT COUNT(*) FROM media_cloud WHERE error IS NULL", null) ?? 0);
    }

    /// <summary>Forgets every stored description.</summary>
    public void ClearCloudDescriptions()
    {
        lock (_gate) Exec("DELETE FROM media_cloud");
    }

    private static string? Clip(string? s, int max)
    {
        // Trimming happens before clipping, so the limit counts trimmed text. For example, Clip("
        // abcd ", 2) gives "ab".
        string t = (s ?? "").Trim();
        return t.Length <= max ? t : t[..max];
    }

    // ------------------------------------------------------------------ collections

    /// <summary>Schema v9: named, ordered collections and their items. Each item keeps a
    /// position and a label. A collection is a set of pointers, so removing one never
    /// touches a file.</summary>
    private void MigrateToV9(SqliteTransaction tx) => Exec(@"CREATE TABLE IF NOT EXISTS collections(
    id          INTEGER PRIMARY KEY,
    name        TEXT NOT NULL COLLATE NOCASE UNIQUE,
    kind        TEXT NOT NULL,
    created_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS collection_items(
    collection_id INTEGER NOT NULL REFERENCES collections(id) ON DELETE CASCADE,
    media_id      INTEGER NOT NULL REFERENCES media(id) ON DELETE CASCADE,
    position      INTEGER NOT NULL,
    label         TEXT NOT NULL DEFAULT '',
    PRIMARY KEY(collection_id, media_id));
CREATE INDEX IF NOT EXISTS ix_collection_items_media ON collection_items(media_id);", tx);

    /// <summary>A collection's name: trimmed, with runs of whitespace collapsed, never empty
    /// and never longer than <see cref="MaxChatTitleLength"/>.</summary>
    private static string CleanCollectionName(string name)
    {
        // Whitespace runs collapse before the length check. "  My   Trip " becomes "My Trip", 7
        // characters. Null is treated as "" and throws.
        string clean = System.Text.RegularExpressions.Regex.Replace(name ?? "", @"\s+", " ").Trim();
        if (clean.Length == 0) throw new ArgumentException("Give the collection a name.");
        if (clean.Length > MaxChatTitleLength)
            throw new ArgumentException($"Collection names can be at most {MaxChatTitleLength} characters.");
        return clean;
    }

    /// <summary>Every collection with its file count and, when there is one, the id of its
    /// first file. Only files that are neither missing nor hidden are counted.</summary>
    public IReadOnlyList<MediaCollection> GetCollections()
    {
        lock (_gate)
        using (var cmd = Cmd(@"SELECT c.id, c.name, c.kind,
       (SELECT COUNT(*) FROM collection_items i JOIN media m ON m.id = i.media_id WHERE i.collection_id = c.id AND m.missing = 0 AND m.hidden = 0),
       (SELECT i.media_id FROM collection_items i JOIN media m ON m.id = i.media_id
         WHERE i.collection_id = c.id AND m.missing = 0 AND m.hidden = 0 ORDER BY i.position LIMIT 1)
FROM collections c ORDER BY c.name COLLATE NOCASE"))
        using (var r = cmd.ExecuteReader())
        {
            var list = new List<MediaCollection>();
            while (r.Read())
                list.Add(new MediaCollection(
                    r.GetInt64(0), r.GetString(1),
                    Enum.TryParse(r.GetString(2), out CollectionKind k) ? k : CollectionKind.Album,
                    r.GetInt32(3), r.IsDBNull(4) ? null : r.GetInt64(4)));
            return list;
        }
    }

    /// <summary>A collection's items with their stored labels, in position order.</summary>
    public IReadOnlyList<CollectionItem> GetCollectionItems(long collectionId)
    {
        lock (_gate)
        using (var cmd = Cmd(@"SELECT m.id, m.root_id, m.rel_path, m.file_name, m.ext, m.kind, m.size, m.mtime_ticks,
       CASE WHEN m.hash_size = m.size AND m.hash_mtime = m.mtime_ticks THEN m.sha256 END, m.missing, m.hidden,
       i.position, i.label FROM collection_items i
JOIN media m ON m.id = i.media_id
WHERE i.collection_id = $c ORDER BY i.position", ("$c", collectionId)))
        {
            var files = ReadMedia(cmd, false);
            // Both queries run under the same lock hold, so every media id from the first query
            // has an entry here.
            using var posCmd = Cmd("SELECT media_id, position, label FROM collection_items WHERE collection_id=$c", ("$c", collectionId));
            using var pr = posCmd.ExecuteReader();
            var info = new Dictionary<long, (int Position, string Label)>();
            while (pr.Read()) info[pr.GetInt64(0)] = (pr.GetInt32(1), pr.GetString(2));
            return files.Select(m => new CollectionItem(info[m.Id].Position, m, info[m.Id].Label))
                .OrderBy(i => i.Position).ToList();
        }
    }

    /// <summary>Which collections each media id appears in, ordered by collection name.</summary>
    public Dictionary<long, List<string>> GetCollectionNamesByMedia()
    {
        lock (_gate)
        using (var cmd = Cmd(@"SELECT i.media_id, c.name FROM collection_items i JOIN collections c ON c.id = i.collection_id
ORDER BY c.name COLLATE NOCASE"))
        using (var r = cmd.ExecuteReader())
        {
            var map = new Dictionary<long, List<string>>();
            // Rows arrive sorted by collection name, so each list is built in name order. Media in
            // no collection have no key.
            while (r.Read())
            {
                if (!map.TryGetValue(r.GetInt64(0), out var names)) map[r.GetInt64(0)] = names = new();
                names.Add(r.GetString(1));
            }
            return map;
        }
    }

    /// <summary>Creates a collection and returns its id. Throws if the name is taken.</summary>
    public long CreateCollection(string name, CollectionKind kind)
    {
        string clean = CleanCollectionName(name);
        lock (_gate)
        {
            // name is COLLATE NOCASE, so "trip" clashes with "Trip". The column's UNIQUE
            // constraint would also reject the insert.
            if (Scalar<long?>("SELECT id FROM collections WHERE name=$n", null, ("$n", clean)) is not null)
                throw new ArgumentException($"There's already a collection called “{clean}”.");
            Exec("INSERT INTO collections(name, kind, created_utc) VALUES($n, $k, $t)", null,
                ("$n", clean), ("$k", kind.ToString()), ("$t", FormatUtc(DateTime.UtcNow)));
            // last_insert_rowid is per connection. The gate keeps any other insert from landing in
            // between.
            return Scalar<long>("SELECT last_insert_rowid()", null)!;
        }
    }

    /// <summary>Renames and/or switches a collection's kind. Throws if another collection
    /// already has the name.</summary>
    public void UpdateCollection(long id, string name, CollectionKind kind)
    {
        string clean = CleanCollectionName(name);
        lock (_gate)
        {
            // Excluding this id lets a collection change only the case of its own name.
            if (Scalar<long?>("SELECT id FROM collections WHERE name=$n AND id<>$i", null, ("$n", clean), ("$i", id)) is not null)
                throw new ArgumentException($"There's already a collection called “{clean}”.");
            Exec("UPDATE collections SET name=$n, kind=$k WHERE id=$i", null,
                ("$n", clean), ("$k", kind.ToString()), ("$i", id));
        }
    }

    /// <summary>Deletes a collection; its items go with it (cascade). The files stay — a
    /// collection is just a list of pointers, so removing one never touches a file.</summary>
    public void DeleteCollection(long id)
    {
        // The items go through the cascade, which needs foreign_keys=ON from the constructor.
        lock (_gate) Exec("DELETE FROM collections WHERE id=$i", null, ("$i", id));
    }

    /// <summary>Adds files to a collection, skipping files already in it and kinds the
    /// collection doesn't take, and returns how many were added. Albums keep the caller's
    /// order and an empty label; other collections get a derived label and are re-sorted
    /// whole by the campaign rules.</summary>
    public int AddToCollection(long collectionId, IEnumerable<MediaFile> files)
    {
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            string kindText = Scalar<string>("SELECT kind FROM collections WHERE id=$c", tx, ("$c", collectionId))!;
            // A document folder is ordered like an Album but only takes documents.
            bool isAlbum = kindText is "Album" or "DocFolder";
            bool isDocs = kindText == "DocFolder";
            int added = 0;
            // New items go after the current maximum. An empty collection has a NULL MAX, which
            // becomes -1, so its first item gets position 0.
            long pos = (Scalar<long?>("SELECT MAX(position) FROM collection_items WHERE collection_id=$c", tx, ("$c", collectionId)) ?? -1) + 1;
            // DocFolder takes only documents, Album takes photos and videos, and every other kind
            // takes videos only.
            foreach (MediaFile f in files.Where(f => isDocs ? f.Kind == MediaKind.Document : isAlbum ? f.Kind is MediaKind.Photo or MediaKind.Video : f.Kind == MediaKind.Video))
            {
                // This check sees rows inserted earlier in this same transaction, so a file listed
                // twice in the input is added once.
                if (Scalar<long?>("SELECT 1 FROM collection_items WHERE collection_id=$c AND media_id=$m", tx, ("$c", collectionId), ("$m", f.Id)) is not null) continue;
                Exec("INSERT INTO collection_items(collection_id, media_id, position, label) VALUES($c, $m, $p, $l)", tx,
                    ("$c", collectionId), ("$m", f.Id), ("$p", pos++), ("$l", isAlbum ? "" : CollectionRules.Label(f.FileName)));
                added++;
            }
            if (!isAlbum)
            {
                // Re-number the whole collection under the campaign rules: new files may
                // belong in the middle of the numbered run. Close the reader before
                // issuing the UPDATEs.
                using (var reSort = Cmd("SELECT i.media_id, m.file_name FROM collection_items i JOIN media m ON m.id = i.media_id WHERE i.collection_id=$c", ("$c", collectionId)))
                {
                    // Cmd does not attach the transaction. Microsoft.Data.Sqlite rejects a command
                    // that runs on a connection with a pending transaction unless the command is
                    // given that transaction.
                    reSort.Transaction = tx;
                    using var rr = reSort.ExecuteReader();
                    var all = new List<(long Id, string FileName)>();
                    while (rr.Read()) all.Add((rr.GetInt64(0), rr.GetString(1)));
                    rr.Close();
                    int p = 0;
                    // Positions are rewritten densely as 0..n-1, ordered ordinally by SortKey.
                    foreach ((long id, string _) in all.OrderBy(x => CollectionRules.SortKey(x.FileName), StringComparer.Ordinal))
                        Exec("UPDATE collection_items SET position=$p WHERE collection_id=$c AND media_id=$m", tx,
                            ("$p", p++), ("$c", collectionId), ("$m", id));
                }
            }
            // The inserts and the renumbering commit together or not at all.
            tx.Commit();
            return added;
        }
    }

    /// <summary>Removes files from a collection. The backing files are untouched —
    /// a collection is a set of pointers (raw files stay in place), so removing one
    /// never touches a file.</summary>
    public void RemoveFromCollection(long collectionId, IEnumerable<long> mediaIds)
    {
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            // Ids that are not in the collection match no row and are skipped silently.
            foreach (long m in mediaIds)
                Exec("DELETE FROM collection_items WHERE collection_id=$c AND media_id=$m", tx, ("$c", collectionId), ("$m", m));
            tx.Commit();
        }
    }

    /// <summary>Persists a full new order for a collection: each media id gets its index
    /// in <paramref name="orderedMediaIds"/> as its position.</summary>
    public void ReorderCollection(long collectionId, IReadOnlyList<long> orderedMediaIds)
    {
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            // Items left out of the list keep their old position.
            for (int i = 0; i < orderedMediaIds.Count; i++)
                Exec("UPDATE collection_items SET position=$p WHERE collection_id=$c AND media_id=$m", tx,
                    ("$p", i), ("$c", collectionId), ("$m", orderedMediaIds[i]));
            tx.Commit();
        }
    }

    /// <summary>Sets one item's label, trimmed; labels can be at most 30 characters.</summary>
    public void SetCollectionLabel(long collectionId, long mediaId, string label)
    {
        string clean = (label ?? "").Trim();
        // The limit applies after trimming, and null is treated as "".
        if (clean.Length > 30) throw new ArgumentException("Labels can be at most 30 characters (e.g. S01E03 or Part 2).");
        lock (_gate)
            Exec("UPDATE collection_items SET label=$l WHERE collection_id=$c AND media_id=$m", null,
                ("$l", clean), ("$c", collectionId), ("$m", mediaId));
    }
}
