using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Prinotor.Core.Model;
using Microsoft.Data.Sqlite;

namespace Prinotor.Core.Catalog;

/// <summary>
/// Looked-up movie details, photo capture times, the user's own notes and free fields on any piece
/// of media ("location: Paris", "recipe: ..."), and face recognition storage: detections, people
/// and their reference faces.
/// </summary>
public sealed partial class CatalogDb : IDisposable
{
    #region Movie details

    /// <summary>Every looked-up movie, keyed by media id.</summary>
    public IReadOnlyDictionary<long, MovieDetails> GetMovieDetails()
    {
        lock (_gate)
        {
            using var cmd = Cmd(
                "SELECT media_id, found, title, year, genres, directors, cast_names, about, link, checked_utc FROM movie_details");
            using var r = cmd.ExecuteReader();
            var details = new Dictionary<long, MovieDetails>();
            while (r.Read())
                details[r.GetInt64(0)] = new MovieDetails(r.GetInt64(0), r.GetInt64(1) != 0, Str(r, 2),
                    r.IsDBNull(3) ? null : r.GetInt32(3), Split(Str(r, 4)), Split(Str(r, 5)), Split(Str(r, 6)),
                    Str(r, 7), Str(r, 8),
                    DateTime.TryParse(r.GetString(9), null, DateTimeStyles.RoundtripKind, out var checkedUtc)
                        ? checkedUtc : DateTime.MinValue);
            return details;
        }
    }

    /// <summary>Present movies never looked up, and those not found that were last tried over 30 days ago.</summary>
    public IReadOnlyList<MediaFile> GetMoviesNeedingDetails()
    {
        lock (_gate)
        {
            using var cmd = Cmd(
                """
                SELECT m.id, m.root_id, m.rel_path, m.file_name, m.ext, m.kind, m.size, m.mtime_ticks, CASE WHEN m.hash_size = m.size AND m.hash_mtime = m.mtime_ticks THEN m.sha256 END, m.missing, m.hidden FROM media m JOIN roots r ON r.id = m.root_id
                LEFT JOIN movie_details d ON d.media_id = m.id
                WHERE r.kind = 'Movies' AND m.kind = 'Video' AND m.missing = 0
                  AND (d.media_id IS NULL OR (d.found = 0 AND d.checked_utc < $retry))
                ORDER BY m.rel_path
                """, ("$retry", DateTime.UtcNow.AddDays(-30).ToString("O")));
            return ReadMedia(cmd, true);
        }
    }

    /// <summary>Drop one movie's looked-up details so it is looked up again.</summary>
    public void ForgetMovieDetails(long mediaId)
    {
        lock (_gate) Exec("DELETE FROM movie_details WHERE media_id=$id", null, ("$id", mediaId));
    }

    /// <summary>Store a genre found online, unless the item already has one from another source than
    /// AI, none or the web. Returns the number of rows changed.</summary>
    public int SetLookedUpGenre(long mediaId, string genre)
    {
        lock (_gate)
        {
            // UPDATE only touches existing rows, so a media_info row is created first if the media
            // exists and has none. Size and mtime are -1, which no real file has. If the media id
            // is unknown, nothing is inserted and the UPDATE returns 0.
            Exec("INSERT OR IGNORE INTO media_info(media_id, size, mtime_ticks) SELECT id, -1, -1 FROM media WHERE id = $id",
                null, ("$id", mediaId));
            // Returns 0 when the item keeps a genre from another source or doesn't exist. A genre
            // from 'Web' may be overwritten by a newer lookup.
            return Exec(
                """
                UPDATE media_info SET genre = $g, genre_source = 'Web'
                WHERE media_id = $id AND (genre IS NULL OR genre_source IN ('Ai', 'None', 'Web'))
                """, null, ("$g", genre), ("$id", mediaId));
        }
    }

    #endregion

    #region Quality

