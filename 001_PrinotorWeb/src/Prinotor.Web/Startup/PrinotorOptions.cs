namespace Prinotor.Web.Services;

/// <summary>The <c>Prinotor</c> section of the settings (appsettings.json, environment <c>Prinotor__…</c>, command line).</summary>
public sealed class PrinotorOptions
{
    /// <summary>The loopback port the app serves on.</summary>
    public int Port { get; set; } = 5280;

    /// <summary>Wait for a previous process to free the port (a restart) instead of raising it.</summary>
    public bool WaitForPort { get; set; }

    /// <summary>Open the app when it starts (false: just serve).</summary>
    public bool OpenBrowser { get; set; } = true;

    /// <summary>Open it in a window of its own rather than a browser tab, where the PC can.</summary>
    public bool AppWindow { get; set; } = true;

    public bool PromptGuard { get; set; } = true;

    /// <summary>Where the catalog, logs and caches live; empty: PRINOTOR_DATA, else the per-user default.</summary>
    public string? DataFolder { get; set; }

    /// <summary>Where downloaded models and tools live, when not in the data folder.</summary>
    public string? SharedFolder { get; set; }

    /// <summary>The port a TV fetches cast media from.</summary>
    public int CastPort { get; set; } = 5281;

    /// <summary>yt-dlp's path, when it isn't found by itself.</summary>
    public string? YtDlpPath { get; set; }

    /// <summary>OpenAI's and Anthropic's addresses, when not their own (a stand-in on this machine).</summary>
    public string? OpenAiEndpoint { get; set; }
    public string? AnthropicEndpoint { get; set; }

    public PrivateOptions? Private { get; set; }

    /// <summary>A private copy of Prinotor, started by the regular one over a mounted vault.</summary>
    public sealed class PrivateOptions
    {
        public bool Enabled { get; set; }
        public string? VaultPath { get; set; }
        /// <summary>The vault's other disks, joined with '|'.</summary>
        public string? ExtraVaultPaths { get; set; }
        public string? Key { get; set; }
        public int ParentPid { get; set; }
        public string? HomeUrl { get; set; }
    }
}

/// <summary>The folders this install uses, resolved once at start.</summary>
public sealed class AppDataPaths
{
    public required string DataFolder { get; init; }
    public required string SharedFolder { get; init; }
    public string CatalogPath => Path.Combine(DataFolder, "catalog.db");
    public string LogFolder => Path.Combine(DataFolder, "logs");
    public string TempFolder => Path.Combine(DataFolder, "temp");
    public string DownloadTempFolder => Path.Combine(DataFolder, "downloads-temp");
    public string ModelsFolder => Path.Combine(SharedFolder, "models");
    public string ToolsFolder => Path.Combine(SharedFolder, "tools");

    /// <summary>The settings' folder first, else the core's (PRINOTOR_DATA, else the per-user folder).</summary>
    public static AppDataPaths Resolve(PrinotorOptions options)
    {
        string data = string.IsNullOrWhiteSpace(options.DataFolder)
            ? Prinotor.Core.AppPaths.DataFolder : Path.GetFullPath(options.DataFolder);
        string shared = string.IsNullOrWhiteSpace(options.SharedFolder) ? data : Path.GetFullPath(options.SharedFolder);
        Directory.CreateDirectory(data);
        return new AppDataPaths { DataFolder = data, SharedFolder = shared };
    }
}
