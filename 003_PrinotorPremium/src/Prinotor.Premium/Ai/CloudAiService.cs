using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Web.Services;

namespace Prinotor.Premium.Ask;

/// <summary>
/// The cloud AI the user pays for with their own key: the keys per provider (kept encrypted in
/// the catalog, and only the picked provider's key leaves the machine), what the cloud said about
/// photos (their captions, tags and text, read and searched here), and what it has cost so far.
/// </summary>
public sealed class CloudAiService(CatalogDb catalog, IDataProtectionProvider dp, FileLog log,
    PrinotorOptions options, RootRegistry roots, ImageService images, Ffmpeg ffmpeg) : ICloudCaptions
{
    const string KeySetting = "cloud.key.", FamilySetting = "cloud.family", SpendSetting = "cloud.spent";

    readonly IDataProtector _protector = dp.CreateProtector("Prinotor.CloudAi.v1");
    readonly object _gate = new();
    (long Rows, IReadOnlyDictionary<long, CloudDescription> All)? _described;

    /// <summary>Raised when a key, the family setting or the descriptions change.</summary>
    public event Action? Changed;

    /// <summary>The cloud models offered, with their price per million input and output tokens.</summary>
    public static readonly IReadOnlyList<CloudModel> Models =
    [
        new(CloudProvider.OpenAI, "gpt-5-mini", "GPT-5 mini", "OpenAI's quick, low-cost model.", 0.25m, 2m),
        new(CloudProvider.OpenAI, "gpt-5", "GPT-5", "OpenAI's most capable model.", 1.25m, 10m),
        new(CloudProvider.Anthropic, "claude-haiku-4-5", "Claude Haiku 4.5", "Anthropic's quick, low-cost model.", 1m, 5m),
        new(CloudProvider.Anthropic, "claude-sonnet-4-5", "Claude Sonnet 4.5", "Anthropic's most capable model.", 3m, 15m),
    ];

    /// <summary>The company's name as the user knows it.</summary>
    public static string ProviderName(CloudProvider provider) => provider switch
    {
        CloudProvider.OpenAI => "OpenAI",
        _ => "Anthropic (Claude)",
    };

    // ------------------------------------------------------------ Keys

    /// <summary>Whether the user has given a key for this provider.</summary>
    public bool HasKeyFor(CloudProvider provider) => KeyFor(provider) is not null;

    /// <summary>The user's key for this provider, or null when there is none (or it can't be read any more).</summary>
    public string? KeyFor(CloudProvider provider)
    {
        if (catalog.GetSetting(KeySetting + provider) is not { Length: > 0 } saved) return null;
        try { return _protector.Unprotect(saved); }
        catch (System.Security.Cryptography.CryptographicException)
        {
            log.Info($"Cloud AI: the saved {ProviderName(provider)} key can't be read any more; add it again.");
            return null;
        }
    }

    /// <summary>Saves the user's key for a provider, encrypted; an empty key removes it.</summary>
    public void SetKey(CloudProvider provider, string? key)
    {
        key = key?.Trim();
        catalog.SetSetting(KeySetting + provider, string.IsNullOrEmpty(key) ? null : _protector.Protect(key));
        Changed?.Invoke();
    }

    /// <summary>Whether Family profiles may use the cloud AI (the owner pays for it).</summary>
    public bool FamilyMayUse
    {
        get => catalog.GetSetting(FamilySetting) == "1";
        set { catalog.SetSetting(FamilySetting, value ? "1" : null); Changed?.Invoke(); }
    }

    // ------------------------------------------------------------ Spend

    /// <summary>Adds what a call cost, at the model's price, to the running total.</summary>
    public void RecordSpend(CloudModel model, long inputTokens, long outputTokens)
    {
        decimal cost = (inputTokens * model.InputPerMillion + outputTokens * model.OutputPerMillion) / 1_000_000m;
        lock (_gate) catalog.SetSetting(SpendSetting, (Spent + cost).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>The dollars spent on the cloud AI so far.</summary>
    public decimal Spent =>
        decimal.TryParse(catalog.GetSetting(SpendSetting), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0;

    // ------------------------------------------------------------ Descriptions

    /// <summary>Every stored description, read again only when the table changed.</summary>
    public IReadOnlyDictionary<long, CloudDescription> Descriptions()
    {
        long rows = catalog.TableVersion("media_cloud");
        lock (_gate)
            if (_described is { } have && have.Rows == rows) return have.All;
        var all = catalog.GetCloudDescriptions();
        lock (_gate) _described = (rows, all);
        return all;
    }

    public int DescribedCount => Descriptions().Count;

    public string ModelName(string id) => Models.FirstOrDefault(m => m.Id == id)?.Name ?? id;

    public CloudDescription? Of(long mediaId) => Descriptions().GetValueOrDefault(mediaId);

    /// <summary>
    /// The described files a search matches, with how well (0 to 1): the share of the search's
    /// words found in a description's caption, tags or text. Best first.
    /// </summary>
    public IReadOnlyList<(long Id, float Score)> Search(string description)
    {
        var words = description.ToLowerInvariant()
            .Split([' ', ',', '.', ';', '!', '?'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(w => w.Length > 2 && !Common.Contains(w)).Distinct().ToList();
        if (words.Count == 0) return [];
        return Descriptions().Values
            .Select(d => (d.MediaId, Text: $"{d.Caption} {string.Join(' ', d.Tags)} {d.Text}".ToLowerInvariant()))
            .Select(d => (d.MediaId, Score: (float)words.Count(d.Text.Contains) / words.Count))
            .Where(d => d.Score > 0)
            .OrderByDescending(d => d.Score)
            .ToList();
    }

    static readonly HashSet<string> Common = ["the", "and", "with", "photo", "photos", "picture", "pictures", "of", "a", "an", "in", "on"];

    // ------------------------------------------------------------ Asking a model

    /// <summary>Where a provider is asked: the setting's address (Prinotor:OpenAiEndpoint / AnthropicEndpoint), else the provider's own.</summary>
    public Uri? EndpointFor(CloudProvider provider) =>
        (provider == CloudProvider.OpenAI ? options.OpenAiEndpoint : options.AnthropicEndpoint) is { Length: > 0 } url ? new Uri(url) : null;

    /// <summary>The photos and videos of the personal libraries that have no description of their current version.</summary>
    public IReadOnlyList<MediaFile> Pending() =>
        catalog.GetMediaNeedingCloud(roots.OfKind(LibraryKind.PersonalMedia).Where(r => roots.IsOnline(r.Id)).Select(r => r.Id).ToList());

    /// <summary>
    /// Describes every pending file with the model, under its provider's key: a photo as one picture, a video as
    /// three frames. Each answer is stored (a failure with its cause) and its cost added; a key the provider
    /// refuses, or an empty account, stops the run with the reason.
    /// </summary>
    public async Task DescribeAsync(CloudModel model, Action<int, int, string?> progress, CancellationToken ct)
    {
        var key = KeyFor(model.Provider) ?? throw new InvalidOperationException($"Add your {ProviderName(model.Provider)} key first.");
        if (model.Provider != CloudProvider.OpenAI) throw new InvalidOperationException("Describing photos works with OpenAI's models for now.");
        var ask = OpenAiDescriber.Asker(key, EndpointFor(model.Provider));
        var todo = Pending();
        for (int i = 0; i < todo.Count; i++)
        {
            var file = todo[i];
            progress(i, todo.Count, file.FileName);
            if (roots.Get(file.RootId) is not { } root) continue;
            var pictures = new List<byte[]>();
            if (file.Kind == MediaKind.Video)
            {
                string path = PathGuard.Resolve(root.Path, file.RelativePath);
                double length = await ffmpeg.ProbeDurationAsync(path, ct) ?? 0;
                foreach (double at in length > 2 ? new[] { length * .15, length * .5, length * .85 } : [0])
                    if (await ffmpeg.VideoFrameAsync(path, 768, ct, at) is { } frame) pictures.Add(frame);
            }
            else if (await images.DecodeUncachedAsync(() => PathGuard.OpenRead(root.Path, file.RelativePath), 1024, keepTransparency: false) is { } jpeg)
                pictures.Add(jpeg);

            Reply reply;
            try { reply = pictures.Count == 0 ? new(null, "Couldn't read this file.", 0, 0) : await ask(model, file.Kind, pictures, ct); }
            catch (System.ClientModel.ClientResultException ex) when (OpenAiDescriber.Fatal(ex) is { } fatal) { throw new InvalidOperationException(fatal, ex); }
            catch (System.ClientModel.ClientResultException ex) { reply = new(null, ex.Message, 0, 0); }
            RecordSpend(model, reply.InputTokens, reply.OutputTokens);
            catalog.SaveCloudDescription(file.Id, model.Id, file.Size, file.ModifiedUtc,
                reply.Said?.Caption, reply.Said?.Tags ?? [], reply.Said?.Text, reply.Said is null ? reply.Error ?? "No answer." : null);
        }
        progress(todo.Count, todo.Count, null);
        Changed?.Invoke();
    }

    /// <summary>What a cloud model said about a file: one caption, a few tags, a longer text.</summary>
    public sealed record Said(string? Caption, IReadOnlyList<string> Tags, string Text);

    /// <summary>A model's answer: what it said (null when it said nothing usable, with why), and the tokens it cost.</summary>
    public sealed record Reply(Said? Said, string? Error, long InputTokens, long OutputTokens);

    /// <summary>One provider's way of asking a model about the pictures of a file.</summary>
    public delegate Task<Reply> Asker(CloudModel model, MediaKind kind, List<byte[]> pictures, CancellationToken ct);

    /// <summary>What the model is told before every file.</summary>
    public const string Instructions =
        "You describe a family's photos and videos so they can find them again by searching. " +
        "Answer in JSON only: a short caption, up to 12 single-word lower-case tags, and a few sentences of text about what is shown. " +
        "Don't guess who people are.";

    /// <summary>The question asked with the pictures of one file.</summary>
    public static string Prompt(MediaKind kind, int pictures) => kind == MediaKind.Video
        ? $"These {pictures} frames are from one video, in order. Describe the video."
        : pictures > 1 ? $"These {pictures} pictures are one file. Describe it." : "Describe this photo.";

    /// <summary>The JSON schema the answer must follow.</summary>
    public static readonly Dictionary<string, object> Schema = new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["caption"] = new Dictionary<string, object> { ["type"] = "string" },
            ["tags"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = new Dictionary<string, object> { ["type"] = "string" } },
            ["text"] = new Dictionary<string, object> { ["type"] = "string" },
        },
        ["required"] = new[] { "caption", "tags", "text" },
        ["additionalProperties"] = false,
    };

    /// <summary>A model's JSON answer read into what it said; null when it isn't that JSON.</summary>
    public static Said? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            string? caption = root.TryGetProperty("caption", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            var tags = root.TryGetProperty("tags", out var t) && t.ValueKind == JsonValueKind.Array
                ? t.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!.Trim().ToLowerInvariant())
                   .Where(x => x.Length > 0).Distinct().ToList()
                : [];
            string text = root.TryGetProperty("text", out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "";
            return caption is null && tags.Count == 0 && text.Length == 0 ? null : new Said(caption, tags, text);
        }
        catch (JsonException) { return null; }
    }
}
