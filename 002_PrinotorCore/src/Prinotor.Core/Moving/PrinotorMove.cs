using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Prinotor.Core.Catalog;
using Prinotor.Core.IO;
using Microsoft.Data.Sqlite;

namespace Prinotor.Core.Moving;

/// <summary>
/// Brings everything organised on one PC to another. A <c>.chestrmove</c> file holds the catalog
/// with the settings tied to the old PC swept out and no device pairings (paired devices pair
/// again), plus a manifest describing each library. Applying is deferred to the next start and
/// leaves the old catalog on disk as <c>catalog.before-move-…db</c>.
/// </summary>
public static class PrinotorMove
{
    public const string Extension = ".chestrmove";
    public const int Format = 1;
    public const string PendingFolder = "move-pending";
    /// <summary>Set on arrival with a summary of the move.</summary>
    public const string ArrivedSetting = "move.arrived";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Settings tied to the old PC that a fresh install keeps its own values for.
    /// </summary>
    private static readonly string[] StayBehind =
    {
        "license.activation", "license.pending_since", "license.notice", "license.machine",
        "network.enabled", "vault.container", "move.arrived",
    };

    /// <summary>A staged move: its manifest and the folder on this PC chosen for each library.</summary>
    private sealed record Staged(MoveManifest Manifest, Dictionary<long, string> Paths);

    // ---- pack (old PC) ----

