/*
 * Keeps the library catalog in one SQLite connection. The parts shown here cover backup sets with
 * their disks and per-disk file inventories, assistant chats, and the list of media still waiting
 * for a vision-model description. Each public method takes the `_gate` lock before it uses the
 * connection, so calls from different threads run one at a time. Migrations receive the caller's
 * transaction instead of taking the lock. V14 must run before V15, and `GetBackupSets` reads the
 * `contents` column that V15 adds.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Prinotor.Core.Model;
using Microsoft.Data.Sqlite;
using MetadataExtractor.Formats.Png;
using SQLitePCL;
using UglyToad.PdfPig;

namespace Prinotor.Core.Catalog;

/// <summary>The library catalog, stored in SQLite.</summary>
public sealed partial class CatalogDb : IDisposable
{
    public const int MaxChatTitleLength = 80;
    public const int SchemaVersion = 30;

    private readonly SqliteConnection _conn;
    private readonly SQLitePCL.delegate_update _onRowChanged;

    /// <summary>
    /// The hash column yields sha256 only while the recorded hash size and mtime still match the
    /// file. For example, if the file grew from 100 to 120 bytes after hashing, `hash_size` is
    /// still 100, so the column is NULL and callers treat the file as unhashed.
    /// </summary>
    private const string MediaColumns =
        "m.id, m.root_id, m.rel_path, m.file_name, m.ext, m.kind, m.size, m.mtime_ticks, " +
        "CASE WHEN m.hash_size = m.size AND m.hash_mtime = m.mtime_ticks THEN m.sha256 END, m.missing, m.hidden";

    public const string HoldingFolderName = ".prinotor-deleted";

    /// <summary>An entry that sits directly in the folder: ordinal range bounds on the folder
    /// prefix, and no further backslash after it.</summary>
    private const string DirectlyIn =
        "root_id=$r AND missing=0 AND (CASE WHEN $p = '' THEN instr(rel_path, '\\') = 0\r\n" +
        "    ELSE rel_path >= $lo AND rel_path < $hi AND instr(substr(rel_path, length($lo) + 1), '\\') = 0 END)";

    public const int MaxLibraryNameLength = 40;
    public const int MaxNoteLength = 10_000;
    public const int MaxFieldNameLength = 60;
    public const int MaxFieldValueLength = 500;

    public const int MaxProfileNameLength = 30;
    private const string OwnerPinKey = "profiles.owner_pin";
    private const int PinIterations = 200_000;
    public const int MaxSceneNoteLength = 500;
}
/// <summary>Backup sets: named groups of disks that mirror the library, with each disk's file
/// inventory.</summary>
public sealed partial class CatalogDb
{
    /// <summary>
    /// `IF NOT EXISTS` lets the migration run again without failing. Deleting a set cascades to its
    /// disks and their file rows only while SQLite foreign-key enforcement is on for the
    /// connection. Because of the NOCASE collation, "A.jpg" and "a.jpg" in the same disk and folder
    /// are the same primary key.
    /// </summary>
    private void MigrateToV14(SqliteTransaction tx)
    {
        Exec("""
            CREATE TABLE IF NOT EXISTS backup_sets(
                id          INTEGER PRIMARY KEY,
                key         TEXT NOT NULL UNIQUE,
                name        TEXT NOT NULL,
                sort        INTEGER NOT NULL DEFAULT 0,
                roots       TEXT NOT NULL DEFAULT '{}',
                created_utc TEXT NOT NULL);

            CREATE TABLE IF NOT EXISTS backup_disks(
                id          INTEGER PRIMARY KEY,
                set_id      INTEGER NOT NULL REFERENCES backup_sets(id) ON DELETE CASCADE,
                key         TEXT NOT NULL UNIQUE,
                label       TEXT NOT NULL,
                path        TEXT NOT NULL,
                sort        INTEGER NOT NULL DEFAULT 0,
                physical_id TEXT NULL,
                added_utc   TEXT NOT NULL);

            CREATE TABLE IF NOT EXISTS backup_files(
                disk_id     INTEGER NOT NULL REFERENCES backup_disks(id) ON DELETE CASCADE,
                folder      TEXT NOT NULL COLLATE NOCASE,
                rel_path    TEXT NOT NULL COLLATE NOCASE,
                size        INTEGER NOT NULL,
                mtime_ticks INTEGER NOT NULL,
                PRIMARY KEY(disk_id, folder, rel_path));
            """, tx);
        // SQLite's ADD COLUMN fails if the column already exists, so the column is added only when
        // it is absent.
        if (!ColumnExists("backup_runs", "set_id", tx))
            Exec("ALTER TABLE backup_runs ADD COLUMN set_id INTEGER NULL;", tx);
    }

    /// <summary>V15: each backup set records which contents it protects; existing sets get the
    /// default contents.</summary>
    private void MigrateToV15(SqliteTransaction tx)
    {
        // The default is written into the SQL as a literal comma-joined list, so existing rows
        // take that value.
        if (!ColumnExists("backup_sets", "contents", tx))
            Exec("ALTER TABLE backup_sets ADD COLUMN contents TEXT NOT NULL DEFAULT '" +
                 string.Join(',', BackupSet.DefaultContents) + "';", tx);
    }

    /// <summary>Live media per root: file count and total bytes.</summary>
    public IReadOnlyDictionary<long, (int Files, long Bytes)> GetRootSizes()
    {
        // Only live (`missing = 0`) rows are counted. A root with no live media has no entry in
        // the map at all, rather than an entry of zero.
        lock (_gate)
        using (var cmd = Cmd("SELECT root_id, COUNT(*), COALESCE(SUM(size),0) FROM media WHERE missing = 0 GROUP BY root_id"))
        using (var r = cmd.ExecuteReader())
        {
            var map = new Dictionary<long, (int, long)>();
            while (r.Read()) map[r.GetInt64(0)] = (r.GetInt32(1), r.GetInt64(2));
            return map;
        }
    }

    /// <summary>A readable copy of the catalog this instant, safe while the app is running.</summary>
    public void SnapshotTo(string path)
    {
        // `VACUUM INTO` writes a compacted, consistent copy of the database to `path`. Holding the
        // lock keeps this connection from writing while the copy is made.
        lock (_gate)
            Exec("VACUUM INTO $p",
                param: new[] { ("$p", (object)path) });
    }

    public void SetBackupSetContents(long setId, IEnumerable<string> contents)
    {
        // `Distinct` here compares with case, so "Photos" and "photos" are both stored.
        // `GetBackupSets` later folds them into one entry through its case-insensitive set.
        lock (_gate)
            Exec("UPDATE backup_sets SET contents=$c WHERE id=$id",
                param: new[] { ("$c", (object)string.Join(',', contents.Distinct())), ("$id", (object)setId) });
    }

    private bool ColumnExists(string table, string column, SqliteTransaction? tx)
    {
        using var cmd = Cmd("SELECT COUNT(*) FROM pragma_table_info($t) WHERE name=$c", ("$t", table), ("$c", column));
        cmd.Transaction = tx;
        return (long)cmd.ExecuteScalar()! > 0;
    }

    /// <summary>All configured backup sets with their disks.</summary>
    public IReadOnlyList<BackupSet> GetBackupSets()
    {
        lock (_gate)
        {
            var disks = new List<BackupDisk>();
            // All disks are read first and then handed to their sets by `SetId`. Both queries
            // order by sort, then id, so each set's disk list keeps that order. A set with no
            // disks gets an empty list.
            using (var cmd = Cmd("SELECT id, set_id, key, label, path, sort, physical_id, added_utc FROM backup_disks ORDER BY sort, id"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    disks.Add(new BackupDisk(r.GetInt64(0), r.GetInt64(1), r.GetString(2),
                        r.GetString(3), r.GetString(4), r.GetInt32(5),
                        r.IsDBNull(6) ? null : r.GetString(6), ParseUtc(r.GetString(7))));
            var sets = new List<BackupSet>();
            using (var cmd = Cmd("SELECT id, key, name, sort, roots, created_utc, contents FROM backup_sets ORDER BY sort, id"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    var id = r.GetInt64(0);
                    // A stored JSON `null` deserializes to null, which becomes an empty map.
                    var roots = JsonSerializer.Deserialize<Dictionary<string, string>>(r.GetString(4)) ?? new();
                    var contents = r.GetString(6)
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    sets.Add(new BackupSet(id, r.GetString(1), r.GetString(2), r.GetInt32(3),
                        roots, disks.Where(d => d.SetId == id).ToList(), ParseUtc(r.GetString(5)), contents));
                }
            return sets;
        }
    }

    /// <summary>
    /// Loads every set and filters in memory. The result is null when no set has the id.
    /// </summary>
    public BackupSet? GetBackupSet(long id) => GetBackupSets().FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// When no key is given, a new GUID in "N" form (32 hex digits, no dashes) is used. A duplicate
    /// key violates the UNIQUE constraint and the insert throws.
    /// </summary>
    public long AddBackupSet(string name, string? key = null)
    {
        lock (_gate)
        {
            // MAX over an empty table is NULL, which becomes 0, so the first set gets sort 1 and
            // each later one gets the current maximum plus 1.
            var maxSort = Scalar<long?>("SELECT MAX(sort) FROM backup_sets") ?? 0;
            using var cmd = Cmd(
                "INSERT INTO backup_sets(key, name, sort, created_utc) VALUES($k, $n, $s, $c) RETURNING id",
                ("$k", (object?)key ?? Guid.NewGuid().ToString("N")), ("$n", (object)name),
                ("$s", (object)(maxSort + 1)), ("$c", (object)FormatUtc(DateTime.UtcNow)));
            return (long)cmd.ExecuteScalar()!;
        }
    }

    public void RenameBackupSet(long id, string name)
    {
        lock (_gate)
            Exec("UPDATE backup_sets SET name=$n WHERE id=$id", param: new[] { ("$n", (object)name), ("$id", (object)id) });
    }

    /// <summary>
    /// The runs, the incomplete marker and the set row are removed in one transaction, so either
    /// all go or none does. For example, set 7 clears the settings key "backup.incomplete.7".
    /// </summary>
    public void RemoveBackupSet(long id)
    {
        lock (_gate)
        using (var tx = _conn.BeginTransaction())
        {
            Exec("DELETE FROM backup_runs WHERE set_id=$id", tx, ("$id", (object)id));
            Exec("DELETE FROM settings WHERE key=$k", tx, ("$k", $"backup.incomplete.{id}"));
            Exec("DELETE FROM backup_sets WHERE id=$id", tx, ("$id", (object)id));
            tx.Commit();
        }
    }

    /// <summary>
    /// Replaces the whole roots map with its JSON form. Nothing is merged with the previously
    /// stored map.
    /// </summary>
    public void SaveBackupSetRoots(long setId, IReadOnlyDictionary<string, string> roots)
    {
        lock (_gate)
            Exec("UPDATE backup_sets SET roots=$r WHERE id=$id",
                param: new[] { ("$r", (object)JsonSerializer.Serialize(roots)), ("$id", (object)setId) });
    }

    public long AddBackupDisk(long setId, string key, string label, string path, string? physicalId)
    {
        lock (_gate)
        {
            // The sort order is counted within the set, so each set's first disk gets sort 1. The
            // key, however, must be unique across all disks.
            var maxSort = Scalar<long?>("SELECT MAX(sort) FROM backup_disks WHERE set_id=$s", null, ("$s", (object)setId)) ?? 0;
            using var cmd = Cmd(
                "INSERT INTO backup_disks(set_id, key, label, path, sort, physical_id, added_utc) " +
                "VALUES($s, $k, $l, $p, $o, $ph, $c) RETURNING id",
                ("$s", (object)setId), ("$k", (object)key), ("$l", (object)label), ("$p", (object)path),
                ("$o", (object)(maxSort + 1)), ("$ph", (object?)physicalId), ("$c", (object)FormatUtc(DateTime.UtcNow)));
            return (long)cmd.ExecuteScalar()!;
        }
    }

    /// <summary>
    /// The path is always overwritten. A null `physicalId` keeps the stored id through COALESCE
    /// rather than clearing it.
    /// </summary>
    public void UpdateBackupDiskLocation(long diskId, string path, string? physicalId)
    {
        lock (_gate)
            Exec("UPDATE backup_disks SET path=$p, physical_id=COALESCE($ph, physical_id) WHERE id=$id",
                param: new[] { ("$p", (object)path), ("$ph", (object?)physicalId), ("$id", (object)diskId) });
    }

    public void RenameBackupDisk(long diskId, string label)
    {
        lock (_gate)
            Exec("UPDATE backup_disks SET label=$l WHERE id=$id", param: new[] { ("$l", (object)label), ("$id", (object)diskId) });
    }

    /// <summary>Removes a disk from its set.</summary>
    public void RemoveBackupDisk(long diskId)
    {
        lock (_gate)
            Exec("DELETE FROM backup_disks WHERE id=$id", param: new[] { ("$id", (object)diskId) });
    }

    /// <summary>Every inventory entry on the disks of a set.</summary>
    public IReadOnlyList<BackupFileEntry> GetBackupInventory(long setId)
    {
        lock (_gate)
        using (var cmd = Cmd(
            "SELECT f.disk_id, f.folder, f.rel_path, f.size, f.mtime_ticks " +
            "FROM backup_files f JOIN backup_disks d ON d.id = f.disk_id WHERE d.set_id = $s",
            ("$s", setId)))
        using (var r = cmd.ExecuteReader())
        {
            var list = new List<BackupFileEntry>();
            while (r.Read())
                list.Add(new BackupFileEntry(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3),
                    new DateTime(r.GetInt64(4), DateTimeKind.Utc)));
            return list;
        }
    }

    /// <summary>
    /// Only disks that have at least one inventory row appear in the result.
    /// </summary>
    public IReadOnlyList<BackupDiskUsage> GetBackupDiskUsage()
    {
        lock (_gate)
        using (var cmd = Cmd("SELECT disk_id, COUNT(*), COALESCE(SUM(size),0) FROM backup_files GROUP BY disk_id"))
        using (var r = cmd.ExecuteReader())
        {
            var list = new List<BackupDiskUsage>();
            while (r.Read()) list.Add(new BackupDiskUsage(r.GetInt64(0), r.GetInt32(1), r.GetInt64(2)));
            return list;
        }
    }

    /// <summary>
    /// The old inventory is deleted and the new one inserted in one transaction. If any insert
    /// fails, the disk keeps its previous inventory. An empty sequence leaves the disk with no
    /// entries.
    /// </summary>
    public void ReplaceBackupInventory(long diskId, IEnumerable<BackupFileEntry> files)
    {
        lock (_gate)
        using (var tx = _conn.BeginTransaction())
        {
            Exec("DELETE FROM backup_files WHERE disk_id=$d", tx, ("$d", (object)diskId));
            // One prepared command is reused, and only its parameter values change per row. OR
            // REPLACE lets input entries that differ only by case, such as "a.JPG" and "A.jpg" in
            // one folder, collapse into one row, with the later entry kept.
            using var cmd = Cmd("INSERT OR REPLACE INTO backup_files(disk_id, folder, rel_path, size, mtime_ticks) VALUES($d, $f, $p, $s, $t)");
            cmd.Transaction = tx;
            cmd.Parameters.AddWithValue("$d", diskId);
            var pf = cmd.Parameters.AddWithValue("$f", "");
            var pp = cmd.Parameters.AddWithValue("$p", "");
            var ps = cmd.Parameters.AddWithValue("$s", 0L);
            var pt = cmd.Parameters.AddWithValue("$t", 0L);
            foreach (var f in files)
            {
                pf.Value = f.Folder; pp.Value = f.RelPath; ps.Value = f.Size; pt.Value = f.ModifiedUtc.Ticks;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Upserts one entry. An existing row with the same disk, folder and path (compared without
    /// case) is replaced.
    /// </summary>
    public void SetBackupFile(BackupFileEntry f)
    {
        lock (_gate)
            Exec("INSERT OR REPLACE INTO backup_files(disk_id, folder, rel_path, size, mtime_ticks) VALUES($d, $f, $p, $s, $t)",
                param: new[] { ("$d", (object)f.DiskId), ("$f", (object)f.Folder), ("$p", (object)f.RelPath), ("$s", (object)f.Size), ("$t", (object)f.ModifiedUtc.Ticks) });
    }

    /// <summary>Every live media file with its kind, size, mtime and, when still current for that
    /// size and mtime, its content hash.</summary>
    public IReadOnlyList<SafetyRow> GetSafetyRows()
    {
        lock (_gate)
        using (var cmd = Cmd("""
            SELECT id, root_id, rel_path, kind, size, mtime_ticks,
                   CASE WHEN sha256 IS NOT NULL AND hash_size = size AND hash_mtime = mtime_ticks THEN sha256 END
            FROM media WHERE missing = 0
            """))
        using (var r = cmd.ExecuteReader())
        {
            var list = new List<SafetyRow>();
            // A kind that does not parse as a `MediaKind` value is reported as `Other` instead of
            // throwing.
            while (r.Read())
                list.Add(new SafetyRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2),
                    Enum.TryParse<MediaKind>(r.GetString(3), out var k) ? k : MediaKind.Other,
                    r.GetInt64(4), r.GetInt64(5),
                    r.IsDBNull(6) ? null : r.GetString(6)));
            return list;
        }
    }

    /// <summary>The relative paths of a root's live media, case-insensitive.</summary>
    public HashSet<string> GetLiveRelPaths(long rootId)
    {
        lock (_gate)
        using (var cmd = Cmd("SELECT rel_path FROM media WHERE root_id=$r AND missing=0",
            ("$r", rootId)))
        using (var r = cmd.ExecuteReader())
        {
            // The set ignores case, so a lookup for "IMG.JPG" finds a stored "img.jpg".
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (r.Read()) set.Add(r.GetString(0));
            return set;
        }
    }

    /// <summary>How far a backup set lags a root: the count and bytes of the root's live media
    /// with no copy on the set's disks in the given folder at the same path and size, with an
    /// mtime no more than two seconds apart.</summary>
    public (int Files, long Bytes) GetBackupDrift(long setId, long rootId, string? folder)
    {
        // 20,000,000 ticks is two seconds, since one tick is 100 ns. For example, a 1000-byte file
        // whose copy has the same size and an mtime 1.5 s later counts as backed up. A copy 3 s
        // off counts toward drift. A null folder matches entries stored with folder ''. Path and
        // folder comparisons take the NOCASE collation of the `backup_files` columns.
        lock (_gate)
        using (var cmd = Cmd(
            $"SELECT COUNT(*), COALESCE(SUM(m.size), 0) FROM media m\n" +
            $"WHERE m.root_id = $r AND m.missing = 0 AND NOT EXISTS (\n" +
            $"    SELECT 1 FROM backup_files f JOIN backup_disks d ON d.id = f.disk_id\n" +
            $"    WHERE d.set_id = $s AND f.folder = $f AND f.rel_path = m.rel_path\n" +
            $"      AND f.size = m.size AND ABS(f.mtime_ticks - m.mtime_ticks) <= 20000000)",
            ("$r", rootId), ("$s", setId), ("$f", folder ?? "")))
        using (var r = cmd.ExecuteReader())
        {
            // An aggregate without GROUP BY always yields one row, so this single Read always
            // finds a row, and COALESCE keeps the byte sum at 0 rather than NULL.
            r.Read();
            return (r.GetInt32(0), r.GetInt64(1));
        }
    }

    /// <summary>
    /// Drops every inventory entry in one folder of one disk. The match on folder ignores case.
    /// </summary>
    public void RemoveBackupFolder(long diskId, string folder)
    {
        lock (_gate)
            Exec("DELETE FROM backup_files WHERE disk_id=$d AND folder=$f",
                param: new[] { ("$d", (object)diskId), ("$f", (object)folder) });
    }

    public void RemoveBackupFile(long diskId, string folder, string relPath)
    {
        lock (_gate)
            Exec("DELETE FROM backup_files WHERE disk_id=$d AND folder=$f AND rel_path=$p",
                param: new[] { ("$d", (object)diskId), ("$f", (object)folder), ("$p", (object)relPath) });
    }
}

/// <summary>Assistant chats, each stored as a title and its turns as JSON.</summary>
public sealed partial class CatalogDb
{
    /// <summary>
    /// The index on `updated_utc` serves the newest-first listing in `GetChats`.
    /// </summary>
    private void MigrateToV13(SqliteTransaction tx) => Exec(
        """
        CREATE TABLE IF NOT EXISTS chats(
            id          INTEGER PRIMARY KEY,
            title       TEXT NOT NULL,
            turns       TEXT NOT NULL,
            created_utc TEXT NOT NULL,
            updated_utc TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_chats_updated ON chats(updated_utc);
        """, tx);

    public IReadOnlyList<ChatSummary> GetChats()
    {
        lock (_gate)
        using (var cmd = Cmd("SELECT id, title, created_utc, updated_utc FROM chats ORDER BY updated_utc DESC, id DESC"))
        using (var r = cmd.ExecuteReader())
        {
            var list = new List<ChatSummary>();
            while (r.Read())
                list.Add(new ChatSummary(r.GetInt64(0), r.GetString(1),
                    ParseUtc(r.GetString(2)), ParseUtc(r.GetString(3))));
            return list;
        }
    }

    public string? GetChatTurns(long id)
    {
        lock (_gate)
            return Scalar<string?>("SELECT turns FROM chats WHERE id=$i", null, ("$i", id));
    }

    /// <summary>Creates the chat when <paramref name="id"/> is null, otherwise rewrites it. Returns
    /// the id either way so the caller can keep saving through its first send. Blank title →
    /// "Chat"; titles are collapsed to one line and capped.</summary>
    public long SaveChat(long? id, string title, string turnsJson)
    {
        // Splitting on null separators splits on any whitespace. For example, "  Trip\n  plans "
        // becomes "Trip plans".
        var clean = string.Join(' ', (title ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (clean.Length == 0) clean = "Chat";
        // An 85-character title keeps its first 79 characters, trailing spaces trimmed, plus "…",
        // so the result is at most 80 characters.
        if (clean.Length > MaxChatTitleLength) clean = clean[..79].TrimEnd() + "…";
        var now = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        lock (_gate)
        {
            // When an id is given but no row matches, the update affects 0 rows and the code falls
            // through to insert a new chat with a new id.
            if (id is { } keep && Exec(
                "UPDATE chats SET title=$t, turns=$j, updated_utc=$n WHERE id=$i",
                param: new[] { ("$t", (object)clean), ("$j", (object)turnsJson), ("$n", (object)now), ("$i", (object)keep) }) > 0)
                return keep;
            Exec("INSERT INTO chats(title, turns, created_utc, updated_utc) VALUES($t, $j, $n, $n)",
                param: new[] { ("$t", (object)clean), ("$j", (object)turnsJson), ("$n", (object)now) });
            // `last_insert_rowid` belongs to the connection. Because the insert and this read both
            // happen under the lock, it returns the row just inserted.
            return Scalar<long>("SELECT last_insert_rowid()");
        }
    }

    public void DeleteChat(long id)
    {
        lock (_gate)
            Exec("DELETE FROM chats WHERE id=$i", param: new[] { ("$i", (object)id) });
    }

    public void DeleteAllChats()
    {
        lock (_gate)
            Exec("DELETE FROM chats");
    }
}

/// <summary>V24: media_cloud — one vision-model description per file version: the model, the
/// file's size and mtime so a changed file is described again, caption, tags and text, and an
/// error column for files that failed.</summary>
public sealed partial class CatalogDb
{
    /// <summary>
    /// `media_id` is the primary key, so each file has at most one description row. A new
    /// description replaces the earlier one rather than adding to it.
    /// </summary>
    private void MigrateToV24(SqliteTransaction tx) => Exec("""
        CREATE TABLE IF NOT EXISTS media_cloud(
            media_id    INTEGER PRIMARY KEY REFERENCES media(id) ON DELETE CASCADE,
            model       TEXT NOT NULL,
            size        INTEGER NOT NULL,
            mtime_ticks INTEGER NOT NULL,
            caption     TEXT NOT NULL DEFAULT '',
            tags        TEXT NOT NULL DEFAULT '',
            text        TEXT NOT NULL DEFAULT '',
            error       TEXT NULL,
            created_utc TEXT NOT NULL);
        """, tx);

    /// <summary>Visible, present photos and videos in the given personal-media roots that have no
    /// media_cloud row at their current size and mtime.</summary>
    public IReadOnlyList<MediaFile> GetMediaNeedingCloud(IReadOnlyCollection<long> rootIds)
    {
        // The early return is needed because an empty list would produce `IN ()`, which is not
        // valid SQL.
        if (rootIds.Count == 0) return Array.Empty<MediaFile>();
        // The ids are formatted as invariant-culture integers and written straight into the query
        // text.
        var ids = string.Join(",", rootIds.Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        lock (_gate)
        using (var cmd = Cmd(
            $"SELECT {MediaColumns} FROM media m JOIN roots r ON r.id = m.root_id\n" +
            $"LEFT JOIN media_cloud c ON c.media_id = m.id AND c.size = m.size AND c.mtime_ticks = m.mtime_ticks\n" +
            $"WHERE m.root_id IN ({ids}) AND r.kind = 'PersonalMedia' AND m.kind IN ('Photo', 'Video')\n" +
            $"  AND m.missing = 0 AND m.hidden = 0 AND c.media_id IS NULL\n" +
            $"ORDER BY m.id"))
            return ReadMedia(cmd);
    }
}