    /// <summary>Capture times from the quality pass, for files unchanged since it ran, keyed by media id.</summary>
    public IReadOnlyDictionary<long, DateTime> GetQualityTaken()
    {
        lock (_gate)
        {
            using var cmd = Cmd(
                """
                SELECT q.media_id, q.taken_ticks FROM media_quality q JOIN media m ON m.id = q.media_id
                WHERE q.taken_ticks IS NOT NULL AND q.size = m.size AND q.mtime_ticks = m.mtime_ticks
                """);
            using var r = cmd.ExecuteReader();
            var taken = new Dictionary<long, DateTime>();
            while (r.Read()) taken[r.GetInt64(0)] = new DateTime(r.GetInt64(1), DateTimeKind.Unspecified);
            return taken;
        }
    }

    #endregion

    #region Notes and fields

    private void MigrateToV5(SqliteTransaction tx)
    {
        // The NOCASE collation on name makes (media_id, name) unique regardless of case.
        Exec(
            """
            CREATE TABLE IF NOT EXISTS media_notes(
                media_id    INTEGER PRIMARY KEY REFERENCES media(id) ON DELETE CASCADE,
                note        TEXT NOT NULL,
                updated_utc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS media_fields(
                media_id INTEGER NOT NULL REFERENCES media(id) ON DELETE CASCADE,
                name     TEXT NOT NULL COLLATE NOCASE,
                value    TEXT NOT NULL,
                position INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY(media_id, name));
            CREATE INDEX IF NOT EXISTS ix_media_fields_name ON media_fields(name);
            """, tx);
    }

    /// <summary>The note and free fields for one item. Empty when there are none.</summary>
    public MediaAnnotation GetAnnotation(long mediaId)
    {
        lock (_gate)
        {
            // No note row reads as an empty string.
            var note = Scalar<string>("SELECT note FROM media_notes WHERE media_id=$m", null,
                ("$m", mediaId)) ?? "";

            using var cmd = Cmd("SELECT name, value FROM media_fields WHERE media_id=$m ORDER BY position, name");
            cmd.Parameters.AddWithValue("$m", mediaId);
            using var r = cmd.ExecuteReader();
            var fields = new List<MediaField>();
            while (r.Read()) fields.Add(new MediaField(r.GetString(0), r.GetString(1)));
            return new MediaAnnotation(note, fields);
        }
    }

    /// <summary>Annotations for every file that has one, keyed by media id.</summary>
    public Dictionary<long, MediaAnnotation> GetAllAnnotations()
    {
        lock (_gate)
        {
            var notes = new Dictionary<long, string>();
            using (var cmd = Cmd("SELECT media_id, note FROM media_notes"))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) notes[r.GetInt64(0)] = r.GetString(1);

            var fields = new Dictionary<long, List<MediaField>>();
            using (var cmd = Cmd("SELECT media_id, name, value FROM media_fields ORDER BY media_id, position, name"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    var id = r.GetInt64(0);
                    if (!fields.TryGetValue(id, out var list)) fields[id] = list = new List<MediaField>();
                    list.Add(new MediaField(r.GetString(1), r.GetString(2)));
                }

            // The union gives an entry to items that have only a note or only fields.
            return notes.Keys.Union(fields.Keys).ToDictionary(id => id, id => new MediaAnnotation(
                notes.GetValueOrDefault(id, ""),
                fields.GetValueOrDefault(id) ?? (IReadOnlyList<MediaField>)Array.Empty<MediaField>()));
        }
    }

    /// <summary>Every distinct field name in use, by how many items use it.</summary>
    public IReadOnlyList<(string Name, int Items)> GetFieldNames()
    {
        lock (_gate)
        {
            // GROUP BY name uses the column's NOCASE collation, so "Location" and "location" form
            // one group. MIN(name) picks one spelling for it consistently.
            using var cmd = Cmd(
                "SELECT MIN(name), COUNT(*) FROM media_fields GROUP BY name ORDER BY COUNT(*) DESC, MIN(name)");
            using var r = cmd.ExecuteReader();
            var list = new List<(string, int)>();
            while (r.Read()) list.Add((r.GetString(0), r.GetInt32(1)));
            return list;
        }
    }

