namespace Prinotor.Core.Profiles;

/// <summary>Who is looking: the owner, a family member, a kid, or nobody picked yet. Stored by name.</summary>
public enum ProfileRole { Nobody, Owner, Family, Kids }

/// <summary>Thrown when a Kids (or view-only) profile, or anyone but the owner, tries what is not theirs to do.</summary>
public sealed class KidsProfileException(string message) : InvalidOperationException(message);
