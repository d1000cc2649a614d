namespace Prinotor.Core.Catalog;

/// <summary>A document that matched a search, with a snippet of the matching text.</summary>
public sealed record DocumentHit(long MediaId, string Snippet);

/// <summary>How far the document indexing has gotten: total, read, and failed.</summary>
public sealed record DocumentIndexStatus(int Total, int Read, int Failed);