    /// <summary>The most common values for one field name — feeds the editor's suggestion list.</summary>
    public IReadOnlyList<string> GetFieldValues(string name, int limit = 50)
    {
        lock (_gate)
        {
            // The name match ignores case through the column collation. Values that differ only in
            // case are counted together, and one of their spellings is returned.
            using var cmd = Cmd(
                "SELECT value FROM media_fields WHERE name=$n GROUP BY value COLLATE NOCASE ORDER BY COUNT(*) DESC, value LIMIT $l");
            cmd.Parameters.AddWithValue("$n", name.Trim());
            cmd.Parameters.AddWithValue("$l", limit);
            using var r = cmd.ExecuteReader();
            var list = new List<string>();
            while (r.Read()) list.Add(r.GetString(0));
            return list;
        }
    }

    /// <summary>
    /// Replace one item's note and fields. Blank notes and blank field rows are dropped; a repeated
    /// field name (any case) keeps its last value. Throws <see cref="ArgumentException"/> for a
    /// note over <see cref="MaxNoteLength"/>, a field value over 500 characters, a field name over
    /// <see cref="MaxFieldNameLength"/>, or a field name containing ':'.
    /// </summary>
    public void SetAnnotation(long mediaId, string note, IEnumerable<MediaField> fields)
    {
        // Trimming happens before the length check, so surrounding spaces don't count toward
        // MaxNoteLength.
        note = (note ?? "").Trim();
        if (note.Length > MaxNoteLength)
            throw new ArgumentException($"Notes can be at most {MaxNoteLength:N0} characters.");

        var cleaned = new List<MediaField>();
        foreach (var f in fields)
        {
            var name = (f.Name ?? "").Trim();
            var value = (f.Value ?? "").Trim();
            // Blank rows are skipped before any check, so they never throw.
            if (name.Length == 0 || value.Length == 0) continue;
            if (name.Length > MaxFieldNameLength)
                throw new ArgumentException($"Field names can be at most {MaxFieldNameLength} characters.");
            if (value.Length > 500)
                throw new ArgumentException("Field values can be at most 500 characters.");
            if (name.Contains(':'))
                throw new ArgumentException("Field names can't contain ':' (it's used for searching, e.g. location:paris).");
            // A later duplicate replaces the earlier one and takes its place at the end. Example:
            // [Tag=a, Year=1, tag=b] becomes [Year=1, tag=b]. The check ignores case because the
            // (media_id, name) key is NOCASE and would reject both rows.
            cleaned.RemoveAll(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            cleaned.Add(new MediaField(name, value));
        }

        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            // A blank note removes the row rather than storing an empty note.
            if (note.Length == 0) Exec("DELETE FROM media_notes WHERE media_id=$m", tx, ("$m", mediaId));
            else Exec(
                """
                INSERT INTO media_notes(media_id, note, updated_utc) VALUES($m, $n, $t)
                ON CONFLICT(media_id) DO UPDATE SET note=excluded.note, updated_utc=excluded.updated_utc
                """, tx, ("$m", mediaId), ("$n", note), ("$t", FormatUtc(DateTime.UtcNow)));

            // Fields are replaced wholesale. The delete and the re-inserts share the transaction,
            // so a failure leaves the old fields in place.
            Exec("DELETE FROM media_fields WHERE media_id=$m", tx, ("$m", mediaId));
            for (var i = 0; i < cleaned.Count; i++)
            {
                // One spelling per field name: a new row reuses how the name is already written.
                var canonical = Scalar<string>("SELECT name FROM media_fields WHERE name=$n LIMIT 1", tx,
                    ("$n", cleaned[i].Name));
                // The position is the index after dedupe and blank removal, so reads return fields
                // in their cleaned order.
                Exec("INSERT INTO media_fields(media_id, name, value, position) VALUES($m, $n, $v, $p)", tx,
                    ("$m", mediaId), ("$n", canonical ?? cleaned[i].Name), ("$v", cleaned[i].Value), ("$p", i));
            }
            tx.Commit();
        }
    }

    #endregion

    #region Faces schema

