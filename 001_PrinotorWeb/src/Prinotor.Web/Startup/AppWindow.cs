using System.Diagnostics;

namespace Prinotor.Web.Services;

/// <summary>Opens Prinotor for the person: in an app window of its own (Edge or Chrome's app mode) where the PC
/// has one and it is asked for, else in the default browser.</summary>
public static class AppWindow
{
    public static void Open(string url, bool appWindow = true)
    {
        try
        {
            if (appWindow && OperatingSystem.IsWindows() && FindAppBrowser() is { } browser)
            {
                Process.Start(new ProcessStartInfo(browser, $"--app={url}") { UseShellExecute = false });
                return;
            }
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            // No browser to raise: the app still serves on the URL.
        }
    }

    private static string? FindAppBrowser()
    {
        string[] roots = [Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)];
        return roots.SelectMany(r => new[] { Path.Combine(r, "Microsoft", "Edge", "Application", "msedge.exe"), Path.Combine(r, "Google", "Chrome", "Application", "chrome.exe") })
            .FirstOrDefault(File.Exists);
    }
}
