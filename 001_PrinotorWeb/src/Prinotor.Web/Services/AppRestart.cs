using System.Diagnostics;

namespace Prinotor.Web.Services;

/// <summary>Starts this program again, as <see cref="PrivateCopy"/> starts its copy: with the same arguments, waiting
/// for the port this one is about to free, and without opening a browser (the open page reconnects by itself).</summary>
public static class AppRestart
{
    public static void StartAgain()
    {
        var exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("Can't tell how Prinotor was started.");
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        // `dotnet Prinotor.dll` arrives here as ProcessPath = dotnet and the DLL as the first argument.
        if (Path.GetFileNameWithoutExtension(exe).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            psi.ArgumentList.Add(typeof(AppRestart).Assembly.Location);
        foreach (var arg in Environment.GetCommandLineArgs().Skip(1)) psi.ArgumentList.Add(arg);
        psi.Environment["Prinotor__WaitForPort"] = "true";
        psi.Environment["Prinotor__OpenBrowser"] = "false";
        _ = Process.Start(psi) ?? throw new InvalidOperationException("Prinotor didn't start again.");
    }
}
