using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Prinotor.Web.Setup;

/// <summary>A free, optional program the installer can add, by name.</summary>
public sealed record Extra(
    string Name,              //  "FFmpeg", "VeraCrypt"
    string What,              //  who'd actually want it, in plain words
    string WingetId,          //  the package's id on winget
    string Size,              //  roughly, for the label
    bool   NeedsAdmin,        //  winget will say so before it bothers
    Func<bool> Check)         //  already here?
{
    /// <summary>The command to install it by hand, exactly as it goes to winget.</summary>
    public string Command => $"winget install {WingetId}";

    /// <summary>
    /// Installed? Always no when PRINOTOR_SETUP_EXTRAS_MISSING is 1, otherwise
    /// whatever the extra's own check finds.
    /// </summary>
    public bool IsInstalled() => !string.Equals(
        Environment.GetEnvironmentVariable("PRINOTOR_SETUP_EXTRAS_MISSING"), "1", StringComparison.Ordinal) && Check();
}

/// <summary>
/// Adds the free extras to this PC through winget; Ollama is also fetched
/// from its own installer when winget isn't there or fails.
/// </summary>
public static class Extras
{
    /// <summary>
    /// Found by exe name on PATH, among winget's links, or inside a winget package folder matching
    /// the pattern.
    /// </summary>
    public static readonly Extra Ffmpeg = new("FFmpeg",
        "every video format, video thumbnails, shrinking",
        "Gyan.FFmpeg", "about 90 MB", false,
        () => Found("ffmpeg.exe", "*FFmpeg*"));

    public static readonly Extra YtDlp = new("yt-dlp",
        "saving videos from web pages",
        "yt-dlp.yt-dlp", "about 20 MB", false,
        () => Found("yt-dlp.exe", "*yt-dlp*"));

    // Ollama's own installer, for PCs where winget can't install it.
    private const string OllamaSetupUrl = "https://ollama.com/download/OllamaSetup.exe";

    /// <summary>
    /// Ollama's own install location is checked first, then the same places as the winget-installed
    /// extras.
    /// </summary>
    public static readonly Extra Ollama = new("Ollama",
        "Ask Prinotor, the assistant",
        "Ollama.Ollama", "about 1 GB", false,
        () => OllamaExe() is not null || Found("ollama.exe", "*Ollama*"));

    /// <summary>The user's local application data folder.</summary>
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// Where Ollama's own installer puts ollama.exe, or null when it isn't there.
    /// </summary>
    public static string? OllamaExe()
    {
        // Ollama's own installer installs per user, under the Programs folder in local application
        // data.
        var dir = Path.Combine(Local, "Programs", "Ollama", "ollama.exe");
        if (File.Exists(dir)) return dir;
        return null;
    }

