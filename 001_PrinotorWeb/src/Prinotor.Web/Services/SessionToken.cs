/*
 * Makes one random 32-byte value, written as 64 hex characters, and picks a separate cookie name
 * when private mode is enabled.
 */
using System.Security.Cryptography;

namespace Prinotor.Web.Services;

public sealed class SessionToken
{
    public const string NormalCookieName = "prinotor.session";

    public string CookieName { get; }
    public string Value { get; }

    public SessionToken(PrinotorOptions options)
    {
        var private_ = options.Private;
        CookieName = private_ is { Enabled: true } ? "prinotor.psession" : NormalCookieName;
        Value = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    }
}
