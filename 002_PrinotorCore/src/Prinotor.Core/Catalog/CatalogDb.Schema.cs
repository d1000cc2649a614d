/*
 * Each migration step runs its SQL through Exec inside the transaction it is handed, and most
 * create tables with IF NOT EXISTS, so running a step again leaves an existing table as it is. The
 * version 20 step rebuilds two tables and first checks for the new column, so it can also be run
 * again. Each new table points at media(id) with ON DELETE CASCADE, so its rows are declared to go
 * when their file's row is deleted. The small helpers at the top check for a media row and turn
 * float arrays into blobs and back.
 */
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace Prinotor.Core.Catalog;

/// <summary>The schema steps that the other pieces' queries need, and the small helpers they share.</summary>
public sealed partial class CatalogDb
{
    /// <summary>
    /// Scalar gives null when the query finds no row. SaveGeo and SaveSharpness call this under the
    /// lock before writing, so no result is saved for an id the media table doesn't hold.
    /// </summary>
    private bool MediaExists(long mediaId) =>
        Scalar<long?>("SELECT 1 FROM media WHERE id=$id", null, ("$id", mediaId)) is not null;

    /// <summary>
    /// The floats are copied as raw bytes in the machine's byte order, four bytes each: three
    /// floats make a 12-byte blob.
    /// </summary>
    private static byte[] ToBlob(float[] values) => MemoryMarshal.AsBytes(values.AsSpan()).ToArray();

    /// <summary>
    /// The length is the byte count divided by four, rounded down: a 10-byte blob gives 2 floats,
    /// and its last 2 bytes are dropped.
    /// </summary>
    private static float[] FromBlob(byte[] bytes) => MemoryMarshal.Cast<byte, float>(bytes).ToArray();

    /// <summary>What was played, for whom, and for how long (History).</summary>
    private void MigrateToV6(SqliteTransaction tx)
    {
        // The index starts with profile_id, so one profile's plays can be found in the order they
        // started.
        Exec("""
            CREATE TABLE IF NOT EXISTS play_history(
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                profile_id  INTEGER NOT NULL DEFAULT 0,
                media_id    INTEGER NOT NULL REFERENCES media(id) ON DELETE CASCADE,
                started_utc TEXT NOT NULL,
                seconds     REAL NOT NULL DEFAULT 0,
                position    REAL NOT NULL DEFAULT 0,
                duration    REAL NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS ix_play_history_started ON play_history(profile_id, started_utc);
            """, tx);
    }

    /// <summary>Marked scenes in videos.</summary>
    private void MigrateToV7(SqliteTransaction tx)
    {
        // The kind is stored as the SceneKind name; GetScenes reads an unknown name back as Other.
        Exec("""
            CREATE TABLE IF NOT EXISTS media_scenes(
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                media_id    INTEGER NOT NULL REFERENCES media(id) ON DELETE CASCADE,
                start_sec   REAL NOT NULL,
                end_sec     REAL NOT NULL,
                kind        TEXT NOT NULL,
                note        TEXT NOT NULL DEFAULT '',
                updated_utc TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_media_scenes_media ON media_scenes(media_id);
            """, tx);
    }

    /// <summary>Favorites and watch later become per profile: the key is (profile_id, media_id),
    /// so the tables are rebuilt, keeping every row as the owner's (profile 0).</summary>
    private void MigrateToV20(SqliteTransaction tx)
    {
        // Each table is paired with its timestamp column, whose name differs between the two.
        foreach (var (table, stamp) in new[] { ("favorites", "created_utc"), ("watch_later", "added_utc") })
        {
            // A table that already has profile_id has been rebuilt, so it is skipped rather than
            // renamed a second time.
            if (ColumnExists(table, "profile_id", tx)) continue;
            // The old table is renamed before the new one is created under the old name, then its
            // rows are copied as profile 0 and the old table is dropped.
            Exec($"""
                ALTER TABLE {table} RENAME TO {table}_v19;
                CREATE TABLE {table}(
                    profile_id INTEGER NOT NULL DEFAULT 0,
                    media_id   INTEGER NOT NULL REFERENCES media(id) ON DELETE CASCADE,
                    {stamp}    TEXT NOT NULL,
                    PRIMARY KEY(profile_id, media_id));
                INSERT INTO {table}(profile_id, media_id, {stamp}) SELECT 0, media_id, {stamp} FROM {table}_v19;
                DROP TABLE {table}_v19;
                """, tx);
        }
    }

    /// <summary>Family and Kids profiles: the rules are JSON (<see cref="RulesJson"/>), the PIN a salted hash.</summary>
    private void MigrateToV21(SqliteTransaction tx)
    {
        // A new profile's rules default to an empty JSON object, and a null pin_hash means it has
        // no PIN.
        Exec("""
            CREATE TABLE IF NOT EXISTS profiles(
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                name        TEXT NOT NULL,
                role        TEXT NOT NULL,
                rules       TEXT NOT NULL DEFAULT '{}',
                pin_hash    TEXT,
                created_utc TEXT NOT NULL);
            """, tx);
    }

    /// <summary>Per-file results of the quality and places passes, valid while size and mtime match.</summary>
    private void MigrateToV22(SqliteTransaction tx)
    {
        // media_id is the primary key, so each file has one row, which the ON CONFLICT upserts
        // replace. A geo row with null lat and lon records a file read without a position, and
        // GetPlaces leaves it out.
        Exec("""
            CREATE TABLE IF NOT EXISTS media_quality(
                media_id    INTEGER PRIMARY KEY REFERENCES media(id) ON DELETE CASCADE,
                size        INTEGER NOT NULL,
                mtime_ticks INTEGER NOT NULL,
                taken_ticks INTEGER,
                sharpness   REAL,
                width       INTEGER,
                height      INTEGER);
            CREATE TABLE IF NOT EXISTS media_geo(
                media_id    INTEGER PRIMARY KEY REFERENCES media(id) ON DELETE CASCADE,
                size        INTEGER NOT NULL,
                mtime_ticks INTEGER NOT NULL,
                lat         REAL,
                lon         REAL,
                city        TEXT,
                region      TEXT,
                country     TEXT);
            """, tx);
    }

    /// <summary>Resume points per profile, and the phone items already imported per device.</summary>
    private void MigrateToV25(SqliteTransaction tx)
    {
        // The (device_id, item_key) key lets AddPhoneImported's INSERT OR IGNORE skip an item
        // saved twice.
        Exec("""
            CREATE TABLE IF NOT EXISTS media_progress(
                profile_id  INTEGER NOT NULL DEFAULT 0,
                media_id    INTEGER NOT NULL REFERENCES media(id) ON DELETE CASCADE,
                position    REAL NOT NULL,
                duration    REAL NOT NULL,
                updated_utc TEXT NOT NULL,
                PRIMARY KEY(profile_id, media_id));
            CREATE TABLE IF NOT EXISTS phone_imported(
                device_id    TEXT NOT NULL,
                item_key     TEXT NOT NULL,
                imported_utc TEXT NOT NULL,
                PRIMARY KEY(device_id, item_key));
            """, tx);
    }
}
