using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32;

namespace Prinotor.Web.Setup;

/// <summary>The choices made in the setup window: desktop shortcut, run at login, open Prinotor when setup is done.</summary>
public sealed record InstallChoices(bool Desktop, bool AtLogin, bool OpenAfter);

/// <summary>
/// Puts Prinotor on this PC for this Windows user and takes it off again: the app's files in
/// their own folder, the Start-menu and desktop shortcuts, the start-at-sign-in entry and the
/// entry in Windows Settings › Apps. Everything is per user, so no administrator is asked.
/// Prinotor's data lives apart from the app and stays on an update.
/// </summary>
public static class Installer
{
    private const string AppName = "Prinotor";
    private const string ExeName = "Prinotor.exe";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppsKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Prinotor";

    // Started at sign-in it runs quietly: the server only, no window opened.
    private const string QuietStart = "--Prinotor:OpenBrowser=false";

    /// <summary>True in Prinotor Setup.exe, false in Prinotor.exe --install.</summary>
    public static bool IsSetupProgram { get; set; }

    /// <summary>The app's files to install. Unset (Prinotor.exe --install), it's this program's own folder.</summary>
    public static IPayload? Payload { get; set; }

    /// <summary>
    /// With no Payload set, every read makes a new FolderPayload, which lists the folder afresh.
    /// </summary>
    private static IPayload Source => Payload ?? new FolderPayload(AppContext.BaseDirectory);

    /// <summary>The user's local application data folder.</summary>
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>Prinotor's own data (libraries, tags, settings, models): PRINOTOR_DATA when set, otherwise the
    /// folder the app picks under the local application data folder (AppPaths). Not created here.</summary>
    public static string DataFolder
    {
        get
        {
            var overridePath = Environment.GetEnvironmentVariable("PRINOTOR_DATA");
            // A blank or whitespace-only PRINOTOR_DATA counts as unset. A relative value is made
            // absolute against the current directory.
            return string.IsNullOrWhiteSpace(overridePath) ? Prinotor.Core.AppPaths.DefaultFolder(Local) : Path.GetFullPath(overridePath);
        }
    }

    /// <summary>Where the app goes: the user's own Programs folder, so no administrator is needed.</summary>
    public static string InstallFolder => Path.Combine(Local, "Programs", AppName);

    private static string InstalledExe => Path.Combine(InstallFolder, ExeName);
    private static string StartMenuShortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk");
    private static string DesktopShortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");

    /// <summary>An installed copy is there: setup offers an update.</summary>
    public static bool IsInstalled => File.Exists(InstalledExe);

