namespace Prinotor.Web.Setup;

/// <summary>A verdict on whether an add-on suits this PC, with the reason in words.</summary>
public sealed record Advice(Verdict Verdict, string Text)
{
    /// <summary>The verdict in words.</summary>
    public string Label => Verdict switch
    {
        Verdict.Recommended => "Recommended for this PC",
        Verdict.Optional => "Optional",
        _ => "Probably not worth it on this PC",
    };
}
