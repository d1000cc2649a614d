// STAND-IN for Prinotor's licensing server (https://licensing.example/api), which can't be had here.
// A loopback HTTP server with the same three calls LicenseService makes: POST /activate {key, machine},
// POST /deactivate {key, machine} and POST /send-free-link {key}. It knows no licence, so it ALWAYS
// refuses: each answer is worked out from what was sent (a missing key or machine is a bad request;
// anything else is a key it doesn't know). It never signs an activation. The tests start it and point
// LicenseService's ApiBase seam at Url; the program itself never talks to it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prinotor.Stubs;

public sealed class LicensingServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<string> _calls = new();

    public LicensingServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/api";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The api folder, for LicenseService's ApiBase.</summary>
    public string Url { get; }

    /// <summary>The paths asked for, in order.</summary>
    public IReadOnlyList<string> Calls { get { lock (_calls) return _calls.ToList(); } }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            var call = context.Request.Url!.AbsolutePath;
            if (call.StartsWith("/api/", StringComparison.Ordinal)) call = call[4..];
            lock (_calls) _calls.Add(call);
            JsonNode? body;
            try { body = JsonNode.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync()); }
            catch (JsonException) { body = null; }
            var (status, answer) = Answer(call, body?["key"]?.GetValue<string>(), body?["machine"]?.GetValue<string>());
            var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private static (int, JsonObject) Answer(string call, string? key, string? machine)
    {
        if (string.IsNullOrWhiteSpace(key) || (call != "/send-free-link" && string.IsNullOrWhiteSpace(machine)))
            return (400, new JsonObject { ["error"] = "bad-request", ["message"] = "The request didn't say which key and PC it is about." });
        var shown = key.Length > 14 ? key[..14] + "…" : key;
        return call switch
        {
            "/activate" => (404, new JsonObject { ["error"] = "unknown", ["message"] = $"No licence has the key {shown}, so this PC can't be activated." }),
            "/deactivate" => (404, new JsonObject { ["error"] = "unknown", ["message"] = $"No licence has the key {shown}." }),
            "/send-free-link" => (404, new JsonObject { ["error"] = "unknown", ["message"] = $"No licence has the key {shown}, so no email was sent." }),
            _ => (404, new JsonObject { ["error"] = "not-found", ["message"] = "There's no " + call + " here." }),
        };
    }

    public void Dispose() => _listener.Close();
}
