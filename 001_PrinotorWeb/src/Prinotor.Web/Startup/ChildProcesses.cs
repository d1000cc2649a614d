using System.Diagnostics;

namespace Prinotor.Web.Services;

/// <summary>
/// Starts the helper programs (ffmpeg, ffprobe, yt-dlp, …) as children of the app: any still running
/// when the app closes are ended with it, so none is left working for nobody.
/// </summary>
public static class ChildProcesses
{
    private static readonly HashSet<Process> Running = [];

    static ChildProcesses() => AppDomain.CurrentDomain.ProcessExit += (_, _) =>
    {
        Process[] left;
        lock (Running) left = [.. Running];
        foreach (var p in left) Ffmpeg.TryKill(p);
    };

    /// <summary>Starts the program; throws (Win32Exception) when it can't be run.</summary>
    public static Process Start(ProcessStartInfo start)
    {
        var process = Process.Start(start) ?? throw new InvalidOperationException($"{start.FileName} didn't start.");
        lock (Running)
        {
            Running.RemoveWhere(Ended);
            Running.Add(process);
        }
        return process;
    }

    // A process its caller has disposed of can't be asked: it is done with.
    private static bool Ended(Process p)
    {
        try { return p.HasExited; }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { return true; }
    }
}
