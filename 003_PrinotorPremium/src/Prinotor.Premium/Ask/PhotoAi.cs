/*
 * Runs the photo editor's local image models and tracks whether they are installed. One part
 * downloads model files and the generator executable, reporting byte progress across several files
 * as one running total. Another part removes backgrounds: an ONNX Runtime session, created on
 * first use and kept for reuse, turns the image into a per-pixel subject mask. Every other
 * operation writes PNGs into its own temporary folder, runs the stable-diffusion.cpp command-line
 * tool with model-specific arguments through RunAsync, decodes the output PNG and deletes the
 * folder. RunAsync reads step progress and error lines from the tool's output. The ONNX session is
 * shared under one lock, which Dispose also takes.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Prinotor.Core.Ai;
using Prinotor.Core.Catalog;
using Prinotor.Core.Editing;
using Prinotor.Web.Services;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Prinotor.Premium.Ask;

/// <summary>
/// The local image brain for the photo editor:
/// <list type="bullet">
///   <item>background removal using BiRefNet-lite (runs on ONNX Runtime)</item>
///   <item>area changes using Stable Diffusion 1.5 inpainting through stable-diffusion.cpp
///         (an executable runs on CPU or Vulkan, or CUDA when the computer has an NVIDIA card)</item>
/// </list>
/// Both download once and then work offline. The image never leaves the computer.
/// </summary>
public sealed partial class PhotoAi : IDisposable
{
    /// <summary>
    /// Services passed in by the constructor; _catalog stores the preferred model setting.
    /// </summary>
    private readonly AppDataPaths _paths;
    private readonly ImageService _images;
    private readonly CatalogDb _catalog;

    /// <summary>
    /// Key for the generator choice in the catalog's settings; the stored strings are the ones
    /// mapped in Preferred.
    /// </summary>
    public const string ImageModelSetting = "images.model";   // "klein" | "sd15" | "dreamshaper8" | "openai"

    /// <summary>Which generator people pick when they have a choice.</summary>
    public ImageModel Preferred
    {
        // Any unrecognised value, including a setting that was never written, reads back as Klein.
        get => _catalog.GetSetting(ImageModelSetting) switch
        {
            "sd15" => ImageModel.Sd15,
            "dreamshaper8" => ImageModel.DreamShaper8,
            "openai" => ImageModel.OpenAI,
            _ => ImageModel.Klein,
        };
        // Klein and any value without its own case are stored as "klein", so reading back after a
        // write gives the same model.
        set => _catalog.SetSetting(ImageModelSetting, value switch
        {
            ImageModel.Sd15 => "sd15",
            ImageModel.DreamShaper8 => "dreamshaper8",
            ImageModel.OpenAI => "openai",
            _ => "klein",
        });
    }

    /// <summary>
    /// Display text for a model; the default case covers Sd15.
    /// </summary>
    public static string Label(ImageModel m) => m switch
    {
        ImageModel.Klein => "FLUX.2 klein",
        ImageModel.OpenAI => "OpenAI (cloud)",
        ImageModel.DreamShaper8 => "DreamShaper 8",
        _ => "SD 1.5",
    };

    private readonly FileLog _log;
    private readonly CloudAiService _cloud;

    public PhotoAi(AppDataPaths paths, ImageService images, CatalogDb catalog, FileLog log, CloudAiService cloud)
    {
        _paths = paths; _images = images; _catalog = catalog; _log = log; _cloud = cloud;
    }

    // ───────────────────────── where things are ─────────────────────────

    private string BgModelPath => Path.Combine(_paths.ModelsFolder, "birefnet-lite", "model.onnx");
    /// <summary>
    /// The executable and model paths below are also the install targets, so installed-or-not
    /// checks are plain file-existence tests on them.
    /// </summary>
    private string SdModelPath => Path.Combine(_paths.ModelsFolder, "sd15-inpaint", "sd15-inpainting-f16.gguf");
    private string KleinDir => Path.Combine(_paths.ModelsFolder, "flux2-klein");
    private string EsrganPath => Path.Combine(_paths.ModelsFolder, "esrgan", "RealESRGAN_x4plus.pth");
    /// <summary>
    /// CUDA and Vulkan builds go to separate folders, so both can be present at once.
    /// </summary>
    private string CudaDir => Path.Combine(_paths.ToolsFolder, "sdcpp-cuda");
    private string VulkanDir => Path.Combine(_paths.ToolsFolder, "sdcpp");

    /// <summary>The stable-diffusion.cpp builds. CUDA goes with NVIDIA cards, Vulkan with everything else.</summary>
    private static readonly string[] CudaZips = { "cudart-sd-bin-win-cu12-x64.zip", "sd-master-37bc88b-bin-win-cuda12-x64.zip" };
    /// <summary>
    /// Each entry is downloaded from SdRelease and extracted into the same folder as the other
    /// entries for that build.
    /// </summary>
    private static readonly string[] VulkanZips = { "sd-master-37bc88b-bin-win-vulkan-x64.zip" };

    /// <summary>
    /// Looks for the CUDA driver library in the system folder; no GPU query is made.
    /// </summary>
    public static bool HasNvidia => File.Exists(Path.Combine(Environment.SystemDirectory, "nvcuda.dll"));

    /// <summary>
    /// The order matters: KleinAsync reads these by index as diffusion model, text encoder and VAE.
    /// Byte counts only feed progress totals.
    /// </summary>
    private static readonly (string Name, string Url, long Bytes)[] KleinFiles =
    {
        ("flux-2-klein-4b-Q4_0.gguf", "https://huggingface.co/leejet/FLUX.2-klein-4B-GGUF/resolve/main/flux-2-klein-4b-Q4_0.gguf", 2_460_378_560),
        ("Qwen3-4B-Q4_K_M.gguf", "https://huggingface.co/unsloth/Qwen3-4B-GGUF/resolve/main/Qwen3-4B-Q4_K_M.gguf", 2_497_281_312),
        ("flux2-vae.safetensors", "https://huggingface.co/Comfy-Org/flux2-klein-4B/resolve/main/split_files/vae/flux2-vae.safetensors", 336_211_292),
    };

    /// <summary>
    /// The CUDA folder is checked first, so its sd-cli.exe wins when both builds are installed;
    /// null when neither is there.
    /// </summary>
    private string? SdExe => new[] { CudaDir, VulkanDir }
        .Select(d => Path.Combine(d, "sd-cli.exe")).FirstOrDefault(File.Exists);

    /// <summary>
    /// Recomputed from the disk on each read, since installs can finish at any time.
    /// </summary>
    public PhotoAiStatus Status
    {
        get
        {
            // Both the SD 1.5 inpainting model and an executable are needed before the generator
            // counts as ready.
            var generator = File.Exists(SdModelPath) && SdExe is not null;
            var klein = SdExe is not null && KleinFiles.All(f => File.Exists(Path.Combine(KleinDir, f.Name)));
            // Picks a model that can actually run. A Preferred of Sd15 with no SD model but klein
            // installed gives Klein. Any other Preferred, OpenAI and DreamShaper8 included, gives
            // Klein when klein is installed or the generator isn't, otherwise Sd15.
            var preferred = Preferred == ImageModel.Sd15
                ? (!generator && klein ? ImageModel.Klein : ImageModel.Sd15)
                : (klein || !generator ? ImageModel.Klein : ImageModel.Sd15);
            // The CUDA flag is a path-prefix test on the executable; with no executable the empty
            // string never matches, so it is false.
            return new(
                File.Exists(BgModelPath),
                generator,
                (SdExe ?? "").StartsWith(CudaDir, StringComparison.OrdinalIgnoreCase),
                klein,
                preferred,
                File.Exists(EsrganPath));
        }
    }

    // ───────────────────────── downloading ─────────────────────────

    private const string BgUrl = "https://huggingface.co/onnx-community/BiRefNet_lite-ONNX/resolve/main/onnx/model.onnx";
    /// <summary>
    /// These byte sizes are only for progress totals; DownloadAsync widens the total if a file
    /// turns out larger.
    /// </summary>
    private const long BgBytes = 224_000_000;
    private const string SdModelUrl = "https://huggingface.co/gpustack/stable-diffusion-v1-5-inpainting-GGUF/resolve/main/stable-diffusion-v1-5-inpainting-FP16.gguf";
    private const long SdModelBytes = 2_133_000_000;
    private const string SdRelease = "https://github.com/leejet/stable-diffusion.cpp/releases/download/master-1028-37bc88b/";
    private const long CudaBytes = 930_000_000;
    private const long VulkanBytes = 30_000_000;
    private const string EsrganUrl = "https://github.com/xinntao/Real-ESRGAN/releases/download/v0.1.0/RealESRGAN_x4plus.pth";
    private const long EsrganBytes = 67_040_989;

    /// <summary>
    /// Counts only the pieces still missing, so a partial install shows the remaining download.
    /// </summary>
    public long KleinDownloadBytes =>
        KleinFiles.Where(f => !File.Exists(Path.Combine(KleinDir, f.Name))).Sum(f => f.Bytes)
        + (File.Exists(EsrganPath) ? 0 : EsrganBytes)
        + (SdExe is null ? (HasNvidia ? CudaBytes : VulkanBytes) : 0);

    public long BackgroundDownloadBytes => BgBytes;
    /// <summary>
    /// Always includes the runtime build, even when one is installed; InstallGeneratorAsync evens
    /// this out by crediting those bytes as done.
    /// </summary>
    public long GeneratorDownloadBytes => SdModelBytes + (HasNvidia ? CudaBytes : VulkanBytes);

    public async Task InstallBackgroundAsync(Action<long, long> progress, CancellationToken ct)
    {
        // Starts at zero done; a model file that already exists is just counted as complete.
        await DownloadAsync(BgUrl, BgModelPath, 0, BgBytes, progress, ct);
        _log.Info("Installed the background-removal model.");
    }

    public async Task InstallGeneratorAsync(Action<long, long> progress, CancellationToken ct)
    {
        // done is passed through each DownloadAsync call and returned, so the progress bar moves
        // through all files as one.
        long total = GeneratorDownloadBytes, done = 0;
        // The runtime is fetched only when no build exists; the build chosen depends on HasNvidia
        // at install time.
        if (SdExe is null)
        {
            var dir = HasNvidia ? CudaDir : VulkanDir;
            Directory.CreateDirectory(dir);
            foreach (var zip in HasNvidia ? CudaZips : VulkanZips)
            {
                var file = Path.Combine(dir, zip);
                done = await DownloadAsync(SdRelease + zip, file, done, total, progress, ct);
                // If extraction throws, the zip stays on disk and a retry counts it as already
                // downloaded, then extracts it again.
                System.IO.Compression.ZipFile.ExtractToDirectory(file, dir, overwriteFiles: true);
                File.Delete(file);
            }
        }
        else done += HasNvidia ? CudaBytes : VulkanBytes;

        // If the model already exists, DownloadAsync adds its file length instead of downloading.
        await DownloadAsync(SdModelUrl, SdModelPath, done, total, progress, ct);
        _log.Info("Installed the image generator.");
    }

    /// <summary>Downloads FLUX.2 klein and Real-ESRGAN, and the generator build this PC needs if there isn't one yet.</summary>
    public async Task InstallKleinAsync(Action<long, long> progress, CancellationToken ct)
    {
        // KleinDownloadBytes already leaves out pieces that are present, so nothing is credited
        // for skipped items here.
        long total = KleinDownloadBytes, done = 0;
        if (SdExe is null)
        {
            var dir = HasNvidia ? CudaDir : VulkanDir;
            Directory.CreateDirectory(dir);
            foreach (var zip in HasNvidia ? CudaZips : VulkanZips)
            {
                var file = Path.Combine(dir, zip);
                done = await DownloadAsync(SdRelease + zip, file, done, total, progress, ct);
                System.IO.Compression.ZipFile.ExtractToDirectory(file, dir, overwriteFiles: true);
                File.Delete(file);
            }
        }

        // Only missing files are downloaded; ones present are skipped without adding to done,
        // which matches how the total was counted.
        foreach (var (name, url, _) in KleinFiles)
        {
            var target = Path.Combine(KleinDir, name);
            if (!File.Exists(target)) done = await DownloadAsync(url, target, done, total, progress, ct);
        }

        // Real-ESRGAN comes with this install because UpscaleAsync needs it.
        if (!File.Exists(EsrganPath))
            await DownloadAsync(EsrganUrl, EsrganPath, done, total, progress, ct);

        _log.Info("Installed FLUX.2 klein.");
    }

    // ───────────────────────── the models ─────────────────────────

    private InferenceSession? _bg;

    /// <summary>
    /// Returns the new running byte count so callers can chain several downloads into one progress
    /// total.
    /// </summary>
    private static async Task<long> DownloadAsync(string url, string target, long done, long total,
        Action<long, long> progress, CancellationToken ct)
    {
        // An existing target counts as finished and adds its real length, so installs can resume
        // file by file.
        if (File.Exists(target))
        {
            done += new FileInfo(target).Length;
            progress(done, total);
            return done;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A fresh client with a long timeout per file, since single files run to gigabytes.
        using var http = new HttpClient { Timeout = TimeSpan.FromHours(3) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Prinotor/1.0");
        // Data is written to a side file and renamed only once complete, so a half-written target
        // never passes the File.Exists checks. A leftover side file from an interrupted run is
        // truncated by File.Create on the next try.
        var part = target + ".download";
        // Reading from headers keeps the body streamed instead of buffered in memory.
        using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var output = File.Create(part);
            var buffer = new byte[65536];
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                // Widening the total to done keeps the reported fraction at or below one when a
                // file is larger than its estimate.
                progress(done, Math.Max(total, done));
            }
        }
        // The using block above has closed both streams, which the move needs.
        File.Move(part, target, overwrite: true);
        return done;
    }

    /// <summary>
    /// Returns, for every pixel, how much it belongs to the subject (0 to 1), so the
    /// background can be turned transparent. Runs on ONNX Runtime's CPU provider.
    /// </summary>
    public Task<float[]> SubjectMaskAsync(RgbaImage img, CancellationToken ct = default)
        => Task.Run(() =>
    {
        // The model takes a fixed 1024 by 1024 input whatever the aspect ratio; the mask is
        // stretched back to the original size at the end.
        var resized = PhotoOps.Resize(img, 1024, 1024);
        var tensor = new DenseTensor<float>(new[] { 1, 3, 1024, 1024 });
        var mean = new[] { 0.485f, 0.456f, 0.406f };
        var std = new[] { 0.229f, 0.224f, 0.225f };
        for (int y = 0; y < 1024; y++)
        for (int x = 0; x < 1024; x++)
        {
            // Px holds four bytes per pixel (RGBA), so pixel x=2, y=1 starts at (1*1024+2)*4 =
            // 4104; the alpha byte is skipped.
            var i = (y * 1024 + x) * 4;
            for (int c = 0; c < 3; c++)
                tensor[0, c, y, x] = (resized.Px[i + c] / 255f - mean[c]) / std[c];
        }

        // Cancellation is checked once, before the model runs; the run itself isn't interrupted.
        ct.ThrowIfCancellationRequested();
        AiRuntime.EnsureReady();
        InferenceSession session;
        // The lazy session is created under the same lock Dispose uses, so only one session is
        // created and it is reused on later calls.
        lock (_gate)
        {
            session = _bg ??= new InferenceSession(BgModelPath,
                new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL });
        }

        using var results = session.Run(new[]
        {
            NamedOnnxValue.CreateFromTensor(session.InputMetadata.Keys.First(), tensor),
        });
        var map = results.First().AsEnumerable<float>().ToArray();
        // The output is raw scores; a sigmoid maps them to 0..1, so a score of 0 becomes 0.5.
        var alpha = map.Select(v => 1f / (1f + MathF.Exp(-v))).ToArray();
        return PhotoOps.Resize(alpha, 1024, 1024, img.Width, img.Height);
    }, ct);

    /// <summary>
    /// Fills the area painted over and leaves the rest of the picture untouched.
    /// Only a small crop around the change goes through the generator, so this is
    /// quick, and what comes back never drifts because everything outside the
    /// painted area is pasted back afterwards.
    /// </summary>
    public async Task<RgbaImage> FillAsync(RgbaImage img, float[] mask, string prompt,
        IProgress<double> progress, CancellationToken ct)
    {
        // Prompts are checked before any file work starts; a rejection comes back as the exception
        // message.
        var problem = PromptGuard.Check(prompt);
        if (problem is not null) throw new InvalidOperationException(problem);
        var exe = SdExe ?? throw new InvalidOperationException("The image generator isn't installed yet.");

        // Work out where the change happened, plus a margin of the real picture around it.
        var box = PhotoOps.RegionFor(mask, img.Width, img.Height, 0.25f)
            ?? throw new InvalidOperationException("Paint over the area to change first.");
        // The crop box is scaled to a size the generator accepts, based on a side of 640 and steps
        // of 64.
        var (gw, gh) = PhotoOps.GenerationSize(box.W, box.H, side: 640, step: 64);

        // Transparent pictures are first composited over solid mid-grey, so the generator gets an
        // opaque crop.
        var crop = PhotoOps.Resize(PhotoOps.Crop(img.HasTransparency() ? PhotoOps.Over(img, RgbaImage.Solid(img.Width, img.Height, new Rgb(128, 128, 128))) : img, box), gw, gh);
        var boxMask = PhotoOps.Crop(mask, img.Width, box);
        // The resized mask is made strictly 0 or 1 at 0.5, because the mask PNG is pure black and
        // white.
        var genMask = PhotoOps.Resize(boxMask, box.W, box.H, gw, gh).Select(m => m > 0.5f ? 1f : 0f).ToArray();

        // A few pixels of slack keeps the change from stopping at the edge of the brush mark.
        genMask = PhotoOps.Grow(genMask, gw, gh, 6);

        // A unique folder per call keeps concurrent edits from overwriting each other's files.
        var work = Path.Combine(_paths.TempFolder, "edit-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(work);
        try
        {
            var inPath = Path.Combine(work, "in.png");
            var maskPath = Path.Combine(work, "mask.png");
            var outPath = Path.Combine(work, "out.png");
            await File.WriteAllBytesAsync(inPath, await _images.EncodeAsync(crop, png: true, quality: 92), ct);
            // White marks pixels to regenerate, black keeps them; alpha is always opaque.
            var m = new RgbaImage(gw, gh);
            for (int i = 0; i < genMask.Length; i++)
            {
                var v = (byte)(genMask[i] > 0.5f ? 255 : 0);
                m.Px[i * 4] = m.Px[i * 4 + 1] = m.Px[i * 4 + 2] = v;
                m.Px[i * 4 + 3] = 255;
            }
            await File.WriteAllBytesAsync(maskPath, await _images.EncodeAsync(m, png: true, quality: 92), ct);

            // A fresh random seed each call gives a different result for the same prompt.
            var args = new List<string>
            {
                "-m", SdModelPath, "-i", inPath, "--mask", maskPath, "-o", outPath,
                "-p", prompt.Trim() + ", high quality photo, natural light, realistic",
                "-n", PromptGuard.Negative,
                "--strength", "1.0", "--steps", "25", "--cfg-scale", "7.5",
                "--sampling-method", "dpm++2m", "--scheduler", "karras",
                "-W", gw.ToString(), "-H", gh.ToString(), "--seed", Random.Shared.Next(1, int.MaxValue).ToString(),
            };
            // Outside the CUDA build, run on a Vulkan GPU when there is one.
            if (!exe.StartsWith(CudaDir, StringComparison.OrdinalIgnoreCase)
                && await VulkanDeviceAsync(exe) is { } dev)
                args.AddRange(new[] { "--backend", dev });

            // RunAsync throws on a non-zero exit, so the code below only runs after success.
            await RunAsync(exe, args, progress, ct);
            var generated = await _images.DecodeRgbaAsync(() => File.OpenRead(outPath), 4096)
                ?? throw new InvalidOperationException("The image generator didn't produce a picture.");

            // The generated crop is scaled back from generation size to the box's pixel size
            // before blending.
            var patch = PhotoOps.Resize(generated, box.W, box.H);
            // The blend mask comes from the original soft mask, grown by 2 and feathered by at
            // least 4 pixels. A 1200 by 800 box feathers by 800/80 = 10; a 200 by 150 box gives 1,
            // so 4 is used.
            var blend = PhotoOps.Feather(PhotoOps.Grow(boxMask, box.W, box.H, 2), box.W, box.H,
                Math.Max(4, Math.Min(box.W, box.H) / 80));
            // Only the box area is blended, so pixels outside the painted region stay those of the
            // original picture.
            return PhotoOps.PasteBlended(img, patch, blend, box);
        }
        finally { TryDelete(work); }
    }

    // ───────────────────────── Stable Diffusion (text to image) ─────────────────────────

    private string DreamShaperPath => Path.Combine(_paths.ModelsFolder, "dreamshaper8", "DreamShaper_8_pruned.safetensors");
    /// <summary>
    /// Only the CUDA build is used here, never the Vulkan one.
    /// </summary>
    private string DreamShaperExe => Path.Combine(CudaDir, "sd-cli.exe");

    /// <summary>
    /// Needs both the checkpoint and the CUDA executable.
    /// </summary>
    public bool DreamShaperReady => File.Exists(DreamShaperPath) && File.Exists(DreamShaperExe);

    /// <summary>
    /// Text to image with DreamShaper 8 through the CUDA build of stable-diffusion.cpp.
    /// </summary>
    public async Task<RgbaImage> DreamShaperAsync(string prompt, IProgress<double> progress, CancellationToken ct)
    {
        // Each missing piece gets its own message, so the caller can say exactly what to install.
        var problem = PromptGuard.Check(prompt);
        if (problem is not null) throw new InvalidOperationException(problem);
        if (!File.Exists(DreamShaperExe)) throw new InvalidOperationException("DreamShaper 8 requires the CUDA image generator runtime.");
        if (!File.Exists(DreamShaperPath)) throw new InvalidOperationException("Missing DreamShaper 8 checkpoint: " + DreamShaperPath);
        var work = Path.Combine(_paths.TempFolder, "dreamshaper-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            var outPath = Path.Combine(work, "out.png");
            // Output size is fixed at 512 by 512 and the device is the first CUDA device, whatever
            // the prompt.
            string[] args =
            {
                "-m", DreamShaperPath,
                "-p", prompt.Trim(),
                "-n", PromptGuard.Negative,
                "-W", "512", "-H", "512",
                "--steps", "20", "--cfg-scale", "7", "--sampling-method", "euler",
                "--backend", "cuda0",
                "-o", outPath,
            };
            await RunAsync(DreamShaperExe, args, progress, ct);
            // The output file is checked separately so a missing picture and an unreadable one
            // give different messages.
            if (!File.Exists(outPath))
                throw new InvalidOperationException("DreamShaper 8 didn't produce a picture.");
            return await _images.DecodeRgbaAsync(() => File.OpenRead(outPath), 4096)
                ?? throw new InvalidOperationException("Couldn't decode the DreamShaper 8 output.");
        }
        finally
        {
            // Clean-up errors are swallowed so they never hide the result or the original
            // exception.
            try { Directory.Delete(work, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    // ───────────────────────── repainting a picture from an instruction ─────────────────────────

    public bool IsReady(ImageModel m) => m switch
    {
        ImageModel.Klein => Status.Klein,
        ImageModel.DreamShaper8 => DreamShaperReady,
        ImageModel.OpenAI => _cloud.HasKeyFor(CloudProvider.OpenAI),
        _ => Status.Generator,
    };

    /// <summary>
    /// Model names for messages; these differ from Label for OpenAI.
    /// </summary>
    public static string Name(ImageModel m) => m switch
    {
        ImageModel.Klein => "FLUX.2 klein",
        ImageModel.OpenAI => "OpenAI GPT-Image",
        ImageModel.DreamShaper8 => "DreamShaper 8",
        _ => "SD 1.5",
    };

    /// <summary>
    /// Repaints the picture from an instruction, keeping what it starts from, as an
    /// image-to-image pass through stable-diffusion.cpp with SD 1.5 or DreamShaper 8.
    /// FLUX.2 klein takes the picture as a reference instead and isn't used here.
    /// </summary>
    public async Task<RgbaImage> RepaintAsync(ImageModel model, string prompt, RgbaImage reference, float strength,
        IProgress<double> progress, CancellationToken ct)
    {
        // Two checks run: the general prompt check, then one for photo-edit instructions.
        var problem = PromptGuard.Check(prompt);
        if (problem is not null) throw new InvalidOperationException(problem);
        var editProblem = PromptGuard.CheckPhotoEdit(prompt);
        if (editProblem is not null) throw new InvalidOperationException(editProblem);

        // Klein is rejected as an argument error because it doesn't fit this path at all, not
        // because it is uninstalled.
        if (model == ImageModel.Klein)
            throw new ArgumentException("FLUX.2 klein changes pictures from instructions, not by repainting.", nameof(model));
        bool dream = model == ImageModel.DreamShaper8;
        // DreamShaper's executable and checkpoint are checked before IsReady, so the message names
        // the missing piece.
        if (dream && !File.Exists(DreamShaperExe))
            throw new InvalidOperationException("DreamShaper 8 needs the CUDA image generator (tools\\sdcpp-cuda\\sd-cli.exe), which isn't on this PC.");
        if (dream && !File.Exists(DreamShaperPath))
            throw new InvalidOperationException("Missing DreamShaper 8 checkpoint: " + DreamShaperPath);
        if (!IsReady(model)) throw new InvalidOperationException(Name(model) + " isn't downloaded yet.");

        var exe = dream ? DreamShaperExe : (SdExe ?? throw new InvalidOperationException("The image generator isn't installed yet."));
        // DreamShaper works near 512 in steps of 8; SD 1.5 uses the same 640/64 sizing as
        // FillAsync.
        var (gw, gh) = dream
            ? PhotoOps.GenerationSize(reference.Width, reference.Height, side: 512, step: 8)
            : PhotoOps.GenerationSize(reference.Width, reference.Height, side: 640, step: 64);
        var work = Path.Combine(_paths.TempFolder, "repaint-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(work);
        try
        {
            var inPath = Path.Combine(work, "in.png");
            var outPath = Path.Combine(work, "out.png");
            // The reference is scaled to generation size; the result comes back at that size, not
            // the original.
            await File.WriteAllBytesAsync(inPath, await _images.EncodeAsync(PhotoOps.Resize(reference, gw, gh), png: true, quality: 92), ct);

            // Strength is formatted with the invariant culture so 0.6 is always passed as "0.60",
            // with a dot, whatever the PC's locale.
            var args = new List<string>
            {
                "-m", dream ? DreamShaperPath : SdModelPath, "-i", inPath, "-o", outPath,
                "-p", prompt.Trim() + ", high quality, detailed",
                "-n", PromptGuard.PhotoEditNegative,
                "--strength", strength.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                "-W", gw.ToString(), "-H", gh.ToString(), "--seed", Random.Shared.Next(1, int.MaxValue).ToString(),
            };
            if (dream)
            {
                args.AddRange(new[] { "--steps", "20", "--cfg-scale", "7", "--sampling-method", "euler", "--backend", "cuda0" });
            }
            else
            {
                // SD 1.5 here is the inpainting model, so it gets a mask like FillAsync does.
                args.AddRange(new[] { "--steps", "28", "--cfg-scale", "7", "--sampling-method", "dpm++2m", "--scheduler", "karras" });
                // An all-white mask makes it inpaint everywhere, which is the same path
                // as a brush mask that covers the whole picture.
                var maskPath = Path.Combine(work, "mask.png");
                await File.WriteAllBytesAsync(maskPath, await _images.EncodeAsync(RgbaImage.Solid(gw, gh, new Rgb(255, 255, 255)), png: true, quality: 92), ct);
                args.AddRange(new[] { "--mask", maskPath });
                // A Vulkan device is only picked for the non-CUDA SD path; DreamShaper already
                // names cuda0.
                if (!exe.StartsWith(CudaDir, StringComparison.OrdinalIgnoreCase)
                    && await VulkanDeviceAsync(exe) is { } dev)
                    args.AddRange(new[] { "--backend", dev });
            }
            await RunAsync(exe, args, progress, ct);
            if (!File.Exists(outPath)) throw new InvalidOperationException(Name(model) + " didn't produce a picture.");
            return await _images.DecodeRgbaAsync(() => File.OpenRead(outPath), 4096)
                ?? throw new InvalidOperationException("The image generator didn't produce a picture.");
        }
        finally { TryDelete(work); }
    }

    /// <summary>
    /// Makes a picture from text at the given size, optionally guided by a reference picture.
    /// </summary>
    public async Task<RgbaImage> KleinAsync(string prompt, RgbaImage? reference, int width, int height,
        IProgress<double> progress, CancellationToken ct)
    {
        // Checks the executable before the Klein files; Status.Klein needs the executable too, so
        // this only changes the message.
        var problem = PromptGuard.Check(prompt);
        if (problem is not null) throw new InvalidOperationException(problem);
        var exe = SdExe ?? throw new InvalidOperationException("The image generator isn't installed yet.");
        if (!Status.Klein) throw new InvalidOperationException("FLUX.2 klein isn't downloaded yet.");
        var work = Path.Combine(_paths.TempFolder, "klein-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(work);
        try
        {
            var outPath = Path.Combine(work, "out.png");
            // width and height are passed on unchanged; KleinSize is there to produce suitable
            // values.
            var args = new List<string>
            {
                "--diffusion-model", Path.Combine(KleinDir, KleinFiles[0].Name),
                "--llm", Path.Combine(KleinDir, KleinFiles[1].Name),
                "--vae", Path.Combine(KleinDir, KleinFiles[2].Name),
                "-p", prompt.Trim(), "-n", PromptGuard.Negative,
                // klein is distilled, so four steps with no guidance is what it's trained for.
                "--cfg-scale", "1.0", "--steps", "4", "--sampling-method", "euler",
                "--offload-to-cpu",
                "-W", width.ToString(), "-H", height.ToString(),
                "--seed", Random.Shared.Next(1, int.MaxValue).ToString(),
                "-o", outPath,
            };
            // With a reference, the picture goes in as a reference image, not as a starting image
            // to repaint.
            if (reference is not null)
            {
                var refPath = Path.Combine(work, "ref.png");
                await File.WriteAllBytesAsync(refPath, await _images.EncodeAsync(reference, png: true, quality: 92), ct);
                args.AddRange(new[] { "-r", refPath });
            }
            await RunAsync(exe, args, progress, ct);
            return await _images.DecodeRgbaAsync(() => File.OpenRead(outPath), 4096)
                ?? throw new InvalidOperationException("The image generator didn't produce a picture.");
        }
        finally { TryDelete(work); }
    }

    /// <summary>
    /// Makes the picture larger with Real-ESRGAN, which keeps edges sharp instead of smearing
    /// them like a resize does. Returns the original when that model isn't downloaded or the
    /// upscale fails.
    /// </summary>
    public async Task<RgbaImage> UpscaleAsync(RgbaImage img, CancellationToken ct)
    {
        // With no executable or no ESRGAN model, the input comes back unchanged and nothing runs.
        var exe = SdExe;
        if (exe is null || !File.Exists(EsrganPath)) return img;
        var work = Path.Combine(_paths.TempFolder, "up-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(work);
        try
        {
            var inPath = Path.Combine(work, "in.png");
            var outPath = Path.Combine(work, "out.png");
            await File.WriteAllBytesAsync(inPath, await _images.EncodeAsync(img, png: true, quality: 92), ct);
            // No progress is reported for upscaling.
            await RunAsync(exe, new[] { "-M", "upscale", "--upscale-model", EsrganPath, "-i", inPath, "-o", outPath }, null, ct);
            return await _images.DecodeRgbaAsync(() => File.OpenRead(outPath), 8192) ?? img;
        }
        catch (InvalidOperationException) { return img; }
        finally { TryDelete(work); }
    }

    /// <summary>FLUX.2 works best close to this many pixels on its longest side.</summary>
    public static (int W, int H) KleinSize(int w, int h, int maxSide = 768)
    {
        // Rounds to a multiple of 16 with a floor of 256. 4000 by 3000 gives a scale of 0.192, so
        // 768 by 576; 1000 by 200 gives 768 by 160, raised to 256, which changes the aspect ratio.
        // MathF.Round rounds halves to even.
        static int R16(float v) => Math.Max(256, (int)MathF.Round(v / 16f) * 16);
        float s = (float)maxSide / Math.Max(w, h);
        return (R16(w * s), R16(h * s));
    }

    /// <summary>"20/28 - 1.36s/it"</summary>
    [GeneratedRegex(@"\|\s*(\d+)/(\d+)\s*-")]
    private static partial Regex StepRx();

    /// <summary>
    /// Runs one generator process to the end, turning its output into progress and its error lines
    /// into a log entry.
    /// </summary>
    private async Task RunAsync(string exe, IEnumerable<string> args, IProgress<double>? progress, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        };
        // ArgumentList quotes each argument separately, so paths and prompts with spaces stay
        // whole.
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var p = Prinotor.Web.Services.ChildProcesses.Start(psi);
        var errors = new List<string>();
        // Used for both stdout and stderr, whose handlers can run on different threads, hence the
        // lock on errors.
        void Parse(string? line)
        {
            if (line is null) return;
            // The tool redraws its progress bar with carriage returns inside one line, so each
            // redraw is parsed on its own.
            foreach (var chunk in line.Split('\r'))
            {
                var m = StepRx().Match(chunk);
                // A step count counts only next to a speed unit, so other "n/m" text is ignored.
                // "20/28 - 1.36s/it" reports about 0.714.
                if (m.Success && (chunk.Contains("it/s") || chunk.Contains("s/it")))
                    progress?.Report(double.Parse(m.Groups[1].Value) / double.Parse(m.Groups[2].Value));
                if (chunk.Contains("[E]")) { lock (errors) errors.Add(chunk.Trim()); }
            }
        }
        p.OutputDataReceived += (_, e) => Parse(e.Data);
        p.ErrorDataReceived += (_, e) => Parse(e.Data);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // On cancellation the process is killed before the exception goes on, so no generator
        // keeps running.
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { Ffmpeg.TryKill(p); throw; }

        if (p.ExitCode != 0)
        {
            // Only the last three error lines are logged; the user gets a general message.
            _log.Info("Image generator failed: " + string.Join(" | ", errors.TakeLast(3)));
            throw new InvalidOperationException("The image generator stopped with an error. Try again, or a smaller area.");
        }
    }

    /// <summary>
    /// Cache for the Vulkan probe: _vulkanProbed marks that it ran, and _vulkanDevice holds the
    /// chosen device or null.
    /// </summary>
    private string? _vulkanDevice;
    private bool _vulkanProbed;

    private async Task<string?> VulkanDeviceAsync(string exe)
    {
        // The probe runs once per instance, even when the executable passed later is different.
        if (_vulkanProbed) return _vulkanDevice;
        try
        {
            var psi = new ProcessStartInfo(exe, "--list-devices")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var p = Prinotor.Web.Services.ChildProcesses.Start(psi)!;
            // stdout is read to the end before stderr.
            var text = await p.StandardOutput.ReadToEndAsync() + await p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            // Device lines look like "Vulkan0<TAB>device name". An integrated Intel part
            // can show up too, so prefer any other GPU when there is one.
            _vulkanDevice = text.Split('\n')
                .Select(l => l.Split('\t'))
                .Where(c => c.Length == 2 && c[0].StartsWith("Vulkan"))
                .OrderBy(c => c[1].Contains("Intel", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                .Select(c => c[0].Trim())
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or InvalidOperationException) { }
        // Set after the catch too, so a failed probe is cached as "no device" and not retried.
        _vulkanProbed = true;
        return _vulkanDevice;
    }

    private static void TryDelete(string dir)
    {
        // Clean-up failures, such as a file still locked, are ignored so they can't hide the
        // call's result.
        try { Directory.Delete(dir, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Guards creation of the background-removal session and its disposal.
    /// </summary>
    private readonly object _gate = new();
    public void Dispose()
    {
        // Taking the lock means disposal can't run while SubjectMaskAsync is creating the session.
        lock (_gate) _bg?.Dispose();
    }
}