    /// <summary>This process is the installed Prinotor itself, not setup or a copy elsewhere.</summary>
    public static bool RunningFromInstall => !IsSetupProgram && string.Equals(
        Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), InstallFolder, StringComparison.OrdinalIgnoreCase);

    /// <summary>The installed copy's version, or null when there is none.</summary>
    public static string? InstalledVersion => VersionOf(InstalledExe);

    /// <summary>The version this setup installs.</summary>
    public static string ThisVersion => Source.Version;

    public static bool HasDesktopShortcut => File.Exists(DesktopShortcut);

    public static bool StartsAtLogin
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue(AppName) is not null;
        }
    }

    /// <summary>A program's version ("1.4.0", without the build's commit), or null when the file isn't there.</summary>
    public static string? VersionOf(string exe) =>
        File.Exists(exe) && FileVersionInfo.GetVersionInfo(exe).ProductVersion is { Length: > 0 } version ? version.Split('+')[0] : null;

    /// <summary>Copies the app into the install folder (replacing an older copy; the data folder isn't
    /// touched), then adds the shortcuts, the start-at-sign-in entry and the Apps entry as chosen.</summary>
    public static void Install(InstallChoices choices, IProgress<(double Fraction, string Status)> progress, CancellationToken ct)
    {
        // Read once, so the file list, the copy and the recorded version all come from the same
        // payload object.
        var payload = Source;
        var files = payload.Files;
        for (var i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(InstallFolder, files[i]);
            // File.Copy doesn't create folders, so each file's subfolder is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            payload.CopyTo(files[i], target);
            // Copying fills 0 to 0.9 of the bar, e.g. file 50 of 200 reports 0.225. With no files
            // the loop never runs, so there is no division by zero.
            progress.Report((0.9 * (i + 1) / files.Count, $"Copying Prinotor… {i + 1:N0} of {files.Count:N0} files"));
        }

        if (OperatingSystem.IsWindows())
        {
            progress.Report((0.95, "Adding the shortcuts…"));
            // The Start-menu shortcut is always (re)made. The desktop one follows the choice, and
            // an existing one is removed when it is unchecked on an update.
            MakeShortcut(StartMenuShortcut);
            if (choices.Desktop) MakeShortcut(DesktopShortcut);
            else if (File.Exists(DesktopShortcut)) File.Delete(DesktopShortcut);

            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The path is quoted because the user's profile folder can contain spaces.
                if (choices.AtLogin) run.SetValue(AppName, $"\"{InstalledExe}\" {QuietStart}");
                else run.DeleteValue(AppName, throwOnMissingValue: false);
            }

            // Windows Settings › Apps lists it, and its Uninstall button runs Prinotor.exe --uninstall.
            using var apps = Registry.CurrentUser.CreateSubKey(AppsKey);
            apps.SetValue("DisplayName", AppName);
            apps.SetValue("DisplayVersion", payload.Version);
            apps.SetValue("DisplayIcon", InstalledExe);
            apps.SetValue("InstallLocation", InstallFolder);
            apps.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
            // EstimatedSize is in KB: bytes >> 10, e.g. 314,572,800 bytes gives 307,200.
            apps.SetValue("EstimatedSize", (int)(Addons.FolderBytes(InstallFolder) >> 10), RegistryValueKind.DWord);
            // With NoModify and NoRepair, Settings offers only Uninstall.
            apps.SetValue("NoModify", 1, RegistryValueKind.DWord);
            apps.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        progress.Report((1, "Prinotor is installed."));
    }

    /// <summary>Removes the app, its shortcuts and entries. With <paramref name="removeData"/> the data
    /// folder goes too, except the entries named in <paramref name="keep"/>.</summary>
    public static void Uninstall(bool removeData, IProgress<(double Fraction, string Status)> progress, string[]? keep)
    {
        if (OperatingSystem.IsWindows())
        {
            progress.Report((0.1, "Removing the shortcuts…"));
            foreach (var shortcut in new[] { StartMenuShortcut, DesktopShortcut })
                if (File.Exists(shortcut)) File.Delete(shortcut);
            // This is null when the Run key doesn't exist, and then there is nothing to delete.
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true))
                run?.DeleteValue(AppName, throwOnMissingValue: false);
            // A missing Apps entry isn't an error, so an uninstall can run again after a partial
            // one.
            Registry.CurrentUser.DeleteSubKeyTree(AppsKey, throwOnMissingSubKey: false);
        }

        progress.Report((0.3, "Removing the Prinotor app…"));
        if (Directory.Exists(InstallFolder))
        {
            // The exception is caught only when this process runs from the install folder on
            // Windows; in every other case it propagates.
            try { Directory.Delete(InstallFolder, recursive: true); }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && RunningFromInstall && OperatingSystem.IsWindows())
            {
                RemoveWhenClosed(InstallFolder);   // this very program is in there: the folder goes once it has closed
            }
        }

        if (removeData && Directory.Exists(DataFolder))
        {
            progress.Report((0.6, "Removing Prinotor's data…"));
            foreach (var entry in Directory.GetFileSystemEntries(DataFolder))
            {
                // Kept entries are matched by top-level name only, case-insensitively, and stay
                // whole with their contents.
                if (keep is not null && keep.Contains(Path.GetFileName(entry), StringComparer.OrdinalIgnoreCase)) continue;
                if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
                else File.Delete(entry);
            }
            // The data folder itself goes only when nothing in it was kept.
            if (Directory.GetFileSystemEntries(DataFolder).Length == 0) Directory.Delete(DataFolder);
        }
        progress.Report((1, "Prinotor is uninstalled."));
    }

    /// <summary>Starts the installed Prinotor.</summary>
    public static void Open() =>
        Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = true, WorkingDirectory = InstallFolder })?.Dispose();

    /// <summary>A shortcut (.lnk) to the installed Prinotor.exe, made through Windows' own shell object.</summary>
    [SupportedOSPlatform("windows")]
    private static void MakeShortcut(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // WScript.Shell is late-bound through dynamic. throwOnError makes a missing ProgID throw
        // instead of passing null on.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
        var link = shell.CreateShortcut(path);
        // The shortcut points at the installed copy, never at the setup program that made it.
        link.TargetPath = InstalledExe;
        link.WorkingDirectory = InstallFolder;
        link.Description = AppName;
        link.Save();
    }

    /// <summary>Deletes a folder once this process has exited, through a hidden PowerShell that waits for it.</summary>
    [SupportedOSPlatform("windows")]
    private static void RemoveWhenClosed(string folder) =>
        Process.Start(new ProcessStartInfo("powershell.exe",
            $"-NoProfile -WindowStyle Hidden -Command \"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '{folder.Replace("'", "''")}' -Recurse -Force\"")
        { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() })?.Dispose();
}
