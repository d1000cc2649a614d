/*
 * Immutable record for a library root path; the last scan time and library id default to null when
 * omitted.
 */
namespace Prinotor.Core.Model;


public sealed record LibraryRoot(long Id, LibraryKind Kind, string Path, string? Label, DateTime CreatedUtc, DateTime? LastScanUtc = null, long? LibraryId = null);
