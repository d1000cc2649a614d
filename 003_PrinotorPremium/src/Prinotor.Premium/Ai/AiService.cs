using Prinotor.Core.Ai;
using Prinotor.Core.Catalog;
using Prinotor.Core.Duplicates;
using Prinotor.Core.Model;
using Prinotor.Core.Organize;
using Prinotor.Core.Policy;
using Prinotor.Premium.Ask;
using Prinotor.Web.Services;
using Microsoft.ML.OnnxRuntime;

namespace Prinotor.Premium.Ai;

/// <summary>
/// Keeps one CLIP model in memory and turns it into the things the app does with AI:
/// finding pictures from a description, finding pictures that look alike, and
/// knowing what is in each picture.
/// </summary>
public sealed class AiService(AppDataPaths paths, CatalogDb catalog, ImageService images,
    Ffmpeg ffmpeg, RootRegistry roots, FileLog log, CloudAiService cloud) : ISmartSearch, IDisposable
{
    private static readonly string[] Files = ClipModel.RequiredFiles.ToArray();

    public const string ModelSetting = "ai.model";

    private readonly object _gate = new();
    private (string Id, ClipModel Model)? _model;
    private readonly List<ClipModel> _retired = new();
    private (string Id, ContentTagger Tagger)? _tagger;
    /// <summary>
    /// Rows holds a table version, not a row count.
    /// </summary>
    private (string Model, long Rows, IReadOnlyDictionary<long, MediaAnalysis> Analyses)? _analyses;
    private DateTime _analysesUsedUtc;
    private Timer? _analysesTimer;
    static readonly TimeSpan KeepEmbeddings = TimeSpan.FromMinutes(3);

    /// <summary>A number that changes whenever a scan changes the embeddings.</summary>
    private long AnalysisVersion() =>
        catalog.TableVersion("media_ai", "media");

    /// <summary>The one place embeddings are read, so decoding them happens once
    /// a scan rather than once per feature.</summary>
    private IReadOnlyDictionary<long, MediaAnalysis> Analyses()
    {
        string model = ModelId;
        long version = AnalysisVersion();
        lock (_gate)
        {
            _analysesUsedUtc = DateTime.UtcNow;
            if (_analyses is { } cached && cached.Model == model && cached.Rows == version)
                return cached.Analyses;
        }

        // The read runs outside the lock so a slow load doesn't block other callers. Two callers
        // may both load; the last one to store wins, and both results are built for the same
        // model.
        var rows = catalog.GetAnalyses(model);
        lock (_gate)
        {
            _analyses = (model, version, rows);
            // Keep the embeddings for a while after the last use, then let them go: they are
            // the one cache here that grows with the library.
            _analysesTimer ??= new Timer(_ =>
            {
                lock (_gate)
                    if (DateTime.UtcNow - _analysesUsedUtc > KeepEmbeddings) _analyses = null;
            }, null, KeepEmbeddings, KeepEmbeddings);
            return rows;
        }
    }

    public string FolderFor(ClipModelSpec spec) => Path.Combine(paths.ModelsFolder, spec.Folder);

    public bool IsInstalled(ClipModelSpec spec) => ClipModel.IsInstalled(FolderFor(spec));

    /// <summary>The model in use: the one the user picked, otherwise the best one that is
    /// actually on this computer.</summary>
    public ClipModelSpec Current
    {
        get
        {
            var saved = catalog.GetSetting(ModelSetting);
            if (saved != null) return ClipModels.ById(saved);
            // The fallback is returned even when it isn't installed, so IsInstalledCurrent can be
            // false. A saved id is used whether or not it is installed.
            return ClipModels.All.FirstOrDefault(IsInstalled) ?? ClipModels.Accurate;
        }
    }

    /// <summary>True when the model in use is on this computer and the computer can run it.</summary>
    public bool IsInstalledCurrent => IsInstalled(Current) && AiRuntime.IsReady;

    public string ModelId => Current.Id;

    /// <summary>Which model to use from now on.</summary>
    public void Use(ClipModelSpec spec)
    {
        catalog.SetSetting(ModelSetting, spec.Id);
        // The tagger holds the old spec's TagMargin and is rebuilt on next use. The model itself
        // is swapped lazily by Model().
        lock (_gate) _tagger = null;
    }

    /// <summary>
    /// Downloads whichever of the model files are needed and aren't already on disk, so a
    /// file that finished earlier isn't fetched again.
    /// </summary>
    public async Task DownloadAsync(ClipModelSpec spec, Action<long, long> progress, CancellationToken ct)
    {
        string folder = FolderFor(spec);
        Directory.CreateDirectory(folder);
        using var http = new HttpClient { Timeout = TimeSpan.FromHours(2) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Prinotor/1.0");

        // ApproxBytes is only an estimate, so the reported total is raised to match whatever has
        // been received.
        long done = 0, total = spec.ApproxBytes;
        foreach (var file in Files)
        {
            string target = Path.Combine(folder, file);
            if (File.Exists(target))
            {
                // Files already on disk still count toward progress, so the bar starts where the
                // last attempt stopped.
                done += new FileInfo(target).Length;
                progress(done, total);
                continue;
            }
            // Each file is written under a ".download" name and renamed only once it is complete.
            // A file found under its final name is therefore taken as whole, and an interrupted
            // one is started again from zero: File.Create truncates the old part.
            string part = target + ".download", url = spec.Url(file);
            // As for the installer's add-ons, PRINOTOR_SETUP_MODELS_URL stands in for huggingface.co (tests serve the files themselves).
            if (Environment.GetEnvironmentVariable("PRINOTOR_SETUP_MODELS_URL") is { Length: > 0 } mirror) url = mirror.TrimEnd('/') + new Uri(url).AbsolutePath;
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var output = File.Create(part);
            var buffer = new byte[1 << 16];
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                progress(done, Math.Max(total, done));
            }
            // These must be closed here, before the move. The using declarations would only
            // dispose them at the end of the loop body, which is after File.Move, and the move
            // would then hit an open file. The second dispose from using does nothing.
            await output.DisposeAsync();
            await input.DisposeAsync();
            response.Dispose();
            File.Move(part, target, overwrite: true);
        }
        log.Info($"Installed AI model {spec.Id} in {folder}");
    }

    private ClipModel Model()
    {
        var spec = Current;
        lock (_gate)
        {
            if (_model is { } have && have.Id == spec.Id) return have.Model;
            // The old model is not disposed here because another thread may still be embedding
            // with it. Retired models stay loaded until Dispose.
            if (_model is { } old) _retired.Add(old.Model);
            var loaded = new ClipModel(FolderFor(spec), spec.Id);
            _model = (spec.Id, loaded);
            // The tagger wraps the previous model, so it has to be rebuilt.
            _tagger = null;
            return loaded;
        }
    }

    /// <summary>The bar a picture must clear to count as a match.</summary>
    public float MatchLevel => Current.TagMargin;

    /// <summary>
    /// Pictures worth showing for a description, best first. Always local (fast, so it can run
    /// as you type), then folded with the cloud descriptions' matches when there are any.
    /// </summary>
    public IReadOnlyList<AiMatch> FindMatches(string description)
    {
        if (string.IsNullOrWhiteSpace(description)) return [];
        var local = LocalMatches(description);

        // Cloud search runs only when there are cloud descriptions.
        var said = cloud.Descriptions().Count != 0 ? cloud.Search(description) : [];
        if (said.Count == 0) return local;

        var scores = local.ToDictionary(m => m.MediaId, m => m.Score);
        foreach (var (id, score) in said)
        {
            // A cloud match gets a score just above the bar, and the higher of this and the local
            // score is kept. For example, a cloud score of 1 gives MatchLevel + 0.065. The
            // float.MinValue default means an id only the cloud found takes the cloud score.
            scores[id] = Math.Max(scores.GetValueOrDefault(id, float.MinValue),
                MatchLevel + .035f + .03f * score);
        }
        return scores.Select(kv => new AiMatch(kv.Key, kv.Value)).OrderByDescending(m => m.Score).ToList();
    }

    private IReadOnlyList<AiMatch> LocalMatches(string description)
    {
        // With no local model this returns nothing, but FindMatches can still return cloud
        // matches.
        if (!IsInstalledCurrent) return [];
        var model = Model();
        float[] vector = TextMatcher.Describe(model, description);
        float[] scene = model.EmbedText("a photo.");
        return TextMatcher.Rank(vector, scene, Analyses()
            .Where(kv => kv.Value.Embedding != null)
            .Select(kv => (kv.Key, kv.Value.Embedding!)));
    }

    /// <summary>Pictures like these, best first.</summary>
    public IReadOnlyList<SimilarMatch> SimilarTo(IEnumerable<MediaFile> folder, IEnumerable<MediaFile> others)
    {
        if (!IsInstalledCurrent) return [];
        var analyses = Analyses();
        var profile = folder
            .Select(f => analyses.GetValueOrDefault(f.Id))
            .Where(a => a?.Embedding != null)
            .Select(a => (a!.Embedding, a.TakenLocal))
            .ToList();
        var pool = others
            .Select(f => analyses.GetValueOrDefault(f.Id))
            .Where(a => a?.Embedding != null)
            .Select(a => (a!.MediaId, a.Embedding, a.TakenLocal));
        return SimilarPhotos.Rank(profile, pool);
    }

    /// <summary>Groups of pictures that show the same thing, at the chosen closeness.</summary>
    public IReadOnlyList<SimilarGroup> SimilarGroups(IEnumerable<MediaFile> photos, SimilarLevel level,
                                                     CancellationToken ct = default, Action<double>? progress = null)
    {
        if (!IsInstalledCurrent) return [];
        var analyses = Analyses();
        return Prinotor.Premium.Ai.SimilarGroups.Find(
            photos.Select(f => analyses.GetValueOrDefault(f.Id))
                  .Where(a => a?.Embedding != null)
                  .Select(a => new SimilarItem(a!.MediaId, a.Embedding, a.TakenLocal))
                  .ToList(), level, ct, progress);
    }

    /// <summary>Up to <paramref name="count"/> ids, mixed, so that pictures too alike
    /// aren't picked together whenever the folder has the variety to spare.</summary>
    public List<long> PickVaried(IReadOnlyList<MediaFile> photos, int count, Func<MediaFile, float> bonus)
    {
        var analyses = IsInstalledCurrent ? Analyses() : null;
        return VariedPick.Pick(
            photos.Take(4000).Select(f => (f.Id, analyses?.GetValueOrDefault(f.Id)?.Embedding, bonus(f))).ToList(), count);
    }

    /// <summary>The photos that have been looked at with the current model.</summary>
    public IReadOnlyCollection<long> AnalysedIds() => (IReadOnlyCollection<long>)Analyses().Keys;

    /// <summary>Each picture's "good vs bad" score - the same measure best-shot
    /// uses - so a filter can tell a good shot from a bad one.</summary>
    public IReadOnlyDictionary<long, float> Looks()
    {
        if (!IsInstalledCurrent) return new Dictionary<long, float>();
        string version = ModelId;
        long rows = AnalysisVersion();
        lock (_gate)
            if (_looks is { } have && have.Model == version && have.Rows == rows)
                return have.Scores;

        var model = Model();
        // A positive score means the embedding is closer to the "good" captions than to the "bad"
        // ones.
        var good = Mean(BestShot.GoodLooks.Select(model.EmbedText));
        var bad = Mean(BestShot.BadLooks.Select(model.EmbedText));
        var scores = Analyses()
            .Where(kv => kv.Value.Embedding != null)
            .ToDictionary(kv => kv.Key,
                          kv => ClipModel.Dot(kv.Value.Embedding!, good) - ClipModel.Dot(kv.Value.Embedding!, bad));
        lock (_gate) _looks = (version, rows, scores);
        return scores;
    }

    private (string Model, long Rows, IReadOnlyDictionary<long, float> Scores)? _looks;

    /// <summary>Pictures of an animal's face, for the People section to separate them.</summary>
    public IReadOnlySet<long> AnimalPhotos()
    {
        if (!IsInstalledCurrent) return new HashSet<long>();
        string version = ModelId;
        long rows = AnalysisVersion();
        lock (_gate)
            if (_animals is { } have && have.Model == version && have.Rows == rows)
                return have.Ids;

        var model = Model();
        var animal = Mean(AnimalLooks.Select(model.EmbedText));
        var people = Mean(PeopleLooks.Select(model.EmbedText));
        var ids = Analyses()
            .Where(kv => { var v = kv.Value.Embedding; return v != null && ClipModel.Dot(v, animal) - ClipModel.Dot(v, people) > AnimalMargin; })
            .Select(kv => kv.Key)
            .ToHashSet();
        lock (_gate) _animals = (version, rows, ids);
        log.Info($"People: {ids.Count} photo(s) look like an animal's portrait (their faces aren't asked about)");
        return ids;
    }

    internal const float AnimalMargin = 0.01f;
    internal static readonly string[] AnimalLooks = ["a photo of a dog", "a photo of a cat", "a close-up photo of a pet animal's face"];
    internal static readonly string[] PeopleLooks = ["a photo of a person", "a photo of people", "a close-up photo of a person's face"];

    private (string Model, long Rows, IReadOnlySet<long> Ids)? _animals;

    private static float[] Mean(IEnumerable<float[]> all)
    {
        var list = all.ToList();
        // Mean needs at least one vector: an empty sequence throws at list[0]. The result is not
        // normalized.
        var mean = new float[list[0].Length];
        foreach (var v in list)
            for (int i = 0; i < mean.Length; i++) mean[i] += v[i] / list.Count;
        return mean;
    }

    /// <summary>How much each analysed picture looks like this one.</summary>
    public IReadOnlyDictionary<long, float> LooksAlikeTo(long mediaId)
    {
        if (!IsInstalledCurrent) return new Dictionary<long, float>();
        var analyses = Analyses();
        // An unanalysed source gives an empty result. Otherwise the source itself is included with
        // its own score.
        var source = analyses.GetValueOrDefault(mediaId)?.Embedding;
        if (source == null) return new Dictionary<long, float>();
        return analyses.Where(kv => kv.Value.Embedding != null)
                       .ToDictionary(kv => kv.Key, kv => ClipModel.Dot(source, kv.Value.Embedding!));
    }

    /// <summary>When each photo was taken, for the photos analysed with the current model.</summary>
    public IReadOnlyDictionary<long, DateTime> TakenDates()
    {
        string version = ModelId;
        long rows = AnalysisVersion();
        lock (_gate)
            if (_taken is { } have && have.Model == version && have.Rows == rows)
                return have.Dates;

        // Unlike the other lookups, this doesn't require the model to be installed.
        var dates = catalog.GetTakenDates(version);
        lock (_gate) _taken = (version, rows, dates);
        return dates;
    }

    private (string Model, long Rows, IReadOnlyDictionary<long, DateTime> Dates)? _taken;

    /// <summary>Null until the current model is on this computer.</summary>
    private ContentTagger? Tagger()
    {
        if (!IsInstalledCurrent) return null;
        var model = Model();
        var spec = Current;
        lock (_gate)
        {
            if (_tagger is { } have && have.Id == spec.Id) return have.Tagger;
            var built = new ContentTagger(model, spec.TagMargin);
            _tagger = (spec.Id, built);
            return built;
        }
    }

    /// <summary>
    /// What is in each photo, for every photo the selected model has been run on. Cloud
    /// descriptions, where there are any, are <i>added</i> to the model's own tags rather
    /// than replacing them.
    /// </summary>
    public IReadOnlyDictionary<long, IReadOnlyList<string>> BuildTags()
    {
        var local = LocalTags();
        var described = cloud.Descriptions();
        if (described.Count == 0) return local;

        // This cache is keyed on the identity of the local dictionary. LocalTags hands back the
        // same instance until the model or the analyses change, so a new instance means the local
        // side changed.
        long rows = catalog.TableVersion("media_cloud");
        lock (_gate)
            if (_merged is { } have &&
                ReferenceEquals(have.Local, local) && have.CloudRows == rows)
                return have.Merged;

        var merged = new Dictionary<long, IReadOnlyList<string>>(local);
        foreach (var (id, d) in described)
            if (d.Tags.Count > 0)
                merged[id] = merged.TryGetValue(id, out var mine)
                    ? mine.Union(d.Tags, StringComparer.OrdinalIgnoreCase).ToList()
                    : d.Tags;

        lock (_gate) _merged = (local, rows, merged);
        return merged;
    }

    private IReadOnlyDictionary<long, IReadOnlyList<string>> LocalTags()
    {
        var tagger = Tagger();
        if (tagger == null) return NoTags;

        string version = ModelId;
        long rows = AnalysisVersion();
        lock (_gate)
            if (_tags is { } have && have.Model == version && have.Rows == rows)
                return have.Tags;

        var tags = Analyses()
            .Where(kv => kv.Value.Embedding != null)
            .ToDictionary(kv => kv.Key, kv => tagger.Tag(kv.Value.Embedding!));
        lock (_gate) _tags = (version, rows, tags);
        return tags;
    }

    private static readonly IReadOnlyDictionary<long, IReadOnlyList<string>> NoTags =
        new Dictionary<long, IReadOnlyList<string>>();
    private (string Model, long Rows, IReadOnlyDictionary<long, IReadOnlyList<string>> Tags)? _tags;
    private (IReadOnlyDictionary<long, IReadOnlyList<string>> Local, long CloudRows,
             IReadOnlyDictionary<long, IReadOnlyList<string>> Merged)? _merged;

    string? ISmartSearch.ModelName => IsInstalledCurrent ? Current.Name : null;

    /// <summary>Photos that still need the current model's attention: new ones and ones that changed.
    /// Ones on a disconnected drive aren't counted - the scan sets them aside and will give them
    /// their look when the drive comes back.</summary>
    public int PendingAnalysisCount() => catalog.GetMediaNeedingAnalysis(ModelId)
        .Count(f => roots.IsOnline(f.RootId));

    /// <summary>Looks at every photo that needs it and stores the result, so it happens once
    /// rather than on every search. Photos too damaged to decode are recorded as such so
    /// they stop showing up every time.</summary>
    public async Task AnalyzeAsync(Action<int, int, string?> progress, CancellationToken ct)
    {
        var model = Model();
        // The ids come from the loaded model rather than from ModelId. That way, if Use switches
        // models mid-scan, each result is still saved under the model that produced it.
        var todo = catalog.GetMediaNeedingAnalysis(model.ModelId).Where(f => roots.IsOnline(f.RootId)).ToList();
        for (int i = 0; i < todo.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = todo[i];
            // Progress is reported before each file, then once more at the end with a null name.
            progress(i, todo.Count, file.FileName);

            var root = roots.Get(file.RootId);
            // A file whose root is gone is skipped without a record, so it stays pending.
            if (root is null) continue;
            try
            {
                string path = PathGuard.Resolve(root.Path, file.RelativePath);
                DateTime? taken;
                // Only the first 64 KB are read to find the taken date.
                using (var header = PathGuard.OpenRead(root.Path, file.RelativePath, 64 * 1024))
                    taken = TakenDate.Read(header);

                float[]? embedding = null;
                string? error = null;

                if (file.Kind == MediaKind.Photo)
                {
                    // Through the same decoder the viewer uses, so an HEIC or a RAW the web
                    // browser can't open still gets looked at.
                    var rgb = await images.DecodeForAiAsync(
                        () => PathGuard.OpenRead(root.Path, file.RelativePath, 64 * 1024), file.Extension);
                    if (rgb is null) error = $"Can't decode {file.Extension} on this PC (a Windows codec may be missing).";
                    else embedding = await Task.Run(() =>
                        model.EmbedImage(ClipPreprocess.FromRgb(rgb.Pixels, rgb.Width, rgb.Height, rgb.Stride)), ct);
                }
                else if (file.Kind == MediaKind.Video)
                {
                    (embedding, error) = await EmbedVideoAsync(model, path, ct);
                }

                catalog.SaveAnalysis(file.Id, model.ModelId, file.Size, file.ModifiedUtc, embedding, taken, error);
                embedding = null;
                error = null;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OnnxRuntimeException or InvalidOperationException)
            {
                // Corrupt or truncated media, a missing codec, the drive vanishing: record it
                // and move on - one unreadable photo must not abort the whole scan.
                catalog.SaveAnalysis(file.Id, model.ModelId, file.Size, file.ModifiedUtc, null, null, ex.Message);
            }
        }
        progress(todo.Count, todo.Count, null);
    }

    /// <summary>
    /// A video, as the sum of up to three frames spread over it, so a title card or a black
    /// frame doesn't decide what it shows; re-normalized, so a video sits next to the photos.
    /// Null when not even one frame can be read, which is recorded rather than retried.
    /// </summary>
    private async Task<(float[]? Embedding, string? Error)> EmbedVideoAsync(
        ClipModel model, string path, CancellationToken ct)
    {
        if (!ffmpeg.IsAvailable)
            return (null, "Install FFmpeg to get AI suggestions for videos.");

        double duration = await ffmpeg.ProbeDurationAsync(path, ct) ?? 0;
        // Videos longer than 2 s are sampled at 15%, 50% and 85%; a 60 s video gives 9 s, 30 s and
        // 51 s. A short video, or one whose length can't be probed (which counts as 0), gets a
        // single frame at the start.
        double[] times = duration > 2
            ? [duration * .15, duration * .5, duration * .85]
            : [0];

        var vectors = new List<float[]>();
        foreach (double at in times)
        {
            byte[]? jpg = await ffmpeg.VideoFrameAsync(path, width: 320, ct, seconds: at);
            if (jpg is null) continue;
            var rgb = await images.DecodeForAiAsync(() => new MemoryStream(jpg));
            if (rgb is null) continue;
            vectors.Add(await Task.Run(() =>
                model.EmbedImage(ClipPreprocess.FromRgb(rgb.Pixels, rgb.Width, rgb.Height, rgb.Stride)), ct));
        }
        if (vectors.Count == 0)
            return (null, "Couldn't read frames from this video.");

        // The frames are summed rather than averaged. Normalize removes the scale anyway, so the
        // result is the same direction as the mean.
        var mean = new float[vectors[0].Length];
        foreach (var v in vectors)
            for (int i = 0; i < mean.Length; i++) mean[i] += v[i];
        return (ClipModel.Normalize(mean), null);
    }

    public void Dispose()
    {
        // The timer is stopped first so its callback can't run while the models are disposed.
        _analysesTimer?.Dispose();
        lock (_gate)
        {
            _model?.Model.Dispose();
            foreach (var old in _retired) old.Dispose();
        }
    }
}
