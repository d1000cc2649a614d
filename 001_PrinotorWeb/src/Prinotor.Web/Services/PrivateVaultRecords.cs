using System.Collections.Concurrent;
using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

/// <summary>Why the Private vault cannot be shown or unlocked right now.</summary>
/// <param name="ExtraVaults">The other configured personal vaults, by name, with
/// whether each one is mounted right now.</param>
public sealed record VaultStatus(
    bool PolicyEnabled,
    bool UserAllowed,
    bool Mounted,
    string VaultPath,
    string Message,
    IReadOnlyList<(string Name, bool Mounted)>? ExtraVaults = null)
{
    /// <summary>
    /// All three must hold. Status fills the Message with the first check that fails.
    /// </summary>
    public bool CanUnlock => PolicyEnabled && UserAllowed && Mounted;
}

/// <summary>Files as the client is allowed to see them: ids instead of paths.</summary>
public sealed record PrivateEntry(
    int Id,
    string Name,
    bool IsFolder,
    MediaKind? Kind,
    long Size);

/// <summary>
/// A browsing session held in process memory: the ids handed out for relative paths
/// and the thumbnails already rendered, both wiped when the session is locked.
/// </summary>
public sealed class PrivateSession
{
    private int _nextId;
    private readonly ConcurrentDictionary<int, string> _paths = new();
    private readonly ConcurrentDictionary<int, byte[]> _thumbs = new();

    internal PrivateSession(string token, string vaultRoot)
    {
        Token = token;
        VaultRoot = vaultRoot;
        Touch();
    }

    public string Token { get; }

    internal string VaultRoot { get; }

    public DateTime LastUsedUtc { get; private set; }

    public bool IsLocked { get; private set; }

    internal void Touch()
    {
        LastUsedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// The same relative path always maps back to its existing id, so listing a folder again gives
    /// the same ids. The lookup is a linear scan over the session's ids.
    /// </summary>
    internal int Register(string relativePath)
    {
        foreach (var (id, path) in _paths)
        {
            if (path == relativePath) return id;
        }
        // Interlocked keeps ids unique across concurrent listings. The first id handed out is 1.
        var next = Interlocked.Increment(ref _nextId);
        _paths[next] = relativePath;
        return next;
    }

    internal string? RelativePathOf(int id) => _paths.GetValueOrDefault(id);

    internal byte[]? CachedThumb(int id) => _thumbs.GetValueOrDefault(id);

    internal void CacheThumb(int id, byte[] bytes)
    {
        // The cache stops growing at 2000 entries. After that, new thumbnails are rendered but not
        // kept, and nothing already cached is evicted.
        if (_thumbs.Count < 2000) _thumbs[id] = bytes;
    }

    internal void Wipe()
    {
        // Setting IsLocked lets anyone still holding this object see that it is dead, even after
        // the maps are cleared.
        IsLocked = true;
        _paths.Clear();
        _thumbs.Clear();
    }
}
