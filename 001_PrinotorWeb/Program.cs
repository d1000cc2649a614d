using System.IO;
using Prinotor.Core.Backup;
using Prinotor.Core.Catalog;
using Prinotor.Core.Editing;
using Prinotor.Core.Moving;
using Prinotor.Web.Components;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Modules;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Http.Features;
using Prinotor.Web.Setup;

#if WINDOWS
if (args.Any(a => a.Equals("--install", StringComparison.OrdinalIgnoreCase)
              || a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
{
    SetupWindow.Run(args);
    return;
}
#endif

if (args.Length == 2 && args[0] == "--export-help")
{
    HelpExport.Write(args[1]);
    return;
}

// Pin the working directory to the install folder, whatever launched the process.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();  // component library resources in every publish shape

var options = builder.Configuration.GetSection("Prinotor").Get<PrinotorOptions>() ?? new PrinotorOptions();
PromptGuard.Enabled = options.PromptGuard;
var isTesting = builder.Environment.IsEnvironment("Testing");
var url = $"http://localhost:{options.Port}/";

// Private mode is read before anything else is set up.
var privateOptions = options.Private;
var isPrivate = privateOptions is { Enabled: true };

// A previous process may still hold the port; wait (briefly) for it to free if asked to,
// and if it stays taken, raise what's there instead of starting a second copy.
// Private mode raises nothing.
if (!isTesting && options.WaitForPort)
{
    for (var i = 0; i < 60 && !PortIsFree(options.Port); i++) Thread.Sleep(500);
}
if (!isTesting && !PortIsFree(options.Port))
{
    if (options.OpenBrowser && !isPrivate) AppWindow.Open(url, options.AppWindow);
    return;
}
builder.WebHost.ConfigureKestrel(k =>
{
    if (!isTesting && !isPrivate && k.ApplicationServices.GetRequiredService<HomeWifiService>().ActiveAtStart)
    {
        k.ListenAnyIP(options.Port); // an activated home Wi-Fi is a local network by declaration
        return;
    }

    k.Listen(System.Net.IPAddress.Loopback, options.Port);
    k.Listen(System.Net.IPAddress.IPv6Loopback, options.Port);
});

builder.Configuration["AllowedHosts"] = "*";

var paths = AppDataPaths.Resolve(options);
builder.Services.AddSingleton(options);
builder.Services.AddSingleton(paths);

// File logging before anything can fail.
var fileLog = new FileLog(paths.LogFolder);
builder.Services.AddSingleton(fileLog);
builder.Logging.AddProvider(new FileLoggerProvider(fileLog));

if (!isPrivate && !isTesting)
{
    var moved = PrinotorMove.ApplyPending(paths.DataFolder, paths.CatalogPath);
    if (moved is not null) fileLog.Info(moved);
}
builder.Services.AddSingleton<CatalogDb>(_ => new CatalogDb(paths.CatalogPath));

// Singleton rather than scoped: the watchdog lives outside any circuit.
var privateMode = new PrivateMode(options, paths);
builder.Services.AddSingleton(privateMode);

// HostOptions defaults a failed BackgroundService to StopHost, which would take the whole
// process down for one broken background subsystem. Ignore logs it and leaves the UI serving.
builder.Services.Configure<HostOptions>(o => o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore);
builder.Services.AddHostedService<PrivateModeWatchdog>();

// A private copy has no policy of its own; the regular one reads it from the registry.
if (isPrivate) builder.Services.AddSingleton<IPrivatePolicySource, NoPrivatePolicy>();
else if (OperatingSystem.IsWindows()) builder.Services.AddSingleton<IPrivatePolicySource, RegistryPrivatePolicySource>();
else builder.Services.AddSingleton<IPrivatePolicySource, ConfigPrivatePolicySource>(); // no registry: the Prinotor:PrivatePolicy settings
builder.Services.AddSingleton<RootRegistry>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<RootRegistry>());

builder.Services.AddSingleton<JobService>();
builder.Services.AddSingleton<Ffmpeg>();
builder.Services.AddSingleton(sp => new ImageService(
    sp.GetRequiredService<Ffmpeg>(), sp.GetRequiredService<FileLog>(),
    isPrivate ? null : Path.Combine(paths.DataFolder, "thumbs")));
builder.Services.AddSingleton<SessionToken>();

builder.Services.AddSingleton<CatalogDbAccessor>();
builder.Services.AddScoped<PlayerState>();
builder.Services.AddScoped<ViewerState>();
builder.Services.AddScoped<InfoPanelState>();
builder.Services.AddScoped<AskContext>();
builder.Services.AddScoped<TourState>();
builder.Services.AddSingleton<ChatHistory>();  // the conversation outlives the panel's circuits
builder.Services.AddScoped<PrinotorSession>();
builder.Services.AddScoped<VaultHandoff>();
builder.Services.AddSingleton<DuplicateResults>(); // outlives the Tools circuit, like ChatHistory
builder.Services.AddSingleton<ToolsState>();
builder.Services.AddSingleton<ICloudCaptions, NoCloudCaptions>();
builder.Services.AddSingleton<ISmartSearch, NoSmartSearch>();
builder.Services.AddSingleton<PhotoEditor>();
builder.Services.AddScoped<EditorState>();
builder.Services.AddSingleton<IPeople, NoPeople>();
builder.Services.AddSingleton<FavoriteService>();
builder.Services.AddSingleton<AnnotationService>();
builder.Services.AddSingleton<SceneService>();
builder.Services.AddSingleton<ProgressService>();
builder.Services.AddSingleton<TagService>();
builder.Services.AddSingleton<RecentlyDeleted>();
if (!isTesting) builder.Services.AddHostedService(sp => sp.GetRequiredService<RecentlyDeleted>());
builder.Services.AddSingleton<DeleteService>();
builder.Services.AddSingleton<HiddenService>();
builder.Services.AddSingleton<DownloadTickets>();
builder.Services.AddScoped<Downloader>();
builder.Services.AddSingleton<CleanupService>();
builder.Services.AddSingleton<WatchLaterService>();  // before MoveService: its disk-loss hook subscribes here
builder.Services.AddSingleton<MoveService>();
builder.Services.AddSingleton<CollectionService>();
builder.Services.AddSingleton<UiPrefs>();            // before anything reading hide/columns by name
builder.Services.AddHttpContextAccessor();           // to read the profile cookie from the markup
builder.Services.AddSingleton<ProfileLooks>();
builder.Services.AddSingleton<ProfileService>();     // after FavoriteService + UiPrefs (it snapshots them)
builder.Services.AddScoped<ProfileSession>();
builder.Services.AddSingleton<HomeWifiService>();    // after UiPrefs, before the first listener is created
builder.Services.AddScoped<ICastSession, NoCast>();
builder.Services.AddSingleton<ICastDevicesSeen, NoCastDevicesSeen>();
builder.Services.AddSingleton<FirewallRules>();
builder.Services.AddSingleton<MediaFinderService>();
builder.Services.AddSingleton<AskFacts>();
builder.Services.AddSingleton<DirectAnswers>();
builder.Services.AddSingleton<IAskPrinotor, GuideHelp>(); // Premium swaps this in by registering after (last wins)
builder.Services.AddSingleton<MediaInfoService>();
if (!isTesting) builder.Services.AddHostedService(sp => sp.GetRequiredService<MediaInfoService>());
builder.Services.AddSingleton<MediaProbe>();           // after MediaInfoService: it backfills on a slow tick
builder.Services.AddSingleton<FileMetaService>();
builder.Services.AddSingleton<HistoryService>();
builder.Services.AddSingleton<IPlaces, NoPlaces>();    // Premium swaps in Prinotor.Local's reader
builder.Services.AddSingleton<DocumentIndexer>();      // one scan worker feeds IDocumentIndex
builder.Services.AddHostedService(sp => sp.GetRequiredService<DocumentIndexer>());
builder.Services.AddSingleton<StreamDownloader>();
builder.Services.AddSingleton<DownloadService>();
builder.Services.AddSingleton<DownloadLater>();

// Backup: the disk identity and the engine that checks it before every write.
// Pretend disks come from configuration.
TestDisks.Configure(TestDisks.Parse(builder.Configuration["Prinotor:TestDisks"]));
if (TestDisks.Any) fileLog.Info("Backup: pretend disks are on (Prinotor:TestDisks).");
builder.Services.AddSingleton<IDiskIdentity, WmiDiskIdentity>();
builder.Services.AddSingleton<BackupEngine>();
builder.Services.AddSingleton<MultiDiskBackup>(sp => new MultiDiskBackup(
    sp.GetRequiredService<CatalogDb>(), sp.GetRequiredService<IDiskIdentity>(),
    sp.GetRequiredService<BackupEngine>()));

// The memory guard and the drive labels drives are named by.
builder.Services.AddSingleton<MemorySafety>();
builder.Services.AddSingleton<DriveNames>();

builder.Services.AddSingleton<BackupStandIn>();

builder.Services.AddSingleton<UploadInbox>();
builder.Services.AddSingleton<PrivateVaultService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<PrivateVaultService>());
builder.Services.AddSingleton<PrivateCopy>();
builder.Services.AddSingleton<LibraryWatcher>();
if (!isTesting) builder.Services.AddHostedService(sp => sp.GetRequiredService<LibraryWatcher>());
builder.Services.AddSingleton<DriveWatchdog>();
if (!isTesting && !isPrivate) builder.Services.AddHostedService(sp => sp.GetRequiredService<DriveWatchdog>());
builder.Services.AddSingleton<AppActivity>();
builder.Services.AddScoped<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler, ActivityCircuitHandler>();
builder.Services.AddSingleton<BestShots>();
builder.Services.AddSingleton<MemoriesService>();
builder.Services.AddSingleton<PcMoveService>();
builder.Services.AddSingleton<MovieLookup>();
builder.Services.AddSingleton<MusicLookup>();
builder.Services.AddSingleton<IAlbumIdeas, NoAlbumIdeas>(); // Premium swaps in a CC-driven inventor
builder.Services.AddSingleton<BackgroundHelper>();
builder.Services.AddSingleton<Notices>();
builder.Services.AddSingleton<LicenseService>();
if (!isTesting) builder.Services.AddHostedService(sp => sp.GetRequiredService<LicenseService>());
builder.Services.AddScoped<PremiumState>();
builder.Services.AddScoped<NoticesPanelState>();
if (!isTesting && !isPrivate) builder.Services.AddHostedService(sp => sp.GetRequiredService<BackgroundHelper>());
builder.Services.AddSingleton<Prinotor.Web.Services.Diagnostics>();
if (!isTesting) builder.Services.AddHostedService(sp => sp.GetRequiredService<Prinotor.Web.Services.Diagnostics>());

