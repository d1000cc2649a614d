namespace Prinotor.Web.Services;

using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

/// <summary>
/// Runs the vault script from the web help page: asks for Administrator rights and runs
/// tools/Set-PrivateVault.ps1, so nobody has to open PowerShell.
///
/// The script's window waits for Enter before it closes, so its output can be read.
/// </summary>
public static class VaultAdmin
{
    /// <summary>The drive letters worth offering: not in use anywhere, and not the system drive.</summary>
    public static IReadOnlyList<char> FreeLetters(char? keep = null)
    {
        // Drive names look like "C:\", so the first character is the letter.
        var used = DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])).ToHashSet();
        // D through Z is 22 letters; A to C are never offered. A letter already in use stays
        // listed when it equals keep.
        return Enumerable.Range('D', 'Z' - 'D' + 1).Select(c => (char)c)
                         .Where(c => !used.Contains(c) || c == keep).ToList();
    }

    /// <summary>tools/Set-PrivateVault.ps1, wherever the build lays it out.</summary>
    public static string? ScriptPath()
    {
        // Walks from the app's folder up to the root. The first tools folder holding the script
        // wins.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "tools", "Set-PrivateVault.ps1");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Asks for Administrator rights and sets the vault up at <paramref name="letter"/>\ for the
    /// current user. Returns null on success, or why it didn't.
    /// </summary>
    public static Task<string?> SetUpAsync(char letter)
    {
        letter = char.ToUpperInvariant(letter);
        // Because of this range check, only a letter from D to Z reaches the script's command
        // line.
        if (letter is < 'D' or > 'Z')
            return Task.FromResult<string?>("Choose a drive letter from D to Z.");
        // Taken here before elevation, from the account running Prinotor. It is empty when there
        // is no user SID.
        var sid = WindowsIdentity.GetCurrent().User?.Value ?? "";
        return RunAsync($"-Enable -VaultPath '{letter}:\\' -AllowUser '{sid}'");
    }

    /// <summary>
    /// Adds or removes a drive of the existing vault by running the script's -AddVaultPath /
    /// -RemoveVaultPath switch.
    /// </summary>
    public static Task<string?> AddVaultAsync(char letter)
    {
        letter = char.ToUpperInvariant(letter);
        return letter is < 'D' or > 'Z'
            ? Task.FromResult<string?>("Choose a drive letter from D to Z.")
            : RunAsync($"-AddVaultPath '{letter}:\\'");
    }

    public static Task<string?> RemoveVaultAsync(char letter)
    {
        letter = char.ToUpperInvariant(letter);
        return letter is < 'D' or > 'Z'
            ? Task.FromResult<string?>("Choose a drive letter from D to Z.")
            : RunAsync($"-RemoveVaultPath '{letter}:\\'");
    }

    /// <summary>Takes the vault apart entirely by running the script's -Disable switch.</summary>
    public static Task<string?> ForgetAsync() => RunAsync("-Disable");

    /// <summary>Runs the script elevated and reports how it went (null = worked).</summary>
    private static async Task<string?> RunAsync(string scriptArgs)
    {
        var script = ScriptPath();
        if (script is null)
            return "Can't find tools\\Set-PrivateVault.ps1 next to Prinotor.";

        // Single quotes are doubled for PowerShell's single-quoted string, so a folder named It's
        // becomes 'It''s'.
        var cmd = $"& '{script.Replace("'", "''")}' {scriptArgs}; " +
                  "Write-Host ''; Read-Host 'Done. Press Enter to close this window'";
        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = true,
            Verb = "runas",
            ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-Command", cmd },
        };
        try
        {
            using var p = Process.Start(startInfo);
            if (p is null) return "PowerShell didn't start.";
            // Returns only once the window closes, after the Enter prompt.
            await p.WaitForExitAsync();
            return null;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) // refused the admin prompt
        {
            return "Administrator approval was cancelled, so nothing changed.";
        }
        catch (Win32Exception e)
        {
            return e.Message;
        }
    }

    /// <summary>VeraCrypt's usual install paths (it's 64-bit, and a 32-bit one on older systems).</summary>
    public static string? VeraCryptPath()
    {
        // Program Files is checked before Program Files (x86), so the 64-bit install wins when
        // both exist.
        foreach (var folder in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        })
        {
            var exe = Path.Combine(folder, "VeraCrypt", "VeraCrypt.exe");
            if (File.Exists(exe)) return exe;
        }
        return null;
    }

    /// <summary>Opens VeraCrypt. False when it isn't installed.</summary>
    public static bool OpenVeraCrypt()
    {
        var path = VeraCryptPath();
        if (path is null) return false;
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); return true; }
        catch (Win32Exception) { return false; } // declined Administrator, or the file is gone
    }
}
