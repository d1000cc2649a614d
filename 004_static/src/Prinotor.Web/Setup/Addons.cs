/*
 * Describes the optional add-ons as Addon records and carries out the work behind them. Each
 * record carries an installed check, advice built from the measured PC, and an install delegate.
 * Face and search models are streamed from a model host into the data folder, and a file only gets
 * its final name once it is complete. The assistant add-on installs Ollama, starts its local
 * server if it isn't answering, and pulls a model through that server's streaming API. Removal
 * goes through Ollama's own uninstaller or winget. A small text record lists the ids that setup
 * itself put in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Prinotor.Web.Setup
{
    /// <summary>
    /// The optional features: each one carries what decides whether it's worth having,
    /// the PC it's getting asked on is <em>measured</em>, and the verdict reads as plain
    /// advice. Anything already on disk is honoured rather than re-downloaded.
    /// </summary>
    public static class Addons
    {
        /// <summary>
        /// Face and search files go into subfolders here. Each add-on's IsInstalled and
        /// InstallAsync use the same subfolder, so the presence check looks exactly where the
        /// download writes.
        /// </summary>
        private static string Models => Path.Combine(Installer.DataFolder, "models");

        // Face detector and recogniser, and CLIP ViT-L/14 (vision and text models plus
        // the two vocabulary files).
        private static readonly (string File, string Url)[] FaceFiles = new[]
        {
            ("face_detection_yunet_2023mar.onnx", "https://huggingface.co/opencv/face_detection_yunet/resolve/main/face_detection_yunet_2023mar.onnx"),
            ("face_recognition_sface_2021dec.onnx", "https://huggingface.co/opencv/face_recognition_sface/resolve/main/face_recognition_sface_2021dec.onnx"),
        };
        /// <summary>
        /// When PRINOTOR_SETUP_MODELS_URL is set, DownloadAllAsync keeps only the path of these
        /// URLs, so a mirror has to serve the same repository path layout.
        /// </summary>
        private const string ClipRepo = "https://huggingface.co/Xenova/clip-vit-large-patch14/resolve/main/";
        /// <summary>
        /// The search add-on counts as installed only when all four of these files are present.
        /// </summary>
        private static readonly (string File, string Url)[] ClipFiles = new[]
        {
            ("vision_model_quantized.onnx", ClipRepo + "onnx/vision_model_quantized.onnx"),
            ("text_model_quantized.onnx", ClipRepo + "onnx/text_model_quantized.onnx"),
            ("vocab.json", ClipRepo + "vocab.json"),
            ("merges.txt", ClipRepo + "merges.txt"),
        };

        /// <summary>The assistant's settled model: small, still gives usable answers on a CPU.</summary>
        public const string AssistantModel = "qwen2.5:3b";
        private const string DefaultChatModel = "qwen2.5:3b";
        /// <summary>
        /// Appended to the end of an advice sentence, which is why it starts with a space. It only
        /// changes the advice text; installing is not blocked.
        /// </summary>
        private const string VcNote = " Note: the AI engine also needs Microsoft's Visual C++ runtime, which this PC seems to be missing; Prinotor will show how to get it.";
        /// <summary>
        /// Ollama's local server on the loopback address. Both the /api/version probe and /api/pull
        /// go here.
        /// </summary>
        private const string OllamaUrl = "http://127.0.0.1:11434";

        /// <summary>
        /// Checks only that each file exists, not its size. Because downloads are renamed from
        /// .part only after they finish, a file with its final name is a complete one. An empty
        /// list would count as present.
        /// </summary>
        private static bool AllThere(string folder, (string File, string Url)[] files) =>
            files.All(f => File.Exists(Path.Combine(folder, f.File)));

        /// <summary>
        /// Looks for two runtime DLLs in the Windows system directory. The result feeds only the
        /// VcNote text in the face and search advice.
        /// </summary>
        private static bool HasVcRuntime =>
            File.Exists(Path.Combine(Environment.SystemDirectory, "msvcp140.dll")) &&
            File.Exists(Path.Combine(Environment.SystemDirectory, "vcruntime140_1.dll"));

        // ---------------------------------------------------------- the install record

        private static string Record => Path.Combine(Installer.DataFolder, "setup", "installed-by-prinotor.txt");

        /// <summary>Remember this add-on was put there by setup.</summary>
        public static void MarkInstalledBySetup(string id)
        {
            // The record is advisory, so disk or permission failures are swallowed and setup
            // carries on.
            try
            {
                // File.AppendAllLines does not create missing directories, so the setup folder is
                // made first.
                Directory.CreateDirectory(Path.GetDirectoryName(Record)!);
                // Reads the whole record on each call so an id is never listed twice. Ids are
                // compared exactly (case-sensitive) after trimming.
                if (!InstalledBySetup().Contains(id))
                    File.AppendAllLines(Record, new[] { id });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Returns the ids recorded by MarkInstalledBySetup, with surrounding whitespace and blank
        /// lines dropped. A missing or unreadable record gives an empty set, which reads as "setup
        /// installed nothing".
        /// </summary>
        public static HashSet<string> InstalledBySetup()
        {
            try
            {
                return File.Exists(Record)
                    ? new HashSet<string>(File.ReadAllLines(Record).Select(l => l.Trim()).Where(l => l.Length > 0))
                    : new HashSet<string>();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new HashSet<string>();
            }
        }

        // ---------------------------------------------------------- downloading model files

        /// <summary>Fetch any files not already on disk, streaming them so the PC never
        /// holds a whole model in memory. PRINOTOR_SETUP_MODELS_URL, when set, stands in for
        /// https://huggingface.co as the base address (tests serve the files themselves).</summary>
        private static async Task DownloadAllAsync(string what, string folder,
            (string File, string Url)[] files, IProgress<(double? Fraction, string Detail)> progress,
            CancellationToken ct)
        {
            // Created before the loop so the .part files have somewhere to go.
            Directory.CreateDirectory(folder);
            // One client serves every file in the list. The long timeout allows for
            // multi-hundred-megabyte model files on slow connections.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(60) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Prinotor");

            for (int i = 0; i < files.Length; i++)
            {
                var (file, url) = files[i];
                var mirror = Environment.GetEnvironmentVariable("PRINOTOR_SETUP_MODELS_URL");
                if (!string.IsNullOrEmpty(mirror)) url = mirror.TrimEnd('/') + new Uri(url).AbsolutePath;
                var target = Path.Combine(folder, file);
                // Files finished on an earlier attempt are kept, so a retry after a failure only
                // fetches what is still missing.
                if (File.Exists(target)) continue;
                // Bytes go to a .part file first, so an interrupted download never leaves a file
                // under the final name that AllThere would accept.
                var part = target + ".part";
                // For the third of four search files this reads "Downloading smart search (3 of
                // 4)…". A single-file list gets no count.
                var label = $"Downloading {what}" + (files.Length > 1 ? $" ({i + 1} of {files.Length})" : "") + "…";
                // A null fraction shows an indeterminate bar until bytes start arriving.
                progress.Report((null, label));
                try
                {
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                    // read as a stream instead of being buffered in memory.
                    using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                        .ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    // With no Content-Length the total becomes 0, and later reports then carry no
                    // fraction and no "of …" part.
                    var total = response.Content.Headers.ContentLength ?? 0L;
                    using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    using (var output = File.Create(part))
                    {
                        var buffer = new byte[64 * 1024];
                        long done = 0, lastReported = 0;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                            done += read;
                            // 2L << 20 is 2 MiB, so progress is reported about once per 32 full 64
                            // KB reads instead of on every chunk.
                            if (done - lastReported >= 2L << 20)
                            {
                                lastReported = done;
                                progress.Report((total > 0 ? (double)done / total : null,
                                    label + " " + Mb(done) + (total > 0 ? " of " + Mb(total) : "")));
                            }
                        }
                    }
                    // File.Move throws if the destination exists, so any file that appeared under
                    // the target name in the meantime is removed first.
                    if (File.Exists(target)) File.Delete(target);
                    // Runs after the using block has closed the .part stream, so the file handle
                    // is already released before the rename.
                    File.Move(part, target);
                }
                catch (HttpRequestException ex)
                {
                    // Only HTTP failures are rewrapped with a readable message. Cancellation and
                    // disk errors propagate as they are.
                    throw new InvalidOperationException("Couldn't download " + what + ": " + ex.Message, ex);
                }
                finally
                {
                    // On failure or cancellation this removes the half-written .part file. After a
                    // successful move the .part no longer exists, so nothing happens.
                    try { if (File.Exists(part)) File.Delete(part); } catch (IOException) { }
                }
            }
            // Reported even when every file was skipped. The first letter is capitalised, so "face
            // recognition" gives "Face recognition is ready."; the label must not be empty.
            progress.Report((1, (char.ToUpper(what[0]) + what.Substring(1)) + " is ready."));
        }

        /// <summary>
        /// From 1 GiB up it shows one decimal, e.g. 1,900,000,000 bytes gives "1.8 GB". Below that
        /// it shows whole MiB truncated by the shift, e.g. 5,000,000 bytes gives "4 MB". N0 adds
        /// the culture's thousands separator.
        /// </summary>
        private static string Mb(long bytes) => bytes >= (1 << 30)
            ? $"{bytes / (double)(1 << 30):0.0} GB"
            : $"{bytes >> 20:N0} MB";

        // ---------------------------------------------------------- Ollama (AI assistant)

        /// <summary>Where Ollama keeps its models; OLLAMA_MODELS overrides the default folder.</summary>
        public static string OllamaModels
        {
            get
            {
                // RemoveProgramAsync deletes this folder entirely, including when OLLAMA_MODELS
                // points somewhere else.
                var env = Environment.GetEnvironmentVariable("OLLAMA_MODELS");
                return !string.IsNullOrEmpty(env)
                    ? env
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        ".ollama", "models");
            }
        }

        /// <summary>True when the model's weights are on disk. Ollama keeps each model as a
        /// manifest (named by tag) that points at content-addressed blobs, so a manifest is
        /// the "downloaded" mark.</summary>
        public static bool HasOllamaModel(string model)
        {
            // "qwen2.5:3b" becomes manifests/registry.ollama.ai/library/qwen2.5/3b. A name without
            // a colon is looked up under the tag "latest".
            var parts = model.Split(':');
            var tag = parts.Length > 1 ? parts[1] : "latest";
            return File.Exists(Path.Combine(OllamaModels, "manifests",
                "registry.ollama.ai", "library", parts[0], tag));
        }

        /// <summary>Download a model through the running Ollama, reporting progress.</summary>
        public static async Task PullOllamaModelAsync(string model, IProgress<(double? Fraction, string Detail)> progress, CancellationToken ct)
        {
            // Returns before starting Ollama's server when the manifest is already on disk.
            if (HasOllamaModel(model))
            {
                progress.Report((1, "The assistant's AI model is already here."));
                return;
            }
            // The download goes through Ollama's own server, so make sure it answers.
            progress.Report((null, "Starting Ollama…"));
            // No client timeout, because a pull can stream for a very long time; cancellation
            // comes only from ct. The probes in OllamaAnswersAsync set their own 2-second limit.
            using var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            await EnsureOllamaRunningAsync(http, ct).ConfigureAwait(false);

            var label = "Downloading the assistant's AI model…";
            progress.Report((null, label));
            // With stream set to true, Ollama answers with one JSON status object per line. The
            // loop below reads those lines.
            using var request = new HttpRequestMessage(HttpMethod.Post, OllamaUrl + "/api/pull")
            {
                Content = new StringContent("{\"model\":\"" + model + "\",\"stream\":true}",
                    Encoding.UTF8, "application/json"),
            };
            try
            {
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var reader = new StreamReader(stream);
                string? line;
                // Each line is scanned with the regexes below instead of being fully parsed as
                // JSON.
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    // Checked between lines, so cancellation takes effect while the server is
                    // still streaming.
                    ct.ThrowIfCancellationRequested();
                    // An "error" field ends the pull. The captured text keeps its JSON escapes as
                    // they were sent.
                    var err = JsonError.Match(line);
                    if (err.Success) throw new InvalidOperationException(
                        "Ollama couldn't download the model: " + err.Groups[1].Value);
                    var total = JsonTotal.Match(line);
                    // Only lines whose total is over 50 MiB (52,428,800 bytes) move the bar, so
                    // small layers don't make it jump to full. For example, total 1,900,000,000
                    // and completed 950,000,000 reports 0.5 and "… 905 MB of 1.8 GB".
                    if (total.Success && long.TryParse(total.Groups[1].Value, out var all) && all > 50L << 20)
                    {
                        var done = JsonCompleted.Match(line);
                        // A line with a total but no "completed" field counts as 0 done.
                        long part = done.Success && long.TryParse(done.Groups[1].Value, out var d) ? d : 0;
                        progress.Report((all > 0 ? (double)part / all : null,
                            label + " " + Mb(part) + " of " + Mb(all)));
                    }
                    else if (line.IndexOf("verifying", StringComparison.OrdinalIgnoreCase) >= 0)
                        progress.Report((null, "Checking the download…"));
                }
            }
            catch (HttpRequestException ex)
            {
                throw new InvalidOperationException("Couldn't reach Ollama to download the model: " + ex.Message, ex);
            }
            // The stream can end without an error line even if the pull stopped early, so the
            // manifest on disk is the final test.
            if (!HasOllamaModel(model))
                throw new InvalidOperationException("Ollama stopped before the model finished downloading.");
            progress.Report((1, "The assistant is ready."));
        }

        /// <summary>
        /// Probes the server first. If nothing answers, it starts "ollama serve" hidden, using the
        /// program path from Extras or from PATH. It then polls 40 times at 750 ms, roughly 30
        /// seconds plus up to 2 seconds per probe, before giving up.
        /// </summary>
        private static async Task EnsureOllamaRunningAsync(HttpClient http, CancellationToken ct)
        {
            if (await OllamaAnswersAsync(http, ct).ConfigureAwait(false)) return;
            var exe = Extras.OllamaExe() ?? Extras.OnPath("ollama.exe")
                ?? throw new InvalidOperationException("Ollama is installed, but its program wasn't found.");
            var start = new System.Diagnostics.ProcessStartInfo(exe, "serve")
            {
                UseShellExecute = false, CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // Only the process handle is disposed; the server keeps running on its own.
            Process.Start(start)?.Dispose();
            for (int i = 0; i < 40; i++)
            {
                await Task.Delay(750, ct).ConfigureAwait(false);
                if (await OllamaAnswersAsync(http, ct).ConfigureAwait(false)) return;
            }
            throw new InvalidOperationException(
                "Ollama didn't start. Restart the PC and add the assistant from Prinotor's Settings.");
        }

        /// <summary>
        /// Any success status from /api/version counts as running. A connection failure or the
        /// 2-second limit gives false.
        /// </summary>
        private static async Task<bool> OllamaAnswersAsync(HttpClient http, CancellationToken ct)
        {
            try
            {
                using var quick = CancellationTokenSource.CreateLinkedTokenSource(ct);
                quick.CancelAfter(TimeSpan.FromSeconds(2));
                using var response = await http.GetAsync(OllamaUrl + "/api/version", quick.Token)
                    .ConfigureAwait(false);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Separates the caller's cancellation, which is rethrown, from the 2-second probe
                // limit, which just means "not answering".
                ct.ThrowIfCancellationRequested();
                return false;
            }
        }

        /// <summary>Remove a program through its own uninstaller or winget. Ollama's models are
        /// removed too: they run to a few gigabytes and live outside the app's folder, so
        /// leaving them behind would defeat clearing the space.</summary>
        public static async Task RemoveProgramAsync(Extra extra,
            IProgress<(double? Fraction, string Detail)> progress, CancellationToken ct = default)
        {
            progress.Report((null, "Removing " + extra.Name + "…" +
                (extra.NeedsAdmin ? " (approve it if Windows asks)" : "")));
            // Compared by reference against the shared Extras.Ollama instance.
            if (extra == Extras.Ollama)
            {
                // Its tray app keeps files open, and the uninstaller can't remove them.
                foreach (var name in new[] { "ollama app", "ollama" })
                    foreach (var process in Process.GetProcessesByName(name))
                    {
                        // Waits up to 5 seconds for each process to exit. Processes that have
                        // already exited or can't be killed are skipped.
                        try { process.Kill(); process.WaitForExit(5000); }
                        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                        finally { process.Dispose(); }
                    }
                var exe = Extras.OllamaExe();
                // The uninstaller is looked for next to ollama's own program, and run with flags
                // that keep it silent and prevent a restart.
                var uninstaller = exe is null ? null : Path.Combine(Path.GetDirectoryName(exe)!, "unins000.exe");
                if (uninstaller != null && File.Exists(uninstaller))
                    await Extras.RunAsync(uninstaller, "/VERYSILENT /NORESTART /SUPPRESSMSGBOXES", null, ct).ConfigureAwait(false);
                else
                    await WingetRemoveAsync(extra, ct).ConfigureAwait(false);
                progress.Report((null, "Removing Ollama's AI models…"));
                // Runs after the program is removed. A folder that can't be fully deleted is left
                // as it is without failing the removal.
                try { if (Directory.Exists(OllamaModels)) Directory.Delete(OllamaModels, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            else
                await WingetRemoveAsync(extra, ct).ConfigureAwait(false);

            // The exit code of the uninstaller or winget is never checked; this installed check
            // alone decides whether removal succeeded.
            if (extra.IsInstalled())
                throw new InvalidOperationException(extra.Name + " is still there. Remove it from Windows Settings › Apps › Installed apps.");
            progress.Report((1, extra.Name + " is removed."));
        }

        /// <summary>
        /// Without winget, the thrown message tells the user to remove the program by hand. Output
        /// lines are discarded by the empty callback.
        /// </summary>
        private static async Task WingetRemoveAsync(Extra extra, CancellationToken ct)
        {
            var winget = Extras.Winget() ?? throw new InvalidOperationException(
                "Remove " + extra.Name + " from Windows Settings › Apps › Installed apps.");
            await Extras.RunAsync(winget,
                "uninstall --id " + extra.WingetId + " --exact --silent --disable-interactivity --accept-source-agreements --source winget",
                _ => { }, ct).ConfigureAwait(false);
        }

        // ---------------------------------------------------------- sizes of what's there

        /// <summary>Bytes a folder holds right now, for telling "download finished" apart
        /// from "download half done". A folder that can't be read counts as 0.</summary>
        public static long FolderBytes(string folder)
        {
            // Sums every file under the folder, subfolders included. A single read or permission
            // error partway through makes the whole folder count as 0.
            try
            {
                return Directory.Exists(folder) ? new DirectoryInfo(folder)
                    .EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
        }

        /// <summary>Short human size: "340 MB", "2.9 GB"; under a megabyte reads "under 1 MB"
        /// (a stray log file shouldn't be reported as nearly 1 MB).</summary>
        public static string SizeText(long bytes)
        {
            // Below 1 MiB it always says "under 1 MB", where Mb would say "0 MB". For example,
            // 3,500,000 bytes gives "3 MB", and 3 GiB and up gives one decimal.
            if (bytes < 1 << 20) return "under 1 MB";
            return bytes >= 1 << 30 ? $"{bytes / (double)(1 << 30):0.0} GB" : $"{bytes / 1048576:N0} MB";
        }

        /// <summary>
        /// These find a numeric "total" or "completed" anywhere in a pull status line. The error
        /// pattern captures a quoted string and allows escaped quotes inside it.
        /// </summary>
        private static readonly Regex JsonTotal = new("\"total\"\\s*:\\s*(\\d+)");
        private static readonly Regex JsonCompleted = new("\"completed\"\\s*:\\s*(\\d+)");
        private static readonly Regex JsonError = new("\"error\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");

        // ---------------------------------------------------------- the add-ons

        public static readonly Addon Ffmpeg = new Addon
        {
            Id = "ffmpeg", Name = "FFmpeg", Icon = "film", Size = "about 90 MB", Gb = 0.1,
            Program = Extras.Ffmpeg,
            Tagline = "Plays every video, and makes video thumbnails",
            Description = "Lets Prinotor play videos in any format (MKV, AVI, older camera and phone files), " +
                "shows a preview picture for every video, and can shrink big videos to save space. " +
                "Without it, some videos won't play and show a blank tile.",
            IsInstalled = Extras.Ffmpeg.IsInstalled,
            CanInstall = () => Extras.CanInstall(Extras.Ffmpeg),
            Advise = _ => new Advice(Verdict.Recommended,
                "Small, and works on any PC. Worth having if you have any videos."),
            InstallAsync = (p, ct) => Extras.InstallAsync(Extras.Ffmpeg, p, ct),
        };

        /// <summary>
        /// No CanInstall or Program is set; installing is only a download into the faces folder.
        /// </summary>
        public static readonly Addon Faces = new Addon
        {
            Id = "faces", Name = "Face recognition", Icon = "smile", Size = "about 40 MB", Gb = 0.04,
            Tagline = "Puts names on the people in your photos",
            Description = "Finds the faces in your photos. Name someone in a few photos and Prinotor finds " +
                "them in the rest, and asks you about the ones it isn't sure of. This is what the People " +
                "page uses. It runs on this PC; faces never leave it.",
            IsInstalled = () => AllThere(Path.Combine(Models, "faces"), FaceFiles),
            Advise = pc =>
            {
                var gb = pc.MemoryGb;
                // 0 GB means memory couldn't be measured, and falls through to Recommended. 3 GB
                // gives Optional; 4 GB or more gives Recommended.
                return gb > 0 && gb < 4
                    ? new Advice(Verdict.Optional,
                        $"Works on this PC, but with {pc.MemoryGb:0} GB of memory the first look through your photos will be slow.")
                    : new Advice(Verdict.Recommended,
                        "Small, and runs well on any PC's processor. No graphics card needed." +
                        (HasVcRuntime ? "" : VcNote));
            },
            InstallAsync = (p, ct) => DownloadAllAsync("face recognition", Path.Combine(Models, "faces"), FaceFiles, p, ct),
        };

        public static readonly Addon Search = new Addon
        {
            Id = "search", Name = "Smart search and tags", Icon = "search", Size = "about 430 MB", Gb = 0.43,
            Tagline = "Find photos by describing them",
            Description = "Type what you're looking for (\"dog on the beach\", \"birthday cake\", \"snow\") and " +
                "Prinotor finds those photos. It also adds tags like beach, food or wedding by itself, and finds " +
                "similar photos. Prinotor looks at each photo once, on this PC.",
            IsInstalled = () => AllThere(Path.Combine(Models, "clip-vit-l14"), ClipFiles),
            Advise = pc =>
            {
                // Needs both at least 8 GB and 4 cores; 16 GB with 2 cores gets Optional. Unlike
                // the face advice, 0 GB (unmeasured) lands on Optional here.
                if (pc.MemoryGb >= 8 && pc.Cores >= 4)
                    return new Advice(Verdict.Recommended,
                        $"This PC ({pc.MemoryGb:0} GB memory, {pc.Cores} cores) runs it well: about a third of a second per photo, in the background." +
                        (HasVcRuntime ? "" : VcNote));
                return new Advice(Verdict.Optional,
                    $"It works here, but slowly (this PC has {pc.MemoryGb:0} GB of memory and {pc.Cores} cores). " +
                    "You can pick a faster, lighter version later in Settings › AI models.");
            },
            InstallAsync = (p, ct) => DownloadAllAsync("smart search", Path.Combine(Models, "clip-vit-l14"), ClipFiles, p, ct),
        };

        /// <summary>
        /// Counts as installed only when both the Ollama program and the model manifest are
        /// present, so having just one of them still shows as not installed.
        /// </summary>
        public static readonly Addon Assistant = new Addon
        {
            Id = "assistant", Name = "Ask Prinotor, the assistant", Icon = "chat", Size = "about 3 GB", Gb = 3,
            Program = Extras.Ollama,
            Tagline = "Chat with Prinotor about your photos, music and movies",
            Description = $"Ask things like \"show me last summer's beach photos\" or \"make a playlist of my 90s songs\", " +
                $"and Prinotor finds, tags and builds albums and playlists for you. It installs Ollama (a free app that " +
                $"runs AI on this PC) and a small AI model; nothing you ask leaves the PC. Instead of this, you can " +
                $"also add a Claude or OpenAI key later in Settings.",
            IsInstalled = () => Extras.Ollama.IsInstalled() && HasOllamaModel(AssistantModel),
            CanInstall = () => Extras.CanInstall(Extras.Ollama),
            Advise = pc =>
            {
                var memory = pc.MemoryGb;
                // Order of checks: 6 GB gives NotRecommended; a usable GPU gives Recommended; with
                // no usable GPU, 16 GB or more gives Optional and anything less, including 0 GB
                // (unmeasured), gives NotRecommended.
                if (memory > 0 && memory < 8)
                    return new Advice(Verdict.NotRecommended,
                        $"This PC has {memory:0} GB of memory: the assistant would make it slow while it thinks. " +
                        "A Claude or OpenAI key in Settings works better here.");
                if (pc.HasAiGpu)
                    return new Advice(Verdict.Recommended,
                        $"Your graphics card ({pc.BestGpu!.Label}) runs it fast: answers in a second or two.");
                var gpu = pc.BestGpu;
                var why = gpu != null
                    ? $"This PC's graphics ({gpu.Name}) can't run the AI"
                    : "This PC has no graphics card for the AI";
                return pc.MemoryGb >= 16
                    ? new Advice(Verdict.Optional, why + ", so it runs on the processor: answers take about 5 to 20 seconds. Fine if you don't mind waiting.")
                    : new Advice(Verdict.NotRecommended,
                        $"{why}, and it has {pc.MemoryGb:0} GB of memory: answers would take 15 to 30 seconds and " +
                        "keep the PC busy. You can add it later, or use a Claude or OpenAI key in Settings.");
            },
            InstallAsync = async (p, ct) =>
            {
                // Ollama goes in first because the model pull runs through its server.
                await Extras.InstallAsync(Extras.Ollama, p, ct).ConfigureAwait(false);
                await PullOllamaModelAsync(AssistantModel, p, ct).ConfigureAwait(false);
            },
        };

        /// <summary>
        /// Advice is the same on every PC: Optional.
        /// </summary>
        public static readonly Addon YtDlp = new Addon
        {
            Id = "ytdlp", Name = "Save videos from websites", Icon = "download", Size = "about 20 MB", Gb = 0.02,
            Program = Extras.YtDlp,
            Tagline = "Download a video from a web page into your library",
            Description = "Paste a link to a video on a web page and Prinotor saves it into your library " +
                "(yt-dlp, a free tool, does the downloading). Only needed if you want to keep videos from websites.",
            IsInstalled = Extras.YtDlp.IsInstalled,
            CanInstall = () => Extras.CanInstall(Extras.YtDlp),
            Advise = _ => new Advice(Verdict.Optional,
                "Small and works on any PC. Only useful if you save videos from web pages."),
            InstallAsync = (p, ct) => Extras.InstallAsync(Extras.YtDlp, p, ct),
        };

        /// <summary>
        /// The advice depends only on whether this account can approve administrator changes.
        /// </summary>
        public static readonly Addon Vault = new Addon
        {
            Id = "veracrypt", Name = "Private vault", Icon = "lock", Size = "about 40 MB", Gb = 0.04,
            NeedsAdmin = true,
            Program = Extras.VeraCrypt,
            Tagline = "A locked, password-protected place for private files",
            Description = "Keeps private photos and files in an encrypted vault that only opens with your " +
                "password, with a separate private copy of Prinotor. It uses VeraCrypt (free). Windows asks " +
                "for administrator approval to install it.",
            IsInstalled = Extras.VeraCrypt.IsInstalled,
            CanInstall = () => Extras.CanInstall(Extras.VeraCrypt),
            Advise = pc => pc.CanApproveAdmin
                ? new Advice(Verdict.Optional, "Only if you want a private, locked area. Windows will ask you to approve it.")
                : new Advice(Verdict.NotRecommended, "This Windows account can't approve administrator changes (common on work and school PCs), so installing it would fail. Ask whoever looks after this PC."),
            InstallAsync = (p, ct) => Extras.InstallAsync(Extras.VeraCrypt, p, ct),
        };

        /// <summary>
        /// Collects the six add-ons in this order; anything that walks the list sees them this way.
        /// </summary>
        public static IReadOnlyList<Addon> All { get; } =
            new[] { Ffmpeg, Faces, Search, Assistant, YtDlp, Vault };
    }
}
