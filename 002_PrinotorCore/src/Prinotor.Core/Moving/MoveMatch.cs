namespace Prinotor.Core.Moving;

/// <summary>
/// One library's outcome from <see cref="CatalogConsolidator.LocateAsync"/>: where
/// its folder turned up, and how many of its sample bundles resolved there.
/// </summary>
/// <param name="Library">The library as the manifest recorded it (name, kind, original path/volume).</param>
/// <param name="FoundAt">The folder it was found at, or <see langword="null"/> if nothing under the search root matched.</param>
/// <param name="SamplesFound">How many sampled bundles resolved along that path.</param>
public sealed record MoveMatch(MoveLibrary Library, string? FoundAt, int SamplesFound);