    private void MigrateToV3(SqliteTransaction tx)
    {
        Exec(
            """
            CREATE TABLE IF NOT EXISTS people(
                id          INTEGER PRIMARY KEY,
                name        TEXT NOT NULL,
                created_utc TEXT NOT NULL);

            CREATE TABLE IF NOT EXISTS media_faces(
                id        INTEGER PRIMARY KEY,
                media_id  INTEGER NOT NULL REFERENCES media(id) ON DELETE CASCADE,
                x REAL NOT NULL, y REAL NOT NULL, w REAL NOT NULL, h REAL NOT NULL,
                score     REAL NOT NULL,
                embedding BLOB NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_faces_media ON media_faces(media_id);

            -- Which files have been scanned for faces (also when no face was found).
            CREATE TABLE IF NOT EXISTS media_faces_scanned(
                media_id    INTEGER PRIMARY KEY REFERENCES media(id) ON DELETE CASCADE,
                model       TEXT NOT NULL,
                size        INTEGER NOT NULL,
                mtime_ticks INTEGER NOT NULL);

            -- Reference faces for a person: from photos you uploaded, or library faces you confirmed.
            CREATE TABLE IF NOT EXISTS person_refs(
                id          INTEGER PRIMARY KEY,
                person_id   INTEGER NOT NULL REFERENCES people(id) ON DELETE CASCADE,
                embedding   BLOB NOT NULL,
                crop        BLOB NULL,
                face_id     INTEGER NULL REFERENCES media_faces(id) ON DELETE SET NULL,
                created_utc TEXT NOT NULL);

            -- "That's not them": never suggest this person for this face again.
            CREATE TABLE IF NOT EXISTS face_rejections(
                face_id   INTEGER NOT NULL REFERENCES media_faces(id) ON DELETE CASCADE,
                person_id INTEGER NOT NULL REFERENCES people(id) ON DELETE CASCADE,
                PRIMARY KEY(face_id, person_id));
            """, tx);
    }

    #endregion

    #region People

    /// <summary>All people, with how many reference faces each has.</summary>
    public IReadOnlyList<Person> GetPeople()
    {
        lock (_gate)
        {
            using var cmd = Cmd(
                """
                SELECT p.id, p.name, (SELECT COUNT(*) FROM person_refs r WHERE r.person_id = p.id), p.relation, p.created_utc
                FROM people p ORDER BY p.name COLLATE NOCASE
                """);
            using var r = cmd.ExecuteReader();
            var list = new List<Person>();
            while (r.Read())
            {
                // created_utc is read as UTC. If it can't be parsed, it is reported as null
                // instead of throwing.
                var parsed = DateTime.TryParse(r.GetString(4), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var created);
                list.Add(new Person(r.GetInt64(0), r.GetString(1), r.GetInt32(2),
                    r.IsDBNull(3) ? null : r.GetString(3), parsed ? created : null));
            }
            return list;
        }
    }

    /// <summary>Create a person.</summary>
    public Person AddPerson(string name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new ArgumentException("A name is required.");
        lock (_gate)
        {
            using var cmd = Cmd("INSERT INTO people(name, created_utc) VALUES($n, $c) RETURNING id",
                ("$n", name), ("$c", FormatUtc(DateTime.UtcNow)));
            // The stored creation time is not put on the returned object. The reference count
            // starts at 0 and relation at null.
            return new Person((long)cmd.ExecuteScalar()!, name, 0, null, null);
        }
    }

    private void MigrateToV29(SqliteTransaction tx)
    {
        // SQLite's ADD COLUMN has no IF NOT EXISTS, so the column is checked first. This keeps the
        // migration safe to run twice.
        if (Scalar<long>("SELECT COUNT(*) FROM pragma_table_info('people') WHERE name='relation'", tx) == 0)
            Exec("ALTER TABLE people ADD COLUMN relation TEXT NULL;", tx);
    }

