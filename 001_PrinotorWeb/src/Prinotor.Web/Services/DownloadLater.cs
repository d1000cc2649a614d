/*
 * Keeps a queue of links to fetch later, stored as one JSON setting in the catalog and reloaded on
 * every read or edit rather than cached. Each edit loads, changes and saves the list under one
 * lock, then raises Changed outside it. DownloadNow takes the chosen links out of the queue and
 * hands them to the download service, one batch per folder.
 */
using System.Text.Json;
using Prinotor.Core.Catalog;
using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>A link queued to be downloaded later, optionally into a named folder.</summary>
public sealed record LaterLink(string Id, string Url, string? Folder, DateTime AddedUtc);

/// <summary>
/// The "not now" list. Queued links persist as a setting and are handed to the downloader
/// when asked to, grouped by folder.
/// </summary>
public sealed class DownloadLater
{
    public const string SettingKey = "downloads.later";

    private readonly CatalogDb _catalog;
    private readonly DownloadService _downloads;
    private readonly object _gate = new();

    public DownloadLater(CatalogDb catalog, DownloadService downloads) { _catalog = catalog; _downloads = downloads; }

    public event Action? Changed;

    public IReadOnlyList<LaterLink> Items { get { lock (_gate) return Load(); } }

    public int Add(IEnumerable<Uri> links, string? folder)
    {
        ViewerScope.DenyKids("download from the web");
        int added;
        lock (_gate)
        {
            var list = Load();
            var known = list.Select(l => l.Url).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var clean = string.IsNullOrWhiteSpace(folder) ? null : folder.Trim();
            var fresh = links.Select(u => u.ToString()).Where(known.Add)
                .Select(u => new LaterLink(Guid.NewGuid().ToString("N")[..12], u, clean, DateTime.UtcNow)).ToList();
            added = fresh.Count;
            // Nothing new means no save and no Changed event.
            if (added == 0) return 0;
            list.AddRange(fresh);
            Save(list);
        }
        Changed?.Invoke();
        return added;
    }

    public void Remove(string id) => Change(list => list.RemoveAll(l => l.Id == id));

    public void Clear() => Change(list => list.Clear());

    /// <summary>Start the listed downloads now (all of them when no ids are given).</summary>
    public int DownloadNow(IReadOnlyCollection<string>? ids = null)
    {
        ViewerScope.DenyKids("download from the web");
        var picked = new List<LaterLink>();
        Change(list =>
        {
            picked = list.Where(l => ids == null || ids.Contains(l.Id)).ToList();
            // The picked links leave the queue in the same locked edit that selects them, before
            // any download is started.
            list.RemoveAll(picked.Contains);
        });
        // Links without a folder are grouped under the empty key, and that empty string is passed
        // on as the folder.
        foreach (var group in picked.GroupBy(l => l.Folder ?? "")) // same folder, same batch
        {
            // URLs that no longer parse as absolute are skipped, yet still counted in the returned
            // total.
            var uris = group.Select(l => Uri.TryCreate(l.Url, UriKind.Absolute, out var u) ? u : null)
                .OfType<Uri>().ToList();
            if (uris.Count > 0) _downloads.Add(uris, null, group.Key);
        }
        return picked.Count;
    }

    private void Change(Action<List<LaterLink>> edit)
    {
        lock (_gate)
        {
            var list = Load();
            edit(list);
            Save(list);
        }
        Changed?.Invoke();
    }

    private List<LaterLink> Load()
    {
        var json = _catalog.GetSetting(SettingKey);
        if (string.IsNullOrWhiteSpace(json)) return new();
        // Malformed JSON reads as an empty queue, and the next save replaces it.
        try { return JsonSerializer.Deserialize<List<LaterLink>>(json) ?? new(); }
        catch (JsonException) { return new(); }
    }

    private void Save(List<LaterLink> list) =>
        _catalog.SetSetting(SettingKey, list.Count == 0 ? null : JsonSerializer.Serialize(list));
}
