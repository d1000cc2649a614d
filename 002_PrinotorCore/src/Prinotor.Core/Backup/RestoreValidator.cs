using System.Security.Cryptography;

namespace Prinotor.Core.Backup;

/// <summary>One restored file spot-checked during validation.</summary>
public sealed record RestoreSample(string RootFolder, string RelPath, bool Ok, string Detail);

public sealed record RestoreReport(bool Passed, System.Collections.Generic.IReadOnlyList<RestoreSample> Samples, string Summary);
