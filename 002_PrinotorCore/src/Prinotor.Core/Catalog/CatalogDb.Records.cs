/*
 * Adds nested records to the partial CatalogDb: a scanned file's path and metadata, a set of
 * optional media filters, and a stored row with size, modification ticks and an optional hash.
 */
using Prinotor.Core.Model;
using Microsoft.Data.Sqlite;

namespace Prinotor.Core.Catalog;

public sealed partial class CatalogDb : IDisposable
{
    public sealed record ScannedFile(string RelativePath, string FileName, string Extension,
        MediaKind Kind, long Size, DateTime ModifiedUtc);

    public sealed record MediaQuery
    {
        public LibraryKind? Library { get; init; }
        public long? RootId { get; init; }
        public MediaKind? Kind { get; init; }
        public string? Search { get; init; }
        public int? Year { get; init; }
        /// <summary>
        /// Starts as true whenever an object initializer leaves it unset.
        /// </summary>
        public bool IncludeMissing { get; init; } = true;
        public bool NewestFirst { get; init; }
    }

    /// <summary>
    /// Sha256 is nullable, so a row can exist with no hash value.
    /// </summary>
    public sealed record SafetyRow(long Id, long RootId, string RelPath, MediaKind Kind,
        long Size, long MtimeTicks, string? Sha256);
}
