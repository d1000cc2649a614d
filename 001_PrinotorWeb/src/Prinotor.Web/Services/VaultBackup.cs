using System.IO;
using System.Runtime.InteropServices;
using Prinotor.Core.Backup;

namespace Prinotor.Web.Services;

/// <summary>
/// A vault's encrypted container file, offered to the backup as a source of its own.
/// </summary>
public static class VaultBackup {
    public const string SettingKey = "vault.container";
    public const string SourceKey = "vault";
    public const string Label = "Private vault (encrypted)";

    /// <summary>Each drive letter gets its own entry, so more than one vault can be tried.</summary>
    public static string SettingKeyFor(char? letter) => letter is { } c ? $"{SettingKey}.{char.ToUpperInvariant(c)}" : SettingKey;
    public static string SourceKeyFor(char? letter) => letter is { } c ? $"{SourceKey}-{char.ToUpperInvariant(c)}" : SourceKey;
    public static string LabelFor(char? letter) => letter is { } c ? $"Private vault disk {char.ToUpperInvariant(c)}: (encrypted)" : Label;

    /// <summary>
    /// True for a setting's key that belongs to a vault — the old single one and every per-drive
    /// entry — so the areas list can sort them together.
    /// </summary>
    public static bool IsVaultKey(string key) => key == SourceKey || key.StartsWith(SourceKey + "-", StringComparison.Ordinal);

    /// <summary>Why the vault can't be added yet, or null if it can.</summary>
    public static string? Problem(string? container, string? vaultPath) {
        if (string.IsNullOrWhiteSpace(container)) {
            return "Choose the vault's VeraCrypt file first.";
        }
        if (!File.Exists(container)) {
            return $"The vault file isn't there: {container}";
        }
        // The vault path exists only while mounted, and a mounted container may be written during
        // the copy.
        if (vaultPath is not null && Directory.Exists(vaultPath)) {
            return $"Dismount the vault ({vaultPath.TrimEnd('\\')}) in VeraCrypt first, so the file isn't changing while it's copied.";
        }
        return null;
    }

    /// <summary>
    /// Hard-links the vault file into a snapshot folder under the app's data folder, so the
    /// backup copies it from there. Each drive letter gets its own snapshot folder.
    ///
    /// A hard link can't cross drives; then the file's own folder is the source instead, as
    /// long as the file is alone in it. Otherwise the backup names the problem.
    /// </summary>
    public static BackupSource Snapshot(string container, string appDataFolder, char? letter = null) {
        var dir = Path.Combine(appDataFolder, letter is { } c ? $"vault-snapshot-{char.ToUpperInvariant(c)}" : "vault-snapshot");
        // An earlier snapshot is cleared first so the link name is free. Deleting a hard link
        // leaves the container itself in place.
        if (Directory.Exists(dir)) {
            Directory.Delete(dir, true);
        }
        Directory.CreateDirectory(dir);
        // Off Windows no link is attempted, and the folder fallback applies.
        if (!OperatingSystem.IsWindows() || !CreateHardLink(Path.Combine(dir, Path.GetFileName(container)), container, IntPtr.Zero)) {
            // Different drives: if the file is alone in its own folder, the whole folder can be
            // the source instead.
            var folder = Path.GetDirectoryName(Path.GetFullPath(container))!;
            // The folder must hold exactly the container and nothing else, or the backup would
            // copy unrelated files.
            if (Directory.EnumerateFileSystemEntries(folder).Count() != 1) {
                throw new IOException($"The vault file needs to be on the same drive as Prinotor's data ({Path.GetPathRoot(appDataFolder)}), or alone in its own folder.");
            }
            // In this case the snapshot folder stays empty and the container's own folder is
            // copied.
            return new(SourceKeyFor(letter), LabelFor(letter), folder, true);
        }
        return new(SourceKeyFor(letter), LabelFor(letter), dir, true);
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);
}