    /// <summary>
    /// Only the default Program Files location counts, so a VeraCrypt installed elsewhere reads as
    /// missing.
    /// </summary>
    public static readonly Extra VeraCrypt = new("VeraCrypt",
        "the private vault",
        "IDRIX.VeraCrypt", "about 40 MB", true,
        () => File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VeraCrypt", "VeraCrypt.exe")));

    /// <summary>What's available, in the order it reads best.</summary>
    public static IReadOnlyList<Extra> All { get; } = new[] { Ffmpeg, YtDlp, Ollama, VeraCrypt };

    // exit codes winget uses for "already there / nothing to do" rather than failure
    private static readonly HashSet<int> WingetOk = new() { 0, unchecked((int)0x8A150061), unchecked((int)0x8A15002B) };

    /// <summary>
    /// The running amounts ("12 MB / 90 MB") and percentages in winget's progress lines.
    /// </summary>
    private static readonly Regex Amount = new(@"([\d.,]+)\s*(KB|MB|GB)\s*/\s*([\d.,]+)\s*(KB|MB|GB)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Allows up to three digits, so a stray "250%" can match. The caller clamps the fraction to 1.
    /// </summary>
    private static readonly Regex Percent = new(@"(\d{1,3})\s*%");

    /// <summary>
    /// Installs an extra through winget, reporting its progress as it goes.
    /// Ollama falls back to its own installer when winget is missing or fails.
    /// </summary>
    public static async Task InstallAsync(Extra extra, IProgress<(double? fraction, string text)> progress, CancellationToken ct = default)
    {
        // Nothing is run when the extra is already detected.
        if (extra.IsInstalled())
        {
            progress.Report((1, $"{extra.Name} is already installed."));
            return;
        }

        // For every extra except Ollama, a winget failure propagates. For Ollama, an
        // InvalidOperationException falls through to its own installer.
        var winget = Winget();
        if (winget is not null)
        {
            // When winget fails on Ollama, its own installer is tried next.
            try { await WingetAsync(winget, extra, progress, ct).ConfigureAwait(false); return; } catch (InvalidOperationException) when (extra == Ollama) {}
        }

        // No winget (an old Windows before the App Installer shipped, or a PC
        // where it was removed): Ollama, the one most would actually want, still
        // installs itself, from ollama.com.
        if (extra == Ollama) { await OllamaDirectAsync(progress, ct).ConfigureAwait(false); return; }

        throw new InvalidOperationException(
            $"This PC doesn't have winget (Windows' App Installer). " +
            $"Install it from the Microsoft Store, or run: {extra.Command}");
    }

    private static async Task WingetAsync(string winget, Extra extra,
        IProgress<(double? fraction, string text)> progress, CancellationToken ct)
    {
        progress.Report((null, $"Getting {extra.Name} ({extra.Size})…"));

        // Silent and non-interactive, from the winget source only.
        var args = $"install --id {extra.WingetId} --exact --silent"
                 + " --accept-package-agreements --accept-source-agreements"
                 + " --disable-interactivity --source winget";

        // Holds the last six useful lines for the error message. It is locked because stdout and
        // stderr are pumped at the same time.
        var tail = new List<string>();
        var code = await RunAsync(winget, args, line =>
        {
            // lines with fewer than three letters are kept only when they carry progress
            var l = line.Trim();
            // Drops lines with fewer than three letters unless they carry an amount or a
            // percentage, so bare spinner lines are skipped.
            if (l.Count(char.IsLetter) < 3 && !Amount.IsMatch(l) && !Percent.IsMatch(l)) return;
            lock (tail) { tail.Add(l); if (tail.Count > 6) tail.RemoveAt(0); }

            // The amount is tried before the percentage, and only when the total parses to more
            // than zero, so the division below never divides by zero.
            var a = Amount.Match(l);
            if (a.Success && Bytes(a.Groups[3].Value, a.Groups[4].Value) > 0)
            {
                var got = Bytes(a.Groups[1].Value, a.Groups[2].Value);
                var total = Bytes(a.Groups[3].Value, a.Groups[4].Value);
                // "12 MB / 90 MB" gives 12/90 ≈ 0.13. Math.Min keeps a fraction with got above
                // total at 1.
                progress.Report((Math.Min(1, got / total),
                    $"Downloading {extra.Name}… {a.Groups[1].Value} {a.Groups[2].Value} of {a.Groups[3].Value} {a.Groups[4].Value}"));
            }
            else if (Percent.Match(l) is { Success: true } p && double.TryParse(p.Groups[1].Value, out var pct))
                progress.Report((Math.Min(1, pct / 100), $"Installing {extra.Name}… {pct:0}%"));
            else if (l.IndexOf("Extracting", StringComparison.OrdinalIgnoreCase) >= 0)
                progress.Report((null, $"Unpacking {extra.Name}…"));
            else if (l.IndexOf("Installing", StringComparison.OrdinalIgnoreCase) >= 0
                  || l.IndexOf("Starting package install", StringComparison.OrdinalIgnoreCase) >= 0)
                progress.Report((null, $"Installing {extra.Name}…" + (extra.NeedsAdmin ? " (approve it if Windows asks)" : "")));
            else if (l.IndexOf("Downloading", StringComparison.OrdinalIgnoreCase) >= 0)
                progress.Report((null, $"Downloading {extra.Name}…"));
        }, ct).ConfigureAwait(false);

        // winget's own status things: 0, already there, or nothing applicable
        if (WingetOk.Contains(code) || extra.IsInstalled())
        {
            progress.Report((1, $"{extra.Name} is installed."));
            return;
        }
        string reason;
        // The most recent line with more than eight letters becomes the message. If there is none,
        // the exit code is shown in hex; code 1 reads "winget stopped with code 0x00000001".
        lock (tail) { reason = tail.LastOrDefault(l => l.Count(char.IsLetter) > 8) ?? $"winget stopped with code 0x{code:X8}"; }
        throw new InvalidOperationException(reason);
    }

    /// <summary>"658.08 MB" into bytes, binary units the way winget counts.</summary>
    private static double Bytes(string number, string unit)
    {
        // Commas are stripped as thousands separators and the invariant culture is used, so
        // "1,024.5" parses the same on every locale. Anything unparseable gives 0.
        if (!double.TryParse(number.Replace(",", ""), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var n)) return 0;
        // Any unit other than GB or MB counts as KB. "658.08 MB" is 658.08 × 1,048,576 ≈
        // 690,046,894 bytes.
        return n * unit.ToUpperInvariant() switch { "GB" => 1024.0 * 1024 * 1024, "MB" => 1024.0 * 1024, _ => 1024.0 };
    }

    /// <summary>
    /// Ollama from ollama.com itself, for the machines winget doesn't reach.
    /// </summary>
    private static async Task OllamaDirectAsync(IProgress<(double? fraction, string text)> progress, CancellationToken ct)
    {
        // A fixed name in the temp folder. The finally block removes it after every attempt.
        var file = Path.Combine(Path.GetTempPath(), "PrinotorOllamaSetup.exe");
        try
        {
            // This block ends, closing the written file and the client, before the installer is
            // started from that file.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(60) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("Prinotor");
                using var response = await http.GetAsync(OllamaSetupUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? 0;

                using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var output = File.Create(file);
                var buffer = new byte[64 * 1024];
                long done = 0, lastReport = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                    done += read;
                    // Reports once per 4 MiB (4 << 20 = 4,194,304 bytes).
                    if (done - lastReport >= 4 << 20)
                    {
                        lastReport = done;
                        progress.Report((total > 0 ? (double)done / total : null,
                            $"Downloading Ollama… {done >> 20:N0} MB" + (total > 0 ? $" of {total >> 20:N0} MB" : "")));
                    }
                }
            }

            // Silent switches, so the installer opens no window and asks no question of its own.
            progress.Report((null, "Installing Ollama…"));
            var code = await RunAsync(file, "/VERYSILENT /NORESTART /SUPPRESSMSGBOXES", null, ct).ConfigureAwait(false);
            // A nonzero exit code is accepted when Ollama is detected afterwards.
            if (code != 0 && !Ollama.IsInstalled())
                throw new InvalidOperationException($"Ollama's installer stopped (code {code}).");

            progress.Report((1, "Ollama is installed."));
        }
        catch (HttpRequestException e)
        {
            throw new InvalidOperationException($"Couldn't download Ollama from ollama.com: {e.Message}", e);
        }
        catch (Win32Exception e)
        {
            throw new InvalidOperationException($"Windows didn't let Ollama's installer run: {e.Message}", e);
        }
        finally
        {
            try { File.Delete(file); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Runs a program with its output read line by line (carriage returns
    /// count: winget's progress ends each refresh that way).
    /// </summary>
    internal static async Task<int> RunAsync(string exe, string args, Action<string>? onLine, CancellationToken ct)
    {
        // Output is redirected only when there is a handler; otherwise the program's output isn't
        // captured.
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = onLine is not null, RedirectStandardError = onLine is not null
        };
        if (onLine is not null) psi.StandardOutputEncoding = psi.StandardErrorEncoding = Encoding.UTF8;

        using var process = new Process { StartInfo = psi };
        process.Start();
        // Cancelling kills the process. Trying to kill one that has already exited is ignored.
        using (ct.Register(() => { try { if (!process.HasExited) process.Kill(); } catch (Exception e) when (e is InvalidOperationException or Win32Exception) { } }))
        {
            // Both streams are drained at the same time, so a full stderr pipe can't stall the
            // child while stdout is being read.
            if (onLine is not null)
                await Task.WhenAll(PumpAsync(process.StandardOutput, onLine), PumpAsync(process.StandardError, onLine)).ConfigureAwait(false);
            // Waits only after the pumps finish, and the blocking wait runs on the thread pool.
            await Task.Run(() => process.WaitForExit()).ConfigureAwait(false);
        }
        // A killed process still has an exit code, so cancellation is rethrown here instead of
        // returning that code.
        ct.ThrowIfCancellationRequested();
        return process.ExitCode;
    }

    private static async Task PumpAsync(StreamReader reader, Action<string> onLine)
    {
        var buffer = new char[4096];
        var line = new StringBuilder();
        int read;
        while ((read = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            for (var i = 0; i < read; i++)
            {
                var c = buffer[i];
                // "\r\n" gives one line, not an extra empty one, because empty lines are never
                // passed on.
                if (c is '\n' or '\r') { if (line.Length > 0) { onLine(line.ToString()); line.Clear(); } }
                else line.Append(c);
            }
        // Output that ends without a newline is still delivered.
        if (line.Length > 0) onLine(line.ToString());
    }

    // An extra counts as found on PATH, among winget's links, or anywhere
    // inside winget's package folders.
    internal static bool Found(string exe, string wingetPattern)
    {
        if (OnPath(exe) is not null) return true;
        if (File.Exists(Path.Combine(Local, "Microsoft", "WinGet", "Links", exe))) return true;

        var packages = Path.Combine(Local, "Microsoft", "WinGet", "Packages");
        try
        {
            // The pattern matches package folder names, and each match is then searched through
            // all its subfolders for the exe. An unreadable folder counts as not found.
            return Directory.Exists(packages) && Directory.EnumerateDirectories(packages, wingetPattern)
                .Any(d => Directory.EnumerateFiles(d, exe, SearchOption.AllDirectories).Any());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static string? OnPath(string exe)
    {
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // PATH entries may be quoted or padded with spaces. An entry that isn't a valid
                // path is skipped.
                var candidate = Path.Combine(dir.Trim().Trim('"'), exe);
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException) { }
        }
        return null;
    }

    /// <summary>
    /// Where winget's executable is: the per-user WindowsApps folder first,
    /// then PATH, or null when it isn't there.
    /// </summary>
    public static string? Winget()
    {
        // The per-user App Installer alias is tried before PATH.
        var exe = Path.Combine(Local, "Microsoft", "WindowsApps", "winget.exe");
        if (!File.Exists(exe)) return OnPath("winget.exe");
        return exe;
    }

    // Without winget, only Ollama can still be installed.
    public static bool CanInstall(Extra extra) => Winget() is not null || extra == Ollama;
}