    /// <summary>
    /// Write a move file into <paramref name="folder"/>: the manifest (totals + a handful of sample
    /// file names per library, so the receiving PC can verify a match by probing rather than walking
    /// the disk) and a sweep-cleaned copy of the catalog.
    /// </summary>
    /// <param name="appVersion">Shown in the receiving PC's message if this build is behind the file.</param>
    /// <param name="dataFolder">
    /// The Prinotor data folder — deleted items held inside it are left out of what's carried.
    /// </param>
    public static string Export(CatalogDb catalog, string folder, string appVersion, string dataFolder,
        int samplesPerLibrary = 6)
    {
        Directory.CreateDirectory(folder);
        // Eight hex characters of a new GUID keep concurrent exports from sharing a temp folder.
        var tmp = Path.Combine(Path.GetTempPath(), "prinotor-move-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tmp);
        try
        {
            var stage = Path.Combine(tmp, "catalog.db");
            catalog.SnapshotTo(stage);

            var libraries = new List<MoveLibrary>();
            MoveCounts counts;
            int schema;
            using (var c = Open(stage))
            {
                foreach (var key in StayBehind)
                    Exec(c, "DELETE FROM settings WHERE key=$k", ("$k", key));
                Exec(c, "DELETE FROM paired_devices"); // a Prinotor pairing travels by pairing again, not by file
                // Items held in this PC's data folder stay behind with it.
                Exec(c, "DELETE FROM deleted_items WHERE substr(held_path, 1, length($p)) = $p",
                    ("$p", Path.GetFullPath(dataFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar));

                using (var cmd = Cmd(c, "SELECT id, kind, path, label FROM roots ORDER BY id"))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        libraries.Add(new MoveLibrary(r.GetInt64(0), r.GetValue(1).ToString() ?? "", r.GetString(3),
                            r.GetString(2), 0, Array.Empty<string>()));

                // After the sweep, so the recorded totals are the archive's actual contents.
                libraries = libraries.Select(l =>
                {
                    // SQLite returns COUNT as a 64-bit integer, so it is unboxed as long before
                    // narrowing.
                    var files = (int)(long)Scalar(c, "SELECT COUNT(*) FROM media WHERE root_id=$r AND missing=0",
                                   ("$r", l.Id))!;
                    var samples = new List<string>();
                    // a random handful, so the samples spread over the whole library
                    using (var cmd = Cmd(c,
                        "SELECT rel_path FROM media WHERE root_id=$r AND missing=0 ORDER BY random() LIMIT $n",
                        ("$r", l.Id), ("$n", samplesPerLibrary)))
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) samples.Add(r.GetString(0));
                    return l with { Files = files, Samples = samples };
                }).ToList();

                counts = new(
                    Count(c, "SELECT COUNT(*) FROM media WHERE missing=0"),
                    Count(c, "SELECT COUNT(*) FROM people"),
                    Count(c, "SELECT COUNT(*) FROM tags"),
                    Count(c, "SELECT COUNT(*) FROM collections"),
                    Count(c, "SELECT COUNT(*) FROM playlists"),
                    Count(c, "SELECT COUNT(*) FROM profiles"),
                    Count(c, "SELECT COUNT(*) FROM media_notes"));
                // A catalog with no schema_version row reads as schema 0.
                schema = int.Parse(Scalar(c, "SELECT value FROM meta WHERE key='schema_version'")?.ToString() ?? "0",
                    System.Globalization.CultureInfo.InvariantCulture);
                Exec(c, "VACUUM"); // compact the swept catalog before it is packed
            }

            // Releases any pooled handles before the staged file is hashed, packed and then
            // deleted with the temp folder.
            SqliteConnection.ClearAllPools();
            var manifest = new MoveManifest(Format, appVersion, schema, DateTime.UtcNow, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                SafeCopy.HashFile(stage), new FileInfo(stage).Length, counts, libraries);

            // Never overwrite an earlier move made in the same minute.
            var path = Path.Combine(folder, $"Prinotor move {DateTime.Now:yyyy-MM-dd HHmm}{Extension}");
            // The first clash gets " (2)", then " (3)", and so on, until a free name turns up.
            for (var n = 2; File.Exists(path); n++)
                path = Path.Combine(folder, $"Prinotor move {DateTime.Now:yyyy-MM-dd HHmm} ({n}){Extension}");
            // Writes under a .part name and renames when done, so an interrupted export never
            // leaves a half-written file under the final name.
            var part = path + ".part";
            using (var zip = ZipFile.Open(part, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(stage, "catalog.db", CompressionLevel.Optimal);
                // Declared after the archive, so it is disposed first and the manifest is flushed
                // before the archive closes.
                using var w = new System.IO.StreamWriter(zip.CreateEntry("manifest.json").Open());
                w.Write(JsonSerializer.Serialize(manifest, Json));
            }
            File.Move(part, path);
            return path;
        }
        finally
        {
            // A leftover temp folder is not worth failing the export over.
            try { Directory.Delete(tmp, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    // ---- read (new PC) ----

    public static MoveManifest Read(string movePath, int schemaVersionHere)
    {
        try
        {
            using var zip = ZipFile.OpenRead(movePath);
            using var s = (zip.GetEntry("manifest.json")
                           ?? throw new InvalidDataException("missing manifest")).Open();
            var m = JsonSerializer.Deserialize<MoveManifest>(s)
                    ?? throw new InvalidDataException("empty manifest");
            if (zip.GetEntry("catalog.db") is null) throw new InvalidDataException("missing catalog");
            // This throws InvalidOperationException, which the catch below does not take, so the
            // "update first" message reaches the caller unchanged. Older formats and schemas are
            // accepted.
            if (m.Format > Format || m.SchemaVersion > schemaVersionHere)
                throw new InvalidOperationException($"This move file was made by a newer Prinotor ({m.AppVersion}). Update Prinotor on this PC first, then try again.");
            return m;
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException or IOException)
        {
            throw new InvalidOperationException("That isn't a Prinotor move file, or it's damaged. Make a new one on the old PC (Settings › Move to a new PC).", ex);
        }
    }

    /// <summary>
    /// Find, for each library in the manifest, a folder on THIS PC whose samples are present.
    /// Candidates come from the old path itself (verbatim, then with the user profile mapped), then
    /// every given drive with the old path's body grafted on; a candidate wins only with at least
    /// half the samples found (or, for an empty root, with the folder existing at all).
    /// </summary>
    public static IReadOnlyList<MoveMatch> Locate(MoveManifest manifest, string userProfileHere,
        IEnumerable<string> driveRoots, Func<string, bool>? fileExists = null)
    {
        // Injectable so matching can be exercised without a real disk.
        var exists = fileExists ?? File.Exists;
        var drives = driveRoots.ToList();
        return manifest.Libraries.Select(lib =>
        {
            foreach (var candidate in Candidates(lib.Path, manifest.UserProfile, userProfileHere, drives))
            {
                var found = lib.Samples.Count(s => exists(Path.Combine(candidate, s)));
                // Six samples need at least three found; a library with no samples matches on the
                // folder existing, since there is nothing to probe.
                if (lib.Samples.Count == 0 ? Directory.Exists(candidate) : found * 2 >= lib.Samples.Count && found > 0)
                    return new MoveMatch(lib, candidate, found);
            }
            return new MoveMatch(lib, null, 0);
        }).ToList();
    }

    /// <summary>
    /// Counts how many of a library's samples are present in a folder, for example one picked by
    /// hand rather than found by Locate.
    /// </summary>
    public static int SamplesIn(MoveLibrary lib, string folder, Func<string, bool>? fileExists = null)
    {
        var exists = fileExists ?? File.Exists;
        return lib.Samples.Count(s => exists(Path.Combine(folder, s)));
    }

    internal static IEnumerable<string> Candidates(string oldPath, string oldProfile, string newProfile,
        IReadOnlyList<string> drives)
    {
        // Case-insensitive, so a candidate that maps to the same folder is probed only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var old = oldPath.TrimEnd(Path.DirectorySeparatorChar);
        if (seen.Add(old)) yield return old;
        var profile = oldProfile.TrimEnd(Path.DirectorySeparatorChar);
        if (profile.Length > 0 && (old.Equals(profile, StringComparison.OrdinalIgnoreCase)
                                   || old.StartsWith(profile + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
        {
            var p = newProfile.TrimEnd(Path.DirectorySeparatorChar);
            // Keeps everything after the old profile. For example, C:\Users\old\Pictures with the
            // new profile D:\Users\new becomes D:\Users\new\Pictures.
            var mapped = p + old[profile.Length..];
            if (seen.Add(mapped)) yield return mapped;
        }
        if (old.Length >= 2 && old[1] == ':')
            foreach (var drive in drives)
            {
                // Grafts the old path, minus its drive, onto each drive. For example, C:\Photos
                // with drive E:\ becomes E:\Photos. Paths without a drive letter get no drive
                // candidates.
                var onDrive = drive.TrimEnd('\\') + old[2..];
                if (seen.Add(onDrive)) yield return onDrive;
            }
    }

    // ---- stage + apply ----

    /// <summary>
    /// Unpack the move's catalog into the data folder's staging area, check it against the
    /// manifest's checksum, and record the chosen folder for each library next to it.
    /// </summary>
    public static void Stage(string movePath, string dataFolder, MoveManifest manifest,
        IReadOnlyDictionary<long, string> paths)
    {
        // A move staged earlier and not yet applied is replaced by this one.
        var stage = Path.Combine(dataFolder, PendingFolder);
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        Directory.CreateDirectory(stage);
        using (var zip = ZipFile.OpenRead(movePath))
            zip.GetEntry("catalog.db")!.ExtractToFile(Path.Combine(stage, "catalog.db"));
        // On a mismatch the stage is removed, so the next start finds nothing to apply.
        if (SafeCopy.HashFile(Path.Combine(stage, "catalog.db")) != manifest.CatalogSha256)
        {
            Directory.Delete(stage, true);
            throw new InvalidOperationException("The move file is damaged (its catalog doesn't match its checksum). Make a new one on the old PC.");
        }
        // Written last. ApplyPending needs both this and the catalog, so a stage cut short before
        // this point is ignored.
        File.WriteAllText(Path.Combine(stage, "move.json"),
            JsonSerializer.Serialize(new Staged(manifest, paths.ToDictionary(p => p.Key, p => p.Value)), Json));
    }

    /// <summary>
    /// If a move is staged, fold it in: the previous catalog is moved aside under a timestamped
    /// name, the staged one takes its place and its roots are repointed to the chosen folders.
    /// Returns a status line, or null when nothing was staged.
    /// </summary>
    public static string? ApplyPending(string dataFolder, string catalogPath)
    {
        var stage = Path.Combine(dataFolder, PendingFolder);
        var incoming = Path.Combine(stage, "catalog.db");
        var metaPath = Path.Combine(stage, "move.json");
        if (!File.Exists(incoming) || !File.Exists(metaPath)) return null;
        // CatalogSha256 is checked at staging, not here. Only the file's presence is checked at
        // this point.
        var staged = JsonSerializer.Deserialize<Staged>(File.ReadAllText(metaPath))!;
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // Stamped to the second, so earlier moves' kept catalogs are not overwritten.
        var keep = Path.Combine(Path.GetDirectoryName(catalogPath)!, "catalog.before-move-" + stamp + ".db");

        // The previous catalog's files as they are moved aside, so a failed fold-in can put them back.
        var movedOld = new List<(string From, string To)>();
        try
        {
            // The database and its wal/shm move aside rather than being overwritten.
            foreach (var suffix in new[] { "", "-wal", "-shm" })
                if (File.Exists(catalogPath + suffix))
                {
                    File.Move(catalogPath + suffix, keep + suffix);
                    movedOld.Add((catalogPath + suffix, keep + suffix));
                }
            File.Copy(incoming, catalogPath);

            using (var c = Open(catalogPath))
            {
                // Repoint each matched library and the deleted items under it; when only the drive
                // letter changed, paths anywhere on the old drive follow too.
                foreach (var (id, newPath) in staged.Paths)
                {
                    var lib = staged.Manifest.Libraries.FirstOrDefault(l => l.Id == id);
                    // A chosen folder whose id has no library in the manifest is skipped.
                    if (lib is null) continue;
                    Exec(c, "UPDATE roots SET path=$p WHERE id=$id", ("$p", newPath), ("$id", id));
                    RemapPrefix(c, lib.Path.TrimEnd(Path.DirectorySeparatorChar), newPath.TrimEnd(Path.DirectorySeparatorChar));
                    // Only when the two paths differ in drive letter alone: C:\Pics to E:\Pics
                    // also remaps everything else under C: to E:.
                    if (lib.Path.Length >= 2 && newPath.Length >= 2
                        && lib.Path[1] == ':' && newPath[1] == ':'
                        && !lib.Path[..2].Equals(newPath[..2], StringComparison.OrdinalIgnoreCase)
                        && lib.Path[2..].TrimEnd('\\').Equals(newPath[2..].TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        RemapPrefix(c, lib.Path[..2], newPath[..2]);
                }
                var deviceJson = JsonSerializer.Serialize(new
                {
                    at = DateTime.UtcNow, from = staged.Manifest.CreatedUtc, libraries = staged.Manifest.Libraries.Count,
                    found = staged.Paths.Count, files = staged.Manifest.Counts.Files,
                    keptAs = Path.GetFileName(keep),
                });
                // Upserts, so a second arrival replaces the earlier summary.
                Exec(c, "INSERT INTO settings(key, value) VALUES($k, $v) ON CONFLICT(key) DO UPDATE SET value=$v",
                    ("$k", ArrivedSetting), ("$v", deviceJson));
            }

            // Opens here are unpooled. Clearing the pools drops any handle held elsewhere on the
            // old file.
            SqliteConnection.ClearAllPools(); // the next open must see the catalog put in place here
            Directory.Delete(stage, true);
            return $"Move to a new PC: brought in the catalog from {staged.Manifest.CreatedUtc.ToLocalTime():yyyy-MM-dd} ({staged.Manifest.Counts.Files} files, {staged.Paths.Count} of {staged.Manifest.Libraries.Count} libraries found){(movedOld.Count > 0 ? "; the previous catalog is kept as " + Path.GetFileName(keep) : "")}.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException
                                   or System.Text.Json.JsonException)
        {
            // The fold-in didn't complete — put the previous catalog back rather than leave a
            // catalog belonging to neither the old PC nor the new one.
            SqliteConnection.ClearAllPools();
            try
            {
                // The incoming copy is deleted only when a previous catalog was moved aside to
                // restore. With no previous catalog, the copy stays in place.
                if (File.Exists(catalogPath) && movedOld.Count > 0)
                    File.Delete(catalogPath);
                foreach (var (original, backup) in movedOld)
                    if (File.Exists(backup) && !File.Exists(original)) File.Move(backup, original);
            }
            catch (IOException) { }
            // The staged folder is left in place on failure, so the next start tries the move
            // again.
            return $"Move to a new PC: couldn't bring the catalog in ({ex.Message}); Prinotor carries on with its previous catalog.";
        }
    }

    private static void RemapPrefix(SqliteConnection c, string from, string to)
    {
        // Matches the prefix exactly or followed by a separator, so remapping D:\Photos leaves
        // D:\Photos2 alone. With a bare drive such as C:, every path beginning C:\ is caught.
        foreach (var col in new[] { "original_path", "held_path" })
            Exec(c, $"UPDATE deleted_items SET {col} = $to || substr({col}, length($from) + 1) " +
                    $"WHERE {col} = $from OR substr({col}, 1, length($from) + 1) = $from || '{Path.DirectorySeparatorChar}'",
                ("$to", to), ("$from", from));
    }

    // ---- helpers ----

    private static SqliteConnection Open(string path)
    {
        // Unpooled, so disposing the connection releases the file at once, before it is hashed,
        // moved or deleted.
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        c.Open();
        return c;
    }

    private static SqliteCommand Cmd(SqliteConnection c, string sql, params (string Name, object? Value)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd;
    }

    private static void Exec(SqliteConnection c, string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = Cmd(c, sql, args);
        cmd.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection c, string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = Cmd(c, sql, args);
        return cmd.ExecuteScalar();
    }

    private static int Count(SqliteConnection c, string sql)
    {
        // A missing table raises SqliteException, which is counted as zero. COUNT returns a long,
        // unboxed before narrowing.
        try { return (int)(long)Scalar(c, sql)!; }
        catch (SqliteException) { return 0; } // a schema without that table counts as empty, not an error
    }
}