    /// <summary>Set how a person relates to the user (see <see cref="Relations"/>); a value that is not
    /// one of them throws <see cref="ArgumentException"/>. "Me" is the device owner and exactly one
    /// person can hold it: setting it clears it from whoever had it.</summary>
    public void SetRelation(long id, string? relation)
    {
        // Validation happens before taking the lock. Null passes and clears the relation.
        if (relation is not null && Relations.All.All(r => r.Item1 != relation))
            throw new ArgumentException("Unknown relation " + relation);
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            // Clearing the other holder in the same transaction keeps at most one "Me" at any
            // time.
            if (relation == "Me")
                Exec("UPDATE people SET relation=NULL WHERE relation='Me' AND id<>$id", tx, ("$id", id));
            Exec("UPDATE people SET relation=$r WHERE id=$id", tx, ("$r", relation), ("$id", id));
            tx.Commit();
        }
    }

    /// <summary>Rename a person.</summary>
    public void RenamePerson(long id, string name)
    {
        lock (_gate) Exec("UPDATE people SET name=$n WHERE id=$id", null, ("$n", name.Trim()), ("$id", id));
    }

    /// <summary>Delete a person and all their reference faces.</summary>
    public void DeletePerson(long id)
    {
        // Reference faces and rejections go by ON DELETE CASCADE, which SQLite applies only with
        // foreign keys enabled.
        lock (_gate) Exec("DELETE FROM people WHERE id=$id", null, ("$id", id));
    }

    /// <summary>Add a reference face for a person.</summary>
    /// <param name="faceId">The library detection this reference was confirmed from, if any.</param>
    public void AddPersonReference(long personId, float[] embedding, byte[]? crop, long? faceId = null)
    {
        lock (_gate) Exec(
            "INSERT INTO person_refs(person_id, embedding, crop, face_id, created_utc) VALUES($p, $e, $c, $f, $t)", null,
            ("$p", personId), ("$e", ToBlob(embedding)), ("$c", crop), ("$f", faceId),
            ("$t", FormatUtc(DateTime.UtcNow)));
    }

    /// <summary>Remove one reference face from a person.</summary>
    public void DeletePersonReference(long refId)
    {
        lock (_gate) Exec("DELETE FROM person_refs WHERE id=$id", null, ("$id", refId));
    }

    /// <summary>A person's reference faces, or everyone's when no person is given.</summary>
    public IReadOnlyList<PersonReference> GetPersonReferences(long? personId = null)
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT id, person_id, embedding, crop, face_id FROM person_refs" +
                                (personId is null ? "" : " WHERE person_id=$p") + " ORDER BY id", ("$p", personId));
            using var r = cmd.ExecuteReader();
            var list = new List<PersonReference>();
            while (r.Read())
                list.Add(new PersonReference(r.GetInt64(0), r.GetInt64(1), FromBlob((byte[])r.GetValue(2)),
                    r.IsDBNull(3) ? null : (byte[])r.GetValue(3), r.IsDBNull(4) ? null : r.GetInt64(4)));
            return list;
        }
    }

    /// <summary>The crop thumbnail for a reference face, or null.</summary>
    public byte[]? GetReferenceCrop(long refId)
    {
        lock (_gate)
            return Scalar<byte[]>("SELECT crop FROM person_refs WHERE id=$id", null, ("$id", refId));
    }

    #endregion

    #region Detections

    /// <summary>Personal-photo files that have not been scanned with <paramref name="model"/> yet.</summary>
    public IReadOnlyList<MediaFile> GetMediaNeedingFaceScan(string model)
    {
        lock (_gate)
        {
            using var cmd = Cmd(
                """
                SELECT m.id, m.root_id, m.rel_path, m.file_name, m.ext, m.kind, m.size, m.mtime_ticks, CASE WHEN m.hash_size = m.size AND m.hash_mtime = m.mtime_ticks THEN m.sha256 END, m.missing, m.hidden FROM media m JOIN roots r ON r.id = m.root_id
                LEFT JOIN media_faces_scanned s ON s.media_id = m.id AND s.model = $model AND s.size = m.size AND s.mtime_ticks = m.mtime_ticks
                WHERE r.kind = 'PersonalMedia' AND m.missing = 0 AND m.kind = 'Photo' AND s.media_id IS NULL
                ORDER BY m.id
                """, ("$model", model));
            return ReadMedia(cmd, false);
        }
    }

    /// <summary>Replace a file's detections and mark it scanned.</summary>
    public void SaveFaces(long mediaId, string model, long size, DateTime mtimeUtc,
        IReadOnlyList<(float X, float Y, float W, float H, float Score, float[] Embedding)> faces)
    {
        lock (_gate)
        {
            // If the file was removed meanwhile, nothing is stored, not even the scanned mark.
            if (!MediaExists(mediaId)) return;
            using var tx = _conn.BeginTransaction();
            // Deleting old detections gives the new ones fresh ids. With foreign keys on,
            // person_refs.face_id pointing at old rows becomes NULL and their face_rejections rows
            // are removed.
            Exec("DELETE FROM media_faces WHERE media_id=$m", tx, ("$m", mediaId));
            foreach (var f in faces)
                Exec("INSERT INTO media_faces(media_id, x, y, w, h, score, embedding) VALUES($m, $x, $y, $w, $h, $s, $e)", tx,
                    ("$m", mediaId), ("$x", f.X), ("$y", f.Y), ("$w", f.W), ("$h", f.H), ("$s", f.Score), ("$e", ToBlob(f.Embedding)));
            // The scanned row is written even when faces is empty, so files with no faces are not
            // scanned again. Size and mtime ticks must match the media row, or the file is offered
            // for scanning again.
            Exec(
                """
                INSERT INTO media_faces_scanned(media_id, model, size, mtime_ticks) VALUES($m, $model, $s, $t)
                ON CONFLICT(media_id) DO UPDATE SET model=$model, size=$s, mtime_ticks=$t
                """, tx, ("$m", mediaId), ("$model", model), ("$s", size), ("$t", mtimeUtc.Ticks));
            tx.Commit();
        }
    }

    /// <summary>Every detection (for matching and the "Unknown faces" page). Embeddings can be omitted.</summary>
    public IReadOnlyList<MediaFace> GetFaces(bool withEmbeddings = true) => QueryFaces(null, withEmbeddings);

    /// <summary>One detection by id, with its embedding — for using a face as a reference.</summary>
    public MediaFace? GetFace(long faceId) => QueryFaces(faceId).FirstOrDefault();

    // Only detections of files we have scanned and that are still present — same rule as media_quality.
    private List<MediaFace> QueryFaces(long? faceId, bool withEmbeddings = true)
    {
        lock (_gate)
        {
            using var cmd = Cmd(
                "SELECT f.id, f.media_id, f.x, f.y, f.w, f.h, f.score" + (withEmbeddings ? ", f.embedding" : "") + """

                FROM media_faces f
                JOIN media_faces_scanned s ON s.media_id = f.media_id
                JOIN media m ON m.id = f.media_id AND m.size = s.size AND m.mtime_ticks = s.mtime_ticks AND m.missing = 0 AND m.hidden = 0

                """ + (faceId is null ? "" : "WHERE f.id = $id"), ("$id", faceId));
            using var r = cmd.ExecuteReader();
            var list = new List<MediaFace>();
            while (r.Read())
                list.Add(new MediaFace(r.GetInt64(0), r.GetInt64(1), r.GetFloat(2), r.GetFloat(3), r.GetFloat(4),
                    r.GetFloat(5), r.GetFloat(6), withEmbeddings ? FromBlob((byte[])r.GetValue(7)) : Array.Empty<float>()));
            return list;
        }
    }

    /// <summary>Number of detections, and of scanned files (for status display).</summary>
    public int CountFaces()
    {
        lock (_gate) return (int)(Scalar<long?>("SELECT COUNT(*) FROM media_faces", null) ?? 0);
    }

    public int CountFaceScanned()
    {
        lock (_gate) return (int)(Scalar<long?>("SELECT COUNT(*) FROM media_faces_scanned", null) ?? 0);
    }

    #endregion

    #region Rejections

    /// <summary>Record "this isn't that person" so they are not suggested again.</summary>
    public void RejectFace(long faceId, long personId)
    {
        // The (face_id, person_id) key makes repeating a rejection a no-op.
        lock (_gate) Exec("INSERT OR IGNORE INTO face_rejections(face_id, person_id) VALUES($f, $p)", null,
            ("$f", faceId), ("$p", personId));
    }

    #endregion
}
