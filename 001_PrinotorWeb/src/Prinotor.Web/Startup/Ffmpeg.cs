using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace Prinotor.Web.Services;

/// <summary>
/// FFmpeg, where the PC has it (on the PATH, or where winget put it): video frames for thumbnails,
/// play lengths, and the live conversion for the player and TVs of what they can't play themselves.
/// </summary>
public sealed class Ffmpeg(FileLog log)
{
    /// <summary>
    /// A probe or frame job still running after this long is killed, and RunAsync returns null for
    /// it.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);

    public string? FfmpegPath { get; } = Locate(null, "ffmpeg.exe", "*FFmpeg*");

    public string? FfprobePath { get; } = Locate(null, "ffprobe.exe", "*FFmpeg*");

    public bool IsAvailable => FfmpegPath is not null;

    /// <summary>
    /// A helper program: the configured path when it exists, else the first one on the PATH (under its
    /// Linux name too, without ".exe", where it must be executable), else where winget installs it
    /// (its Links folder, or a package folder matching <paramref name="wingetPattern"/>). Null when none.
    /// </summary>
    public static string? Locate(string? configured, string exeName, string wingetPattern)
    {
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return Path.GetFullPath(configured);

        // Outside Windows the bare name is tried before the ".exe" one. On Windows only the ".exe"
        // name counts.
        string[] names = OperatingSystem.IsWindows() ? [exeName] : [Path.GetFileNameWithoutExtension(exeName), exeName];
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var name in names)
            {
                try
                {
                    // PATH entries may carry spaces or quotes around them. An entry Path.Combine
                    // rejects is skipped rather than ending the search.
                    var candidate = Path.Combine(dir.Trim().Trim('"'), name);
                    // A file found without any execute bit is passed over, so a later PATH entry
                    // can still win.
                    if (File.Exists(candidate) && (OperatingSystem.IsWindows() || Runnable(candidate))) return candidate;
                }
                catch (ArgumentException) { }
            }

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var link = Path.Combine(local, "Microsoft", "WinGet", "Links", exeName);
        if (File.Exists(link)) return link;
        var packages = Path.Combine(local, "Microsoft", "WinGet", "Packages");
        try
        {
            // When several package folders match, the file system's listing order decides which
            // one is returned.
            return Directory.Exists(packages)
                ? Directory.EnumerateDirectories(packages, wingetPattern)
                    .SelectMany(d => Directory.EnumerateFiles(d, exeName, SearchOption.AllDirectories)).FirstOrDefault()
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    private static bool Runnable(string path) =>
        (File.GetUnixFileMode(path) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;

    /// <summary>Ends a helper program (and what it started) if it is still running; never throws.</summary>
    public static void TryKill(Process? process)
    {
        try
        {
            // The whole tree is killed, so programs the helper started end with it.
            if (process is { HasExited: false }) process.Kill(entireProcessTree: true);
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception or NotSupportedException) { }
    }

    /// <summary>The play length in seconds, from ffprobe; null when it can't tell.</summary>
    public async Task<double?> ProbeDurationAsync(string path, CancellationToken ct = default)
    {
        if (FfprobePath is null) return null;
        var output = await RunAsync(FfprobePath,
            ["-v", "error", "-show_entries", "format=duration", "-of", "default=noprint_wrappers=1:nokey=1", path], ct);
        // A non-number, zero or negative length gives null. The invariant culture reads "83.2" the
        // same on every PC.
        return output is not null
            && double.TryParse(System.Text.Encoding.ASCII.GetString(output).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
            && seconds > 0 ? seconds : null;
    }

    /// <summary>One frame as a JPEG no wider than <paramref name="width"/>, taken <paramref name="seconds"/> in;
    /// null when there is none (no FFmpeg, past the end, not a video).</summary>
    public async Task<byte[]?> VideoFrameAsync(string path, int width, CancellationToken ct = default, double seconds = 0)
    {
        if (FfmpegPath is null) return null;
        var jpeg = await RunAsync(FfmpegPath,
        [
            "-hide_banner", "-nostdin", "-v", "error", "-ss", seconds.ToString("0.###", CultureInfo.InvariantCulture), "-i", path,
            "-frames:v", "1", "-vf", $"scale='min({width},iw)':-2", "-f", "image2pipe", "-c:v", "mjpeg", "-q:v", "4", "pipe:1",
        ], ct);
        return jpeg is { Length: > 0 } ? jpeg : null;
    }

    /// <summary>
    /// Starts converting a file for playback from <paramref name="startSeconds"/>, written to the process's
    /// standard output as it goes: music as MP3, video as H.264/AAC in <paramref name="container"/>
    /// ("mp4", made streamable, or "mpegts"). The caller reads it, then ends it with <see cref="TryKill"/>.
    /// </summary>
    public Process StartTranscode(string path, bool audioOnly, double startSeconds, string container)
    {
        var start = new ProcessStartInfo(FfmpegPath ?? throw new InvalidOperationException("FFmpeg isn't installed."))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        List<string> args = ["-hide_banner", "-nostdin", "-v", "error", "-ss", startSeconds.ToString("0.###", CultureInfo.InvariantCulture), "-i", path];
        if (audioOnly)
            args.AddRange(["-vn", "-c:a", "libmp3lame", "-b:a", "192k", "-f", "mp3"]);
        else
        {
            // The "?" makes the audio stream optional, so a silent video still converts. yuv420p
            // keeps the H.264 playable by ordinary decoders.
            args.AddRange(["-map", "0:v:0", "-map", "0:a:0?", "-c:v", "libx264", "-preset", "veryfast", "-crf", "23",
                "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "160k", "-ac", "2"]);
            // Fragmented MP4 with an empty moov can be written to a pipe and played while it
            // grows. A plain MP4 needs seekable output to write its index at the end.
            if (container == "mp4") args.AddRange(["-movflags", "frag_keyframe+empty_moov+default_base_moof"]);
            args.AddRange(["-f", container]);
        }
        args.Add("pipe:1");
        // ArgumentList passes each argument whole, so a path with spaces stays one argument.
        foreach (var a in args) start.ArgumentList.Add(a);
        log.Info($"Converting {Path.GetFileName(path)} for playback ({(audioOnly ? "mp3" : container)}, from {startSeconds:0}s)");
        return ChildProcesses.Start(start);
    }

    // Runs one short job and returns what it wrote; null when it fails or takes too long.
    private async Task<byte[]?> RunAsync(string exe, IEnumerable<string> args, CancellationToken ct)
    {
        var start = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Patience);
        Process process;
        try { process = ChildProcesses.Start(start); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            log.Error(e, "Starting " + Path.GetFileName(exe));
            return null;
        }
        using (process)
        {
            // On the timeout, killing the program closes its output, which ends the read that
            // would otherwise wait.
            using var kill = timeout.Token.Register(() => TryKill(process));
            try
            {
                using var output = new MemoryStream();
                // Standard output is read to the end before waiting for the exit. Waiting first
                // could stall for good once the pipe's buffer fills, since the program blocks on
                // writing.
                await process.StandardOutput.BaseStream.CopyToAsync(output, timeout.Token);
                await process.WaitForExitAsync(timeout.Token);
                return process.ExitCode == 0 ? output.ToArray() : null;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the timeout is caught here. A cancel by the caller goes up as
                // OperationCanceledException, and the finally still kills the program.
                log.Info($"{Path.GetFileName(exe)} took over {Patience.TotalSeconds:0}s; stopped.");
                return null;
            }
            finally { TryKill(process); }
        }
    }
}
