using System.Diagnostics;
using System.Text.Json;
using Prinotor.Core.Catalog;
using Prinotor.Core.Moving;

namespace Prinotor.Web.Services;

/// <summary>What a move brought in, as the first start after it wrote it (setting <c>move.arrived</c>).</summary>
public sealed record MoveArrived(DateTime At, DateTime From, int Libraries, int Found, int Files, string? KeptAs);

/// <summary>
/// Moving Prinotor to another PC for the Move page: saves a move file on the old PC; on the new one reads it,
/// looks for its libraries, stages it and restarts, so the next start brings it in.
/// </summary>
public sealed class PcMoveService(CatalogDb catalog, AppDataPaths paths, FileLog log, IHostApplicationLifetime lifetime)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Where the move file is saved unless the owner picks another folder.</summary>
    public static string SuggestedFolder() => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    /// <summary>How many of the library's sample files are in <paramref name="folder"/>.</summary>
    public static int SamplesIn(MoveLibrary library, string folder) => PrinotorMove.SamplesIn(library, folder);

    /// <summary>Saves a move file into the folder; returns its path.</summary>
    public string Export(string folder)
    {
        var path = PrinotorMove.Export(catalog, folder, AppGuide.Version, paths.DataFolder);
        log.Info("Move to a new PC: move file saved.");
        return path;
    }

    /// <summary>Copies an uploaded move file into the data folder's temp folder; returns where it is.</summary>
    public async Task<string> ReceiveAsync(Stream stream)
    {
        Directory.CreateDirectory(paths.TempFolder);
        var path = Path.Combine(paths.TempFolder, "incoming" + PrinotorMove.Extension);
        await using (var file = File.Create(path))
            await stream.CopyToAsync(file);
        return path;
    }

    public MoveManifest Read(string file) => PrinotorMove.Read(file, CatalogDb.SchemaVersion);

    /// <summary>The libraries and files this PC's Prinotor has now, which a move replaces.</summary>
    public (int Libraries, int Files) Here() =>
        (catalog.GetRoots().Count, catalog.GetRootStats().Values.Sum(s => s.Count - s.Missing));

    /// <summary>Where each of the move's libraries is on this PC: the old path, the old path under this user's
    /// folder, or the old path on another drive.</summary>
    public IReadOnlyList<MoveMatch> Locate(MoveManifest manifest) =>
        PrinotorMove.Locate(manifest, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.RootDirectory.FullName));

    /// <summary>Stages the move with the chosen folders and restarts Prinotor, whose next start brings it in.</summary>
    public void BringIn(string file, MoveManifest manifest, IReadOnlyDictionary<long, string> where)
    {
        PrinotorMove.Stage(file, paths.DataFolder, manifest, where);
        Restart();
    }

    /// <summary>The summary of a move brought in at the last start, until the owner dismisses it.</summary>
    public MoveArrived? Arrived => catalog.GetSetting(PrinotorMove.ArrivedSetting) is { } json
        ? JsonSerializer.Deserialize<MoveArrived>(json, Json) : null;

    public void DismissArrived() => catalog.SetSetting(PrinotorMove.ArrivedSetting, null);

    /// <summary>Starts this program again (as <see cref="PrivateCopy"/> starts its copy), waiting for the port
    /// this one frees, and stops this one. The page comes back by itself.</summary>
    private void Restart()
    {
        AppRestart.StartAgain();
        log.Info("Move to a new PC: restarting to bring the move in.");
        lifetime.StopApplication();
    }
}