// Modules last - after the core's registrations they may request - but on the same builder.
var moduleContext = new ModuleContext(builder.Configuration, isTesting, isPrivate);
var modules = ModuleLoader.Load(AppContext.BaseDirectory, fileLog);
var moduleSlots = new ModuleSlots();
foreach (var module in modules) module.ConfigureServices(builder.Services, moduleContext, moduleSlots);
builder.Services.AddSingleton(moduleSlots);

builder.Services.AddRazorComponents().AddInteractiveServerComponents(o =>
{
    o.DetailedErrors = true; // keep true even in Production until diagnostics settle
    // Keep disconnected circuits longer, so a phone that drops off for a while can resume.
    o.DisconnectedCircuitRetentionPeriod = TimeSpan.FromMinutes(30);
    o.DisconnectedCircuitMaxRetained = 20;
}).AddHubOptions(o =>
{
    // Longer than the defaults (30 s / 15 s): a backgrounded phone stops answering for a while,
    // and a connection that hasn't answered within two minutes is dead, not slow.
    o.ClientTimeoutInterval = TimeSpan.FromMinutes(2);
    o.HandshakeTimeout = TimeSpan.FromSeconds(60);
});

// Unhandled and unobserved exceptions land in the log folder; there is no console to watch.
AppDomain.CurrentDomain.UnhandledException += (_, e) =>
    fileLog.Error(e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()),
        "Prinotor stopped unexpectedly");
