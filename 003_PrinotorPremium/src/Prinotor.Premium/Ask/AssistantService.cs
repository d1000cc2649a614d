using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Prinotor.Core.Catalog;
using Prinotor.Core.Licensing;
using Prinotor.Core.Model;
using Prinotor.Core.Organize;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;
using Prinotor.Web.Setup;

namespace Prinotor.Premium.Ask;

/// <summary>
/// Ask Prinotor with Premium: a model on this PC through Ollama (its local HTTP server), or a cloud
/// model (OpenAI, Claude) with the user's key. The model answers in turns and may call Prinotor's
/// tools (find files, read the help and this PC's facts) before it answers; the files it found go
/// under its answer. Replaces GuideHelp when the module loads; without Premium it answers as GuideHelp does.
/// </summary>
public sealed class AssistantService(CatalogDb catalog, CloudAiService cloud, LicenseService license,
    DirectAnswers direct, IConfiguration config, BestShots best, AskFacts? facts = null) : IAskPrinotor
{
    private const string ModelSetting = "assistant.model";
    private const string DefaultModel = Addons.AssistantModel; // the model the installer downloads
    private const int MaxRounds = 6;

    /// <summary>The local models offered, with their name and download size.</summary>
    private static readonly (string Id, string Name, string Size)[] Local =
    [
        ("qwen2.5:3b", "Qwen 2.5 3B · fast", "1.9 GB"),
        ("qwen2.5:7b", "Qwen 2.5 7B · smarter", "4.7 GB"),
    ];

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly GuideHelp _guide = new(license, direct, facts);

    /// <summary>Ollama's address: Prinotor:OllamaEndpoint, else where Ollama listens by default.</summary>
    private Uri Ollama => new((config["Prinotor:OllamaEndpoint"] is { Length: > 0 } url ? url : "http://127.0.0.1:11434").TrimEnd('/') + "/");

    /// <summary>The chat model picked: an Ollama model's name or a cloud model's id.</summary>
    public string Model => catalog.GetSetting(ModelSetting) is { Length: > 0 } m ? m : DefaultModel;

    public void UseModel(string model) => catalog.SetSetting(ModelSetting, model);

    /// <summary>The cloud model picked, or null for a local one.</summary>
    public CloudModel? CloudChat => CloudAiService.Models.FirstOrDefault(m => m.Id == Model);

    public string? CloudModelName => CloudChat?.Name;

    /// <summary>Whether Family profiles may use the cloud model (the owner's key pays).</summary>
    public bool FamilyMayUseCloud { get => cloud.FamilyMayUse; set => cloud.FamilyMayUse = value; }

    public static string DisplayOf(string model) =>
        CloudAiService.Models.FirstOrDefault(m => m.Id == model)?.Name
        ?? Local.FirstOrDefault(l => l.Id == model).Name?.Split(" · ")[0] ?? model;

    public static string SizeOf(string model) =>
        CloudAiService.Models.Any(m => m.Id == model) ? "nothing to download" : Local.FirstOrDefault(l => l.Id == model).Size ?? "a few GB";

    /// <summary>The chat models to pick from: the offered local ones, the others Ollama has, the current one, the cloud ones with a key.</summary>
    public static IEnumerable<(string Value, string Label)> ChatChoices(IReadOnlyList<string> installed, string current, IEnumerable<CloudModel> cloudModels)
    {
        var choices = Local.Select(l => (l.Id, l.Name + (installed.Contains(l.Id) ? "" : " (not downloaded)"))).ToList();
        choices.AddRange(installed.Where(i => choices.All(c => c.Id != i)).Select(i => (i, i)));
        choices.AddRange(cloudModels.Select(m => (m.Id, m.Name + " · cloud")));
        if (choices.All(c => c.Id != current)) choices.Add((current, DisplayOf(current)));
        return choices;
    }

    /// <summary>Whether the model answers: Ask Prinotor for your files is Premium.</summary>
    private bool Licensed => license.Has(Feature.AskPrinotor);

    /// <summary>What stands between the user and a chat; without Premium nothing, as the chat answers from what Prinotor knows.</summary>
    public Task<AssistantStatus> StatusAsync(CancellationToken ct = default) =>
        Licensed ? ModelStatusAsync(ct) : Task.FromResult(new AssistantStatus(false, true, true, Model, ""));

    internal async Task<AssistantStatus> ModelStatusAsync(CancellationToken ct = default)
    {
        if (CloudChat is { } model)
        {
            var problem = !cloud.HasKeyFor(model.Provider) ? $"Add your {CloudAiService.ProviderName(model.Provider)} key."
                : ViewerScope.Role != ProfileRole.Owner && !FamilyMayUseCloud ? "The owner hasn't let other profiles use the cloud AI." : "";
            return new AssistantStatus(false, false, problem == "", Model, problem, Cloud: true);
        }
        bool running;
        using (var wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            wait.CancelAfter(TimeSpan.FromSeconds(3));
            try { using var version = await _http.GetAsync(new Uri(Ollama, "api/version"), wait.Token); running = version.IsSuccessStatusCode; }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested) { running = false; }
        }
        var ready = running && Has(await InstalledModelsAsync(), Model);
        return new AssistantStatus(running || Extras.Ollama.IsInstalled(), running, ready, Model,
            !running ? "Ollama isn't running." : ready ? "" : $"{DisplayOf(Model)} isn't downloaded yet.");
    }

    static bool Has(IReadOnlyList<string> installed, string model) =>
        installed.Contains(model) || installed.Contains(model + ":latest");

    /// <summary>The models Ollama has; none when it isn't running.</summary>
    public async Task<IReadOnlyList<string>> InstalledModelsAsync()
    {
        try
        {
            var tags = JsonNode.Parse(await _http.GetStringAsync(new Uri(Ollama, "api/tags")));
            return [.. (tags?["models"]?.AsArray() ?? []).Select(m => m?["name"]?.GetValue<string>() ?? "").Where(n => n.Length > 0)];
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { return []; }
    }

    /// <summary>Downloads the picked model through Ollama, reporting the fraction done and Ollama's status line.</summary>
    public async Task PullModelAsync(Action<double, string> progress, CancellationToken ct = default)
    {
        var body = new JsonObject { ["model"] = Model, ["stream"] = true };
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Ollama, "api/pull")) { Content = Json(body) };
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct));
        double fraction = 0;
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (PullLine(line, ref fraction) is { } status) progress(fraction, status);
        }
        if (!Has(await InstalledModelsAsync(), Model))
            throw new InvalidOperationException($"Ollama didn't finish downloading {DisplayOf(Model)}.");
    }

    /// <summary>One line of Ollama's streamed pull: its status (null for a blank line), the fraction moved on
    /// when it counts bytes. An error line stops the download with Ollama's words.</summary>
    internal static string? PullLine(string line, ref double fraction)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        var node = JsonNode.Parse(line);
        if (node?["error"]?.GetValue<string>() is { } error) throw new InvalidOperationException(error);
        var total = node?["total"]?.GetValue<long>() ?? 0;
        if (total > 0) fraction = Math.Clamp((node?["completed"]?.GetValue<long>() ?? 0) / (double)total, 0, 1);
        var status = node?["status"]?.GetValue<string>() ?? "";
        if (status == "success") fraction = 1;
        return status;
    }

    /// <summary>Starts Ollama's server when it is installed but not running; false when it can't be found.</summary>
    public bool StartOllama()
    {
        var exe = Extras.OllamaExe() ?? (OperatingSystem.IsWindows() ? "ollama.exe" : "ollama");
        try
        {
            using var started = Process.Start(new ProcessStartInfo(exe, "serve") { UseShellExecute = false, CreateNoWindow = true });
            return started is not null;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    public async Task<(bool Ready, string? Why)> LocalModelAsync()
    {
        if (!Licensed) return await _guide.LocalModelAsync();
        var status = await StatusAsync();
        return (status.Ready, status.Ready ? null : status.Problem);
    }

    public async Task<string?> CompleteJsonAsync(string system, string prompt, CancellationToken ct)
    {
        if (!Licensed) return null;
        var messages = new JsonArray { Say("system", system), Say("user", prompt) };
        var reply = await StepAsync(OpenCloud(), messages, [], json: true, ct);
        return Ask.CloudChat.Text(reply) is { Length: > 0 } text ? text : null;
    }

    /// <summary>Prinotor's answer: the model's with Premium, else GuideHelp's.</summary>
    public Task<ChatTurn> AnswerAsync(IReadOnlyList<ChatTurn> turns, AskContext context, CancellationToken ct) =>
        Licensed ? ModelAnswerAsync(turns, context, ct) : _guide.AnswerAsync(turns, context, ct);

    /// <summary>The model's turns, with the tools it calls run in between, until it answers in words.</summary>
    internal async Task<ChatTurn> ModelAnswerAsync(IReadOnlyList<ChatTurn> turns, AskContext context, CancellationToken ct)
    {
        var messages = new JsonArray { Say("system", Instructions(context)) };
        foreach (var turn in turns.Where(t => !t.Failed && t.Text.Length > 0)) messages.Add(Say(turn.Role, turn.Text));
        var found = new List<MediaFile>();
        var steps = new List<string>();
        var chat = OpenCloud();   // one per answer: a cloud chat keeps what it already sent
        for (var round = 0; round < MaxRounds; round++)
        {
            var reply = await StepAsync(chat, messages, Tools, json: false, ct);
            messages.Add(reply);
            if (reply["tool_calls"] is not JsonArray { Count: > 0 } calls)
                return new ChatTurn("assistant", Ask.CloudChat.Text(reply)) { Files = found, Steps = steps };
            foreach (var call in calls.OfType<JsonObject>())
            {
                var function = call["function"]!.AsObject();
                var name = function["name"]?.GetValue<string>() ?? "";
                var arguments = function["arguments"] is JsonValue s ? JsonNode.Parse(s.GetValue<string>()) as JsonObject : function["arguments"] as JsonObject;
                var result = await RunToolAsync(name, arguments ?? [], context, found, steps, ct);
                messages.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = call["id"]?.GetValue<string>() ?? name, ["tool_name"] = name, ["content"] = result });
            }
        }
        throw new InvalidOperationException("Prinotor went round in circles on that one. Try asking it another way.");
    }

    /// <summary>The picked cloud model's chat, with the user's key and the endpoint setting; null for Ollama.</summary>
    ICloudChat? OpenCloud()
    {
        if (CloudChat is not { } model) return null;
        var key = cloud.KeyFor(model.Provider) ?? throw new InvalidOperationException($"Add your {CloudAiService.ProviderName(model.Provider)} key first.");
        return Ask.CloudChat.For(model, key, cloud.EndpointFor(model.Provider));
    }

    /// <summary>One turn of the picked model: Ollama's /api/chat, or the cloud model's own API.</summary>
    async Task<JsonObject> StepAsync(ICloudChat? chat, JsonArray messages, JsonArray tools, bool json, CancellationToken ct)
    {
        if (chat is not null)
        {
            var step = await chat.StepAsync(messages, tools, ct);
            cloud.RecordSpend(CloudChat!, step.InputTokens, step.OutputTokens);
            return step.Message;
        }
        var body = new JsonObject { ["model"] = Model, ["messages"] = messages.DeepClone(), ["stream"] = false };
        if (tools.Count > 0) body["tools"] = tools.DeepClone();
        if (json) body["format"] = "json";
        using var response = await _http.PostAsync(new Uri(Ollama, "api/chat"), Json(body), ct);
        var answer = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(answer?["error"]?.GetValue<string>() ?? $"Ollama stopped with an error ({(int)response.StatusCode}).");
        return answer?["message"]?.DeepClone() as JsonObject ?? throw new InvalidOperationException("Ollama gave no answer.");
    }

    /// <summary>Runs one tool the model asked for; its result goes back to the model as text.</summary>
    async Task<string> RunToolAsync(string name, JsonObject arguments, AskContext context, List<MediaFile> found, List<string> steps, CancellationToken ct)
    {
        string Arg(string key) => arguments[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        switch (name)
        {
            case "find_files":
                var words = Arg("words");
                MediaKind? kind = Arg("kind") switch
                {
                    "photo" => MediaKind.Photo, "video" => MediaKind.Video, "song" => MediaKind.Audio, "document" => MediaKind.Document, _ => null,
                };
                var files = catalog.QueryMedia(new CatalogDb.MediaQuery { Search = words, Kind = kind, IncludeMissing = false, NewestFirst = true });
                var when = DateRange.Find(Arg("when"), DateTime.Now);
                if (when is not null)
                {
                    var taken = best.TakenDates();
                    files = [.. files.Where(f => when.Contains(best.Taken(f, taken)))];
                }
                found.AddRange(files.Where(f => found.All(x => x.Id != f.Id)).Take(200));
                steps.Add($"Looked for “{words}”{(when is null ? "" : $" ({when.Label})")}: {files.Count} found");
                return files.Count == 0 ? "No file's name or folder has those words."
                    : $"{files.Count} found (shown to the user under your answer), e.g. " + string.Join(", ", files.Take(20).Select(f => f.RelativePath));
            case "help":
                steps.Add("Read Prinotor's help");
                return (await _guide.AnswerAsync([new ChatTurn("user", Arg("question"))], context, ct)).Text;
            default:
                return $"There is no tool called {name}.";
        }
    }

    static string Instructions(AskContext context) =>
        "You are Prinotor, the assistant of a home media organizer on this PC (photos, videos, music, movies, documents). " +
        $"The user is on the page \"{context.Label}\"" + (context.Selected?.Invoke() is { Count: > 0 } selected ? $" with {selected.Count} file(s) selected" : "") + ". " +
        "Use find_files to look for files and help for how Prinotor works and what this PC has; never make up files or features. " +
        "Answer briefly, in Markdown.";

    /// <summary>The tools the model may call, in OpenAI's chat shape (Ollama's too).</summary>
    private static readonly JsonArray Tools =
    [
        Tool("find_files", "Finds the user's files whose name or folder contains the words, taken when the user said.",
            new JsonObject
            {
                ["words"] = Text("Words of the file or folder name, e.g. beach"), ["kind"] = Text("photo, video, song or document; empty for any"),
                ["when"] = Text("When they were taken in the user's words, e.g. last summer; empty for any time"),
            }, "words"),
        Tool("help", "Prinotor's help and this PC's facts (libraries, backups, counts) on a question.",
            new JsonObject { ["question"] = Text("The question, in the user's words") }, "question"),
    ];

    static JsonObject Tool(string name, string description, JsonObject properties, string required) => new()
    {
        ["type"] = "function",
        ["function"] = new JsonObject
        {
            ["name"] = name, ["description"] = description,
            ["parameters"] = new JsonObject { ["type"] = "object", ["properties"] = properties, ["required"] = new JsonArray(required) },
        },
    };

    static JsonObject Text(string description) => new() { ["type"] = "string", ["description"] = description };

    static JsonObject Say(string role, string text) => new() { ["role"] = role, ["content"] = text };

    static StringContent Json(JsonNode body) => new(body.ToJsonString(), Encoding.UTF8, "application/json");
}
