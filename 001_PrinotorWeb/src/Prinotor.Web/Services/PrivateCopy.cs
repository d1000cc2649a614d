using System.ComponentModel;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using Prinotor.Core.Policy;

namespace Prinotor.Web.Services;

/// <summary>
/// The ordinary Prinotor, running as a copy of itself while the vault is unlocked.
/// The copy is a separate process that serves the vault, and the visitor's browser
/// moves from one port to the other.
/// </summary>
public sealed class PrivateCopy : IDisposable {
    /// <summary>Where the copy likes to listen. Ordinary Prinotor listens on 5280.</summary>
    public const int PreferredPort = 5281;

    private readonly PrivateVaultService _vault;
    private readonly IPrivatePolicySource _policy;
    private readonly PrinotorOptions _options;
    private readonly AppDataPaths _paths;
    private readonly FileLog _log;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly SemaphoreSlim _gate = new(1, 1);

    private Process? _process;
    private string? _key;
    /// <summary>The copy's own address — where it listens.</summary>
    private string? _baseUrl;
    private string? _token;
    private Timer? _keepAlive;

    public PrivateCopy(PrivateVaultService vault, IPrivatePolicySource policy, PrinotorOptions options, AppDataPaths paths, FileLog log) {
        _vault = vault;
        _policy = policy;
        _options = options;
        _paths = paths;
        _log = log;
        _vault.Locked += OnVaultLocked;
    }

    /// <summary>Fired when a copy starts or stops, so the banner and its <see cref="EntryLinkAsync"/> link can change.</summary>
    public event Action? Changed;

    public bool IsRunning => _baseUrl is not null && _process is { HasExited: false };

    /// <summary>True from <see cref="StartAsync"/> until it has either produced a link or given up — the banner shows "starting" in between.</summary>
    public bool IsStarting { get; private set; }

    /// <summary>Why the last start failed, for the banner to say. Null once one succeeds.</summary>
    public string? Error { get; private set; }

    /// <remarks>
    /// Returns once the copy is listening, which can take a while for a large vault.
    /// <see cref="IsStarting"/> is the banner's "working on it".
    /// </remarks>
    public async Task StartAsync(PrivateSession session) {
        await _gate.WaitAsync();
        try {
            // Calling again for the same session while the copy runs does nothing. A different
            // token stops the running copy and launches a new one.
            if (IsRunning && _token == session.Token) {
                return;
            }
            // The gate plus this stop mean at most one copy exists, and two callers can't launch
            // side by side.
            await StopCoreAsync();
            Error = null;
            IsStarting = true;
            Changed?.Invoke();
            try {
                await LaunchAsync(session);
            } catch (Exception ex) when (ex is InvalidOperationException or IOException or Win32Exception or HttpRequestException or TimeoutException) {
                Error = ex.Message;
                _log.Info($"Private mode: couldn't start ({ex.GetType().Name}).");
                // A copy that started but never answered is stopped here. IsRunning stays false,
                // and Error keeps the message for the banner.
                await StopCoreAsync();
            } finally {
                IsStarting = false;
                Changed?.Invoke();
            }
        } finally {
            _gate.Release();
        }
    }

    private async Task LaunchAsync(PrivateSession session) {
        var vaultPath = _policy.Read().VaultPath
            ?? throw new InvalidOperationException("Private viewing is turned off.");
        if (!Directory.Exists(vaultPath)) {
            throw new InvalidOperationException($"The vault isn't mounted at {vaultPath}.");
        }

        var exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("Can't tell how Prinotor was started.");

        var preferred = PortIsFree(PreferredPort) ? PreferredPort : FreePort();
        // 32 random bytes give a 64-character hex key. The copy gets it via its environment, and
        // this side sends it as a header on ticket and lock requests.
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

        var psi = new ProcessStartInfo(exe) {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        // `dotnet Prinotor.dll` arrives here as ProcessPath = dotnet.exe and the DLL as the
        // first argument; a packaged Prinotor.exe has no such argument. Without this, a
        // development copy starts a bare `dotnet.exe`.
        if (Path.GetFileNameWithoutExtension(exe).Equals("dotnet", StringComparison.OrdinalIgnoreCase)) {
            psi.ArgumentList.Add(typeof(PrivateCopy).Assembly.Location);
        }
        // Dropped from the inherited environment, so this variable isn't passed down to the copy.
        psi.Environment.Remove("PRINOTOR_DATA");
        psi.Environment["Prinotor__Port"] = preferred.ToString();
        psi.Environment["Prinotor__OpenBrowser"] = "false";
        // The copy keeps its data inside the vault, not in the owner's data folder.
        psi.Environment["Prinotor__DataFolder"] = Path.Combine(RootPolicy.Normalize(vaultPath), PrivateMode.DataFolderName);
        psi.Environment["Prinotor__SharedFolder"] = _paths.SharedFolder;
        psi.Environment["Prinotor__Private__Enabled"] = "true";
        psi.Environment["Prinotor__Private__VaultPath"] = vaultPath;
        // The first vault path goes in VaultPath and the rest are joined with "|". For example,
        // paths a, b, c give "b|c", and a single path gives an empty string.
        psi.Environment["Prinotor__Private__ExtraVaultPaths"] = string.Join("|", _policy.Read().AllVaultPaths.Skip(1));
        psi.Environment["Prinotor__Private__Key"] = key;
        psi.Environment["Prinotor__Private__ParentPid"] = Environment.ProcessId.ToString();
        psi.Environment["Prinotor__Private__HomeUrl"] = $"http://localhost:{_options.Port}/";

        var process = Process.Start(psi) ?? throw new InvalidOperationException("Private Prinotor didn't start.");
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => OnExited(process);
        // Fields are set before the readiness wait, so if it throws, the StopCoreAsync in
        // StartAsync's catch still finds this process and stops it.
        _process = process;
        _key = key;
        _token = session.Token;
        var baseUrl = $"http://localhost:{preferred}/";

        _log.Info("Private mode: starting.");

        // A first run over a large vault can take a while before the copy listens.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(90);
        // Polls every 400 ms for up to 90 s. A successful ticket request counts as ready, and its
        // ticket is thrown away. If the process exits, the wait ends early.
        while (true) {
            if (process.HasExited) {
                throw new InvalidOperationException("Private Prinotor stopped while starting. Is the vault still mounted?");
            }
            if (DateTime.UtcNow > deadline) {
                throw new TimeoutException("Private Prinotor took too long to start.");
            }
            try {
                using var probe = await _http.SendAsync(TicketRequest(baseUrl, key));
                if (probe.IsSuccessStatusCode) {
                    break;
                }
            } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) {
                // not up yet
            }
            await Task.Delay(400);
        }

        // Set only after the copy answers, so IsRunning stays false and EntryLinkAsync returns
        // null during startup.
        _baseUrl = baseUrl;

        // Keeps this side's session alive while the visitor's requests go to the copy instead.
        _keepAlive = new Timer(_ => {
            // The timer fires at once, then every 15 s. A tick that races a stop sees IsRunning
            // false and does nothing.
            if (IsRunning && _token is { } token) {
                _vault.Get(token);
            }
        }, state: null, dueTime: TimeSpan.Zero, period: TimeSpan.FromSeconds(15));

        _log.Info("Private mode: running.");
    }

