using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Prinotor.Core.Licensing;

/// <summary>Who a licence key was sold to: its id, the major version of Prinotor it is for, the
/// buyer's name and email, and how many PCs it covers.</summary>
public sealed record LicenseInfo(string Id, int Major, string? Name, string? Email, int Pcs);

/// <summary>Whether this copy was built from the free open-source code, which can't take a key.</summary>
public static class BuildEdition
{
#if PRINOTOR_FREE_ONLY
    public static readonly bool FreeOnly = true;
#else
    public static readonly bool FreeOnly = false;
#endif
}

/// <summary>
/// Reads licence keys and activations. A key (<c>PRINOTOR1.</c>statement<c>.</c>signature) is the shop's
/// signed statement of a <see cref="LicenseInfo"/>; an activation (<c>PRINOTORACT1.</c>statement<c>.</c>signature)
/// is the licence server's signed statement that a key's id is in use on one PC. Both parts are base64url,
/// the statement is JSON, and the signature is ECDSA P-256 over SHA-256 of the statement's bytes. Only the
/// public key is here: keys and activations are made by the shop and the licence server, never by Prinotor.
/// </summary>
public static class LicenseKey
{
    public const string Prefix = "PRINOTOR1.";
    public const string ActivationPrefix = "PRINOTORACT1.";

    /// <summary>The public key from its PEM (a P-256 SubjectPublicKeyInfo).</summary>
    public static ECDsa PublicKey(string pem)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return key;
    }

    /// <summary>The licence in <paramref name="key"/> if its signature is the shop's; otherwise null,
    /// with <paramref name="why"/> saying what to tell the user.</summary>
    public static LicenseInfo? Verify(string? key, ECDsa pub, out string why)
    {
        var statement = Statement(key, Prefix, pub);
        if (statement is not { } s)
        {
            why = Signed(key, Prefix) == null
                ? "That isn't a Prinotor key. Copy the whole key from the email, starting with PRINOTOR1."
                : "This key isn't valid. Check you copied the whole key from the email, or write to the shop.";
            return null;
        }
        try
        {
            var root = s.RootElement;
            var info = new LicenseInfo(root.GetProperty("id").GetString()!, root.GetProperty("major").GetInt32(),
                root.TryGetProperty("name", out var n) ? n.GetString() : null,
                root.TryGetProperty("email", out var e) ? e.GetString() : null,
                root.TryGetProperty("pcs", out var p) ? p.GetInt32() : 1);
            why = "";
            return info;
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            why = "This key isn't valid. Check you copied the whole key from the email, or write to the shop.";
            return null;
        }
        finally { s.Dispose(); }
    }

    /// <summary>True when <paramref name="activation"/> is the licence server's, for licence
    /// <paramref name="id"/> on the PC <paramref name="machine"/>.</summary>
    public static bool VerifyActivation(string? activation, ECDsa pub, string id, string machine)
    {
        using var s = Statement(activation, ActivationPrefix, pub);
        if (s == null) return false;
        var root = s.RootElement;
        return root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String && i.GetString() == id
            && root.TryGetProperty("machine", out var m) && m.ValueKind == JsonValueKind.String && m.GetString() == machine;
    }

    /// <summary>The statement and signature bytes, if the text has the shape of one (whitespace from a
    /// pasted email is ignored).</summary>
    private static (byte[] Statement, byte[] Signature)? Signed(string? text, string prefix)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = string.Concat(text.Where(c => !char.IsWhiteSpace(c)));
        if (!text.StartsWith(prefix, StringComparison.Ordinal)) return null;
        var parts = text[prefix.Length..].Split('.');
        if (parts.Length != 2) return null;
        try { return (Base64Url(parts[0]), Base64Url(parts[1])); }
        catch (FormatException) { return null; }
    }

    /// <summary>The signed JSON statement, or null when the text isn't one signed by <paramref name="pub"/>.</summary>
    private static JsonDocument? Statement(string? text, string prefix, ECDsa pub)
    {
        if (Signed(text, prefix) is not { } signed) return null;
        if (!pub.VerifyData(signed.Statement, signed.Signature, HashAlgorithmName.SHA256)) return null;
        try { return JsonDocument.Parse(signed.Statement); }
        catch (JsonException) { return null; }
    }

    private static byte[] Base64Url(string s)
    {
        if (s.Length == 0) throw new FormatException();
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
}
