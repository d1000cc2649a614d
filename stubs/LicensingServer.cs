// STAND-IN for Prinotor's licensing server (https://licensing.example/api), which can't be had here.
// A loopback HTTP server with the same three calls LicenseService makes: POST /activate {key, machine},
// POST /deactivate {key, machine} and POST /send-free-link {key}. It knows no licence, so it ALWAYS
// refuses: each answer is worked out from what was sent (a missing key or machine is a bad request;
// anything else is a key it doesn't know). It never signs an activation. The tests start it and point
// LicenseService's ApiBase seam at Api (it answers on the loopback server OllamaServer.cs holds); the program itself never talks to it.
using System.Net;
using System.Text.Json.Nodes;

namespace Prinotor.Stubs;

public sealed class LicensingServer() : LoopbackServer(0)
{
    /// <summary>The api folder, for LicenseService's ApiBase.</summary>
    public string Api => Url + "/api";

    protected override Task HandleAsync(HttpListenerContext context, string path, JsonNode? body, byte[] raw)
    {
        var (status, answer) = Answer(path.StartsWith("/api/", StringComparison.Ordinal) ? path[4..] : path,
            body?["key"]?.GetValue<string>(), body?["machine"]?.GetValue<string>());
        return WriteAsync(context, status, answer);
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
}