    /// <summary>
    /// A ticket to present to the copy, or null while none is listening yet. Each caller
    /// gets its own: tickets are one-use, and two browser tabs both come through this.
    /// </summary>
    public async Task<string?> EntryLinkAsync() {
        if (!IsRunning || _baseUrl is not { } baseUrl || _key is not { } key) {
            return null;
        }
        try {
            using var res = await _http.SendAsync(TicketRequest(baseUrl, key));
            if (!res.IsSuccessStatusCode) {
                return null;
            }
            var ticket = (await res.Content.ReadAsStringAsync()).Trim();
            // The ticket is escaped because it travels in the query string.
            return baseUrl + "private-mode/enter?t=" + Uri.EscapeDataString(ticket);
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) {
            return null;
        }
    }

    private static HttpRequestMessage TicketRequest(string baseUrl, string key)
        => new(HttpMethod.Post, baseUrl + "private-mode/ticket") {
            Headers = { { PrivateMode.KeyHeader, key } },
        };

    public async Task StopAsync() {
        await _gate.WaitAsync();
        try {
            await StopCoreAsync();
        } finally {
            _gate.Release();
        }
        Changed?.Invoke();
    }

    private async Task StopCoreAsync() {
        _keepAlive?.Dispose();
        _keepAlive = null;

        // Fields are cleared before any await. IsRunning turns false at once, and OnExited ignores
        // this process because it no longer matches _process.
        var process = _process;
        var baseUrl = _baseUrl;
        var key = _key;
        _process = null;
        _baseUrl = null;
        _key = null;
        if (process is null) {
            return;
        }

        try {
            // First the copy is asked to lock itself and given up to 8 s to exit. If it is still
            // there, it is killed along with its child processes.
            if (!process.HasExited && baseUrl is not null && key is not null) {
                try {
                    using var lockReq = new HttpRequestMessage(HttpMethod.Post, baseUrl + "private-mode/lock");
                    lockReq.Headers.Add(PrivateMode.KeyHeader, key);
                    using var res = await _http.SendAsync(lockReq);
                } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) {
                    // unreachable — killed below if it doesn't go
                }
                // Give it a moment to finish what it has open before it is killed.
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                try { await process.WaitForExitAsync(wait.Token); } catch (OperationCanceledException) { /* killed below */ }
            }
            if (!process.HasExited) {
                process.Kill(entireProcessTree: true);
            }
        } catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) {
            // already gone
        } finally {
            // Disposed on every path, including when the process was already gone.
            process.Dispose();
        }

        _log.Info("Private mode: stopped.");
    }

    /// <summary>Crash, kill, OOM — anything that isn't our own <see cref="StopAsync"/> sending it away.</summary>
    private void OnExited(Process process) {
        if (!ReferenceEquals(process, _process)) {
            return; // already replaced or stopped
        }
        _keepAlive?.Dispose();
        _keepAlive = null;
        _process = null;
        _baseUrl = null;
        _key = null;
        // An unexpected exit also locks this side's session, so the vault isn't left unlocked here
        // with no copy serving it.
        if (_token is { } token) {
            _vault.Lock(token);
        }
        Changed?.Invoke();
    }

    private void OnVaultLocked() {
        // Whoever locked the vault, the copy must stop too.
        if (IsRunning && _token is { } token && _vault.Get(token) is null) {
            _ = StopAsync();
        }
    }

    /// <summary>
    /// Binds and releases the port on loopback. It returns false if something already holds it.
    /// </summary>
    private static bool PortIsFree(int port) {
        try {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        } catch (SocketException) {
            return false;
        }
    }

    private static int FreePort() {
        // Port 0 lets the OS pick a free port. It is released again before the copy binds it.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose() {
        _vault.Locked -= OnVaultLocked;
        try {
            // Dispose is synchronous, so it waits at most 10 s for the stop and then carries on.
            StopCoreAsync().Wait(TimeSpan.FromSeconds(10));
        } catch (AggregateException) {
            // stopping anyway
        }
        _http.Dispose();
    }
}
