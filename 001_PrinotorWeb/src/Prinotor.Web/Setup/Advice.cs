namespace Prinotor.Web.Setup;

public sealed record Advice(
  Verdict Verdict, // how strongly we suggest it
  string  Text     // the plain-language reason
)
{
  public string Label => Verdict switch {
    Verdict.Recommended => "Recommended for this PC",
    Verdict.Optional    => "Optional",
    _                   => "Probably not worth it on this PC",
  };
}
