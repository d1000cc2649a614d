using System.Data.Common;
using System.Globalization;
using System.Text;
using Prinotor.Core.Model;
using Microsoft.Data.Sqlite;

namespace Prinotor.Core.Catalog;

/// <summary>SQLite-backed catalog: roots, scanned media, playlists.</summary>
public sealed partial class CatalogDb : IDisposable
{
    /// <summary>Move a library within the same drive — SQL-level re-root, no indexed rows touched. Only the owner relocates
    /// libraries.</summary>
    public void UpdateRootPath(long rootId, string newPath)
    {
        Profiles.ViewerScope.OwnerOnly("change libraries");
        lock (_gate) Exec("UPDATE roots SET path=$p WHERE id=$id", null, ("$p", newPath), ("$id", rootId));
    }

    public void RenameRoot(long rootId, string label) { Profiles.ViewerScope.OwnerOnly("change libraries"); lock (_gate) Exec("UPDATE roots SET label=$l WHERE id=$id", null, ("$l", label), ("$id", rootId)); }
    public void RemoveRoot(long rootId) { Profiles.ViewerScope.OwnerOnly("change libraries"); lock (_gate) Exec("DELETE FROM roots WHERE id=$id", null, ("$id", rootId)); }

    public void RemoveMedia(IEnumerable<long> mediaIds)
    {
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            foreach (var id in mediaIds) Exec("DELETE FROM media WHERE id=$id", tx, ("$id", id));
            tx.Commit();
        }
    }

    /// <summary>Stamp a root's scan time.</summary>
    public void MarkRootScanned(long rootId, DateTime utc)
    {
        lock (_gate) Exec("UPDATE roots SET last_scan_utc=$t WHERE id=$id", null, ("$t", FormatUtc(utc)), ("$id", rootId));
    }

    /// <summary>Per-root (count, size-bytes, missing-count) for the sidebar breakdown.</summary>
    public IReadOnlyDictionary<long, (int Count, long Bytes, int Missing)> GetRootStats()
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT root_id, COUNT(*), COALESCE(SUM(size),0), SUM(missing) FROM media GROUP BY root_id", []);
            using var rd = cmd.ExecuteReader();
            var d = new Dictionary<long, (int, long, int)>();
            while (rd.Read()) d[rd.GetInt64(0)] = (rd.GetInt32(1), rd.GetInt64(2), rd.GetInt32(3));
            return d;
        }
    }

    /// <summary>Photo/Video counts per root, shaping its sidebar meta line.</summary>
    public IReadOnlyDictionary<long, IReadOnlyDictionary<MediaKind, int>> GetRootKindCounts()
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT root_id, kind, COUNT(*) FROM media WHERE missing=0 GROUP BY root_id, kind", []);
            using var rd = cmd.ExecuteReader();
            var d = new Dictionary<long, Dictionary<MediaKind, int>>();
            while (rd.Read())
            {
                if (Enum.TryParse<MediaKind>(rd.GetString(1), out var kind))
                    (d.TryGetValue(rd.GetInt64(0), out var c) ? c : d[rd.GetInt64(0)] = new())[kind] = rd.GetInt32(2);
            }
            return d.ToDictionary(kv => kv.Key, kv => (IReadOnlyDictionary<MediaKind, int>)kv.Value);
        }
    }

    /// <summary>Bytes per root and kind, of the files still there.</summary>
    public IReadOnlyDictionary<(long RootId, MediaKind Kind), long> GetRootKindBytes()
    {
        lock (_gate)
        {
            using var cmd = Cmd("SELECT root_id, kind, COALESCE(SUM(size),0) FROM media WHERE missing=0 GROUP BY root_id, kind", []);
            using var rd = cmd.ExecuteReader();
            var d = new Dictionary<(long, MediaKind), long>();
            while (rd.Read())
            {
                if (Enum.TryParse<MediaKind>(rd.GetString(1), out var kind))
                    d[(rd.GetInt64(0), kind)] = rd.GetInt64(2);
            }
            return d;
        }
    }

    public void UpsertScanned(long rootId, long scanId, IReadOnlyCollection<ScannedFile> files)
    {
        if (files.Count == 0) return;
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            using var cmd = Cmd("""
                INSERT INTO media(root_id, rel_path, file_name, ext, kind, size, mtime_ticks, missing, last_seen_scan)
                VALUES($root, $rel, $name, $ext, $kind, $size, $mtime, 0, $scan)
                ON CONFLICT(root_id, rel_path) DO UPDATE SET
                    rel_path = excluded.rel_path,
                    file_name = excluded.file_name,
                    ext = excluded.ext,
                    kind = excluded.kind,
                    size = excluded.size,
                    mtime_ticks = excluded.mtime_ticks,
                    missing = 0,
                    last_seen_scan = excluded.last_seen_scan
                """, []);
            cmd.Transaction = tx;
            var pRoot = cmd.Parameters.Add("$root", SqliteType.Integer);
            var pRel = cmd.Parameters.Add("$rel", SqliteType.Text);
            var pName = cmd.Parameters.Add("$name", SqliteType.Text);
            var pExt = cmd.Parameters.Add("$ext", SqliteType.Text);
            var pKind = cmd.Parameters.Add("$kind", SqliteType.Text);
            var pSize = cmd.Parameters.Add("$size", SqliteType.Integer);
            var pMtime = cmd.Parameters.Add("$mtime", SqliteType.Integer);
            var pScan = cmd.Parameters.Add("$scan", SqliteType.Integer);
            pRoot.Value = rootId;
            pScan.Value = scanId;
            foreach (var f in files)
            {
                pRel.Value = f.RelativePath;
                pName.Value = f.FileName;
                pExt.Value = f.Extension.ToLowerInvariant();
                pKind.Value = f.Kind.ToString();
                pSize.Value = f.Size;
                pMtime.Value = f.ModifiedUtc.Ticks;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>Live (non-missing) media count under a root — the "how many were indexed" grade and a sanity stamp.</summary>
    public long CountMedia(long rootId)
    {
        lock (_gate) return Scalar<long?>("SELECT COUNT(*) FROM media WHERE root_id=$r AND missing=0", null, ("$r", rootId)) ?? 0;
    }

    /// <summary>Reset "last seen" for every row under <paramref name="folder"/> to <paramref name="scanId"/> — the whole
    /// subtree is accounted for (indexed, or completing the final sweep). Done <i>before</i> <see cref="MarkUnseenMissing"/>
    /// so the folder subject in a deep rescan can never look half-missing. Empty <paramref name="folder"/> = the whole root.</summary>
    public void KeepUnder(long rootId, long scanId, string folder)
    {
        lock (_gate)
        {
            if (folder.Length == 0)
            {
                Exec("UPDATE media SET last_seen_scan=$s WHERE root_id=$r", null, ("$r", rootId), ("$s", scanId));
                return;
            }
            Exec("UPDATE media SET last_seen_scan=$s WHERE root_id=$r AND substr(rel_path, 1, length($p)) = $p COLLATE NOCASE",
                null, ("$r", rootId), ("$s", scanId), ("$p", folder.TrimEnd(Path.DirectorySeparatorChar) + Sep));
        }
    }

    /// <summary>How much of a root the just-finished scan didn't touch, plus its live total — so a scan that would flag
    /// most of the library missing (e.g. a mis-typed path) can be recognised before it does.</summary>
    public (long Unseen, long Total) CountUnseen(long rootId, long scanId)
    {
        lock (_gate) return (
            Scalar<long?>("SELECT COUNT(*) FROM media WHERE root_id=$r AND last_seen_scan<>$s AND missing=0", null, ("$r", rootId), ("$s", scanId)) ?? 0,
            Scalar<long?>("SELECT COUNT(*) FROM media WHERE root_id=$r AND missing=0", null, ("$r", rootId)) ?? 0);
    }

    /// <summary>After a scan completes: flag rows not seen in this scan as missing (keep them — no thumbnails lost).</summary>
    public int MarkUnseenMissing(long rootId, long scanId)
    {
        lock (_gate) return Exec("UPDATE media SET missing=1 WHERE root_id=$r AND last_seen_scan<>$s AND missing=0", null, ("$r", rootId), ("$s", scanId));
    }

    public IReadOnlyList<MediaFile> QueryMedia(MediaQuery q)
    {
        var sql = new StringBuilder(
            "SELECT m.id, m.root_id, m.rel_path, m.file_name, m.ext, m.kind, m.size, m.mtime_ticks, " +
            "CASE WHEN m.hash_size = m.size AND m.hash_mtime = m.mtime_ticks THEN m.sha256 END, m.missing, m.hidden " +
            "FROM media m JOIN roots r ON r.id = m.root_id WHERE 1=1");
        var ps = new List<(string, object)>();
        if (q.Library is { } lib) { sql.Append(" AND r.kind=$lib"); ps.Add(("$lib", lib.ToString())); }
        if (q.RootId is { } rid) { sql.Append(" AND m.root_id=$rid"); ps.Add(("$rid", rid)); }
        if (q.Kind is { } k) { sql.Append(" AND m.kind=$kind"); ps.Add(("$kind", k.ToString())); }
        if (!q.IncludeMissing) sql.Append(" AND m.missing=0");
        if (!string.IsNullOrWhiteSpace(q.Search))
        {
            sql.Append(" AND m.rel_path LIKE $q ESCAPE '\\'");
            ps.Add(("$q", "%" + EscapeLike(q.Search.Trim()) + "%"));
        }
        if (q.Year is { } yr)
        {
            sql.Append(" AND m.mtime_ticks >= $y0 AND m.mtime_ticks < $y1");
            ps.Add(("$y0", new DateTime(yr, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks));
            ps.Add(("$y1", new DateTime(yr + 1, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks));
        }
        sql.Append(q.NewestFirst ? " ORDER BY m.mtime_ticks DESC, m.id" : " ORDER BY m.rel_path, m.id");

        lock (_gate)
        {
            using var cmd = Cmd(sql.ToString(), [.. ps]);
            return ReadMedia(cmd); // the ONE viewer choke point: kid filter + hidden, applied in the reader everything uses
        }
    }

    public IReadOnlyList<int> GetYears(LibraryKind library)
    {
        lock (_gate)
        {
            using var cmd = Cmd(
                "SELECT DISTINCT m.mtime_ticks FROM media m JOIN roots r ON r.id=m.root_id WHERE r.kind=$k",
                [("$k", library.ToString())]);
            using var rd = cmd.ExecuteReader();
            var years = new SortedSet<int>(Comparer<int>.Create((a, b) => b.CompareTo(a)));
            while (rd.Read()) years.Add(new DateTime(rd.GetInt64(0), DateTimeKind.Utc).Year);
            return years.ToList();
        }
    }

    public MediaFile? GetMedia(long id)
    {
        lock (_gate)
        {
            using var cmd = Cmd(
                "SELECT m.id, m.root_id, m.rel_path, m.file_name, m.ext, m.kind, m.size, m.mtime_ticks, " +
                "CASE WHEN m.hash_size = m.size AND m.hash_mtime = m.mtime_ticks THEN m.sha256 END, m.missing, m.hidden " +
                "FROM media m WHERE m.id=$id", [("$id", id)]);
            return ReadMedia(cmd).FirstOrDefault();
        }
    }

    /// <summary>Many rows in one query — duplicate-group expansion and the detail strip's multi-selection review.</summary>
    public IReadOnlyList<MediaFile> GetMediaByIds(IReadOnlyCollection<long> ids)
    {
        if (ids.Count == 0) return [];
        var result = new List<MediaFile>();
        lock (_gate)
        {
            foreach (var chunk in ids.Distinct().Chunk(500)) // SQLITE_MAX_VARIABLE_NUMBER headroom
            {
                using var cmd = Cmd($"SELECT {MediaColumns} FROM media m WHERE m.id IN ({string.Join(',', chunk)})", []);
                result.AddRange(ReadMedia(cmd));
            }
        }
        return result;
    }

    /// <summary>Exact-duplicate candidates: live rows of the library sharing a byte size with at least one other live
    /// row. Never cached — it's a <b>current</b> view by construction: a deletion on disk re-prunes the root and this
    /// shrinks to the keepers (a kept group of one is not a dupe), so the groups section and its "N perso" badge can
    /// never show a phantom group for files that no longer exist.</summary>
    public IReadOnlyList<MediaFile> GetSizeCollisionCandidates(LibraryKind library)
    {
        lock (_gate)
        {
            using var cmd = Cmd(
                "SELECT m.id, m.root_id, m.rel_path, m.file_name, m.ext, m.kind, m.size, m.mtime_ticks, " +
                "CASE WHEN m.hash_size = m.size AND m.hash_mtime = m.mtime_ticks THEN m.sha256 END, m.missing, m.hidden " +
                "FROM media m JOIN roots r ON r.id = m.root_id " +
                "WHERE r.kind = $k AND m.missing = 0 AND m.size > 0 AND m.size IN (" +
                "    SELECT m2.size FROM media m2 JOIN roots r2 ON r2.id = m2.root_id " +
                "    WHERE r2.kind = $k AND m2.missing = 0 AND m2.size > 0 " +
                "    GROUP BY m2.size HAVING COUNT(*) > 1) " +
                "ORDER BY m.size DESC, m.id", [("$k", library.ToString())]);
            return ReadMedia(cmd);
        }
    }

    /// <summary>Persist a file's content hash, stamped with the DISK's size+mtime — reads use it only while those
    /// still match, so the next scan's mtime change silently invalidates it.</summary>
    public void SetHash(long mediaId, string sha256, long size, DateTime modifiedUtc)
    {
        lock (_gate) Exec("UPDATE media SET sha256=$h, hash_size=$s, hash_mtime=$m WHERE id=$id", null,
            ("$h", sha256), ("$s", size), ("$m", modifiedUtc.Ticks), ("$id", mediaId));
    }

    // ---------- playlists ----------

    public IReadOnlyList<Playlist> GetPlaylists()
    {
        lock (_gate)
        {
            using var cmd = Cmd(
                "SELECT p.id, p.name, p.created_utc, (SELECT COUNT(*) FROM playlist_items i WHERE i.playlist_id = p.id) " +
                "FROM playlists p ORDER BY p.name COLLATE NOCASE", []);
            using var rd = cmd.ExecuteReader();
            var list = new List<Playlist>();
            while (rd.Read())
                list.Add(new Playlist(rd.GetInt64(0), rd.GetString(1), ParseUtc(rd.GetString(2)), rd.GetInt32(3)));
            return list;
        }
    }

    public Playlist CreatePlaylist(string name)
    {
        Profiles.ViewerScope.DenyKids("change playlists");
        name = RequireName(name);
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            using var cmd = Cmd("INSERT INTO playlists(name, created_utc) VALUES($n, $c) RETURNING id", [("$n", name), ("$c", FormatUtc(now))]);
            return new Playlist((long)cmd.ExecuteScalar()!, name, now, 0);
        }
    }

    public void RenamePlaylist(long playlistId, string name)
    {
        Profiles.ViewerScope.DenyKids("change playlists");
        name = RequireName(name);
        lock (_gate) Exec("UPDATE playlists SET name=$n WHERE id=$id", null, ("$n", name), ("$id", playlistId));
    }

    public void DeletePlaylist(long playlistId)
    {
        Profiles.ViewerScope.DenyKids("change playlists");
        lock (_gate) Exec("DELETE FROM playlists WHERE id=$id", null, ("$id", playlistId));
    }

    public IReadOnlyList<PlaylistEntry> GetPlaylistEntries(long playlistId)
    {
        lock (_gate)
        {
            using var cmd = Cmd(
                "SELECT i.id, i.playlist_id, i.position, m.id, m.root_id, m.rel_path, m.file_name, m.ext, m.kind, m.size, m.mtime_ticks, " +
                "CASE WHEN m.hash_size = m.size AND m.hash_mtime = m.mtime_ticks THEN m.sha256 END, m.missing, m.hidden " +
                "FROM playlist_items i JOIN media m ON m.id = i.media_id " +
                "WHERE i.playlist_id = $p ORDER BY i.position, i.id", [("$p", playlistId)]);
            using var rd = cmd.ExecuteReader();
            var list = new List<PlaylistEntry>();
            while (rd.Read())
            {
                var media = ReadMediaRow(rd, 3);
                if (media.IsHidden || (Profiles.ViewerScope.Filter is { } viewer && !viewer.Allows(media))) continue;
                list.Add(new PlaylistEntry(rd.GetInt64(0), rd.GetInt64(1), rd.GetInt32(2), media));
            }
            return list;
        }
    }

    public void AddToPlaylist(long playlistId, IEnumerable<long> mediaIds)
    {
        Profiles.ViewerScope.DenyKids("change playlists");
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            // Appended in order; the next free position continues after the current max (gaps vanish on next reorder).
            var next = Scalar<long?>("SELECT MAX(position) FROM playlist_items WHERE playlist_id=$p", tx, ("$p", playlistId)) ?? -1L;
            foreach (var id in mediaIds)
            {
                // Playlists are music-only and the Music section only lists Audio: a photo/video is valid on any
                // folder, so without this gate dragging one into a playlist created an entry the section can't show.
                if (Scalar<long?>(
                        "SELECT 1 FROM media m JOIN roots r ON r.id = m.root_id " +
                        "WHERE m.id=$m AND r.kind='Music' AND m.kind='Audio'", tx, ("$m", id)) is null)
                    throw new InvalidOperationException("Only music tracks can be added to playlists.");
                Exec("INSERT INTO playlist_items(playlist_id, media_id, position) VALUES($p, $m, $pos)",
                    tx, ("$p", playlistId), ("$m", id), ("$pos", ++next));
            }
            tx.Commit();
        }
    }

    public void RemoveFromPlaylist(long playlistId, IEnumerable<long> entryIds)
    {
        Profiles.ViewerScope.DenyKids("change playlists");
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            foreach (var id in entryIds) Exec("DELETE FROM playlist_items WHERE id=$e AND playlist_id=$p", tx, ("$e", id), ("$p", playlistId));
            Renumber(playlistId, tx, null);
            tx.Commit();
        }
    }

    /// <summary>Rewrite the playlist's post-drag order as contiguous positions. <paramref name="orderedEntryIds"/> is the
    /// view's current item order.</summary>
    public void ReorderPlaylist(long playlistId, IReadOnlyList<long> orderedEntryIds)
    {
        Profiles.ViewerScope.DenyKids("change playlists");
        lock (_gate)
        {
            using var tx = _conn.BeginTransaction();
            Renumber(playlistId, tx, preferredOrder: orderedEntryIds);
            tx.Commit();
        }
    }

    private void Renumber(long playlistId, SqliteTransaction tx, IReadOnlyList<long>? preferredOrder)
    {
        var ids = new List<long>();
        using (var cmd = Cmd("SELECT id FROM playlist_items WHERE playlist_id=$p ORDER BY position, id", [("$p", playlistId)]))
        {
            cmd.Transaction = tx;
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) ids.Add(rd.GetInt64(0));
        }
        if (preferredOrder is not null)
        {
            var existing = ids.ToHashSet();
            var head = preferredOrder.Where(existing.Contains).Distinct().ToList();
            var headSet = head.ToHashSet();
            ids = [.. head, .. ids.Where(i => !headSet.Contains(i))]; // resilient to a stale view
        }
        for (var i = 0; i < ids.Count; i++)
            Exec("UPDATE playlist_items SET position=$pos WHERE id=$e", tx, ("$pos", i), ("$e", ids[i]));
    }

    // ---------- helpers ----------

    private static string RequireName(string name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new ArgumentException("Playlist name is required.");
        return name;
    }
    private static string EscapeLike(string s) => s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    private static string FormatUtc(DateTime utc) => utc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    private static DateTime ParseUtc(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();

    /// <summary>The viewer choke point: every media row the UI can see passes here. Hidden rows are dropped unless
    /// <paramref name="includeHidden"/> is set, and when a viewer filter is active only rows it allows are kept.</summary>
    private static List<MediaFile> ReadMedia(SqliteCommand cmd, bool includeHidden = false)
    {
        var viewer = Profiles.ViewerScope.Filter;
        using var rd = cmd.ExecuteReader();
        var list = new List<MediaFile>();
        while (rd.Read())
        {
            var m = ReadMediaRow(rd, 0);
            if ((includeHidden || !m.IsHidden) && (viewer is null || viewer.Allows(m)))
                list.Add(m);
        }
        return list;
    }
}
