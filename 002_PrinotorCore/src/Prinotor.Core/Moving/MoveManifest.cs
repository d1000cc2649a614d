namespace Prinotor.Core.Moving;

/// <summary>
/// The sidecar that travels with a consolidated catalog: <c>manifest.json</c> in
/// the move folder. It records how the copied <c>catalog.db</c> relates to the
/// source media it indexes — where each library's root should be and a
/// few samples used to verify them there.
/// </summary>
/// <param name="Format">Manifest format version; <see cref="MoveFile.ManifestFormat"/> is current.</param>
/// <param name="AppVersion">Informational — which Prinotor wrote it. Format is what's checked.</param>
/// <param name="SchemaVersion">The catalog's schema version at export time (for the friendly "fails, but why" message).</param>
/// <param name="UserProfile">Source user-profile folder name; the known anchor for resolving profile-relative paths.</param>
/// <param name="CatalogSha256">Integrity check over the copied catalog.db.</param>
/// <param name="CatalogBytes">Size of the copied catalog.db, for the progress display.</param>
/// <param name="Libraries">
/// One entry per library, carrying everything needed to turn one's stored records
/// back into absolute paths on the new machine.
/// </param>
public sealed record MoveManifest(
    int Format,
    string AppVersion,
    int SchemaVersion,
    DateTime CreatedUtc,
    string? UserProfile,
    string CatalogSha256,
    long CatalogBytes,
    MoveCounts Counts,
    IReadOnlyList<MoveLibrary> Libraries);
