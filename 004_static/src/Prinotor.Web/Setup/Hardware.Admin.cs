using System;
using System.Security.Principal;

namespace Prinotor.Web.Setup;

internal static partial class Hardware
{
    // GetTokenInformation's TokenElevationType, and its answer for a token that isn't split by UAC.
    const int TokenElevationType = 18;
    const int ElevationTypeDefault = 1;

    /// <summary>Whether this Windows account can approve an administrator change: an administrator,
    /// elevated already or behind a UAC prompt it can say yes to. A standard account (common on work
    /// and school PCs) can't. Never anywhere but Windows.</summary>
    public static bool CanApproveAdmin()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // The identity is disposed when the method ends, and its Token handle is only usable until
        // then, so the token query must stay inside this scope.
        using var identity = WindowsIdentity.GetCurrent();
        // A split token (limited now, full once approved) or an elevated one: an administrator.
        if (GetTokenInformation(identity.Token, TokenElevationType, out var type, sizeof(int), out _) && type != ElevationTypeDefault)
            return true;
        // No split token: UAC is off or this is a standard account; the groups tell which.
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
