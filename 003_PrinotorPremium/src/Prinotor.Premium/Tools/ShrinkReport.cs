namespace Prinotor.Premium.Tools;

/// <summary>What compression actually accomplished, so the UI can state facts (not just "it didn't help").</summary>
/// <param name="Shrunk">Images rewritten smaller (kept only because the output came out smaller).</param>
/// <param name="Skipped">Not worth shrinking — already small, too big to re-encode locally, or undecodable.</param>
/// <param name="BytesBefore">Embedded image bytes before.</param>
/// <param name="BytesAfter">Embedded image bytes after.</param>
/// <param name="Notes">Short reasons for items that didn't shrink (e.g. "image1.png: already 8.1 MB — too big to re-encode locally").</param>
/// <param name="KeptOriginals">True when the original images were kept as they were.</param>
/// <param name="AllRaw">True when <see cref="KeptOriginals"/> and every embedded image was raw.</param>
public sealed record ShrinkReport(int Shrunk, int Skipped, long BytesBefore, long BytesAfter, IReadOnlyList<string> Notes, bool KeptOriginals = false, bool AllRaw = false)
{
    /// <summary>
    /// Bytes removed from embedded images, e.g. 12,000,000 before and 9,500,000 after gives
    /// 2,500,000. It is zero when nothing changed, and negative if BytesAfter exceeds BytesBefore,
    /// since the record doesn't check.
    /// </summary>
    public long Saved => BytesBefore - BytesAfter;
}
