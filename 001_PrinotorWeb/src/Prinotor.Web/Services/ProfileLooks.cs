using System.Collections.Concurrent;
using Prinotor.Core.Catalog;
using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>
/// Each profile's picture: an icon and a gradient, both from fixed lists.
/// Stored as "icon|gradient-id" in one small setting; parts that don't match the lists are ignored.
/// </summary>
public sealed class ProfileLooks
{
    private CatalogDb _db;
    private readonly ConcurrentDictionary<long, ProfileLook> _cache;

    public ProfileLooks(CatalogDb catalog)
    {
        _db = catalog;
        _cache = new ConcurrentDictionary<long, ProfileLook>();
    }

    public event Action? Changed;

    /// <summary>
    /// Cached per profile, so a setting changed without going through Set or Forget is not seen
    /// here. GetOrAdd may run Parse more than once under contention, which is harmless because
    /// Parse has no side effects.
    /// </summary>
    public ProfileLook Of(long profileId) => _cache.GetOrAdd(profileId, id => Parse(_db.GetSetting(Key(id))));

    /// <summary>The gradient style for a look, or null when it has none.</summary>
    public static string? Background(ProfileLook look)
    {
        var c = Colors.FirstOrDefault(c => c.Id == look.Color);
        // With no matching id, FirstOrDefault gives the default tuple, whose Id is null. That is
        // the "no gradient" case.
        return c.Id is null ? null : $"background: linear-gradient(135deg, {c.From}, {c.To})";
    }

    public void Set(long profileId, ProfileLook look)
    {
        // The owner may change any profile's picture; anyone else only their own.
        if (ViewerScope.Role != ProfileRole.Owner && ViewerScope.ProfileKey != profileId)
            throw new UnauthorizedAccessException("Only the owner can change someone else's picture.");

        // Values outside the lists are dropped to null rather than rejected.
        var icon = look.Icon is not null && Icons.Contains(look.Icon) ? look.Icon : null;
        var color = look.Color is not null && Colors.Any(c => c.Id == look.Color) ? look.Color : null;

        // The write runs under AsOwner, so the check above is what limits who reaches it.
        using (ViewerScope.AsOwner())
            _db.SetSetting(Key(profileId), icon is null && color is null ? null : icon + "|" + color);
        // Caches the cleaned values, so Of returns what Parse would read back.
        _cache[profileId] = new ProfileLook(icon, color);
        Changed?.Invoke();
    }

    public void Forget(long profileId)
    {
        using (ViewerScope.AsOwner()) _db.SetSetting(Key(profileId), null);
        // The next Of reads the setting again and gets Default.
        _cache.TryRemove(profileId, out _);
    }

    private static string Key(long id) => $"profiles.look.{id}";

    internal static ProfileLook Parse(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return ProfileLook.Default;
        var parts = stored.Split('|');
        // An empty first part means no icon, so "|mint" gives (null, "mint"). Parts after the
        // second are ignored.
        var icon = parts[0] is { Length: > 0 } i && Icons.Contains(i) ? i : null;
        var color = parts.Length > 1 && Colors.Any(c => c.Id == parts[1]) ? parts[1] : null;
        return new ProfileLook(icon, color);
    }

    /// <summary>
    /// The icons a profile can choose from. A closed list rather than free text, so what gets
    /// stored and echoed back is always one of these.
    /// </summary>
    public static readonly string[] Icons =
    [
        "🦊", "🐼", "🐨", "🦁", "🐯", "🐸", "🐵", "🐧", "🦉", "🐙",
        "🦄", "🐲", "🦖", "🐢", "🐬", "🐳", "🐱", "🐶", "🐰", "🐻",
        "🐝", "🦋", "🐞", "🦕", "🚀", "⚽", "🏀", "🎮", "🎨", "🎸",
        "🎧", "📚", "🌈", "⭐", "🌻", "🌙", "🍕", "🍩", "🔥", "💎",
        "👑", "🎈", "🧩", "🛹", "🎬", "📷", "🌊", "🍀",
    ];

    /// <summary>
    /// The gradients a profile can choose from: id, label, start colour and end colour.
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Label, string From, string To)> Colors =
    [
        ("violet", "Violet", "#8b5cf6", "#ec4899"),
        ("sunset", "Sunset", "#f97316", "#ec4899"),
        ("mint", "Mint", "#22c55e", "#0ea5e9"),
        ("ocean", "Ocean", "#0ea5e9", "#6366f1"),
        ("gold", "Gold", "#f59e0b", "#ef4444"),
        ("berry", "Berry", "#db2777", "#7c3aed"),
        ("lime", "Lime", "#84cc16", "#14b8a6"),
        ("slate", "Slate", "#64748b", "#334155"),
    ];
}

public sealed record ProfileLook(string? Icon, string? Color)
{
    public static ProfileLook Default { get; } = new(null, null);
}
