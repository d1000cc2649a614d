namespace Prinotor.Web.Setup;

/// <summary>How strongly the installer suggests an add-on for this PC: green, amber or red.</summary>
public enum Verdict
{
    /// <summary>
    /// Recommended is the first member, so a default Verdict is Recommended.
    /// </summary>
    Recommended,
    Optional,
    NotRecommended,
}
