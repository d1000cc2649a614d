namespace Prinotor.Web.Setup;

/// <summary>One optional addon in the catalog, with its own install/installed checks.</summary>
public sealed class Addon
{
    public string  Id          { get; init; } = "";   // unique id within Addons
    public string  Name        { get; init; } = "";   // per-addon card name
    public string  Icon        { get; init; } = "";   // SVG markup
    public string  Tagline     { get; init; } = "";   // one-line summary
    public string  Description { get; init; } = "";   // longer, plain-language write-up
    public string  Size        { get; init; } = "";   // on-disk footprint
    public double  Gb          { get; init; }         // same, in GB, for the hardware advice

    /// <summary>
    /// The program this addon installs, or null when it installs none.
    /// </summary>
    public Extra?  Program     { get; init; }

    /// <summary>
    /// True when installing needs an elevated process, so the wizard can explain the UAC prompt.
    /// </summary>
    public bool    NeedsAdmin  { get; init; }

    public Func<bool>                                                    IsInstalled { get; init; } = () => false;
    public Func<bool>                                                    CanInstall  { get; init; } = () => true;
    public Func<PcInfo, Advice>                                          Advise      { get; init; } = _ => new Advice(Verdict.Optional, "");
    public Func<IProgress<(double? Percent, string Message)>, CancellationToken, Task> InstallAsync { get; init; }
        = (_, _) => Task.CompletedTask;
}
