using Prinotor.Core.Privacy;
using Microsoft.Win32;

namespace Prinotor.Web.Services;

/// <summary>Where the private vault's machine policy is read from.</summary>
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
            using var key = Registry.LocalMachine.OpenSubKey(KeyPath, writable: false)
                            ?? Registry.LocalMachine.OpenSubKey(OldKeyPath, writable: false);
            if (key is null) return PrivatePolicy.Disabled;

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
