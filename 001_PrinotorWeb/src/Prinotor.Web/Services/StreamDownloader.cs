/*
 * Runs external tools as child processes to fetch media: ffprobe to read a length, FFmpeg to remux
 * a manifest stream to MP4, and yt-dlp to pull a web page's video. Each method builds a
 * ProcessStartInfo through StartInfo, adds arguments one by one, starts the process, and reads
 * stdout line by line for progress while a background task keeps a bounded tail of stderr.
 * Cancellation kills the child and rethrows. A failure is logged with the last three stderr lines
 * and surfaces as a DownloadProblem, whose message is meant for the user. FileTags holds a file's
 * own and AI tags with case-insensitive lookups.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Prinotor.Core;
using Prinotor.Core.Downloads;

namespace Prinotor.Web.Services;

/// <summary>
/// Saves video from links: a direct .m3u8/.mpd stream link goes through
/// FFmpeg, which pulls and remuxes it; a web-page link goes through yt-dlp,
/// which extracts the video and downloads it.
/// </summary>
public sealed class StreamDownloader
{
    /// <summary>
    /// Tool paths are resolved once here and never change, so a tool installed later is only picked
    /// up by a new instance.
    /// </summary>
    public StreamDownloader(Ffmpeg ffmpeg, PrinotorOptions options, FileLog log)
    {
        _ffmpeg = ffmpeg;
        _log = log;
        YtDlpPath = Ffmpeg.Locate(options.YtDlpPath, "yt-dlp.exe", "*yt-dlp*");
        log.Info(YtDlpPath == null
            ? "yt-dlp not found: videos on web pages can't be downloaded."
            : "yt-dlp: " + YtDlpPath);
    }

    public string? YtDlpPath { get; }

    /// <summary>Web pages (YouTube etc.) can be saved.</summary>
    public bool CanSavePages => YtDlpPath != null;

    /// <summary>Direct media manifest links can be saved.</summary>
    public bool CanSaveStreams => _ffmpeg.IsAvailable;

    /// <summary>
    /// Probing depends only on ffprobe's path, separately from CanSaveStreams, which asks the
    /// Ffmpeg object whether it is available.
    /// </summary>
    public bool CanProbe => _ffmpeg.FfprobePath != null;

    /// <summary>
    /// The media's length in seconds, read by ffprobe; null when it can't be
    /// read.
    /// </summary>
    public async Task<double?> StreamLengthAsync(Uri url, CancellationToken ct)
    {
        // Without ffprobe the length is simply unknown, the same null an unreadable answer gives.
        if (_ffmpeg.FfprobePath == null)
        {
            return null;
        }

        ProcessStartInfo psi = StartInfo(_ffmpeg.FfprobePath);
        // ffprobe may open network protocols only, and rw_timeout is in microseconds, so 30000000
        // gives up on a stalled read after 30 seconds; nokey output prints a bare number such as
        // "12.5".
        foreach (string a in new[]
        {
            "-v", "error", "-protocol_whitelist", NetworkOnly, "-rw_timeout", "30000000",
            "-show_entries", "format=duration", "-of", "default=noprint_wrappers=1:nokey=1",
            url.AbsoluteUri,
        })
        {
            psi.ArgumentList.Add(a);
        }

        using Process process = ChildProcesses.Start(psi);
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires on the caller's token or after 45 seconds, whichever comes
        // first.
        timeout.CancelAfter(TimeSpan.FromSeconds(45));
        try
        {
            // Stdout is read to its end before waiting for exit, so a full pipe can't stall the
            // child.
            string text = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            // Invariant culture parses "12.5" the same everywhere; empty or non-numeric text, zero
            // and negative values all give null.
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) && seconds > 0
                ? seconds
                : null;
        }
        catch (OperationCanceledException)
        {
            // The 45-second timer also lands here, so a slow probe is killed and reported as a
            // cancellation, not as null.
            Ffmpeg.TryKill(process);
            throw;
        }
    }

    /// <summary>Saves the stream as an MP4 at target.</summary>
    public async Task SaveStreamAsync(Uri url, string target,
        Action<StreamProgress> progress, CancellationToken ct)
    {
        if (_ffmpeg.FfmpegPath == null)
        {
            throw new DownloadProblem("Install FFmpeg to save streaming video (see the README).");
        }

        ProcessStartInfo psi = StartInfo(_ffmpeg.FfmpegPath);
        psi.RedirectStandardError = true;
        // The trailing ? on each -map lets a stream lack video or audio; -c copy remuxes without
        // re-encoding, and -progress pipe:1 sends progress as key=value lines to stdout.
        foreach (string a in new[]
        {
            "-hide_banner", "-loglevel", "error", "-nostdin", "-y",
            "-protocol_whitelist", NetworkOnly, "-rw_timeout", "30000000",
            "-i", url.AbsoluteUri,
            "-map", "0:v:0?", "-map", "0:a:0?", "-c", "copy",
            "-bsf:a", "aac_adtstoasc", "-movflags", "+faststart",
            "-progress", "pipe:1", "-nostats", target,
        })
        {
            psi.ArgumentList.Add(a);
        }

        using Process process = ChildProcesses.Start(psi);
        // Stderr is drained from the start, in parallel with the stdout loop, so a full error pipe
        // can't block FFmpeg.
        Task<List<string>> errors = ReadLinesAsync(process.StandardError, _ => { });

        try
        {
            // Progress arrives as separate key=value lines, so both values live across iterations
            // and are updated by ref; a report is sent only when ReadFfmpegProgress returns true.
            long at = 0;
            double size = 0;
            while (await process.StandardOutput.ReadLineAsync(ct) is { } line)
            {
                if (StreamRules.ReadFfmpegProgress(line, ref at, ref size))
                {
                    progress(new StreamProgress(at, null, size, null, null));
                }
            }

            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            Ffmpeg.TryKill(process);
            throw;
        }

        List<string> err = await errors;
        // Exit code 0 alone is not trusted: a missing or empty target also counts as a failure.
        if (process.ExitCode != 0 || !File.Exists(target) || new FileInfo(target).Length == 0)
        {
            _log.Info($"ffmpeg stream save failed ({url.Host}): {string.Join(" | ", err.TakeLast(3))}");
            // Any 401 or 403 in the kept stderr tail selects the sign-in message; everything else
            // gets the expired-link message.
            throw new DownloadProblem(err.Any(e => e.Contains("403") || e.Contains("401"))
                ? "The site refused the stream (it may need a sign-in)."
                : "The stream couldn't be saved. The link may have expired; copy it again from the page.");
        }
    }

    /// <summary>Saves a web page's video (yt-dlp), merged to one MP4; returns its path.</summary>
    public async Task<string> SavePageVideoAsync(Uri url, string folder,
        Action<StreamProgress> progress, CancellationToken ct)
    {
        if (YtDlpPath == null)
        {
            throw new DownloadProblem(NoYtDlpMessage);
        }

        // UTF-8 on both pipes, plus PYTHONIOENCODING for the Python tool, lets non-ASCII titles in
        // the printed path decode correctly.
        ProcessStartInfo psi = StartInfo(YtDlpPath);
        psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.StandardErrorEncoding = Encoding.UTF8;
        psi.Environment["PYTHONIOENCODING"] = "utf-8";
        // The progress template prints one MMPROG| line per update (--newline), and --print
        // after_move emits the final path as MMFILE|; --no-simulate keeps --print from turning the
        // run into a dry run.
        List<string> args =
        [
            "--ignore-config", "--no-playlist", "--no-mtime", "--no-colors", "--newline",
            "--windows-filenames", "--encoding", "utf-8",
            "-f", "bv*+ba/b",
            "-S", "res:1080,vcodec:h264,acodec:aac,ext:mp4:m4a",
            "--merge-output-format", "mp4", "-P", folder, "-o", "%(title).120B.%(ext)s",
            "--progress-template",
            "download:MMPROG|%(progress.downloaded_bytes)s|%(progress.total_bytes)s" +
            "|%(progress.total_bytes_estimate)s|%(progress.speed)s" +
            "|%(progress.fragment_index)s|%(progress.fragment_count)s",
            "--print", "after_move:MMFILE|%(filepath)s", "--no-simulate",
        ];
        // When FFmpeg was found, its folder is handed over so yt-dlp merges video and audio with
        // that same FFmpeg.
        string? sibling = _ffmpeg.FfmpegPath;
        if (sibling != null)
        {
            args.Add("--ffmpeg-location");
            args.Add(Path.GetDirectoryName(sibling)!);
        }

        // "--" ends the options, so the URL can never be read as one.
        args.Add("--");
        args.Add(url.AbsoluteUri);
        foreach (string a in args)
        {
            psi.ArgumentList.Add(a);
        }

        using Process process = ChildProcesses.Start(psi);
        // Stays null unless an MMFILE line arrives; a null here is treated as a failure even when
        // the exit code is 0.
        string? file = null;
        Task<List<string>> errors = ReadLinesAsync(process.StandardError, _ => { });
        try
        {
            while (await process.StandardOutput.ReadLineAsync(ct) is { } line)
            {
                if (StreamRules.ReadYtDlpProgress(line) is { } p)
                {
                    progress(p);
                }
                else if (line.StartsWith("MMFILE|", StringComparison.Ordinal))
                {
                    // "MMFILE|C:\v\Clip.mp4" yields "C:\v\Clip.mp4"; if several such lines arrive,
                    // the last one wins.
                    file = line["MMFILE|".Length..].Trim();
                }
            }

            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            Ffmpeg.TryKill(process);
            throw;
        }

        List<string> err = await errors;
        if (process.ExitCode != 0 || file == null || !File.Exists(file))
        {
            _log.Info($"yt-dlp failed ({url.Host}): {string.Join(" | ", err.TakeLast(3))}");
            throw new DownloadProblem(StreamRules.YtDlpError(err));
        }

        return file;
    }

    public const string NoYtDlpMessage =
        "That link is a web page, not a file. To save videos from pages like YouTube or Vimeo, " +
        "install the free yt-dlp tool (open a terminal and run: winget install yt-dlp.yt-dlp), " +
        "then restart Prinotor.";

    /// <summary>
    /// No shell, so ArgumentList reaches the program unquoted and stdout can be redirected; no
    /// console window opens.
    /// </summary>
    private static ProcessStartInfo StartInfo(string exe) => new(exe)
    {
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardInput = false,
        CreateNoWindow = true,
    };

    private static async Task<List<string>> ReadLinesAsync(StreamReader reader, Action<string> onLine)
    {
        var lines = new List<string>();
        while (await reader.ReadLineAsync() is { } line)
        {
            if (lines.Count >= 200)
            {
                lines.RemoveAt(0);                       // keep a bounded tail
            }

            lines.Add(line);
            onLine(line);
        }

        return lines;
    }

    // The protocols a stream process may open: network only.
    private const string NetworkOnly = "http,https,tls,tcp,crypto";

    private readonly Ffmpeg _ffmpeg;
    private readonly FileLog _log;
}

/// <summary>The per-file tags in play: the user's own and the AI's.</summary>
public sealed record FileTags(IReadOnlyList<string> Mine, IReadOnlyList<string> Ai)
{
    /// <summary>
    /// A shared instance with two empty lists, for files that have no tags.
    /// </summary>
    public static readonly FileTags Empty = new([], []);

    /// <summary>
    /// The union keeps the first spelling of each name: Mine ["Cat"] and Ai ["cat", "dog"] give
    /// "Cat" and "dog".
    /// </summary>
    public IEnumerable<string> All => Mine.Concat(Ai).Distinct(StringComparer.OrdinalIgnoreCase);

    public bool Has(string name) => Mine.Concat(Ai).Contains(name, StringComparer.OrdinalIgnoreCase);
}

/// <summary>An AI tag as the settings list shows it.</summary>
public sealed record AiTagInfo(string Name, int Count, bool Hidden);
