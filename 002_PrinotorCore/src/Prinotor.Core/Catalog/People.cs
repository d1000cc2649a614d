using Microsoft.Data.Sqlite;

namespace Prinotor.Core.Catalog;

/// <summary>A stored reference example for a person.</summary>
public sealed record PersonReference(long Id, long PersonId, float[]? Embedding, byte[]? Crop, long? FaceId);
