namespace Prinotor.Core;

/// <summary>
/// Where Prinotor keeps its own data. The catalog database and the logs live
/// in a local per-user folder rather than on a network path, so they never
/// touch the owner's share and stay usable whether or not the network is
/// reachable.
/// </summary>
public static class AppPaths
{
    /// <summary>Folder under %LocalAppData%. Overridable via PRINOTOR_DATA.</summary>
    public const string FolderName = "Prinotor";

    // The tool's name before it was renamed. An existing data folder under
    // this name is still used when no folder under the new name exists.
    public const string OldFolderName = "WindowsMediaManager";

    public static string DataFolder { get; } = ResolveDataFolder();

    public static string CatalogPath => Path.Combine(DataFolder, "catalog.db");
    public static string LogFolder => Path.Combine(DataFolder, "logs");

    /// <summary>
    /// Where a fresh install keeps its data: the new name, unless the old one's
    /// folder is all that exists. Kept apart from ResolveDataFolder so it can
    /// be called without an environment variable or a user profile.
    /// </summary>
    public static string DefaultFolder(string localAppData)
    {
        var current = Path.Combine(localAppData, FolderName);
        var previous = Path.Combine(localAppData, OldFolderName);
        return Directory.Exists(current) || !Directory.Exists(previous) ? current : previous;
    }

    private static string ResolveDataFolder()
    {
        // PRINOTOR_DATA, when set, replaces the default folder under
        // %LocalAppData%.
        var overridePath = Environment.GetEnvironmentVariable("PRINOTOR_DATA");

        var chosen = string.IsNullOrWhiteSpace(overridePath)
            ? DefaultFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
            : Path.GetFullPath(overridePath);

        Directory.CreateDirectory(chosen);
        return chosen;
    }
}
