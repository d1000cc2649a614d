using System.Net;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Prinotor.Premium.Cast;

/// <summary>
/// The plain-HTTP listener a TV reaches a casting link through, on its own port.
/// </summary>
/// <remarks>
/// Its own Kestrel rather than a port on the main server: TVs won't trust a
/// localhost certificate, and the main listener is HTTPS-only. It binds the
/// addresses casting is asked for and starts with the first cast, so a user
/// who never casts never opens a socket. The TLS boundary on the main port is untouched.
/// </remarks>
public sealed class CastServer : IAsyncDisposable
{
    /// <summary>
    /// This serializes every start and stop, so a rebuild and an idle stop never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WebApplication? _app;
    private HashSet<IPAddress> _bound = new();
    private System.Threading.Timer? _idleCheck;

    public CastServer(PrinotorOptions options, IServiceProvider services, CastLinks links, FileLog log) =>
        (this.options, this.services, this.links, this.log) = (options, services, links, log);

    private PrinotorOptions options;
    private IServiceProvider services;
    private CastLinks links;
    private FileLog log;

    /// <summary>The TV port (from <c>PrinotorOptions.CastPort</c>).</summary>
    public int Port => options.CastPort;

    /// <summary>Why the listener couldn't start (the port is taken), or null once it's listening. The UI shows it.</summary>
    public string? Problem { get; private set; }

    public bool IsRunning => _app is not null;

    /// <summary>
    /// Brings the cast listener up bound to <paramref name="local"/> as well as
    /// every address it already listens on.
    /// </summary>
    public async Task<bool> EnsureListeningAsync(IPAddress local)
    {
        await _gate.WaitAsync();
        try
        {
            if (_app is not null && _bound.Contains(local))
            {
                return true;
            }

            // Keep what's already bound and add the new network.
            var want = new HashSet<IPAddress>(_bound) { local };
            await StopCoreAsync();

            // Empty Args keep the main process's command line out of this host's configuration.
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                Args = Array.Empty<string>(),
                ContentRootPath = AppContext.BaseDirectory,
                EnvironmentName = Environments.Production,
            });
            builder.Logging.ClearProviders();  // console output nobody sees
            builder.WebHost.ConfigureKestrel(k => { foreach (var address in want) k.Listen(address, Port); k.AddServerHeader = false; });

            var app = builder.Build();
            // This is terminal: every request goes to HandleAsync, which does its own path parsing
            // without routing.
            app.Run(ctx => CastEndpoints.HandleAsync(ctx, services));

            try
            {
                // By this point StopCoreAsync has cleared _bound, so a failed start leaves nothing
                // listening, not even addresses that were bound before.
                await app.StartAsync();
            }
            catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or InvalidOperationException)
            {
                await app.DisposeAsync();
                Problem = $"Prinotor couldn't open port {Port} for the TV (is another program using it?).";
                log.Error(ex, $"Cast listener on port {Port}");
                return false;
            }

            _app = app;
            _bound = want;
            Problem = null;
            // A sweep for casting that ended without a stop: every ten minutes,
            // if no link is live any more, free the port.
            _idleCheck ??= new System.Threading.Timer(_ => _ = StopIfIdleAsync(), null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));
            log.Info($"Cast: serving to TVs on {string.Join(", ", want)} port {Port}.");
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stops the cast listener when no casting link is live. A no-op when it is
    /// already down or links remain.
    /// </summary>
    public async Task StopIfIdleAsync()
    {
        // This unlocked check only skips the gate when there's clearly nothing to do. The decision
        // itself is taken again under the gate.
        if (links.Count > 0 || _app is null)
        {
            return;
        }

        await _gate.WaitAsync();
        try
        {
            if (links.Count == 0 && _app is not null) { await StopCoreAsync(); log.Info("Cast: stopped serving to TVs."); }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StopCoreAsync()
    {
        if (_app is null)
        {
            return;
        }

        // Waiting is limited to three seconds; open streams are cut after that.
        try { await _app.StopAsync(TimeSpan.FromSeconds(3)); } catch (OperationCanceledException) { /* streams were dropped for it */ }
        await _app.DisposeAsync();
        _app = null;
        _bound = new HashSet<IPAddress>();
    }

    public async ValueTask DisposeAsync()
    {
        // The timer is disposed first so that no idle sweep races the final stop.
        if (_idleCheck != null) await _idleCheck.DisposeAsync();
        await _gate.WaitAsync();
        try { await StopCoreAsync(); }
        finally { _gate.Release(); }
    }
}
