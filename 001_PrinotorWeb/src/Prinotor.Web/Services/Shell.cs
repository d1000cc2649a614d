namespace Prinotor.Web.Services;

using System.Diagnostics;

/// <summary>Hands a file off to Windows itself.</summary>
public static class Shell
{
    /// <summary>Opens the file in its default app (image viewer, video player...).</summary>
    public static void OpenWithDefaultApp(string fullPath)
        => Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });

    /// <summary>Opens Explorer with the file selected.</summary>
    public static void RevealInExplorer(string fullPath)
    {
        // Off Windows there is no Explorer: the folder that holds it opens in the desktop's own file manager.
        if (!OperatingSystem.IsWindows()) { Start(new ProcessStartInfo(Path.GetDirectoryName(fullPath)!) { UseShellExecute = true }); return; }
        // Shell execute stays off so explorer.exe receives the argument list exactly as built.
        var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
        psi.ArgumentList.Add("/select,"); // its own argument, so its comma never reaches the shell
        psi.ArgumentList.Add(fullPath);   // escaped whatever the path holds
        Start(psi);
    }

    /// <summary>
    /// Every launch passes through here, so the no-desktop check covers both public methods.
    /// </summary>
    private static void Start(ProcessStartInfo psi)
    {
        // No desktop here (a server, a test): there is nothing to show it on, so nothing is started.
        if (!OperatingSystem.IsWindows() && Environment.GetEnvironmentVariable("DISPLAY") is null && Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") is null) return;
        // Only the Process handle is released; the opened app keeps running. Start can return null
        // with shell execute, hence the ?.
        try { Process.Start(psi)?.Dispose(); }
        catch (System.ComponentModel.Win32Exception) when (!OperatingSystem.IsWindows()) { } // no xdg-open: no desktop to show it on
    }
}
