using Prinotor.Core.Privacy;
using Microsoft.Win32;

namespace Prinotor.Web.Services;

/// <summary>Where the machine's private-vault policy comes from; read each time it is needed, so a change counts at once.</summary>
public interface IPrivatePolicySource
{
    PrivatePolicy Read();
}

/// <summary>The machine-wide policy an enterprise puts under
/// HKLM\SOFTWARE\Prinotor\PrivateVault (a GPO or an MDM can write there directly).</summary>
/// <remarks>The previous key (WindowsMediaManager) is read as well, so an
/// existing policy keeps working.</remarks>
public sealed class RegistryPrivatePolicySource : IPrivatePolicySource
{
    public const string KeyPath = @"SOFTWARE\Prinotor\PrivateVault";
    public const string OldKeyPath = @"SOFTWARE\WindowsMediaManager\PrivateVault";

    public PrivatePolicy Read()
    {
        try
        {
            // The old key is read only when the new one is absent. Values from the two keys are
            // never merged.
            using var key = Registry.LocalMachine.OpenSubKey(KeyPath, writable: false)
                            ?? Registry.LocalMachine.OpenSubKey(OldKeyPath, writable: false);
            // No key, or a key that cannot be read, means the policy is off.
            if (key is null) return PrivatePolicy.Disabled;

            // Only an integer value of exactly 1 enables it. Any other number, or a value of
            // another type, leaves it off.
            bool enabled = key.GetValue("Enabled") is int number && number == 1;
            return new PrivatePolicy(
                Enabled: enabled,
                VaultPath: key.GetValue("VaultPath") as string,
                PassphraseHash: key.GetValue("PassphraseHash") as string,
                PassphraseSalt: key.GetValue("PassphraseSalt") as string,
                Iterations: key.GetValue("Iterations") is int iterations ? iterations : 0,
                AllowedUserSids: key.GetValue("AllowedUserSids") as string[] ?? [],
                ExtraVaultPaths: key.GetValue("ExtraVaultPaths") as string[] ?? []);
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return PrivatePolicy.Disabled;
        }
    }
}

/// <summary>Used where there is no machine policy to read.</summary>
public sealed class NoPrivatePolicy : IPrivatePolicySource
{
    public PrivatePolicy Read() => PrivatePolicy.Disabled;
}

/// <summary>The policy from the <c>Prinotor:PrivatePolicy</c> settings, where there is no registry (off Windows):
/// the same values the registry key holds, with any folder as the mounted vault and user names for the SIDs.</summary>
public sealed class ConfigPrivatePolicySource(IConfiguration configuration) : IPrivatePolicySource
{
    public const string Section = "Prinotor:PrivatePolicy";

    public PrivatePolicy Read()
    {
        var section = configuration.GetSection(Section);
        // A missing section means the policy is off. Keys missing inside the section read as
        // false, 0 or null.
        if (!section.Exists()) return PrivatePolicy.Disabled;
        return new PrivatePolicy(
            Enabled: section.GetValue<bool>("Enabled"),
            VaultPath: section["VaultPath"],
            PassphraseHash: section["PassphraseHash"],
            PassphraseSalt: section["PassphraseSalt"],
            Iterations: section.GetValue<int>("Iterations"),
            AllowedUserSids: section.GetSection("AllowedUserSids").Get<string[]>() ?? [],
            ExtraVaultPaths: section.GetSection("ExtraVaultPaths").Get<string[]>() ?? []);
    }
}
