/*
 * Runs the installer and add-on logic against a scratch data folder. Sandbox redirects the folders
 * through environment variables and gives the installer a payload folder, then restores everything
 * when disposed. Steps records each progress report as it is made. A winget stub on PATH and a
 * local web server serve the add-on installs. Every class in the Setup collection changes
 * process-wide variables, so none of them run at once.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Prinotor.Web.Setup;

namespace Prinotor.Tests.Setup;

/// <summary>
/// Parallel runs are off for this collection, because its tests set process-wide environment
/// variables that other tests would see.
/// </summary>
[CollectionDefinition("Setup", DisableParallelization = true)]
public sealed class SetupCollection;

/// <summary>The installer's logic, run on this PC: its folders follow the local application data
/// folder (XDG_DATA_HOME here), so each test installs into a scratch folder of its own.</summary>
[Collection("Setup")]
public sealed class SetupTests
{
    [Fact]
    public void Install_copies_the_payload_and_an_update_finds_it_and_keeps_the_data()
    {
        using var temp = new TempFolder();
        using var _ = new Sandbox(temp);
        var data = temp.File("Prinotor/catalog.db", "libraries");
        Assert.False(Installer.IsInstalled);

        var steps = new List<(double Fraction, string Status)>();
        Installer.Install(new InstallChoices(true, true, false), new Steps<(double, string)>(steps), CancellationToken.None);
        // The second Install runs over the first, as an update would, and the catalog file written
        // before it must survive.
        Installer.Install(new InstallChoices(true, true, false), new Steps<(double, string)>(steps), CancellationToken.None);

        Assert.Equal("body {}", File.ReadAllText(Path.Combine(Installer.InstallFolder, "wwwroot", "app.css")));
        Assert.True(Installer.IsInstalled);
        Assert.False(Installer.RunningFromInstall);
        Assert.NotEmpty(Installer.ThisVersion);
        Assert.Equal(Installer.ThisVersion, Installer.InstalledVersion);
        Assert.Equal((1.0, "Prinotor is installed."), steps[^1]);
        Assert.Equal("libraries", File.ReadAllText(data));
        // An already-cancelled token stops Install with OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() =>
            Installer.Install(new InstallChoices(false, false, false), new Steps<(double, string)>(steps), new CancellationToken(true)));
    }

    [Fact]
    public void Uninstall_removes_the_app_and_with_remove_data_all_but_what_is_kept()
    {
        using var temp = new TempFolder();
        using var _ = new Sandbox(temp);
        var steps = new Steps<(double, string)>([]);
        Installer.Install(new InstallChoices(false, false, false), steps, CancellationToken.None);
        temp.File("Prinotor/catalog.db", "libraries");
        temp.File("Prinotor/models/faces/a.onnx", "model");
        var held = temp.File("Prinotor/.prinotor-deleted/photo.jpg", "photo");

        // Without removeData only the install folder goes, and catalog.db stays.
        Installer.Uninstall(removeData: false, steps, null);
        Assert.False(Directory.Exists(Installer.InstallFolder));
        Assert.True(File.Exists(Path.Combine(Installer.DataFolder, "catalog.db")));

        Installer.Uninstall(removeData: true, steps, [".prinotor-deleted"]);
        // With ".prinotor-deleted" kept, that folder is the only entry left in the data folder.
        Assert.Equal(new[] { Path.GetDirectoryName(held) }, Directory.GetFileSystemEntries(Installer.DataFolder));

        Installer.Uninstall(removeData: true, steps, null);
        // Without a keep list the whole data folder is removed, even though the app is already
        // gone.
        Assert.False(Directory.Exists(Installer.DataFolder));
    }

    [Fact]
    public async Task Addons_install_and_remove_through_winget_found_on_path()
    {
        using var temp = new TempFolder();
        using var _ = new Sandbox(temp);
        var stubs = Path.Combine(RepoRoot(), "stubs", "winget");
        // Putting the stub folder first on PATH makes it the first place winget is found, and
        // Sandbox restores PATH afterwards.
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Assert.Equal(Path.Combine(stubs, "winget.exe"), Extras.Winget());
        Assert.False(Addons.YtDlp.IsInstalled());

        var steps = new List<(double? Fraction, string Text)>();
        await Addons.YtDlp.InstallAsync(new Steps<(double?, string)>(steps), CancellationToken.None);
        // The 10.0 of 20.0 MB download progress is reported as fraction 0.5.
        Assert.Contains(((double?)0.5, "Downloading yt-dlp… 10.0 MB of 20.0 MB"), steps);
        Assert.Equal(((double?)1, "yt-dlp is installed."), steps[^1]);
        Assert.True(Addons.YtDlp.IsInstalled());

        Addons.MarkInstalledBySetup(Addons.YtDlp.Id);
        Addons.MarkInstalledBySetup(Addons.YtDlp.Id);
        // Marking the same add-on twice records it only once.
        Assert.Equal(new[] { Addons.YtDlp.Id }, Addons.InstalledBySetup());

        await Addons.RemoveProgramAsync(Extras.YtDlp, new Steps<(double?, string)>(steps));
        Assert.Equal(((double?)1, "yt-dlp is removed."), steps[^1]);
        Assert.False(Addons.YtDlp.IsInstalled());

        var unknown = new Extra("Nothing", "", "No.Such", "", false, () => false);
        // A package the stub doesn't know fails with the stub's message, raised as an
        // InvalidOperationException.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Extras.InstallAsync(unknown, new Steps<(double?, string)>(steps)));
        Assert.Equal("No package found matching input criteria.", error.Message);
    }

    [Fact]
    public void Advice_follows_the_pc_given_in_BRAMEDOR_PC()
    {
        using var temp = new TempFolder();
        using var _ = new Sandbox(temp);

        // BRAMEDOR_PC describes the PC as semicolon-separated key=value pairs: memory and free
        // disk in GB, a graphics card name and an admin value.
        Environment.SetEnvironmentVariable("BRAMEDOR_PC", "ram=16;gpu=NVIDIA GeForce RTX 3060;admin=1;disk=120");
        var gaming = PcInfo.Detect();
        // The processor count comes from this machine and is not taken from the variable. The
        // card's 8 GB is not in the variable either, so PcInfo supplies it.
        Assert.Equal($"16 GB memory · {Environment.ProcessorCount} processor cores · NVIDIA GeForce RTX 3060 (8 GB) · 120 GB free", gaming.Summary);
        Assert.Equal(Verdict.Recommended, Addons.Assistant.Advise(gaming).Verdict);
        Assert.Equal(Verdict.Optional, Addons.Vault.Advise(gaming).Verdict);

        // With the second card name and admin=0, the assistant drops to optional and the vault to
        // not recommended.
        Environment.SetEnvironmentVariable("BRAMEDOR_PC", "ram=16;gpu=Intel UHD Graphics;admin=0");
        var office = PcInfo.Detect();
        Assert.Equal(Verdict.Optional, Addons.Assistant.Advise(office).Verdict);
        Assert.Equal(Verdict.NotRecommended, Addons.Vault.Advise(office).Verdict);

        Environment.SetEnvironmentVariable("BRAMEDOR_PC", "ram=3;gpu=");
        var old = PcInfo.Detect();
        // An empty gpu value reads as no card. With 3 GB of memory the assistant is advised
        // against, while faces stays optional.
        Assert.Equal("no graphics card found", old.GpuText);
        Assert.Equal("Probably not worth it on this PC", Addons.Assistant.Advise(old).Label);
        Assert.Equal(Verdict.Optional, Addons.Faces.Advise(old).Verdict);
    }

    [Fact]
    public async Task Model_addons_download_from_the_address_in_PRINOTOR_SETUP_MODELS_URL()
    {
        using var temp = new TempFolder();
        using var _ = new Sandbox(temp);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        // The server answers every path with the path itself, except paths ending in merges.txt,
        // which get 404.
        server.MapGet("/{**path}", (string path) => path.EndsWith("merges.txt") ? Results.NotFound() : Results.Text(path));
        await server.StartAsync();
        Environment.SetEnvironmentVariable("PRINOTOR_SETUP_MODELS_URL", server.Urls.First() + "/");

        var steps = new List<(double? Fraction, string Text)>();
        await Addons.Faces.InstallAsync(new Steps<(double?, string)>(steps), CancellationToken.None);
        var faces = Path.Combine(Installer.DataFolder, "models", "faces");
        // The downloaded file holds its own request path, which shows where under the base address
        // the face model is fetched from.
        Assert.Equal("opencv/face_recognition_sface/resolve/main/face_recognition_sface_2021dec.onnx",
            File.ReadAllText(Path.Combine(faces, "face_recognition_sface_2021dec.onnx")));
        Assert.True(Addons.Faces.IsInstalled());
        Assert.Equal(((double?)1, "Face recognition is ready."), steps[^1]);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Addons.Search.InstallAsync(new Steps<(double?, string)>(steps), CancellationToken.None));
        // The failing file surfaces as an error that names smart search and carries the 404.
        Assert.StartsWith("Couldn't download smart search: ", error.Message);
        Assert.Contains("404", error.Message);
        var clip = Path.Combine(Installer.DataFolder, "models", "clip-vit-l14");
        // The three files fetched without error stay in the folder, yet Search still does not
        // count as installed.
        Assert.Equal(new[] { "text_model_quantized.onnx", "vision_model_quantized.onnx", "vocab.json" },
            Directory.GetFiles(clip).Select(Path.GetFileName).Order());
        Assert.False(Addons.Search.IsInstalled());
    }

    private static string RepoRoot()
    {
        // Walks up from the test's output folder to the one holding Prinotor.sln, where the winget
        // stubs live.
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Prinotor.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>Points the installer's folders into the test's folder (XDG_DATA_HOME is the local application
    /// data folder here), with a payload of a real .NET file as Prinotor.exe so it has a version; puts it all back after.</summary>
    private sealed class Sandbox : IDisposable
    {
        private static readonly string[] Names = ["XDG_DATA_HOME", "PRINOTOR_DATA", "PATH", "BRAMEDOR_PC", "PRINOTOR_SETUP_MODELS_URL"];
        /// <summary>
        /// Field initializers run before the constructor body, so all five variables are saved
        /// before any of them changes.
        /// </summary>
        private readonly Dictionary<string, string?> _saved = Names.ToDictionary(n => n, Environment.GetEnvironmentVariable);

        public Sandbox(TempFolder temp)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp.Path);
            Environment.SetEnvironmentVariable("PRINOTOR_DATA", null);
            var app = Path.Combine(temp.Path, "app");
            // Writing app.css creates the app folder that Prinotor.exe is then copied into.
            temp.File("app/wwwroot/app.css", "body {}");
            File.Copy(typeof(Installer).Assembly.Location, Path.Combine(app, "Prinotor.exe"));
            Installer.Payload = new FolderPayload(app + Path.DirectorySeparatorChar);
        }

        public void Dispose()
        {
            Installer.Payload = null;
            // Setting a variable that was unset back to null removes it again.
            foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        }
    }

    /// <summary>Keeps every report as it comes (Progress&lt;T&gt; would post them later).</summary>
    private sealed class Steps<T>(List<T> list) : IProgress<T>
    {
        /// <summary>
        /// The lock keeps reports arriving on different threads from adding to the list at the same
        /// time.
        /// </summary>
        public void Report(T value) { lock (list) list.Add(value); }
    }
}
