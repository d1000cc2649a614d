namespace Prinotor.Web.Services;

using System.Diagnostics;

/// <summary>Hands a file off to Windows itself.</summary>
public static class Shell
{
    /// <summary>Opens the file in its default app (image viewer, video player...).</summary>
    public static void OpenWithDefaultApp(string fullPath)
        => Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });

    /// <summary>Opens Explorer with the file selected.</summary>
    public static void RevealInExplorer(string fullPath)
    {
        var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
        psi.ArgumentList.Add("/select,"); // its own argument, so its comma never reaches the shell
        psi.ArgumentList.Add(fullPath);   // escaped whatever the path holds
        Process.Start(psi);
    }
}
