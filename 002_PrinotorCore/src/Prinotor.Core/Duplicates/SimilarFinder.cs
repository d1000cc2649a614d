using Prinotor.Core.Catalog;
using Prinotor.Core.Model;

namespace Prinotor.Core.Duplicates;

/// <summary>
/// Taken is nullable, so consumers must handle items without a time.
/// </summary>
public sealed record SimilarItem(long Id, float[] Embedding, DateTime? Taken);

/// <param name="MinLooksAlike">the weakest link inside the group</param>
public sealed record SimilarGroup(IReadOnlyList<long> Ids, float MinLooksAlike);