TaskScheduler.UnobservedTaskException += (_, e) =>
{
    fileLog.Error(e.Exception, "Background task");
    e.SetObserved();
};

var app = builder.Build();
// Deleted items drop out of the thumbnail cache.
app.Services.GetRequiredService<DeleteService>().Deleted
    += app.Services.GetRequiredService<ImageService>().Forget;
// Outside private mode the log learns where the vaults are, read when a line is written.
if (!isPrivate)
{
    fileLog.PrivateLocation = () => app.Services.GetRequiredService<IPrivatePolicySource>().Read().VaultPath;
    fileLog.PrivateLocations = () => app.Services.GetRequiredService<IPrivatePolicySource>().Read().AllVaultPaths;
}
var catalog = app.Services.GetRequiredService<CatalogDb>();
app.Services.GetRequiredService<Notices>(); // observes the engine's disk changes for the Notices inbox
catalog.MarkInterruptedRuns();       // runs the previous process left unfinished
privateMode.SeedLibraries(catalog);  // a fresh catalog starts with this PC's watched + drive list
privateMode.HideDataFolder();

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error", createScopeForErrors: true);
}

app.UseAppActivity();  // outermost middleware
app.UseHomeWifiGuard();  // before private mode
app.UsePrivateModeGuard();
app.UseLocalOnlyGuards();
app.UseProfiles();        // cookie -> scope, BEFORE anything renders or reads a stream
app.UseAntiforgery();
app.MapStaticAssets();

app.MapProfileEndpoints();
app.MapHomeWifiEndpoints();

app.MapDownloadEndpoints();
app.MapMediaEndpoints();
app.MapPrivateEndpoints();
app.MapMediaFinderEndpoints();
app.MapUploadEndpoints();
app.MapRecentlyDeletedEndpoints();

foreach (var module in modules) module.Configure(app, moduleContext);
app.MapRazorComponents<Prinotor.Web.Components.App>()
    .AddInteractiveServerRenderMode();

// Open the app window once the server has started.
if (!isTesting && options.OpenBrowser)
{
    app.Lifetime.ApplicationStarted.Register(() => AppWindow.Open(url, options.AppWindow));
}

static bool PortIsFree(int port)
{
    try
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
        probe.Start();
        probe.Stop();
        return true;
    }
    catch (System.Net.Sockets.SocketException) { return false; }
}

fileLog.Info($"Started on {url} (data: {paths.DataFolder})");
app.Run();
