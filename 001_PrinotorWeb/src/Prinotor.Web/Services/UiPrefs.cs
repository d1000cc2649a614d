using System.Text.Json;
using Prinotor.Core.Catalog;
using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>
/// View settings, stored in the catalog per profile: each profile keeps its own copy,
/// so one person's settings don't follow another.
/// </summary>
public sealed class UiPrefs(CatalogDb catalog, FileLog log)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public T Load<T>(string key, T fallback = default!)
    {
        try
        {
            var raw = catalog.GetSetting(Key(key));
            // A missing or empty setting, or a stored JSON null, yields the fallback.
            return raw is { Length: > 0 } ? JsonSerializer.Deserialize<T>(raw, Json) ?? fallback : fallback;
        }
        catch (JsonException e)
        {
            // Bad JSON is logged and the fallback used. The stored value stays until the next Save
            // overwrites it.
            log.Info("Ignoring saved view settings '" + key + "': " + e.Message);
            return fallback;
        }
    }

    public void Save<T>(string key, T value)
    {
        // Save failures are logged, not thrown, so a view change never breaks the page.
        try { catalog.SetSetting(Key(key), JsonSerializer.Serialize(value, Json)); }
        catch (Exception e) when (e is NotSupportedException or Microsoft.Data.Sqlite.SqliteException)
        { log.Error(e, "Saving view settings"); }
    }

    public void Forget(string key) => catalog.SetSetting(Key(key), null);

    /// <summary>Profile 0 keeps the original key, so a single-profile library is untouched.</summary>
    private static string Key(string key)
    {
        var id = ViewerScope.ProfileKey;
        // Profile 3 with key "grid" stores under "ui.p3.grid"; profile 0 stores under "ui.grid".
        return id == 0 ? "ui." + key : $"ui.p{id}.{key}";
    }
}
