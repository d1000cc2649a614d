using System.Security.Cryptography;

namespace Prinotor.Core.Privacy;

/// <summary>
/// The machine's private-vault policy, as an administrator set it: whether private viewing is on, where the vault
/// is mounted (and any further vault disks), the passcode's hash, and the Windows accounts that may open it.
/// </summary>
public sealed record PrivatePolicy(
    bool Enabled,
    string? VaultPath,
    string? PassphraseHash,
    string? PassphraseSalt,
    int Iterations,
    IReadOnlyList<string> AllowedUserSids,
    IReadOnlyList<string> ExtraVaultPaths)
{
    /// <summary>No policy: private viewing is off.</summary>
    public static PrivatePolicy Disabled { get; } = new(false, null, null, null, 0, [], []);

    /// <summary>Turned on, with a vault and a passcode to check against.</summary>
    public bool IsComplete => Enabled && !string.IsNullOrWhiteSpace(VaultPath)
        && !string.IsNullOrEmpty(PassphraseHash) && !string.IsNullOrEmpty(PassphraseSalt) && Iterations > 0;

    /// <summary>The main vault first, then the extra vault disks; blanks left out.</summary>
    public IReadOnlyList<string> AllVaultPaths =>
        new[] { VaultPath }.Concat(ExtraVaultPaths ?? []).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()).ToList();
}

/// <summary>Checks a vault passcode against the policy's PBKDF2-SHA256 hash (hash and salt in base64).</summary>
public static class PassphraseHasher
{
    public static bool Verify(string? passphrase, string? hash, string? salt, int iterations)
    {
        // Any blank input or a non-positive iteration count fails closed, before any base64
        // decoding or PBKDF2 work.
        if (string.IsNullOrEmpty(passphrase) || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt) || iterations <= 0)
            return false;
        try
        {
            // Malformed base64 in the hash or salt throws FormatException, caught below as a plain
            // no-match.
            var expected = Convert.FromBase64String(hash);
            // The derived length follows the stored hash, so a 32-byte hash derives 32 bytes and
            // the comparison is always like for like.
            var actual = Rfc2898DeriveBytes.Pbkdf2(passphrase, Convert.FromBase64String(salt), iterations, HashAlgorithmName.SHA256, expected.Length);
            // FixedTimeEquals takes the same time wherever the bytes differ, so timing doesn't
            // show how much of a guess matched.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException) { return false; }
    }
}
