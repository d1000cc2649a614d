using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>
/// Who the person at the keyboard is: a role, optionally the profile they opened, and whether
/// they may only view.
/// </summary>
public sealed record Viewer(
    ProfileRole Role,
    Core.Catalog.PrinotorProfile? Profile = null,
    bool ViewOnly = false)
{
    /// <summary>
    /// Records compare by value, so any defaulted Viewer(ProfileRole.Owner) equals this instance.
    /// </summary>
    public static Viewer Owner { get; } = new(ProfileRole.Owner);

    /// <summary>
    /// A viewer with the Nobody role and no profile.
    /// </summary>
    public static Viewer Nobody { get; } = new(ProfileRole.Nobody);
}
