/*
 * Describes one add-on with display text and delegates the installer calls to check, advise on and
 * install it. Unset delegates make it look not installed, installable and optional, and its
 * install finishes at once without doing anything.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Prinotor.Web.Setup;

/// <summary>An optional add-on as the installer shows and installs it.</summary>
public sealed class Addon
{
    public double Gb { get; init; }

    public bool NeedsAdmin { get; init; }

    public Extra? Program { get; init; }

    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    public string Icon { get; init; } = "";

    public string Tagline { get; init; } = "";

    public string Description { get; init; } = "";

    public string Size { get; init; } = "";

    public Func<bool> IsInstalled { get; init; } = () => false;

    public Func<bool> CanInstall { get; init; } = () => true;

    public Func<PcInfo, Advice> Advise { get; init; } = _ => new Advice(Verdict.Optional, "");

    /// <summary>
    /// Progress reports a fraction from 0 to 1, or null when the amount is unknown, together with
    /// status text.
    /// </summary>
    public Func<IProgress<(double? fraction, string text)>, CancellationToken, Task> InstallAsync { get; init; } =
        (_, _) => Task.CompletedTask;
}
