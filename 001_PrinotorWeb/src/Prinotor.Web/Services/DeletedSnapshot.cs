using Prinotor.Core.Catalog;

namespace Prinotor.Web.Services;

/// <summary>Snapshot of one path's per-file rows (tags, note, fields, favorite, albums).</summary>
public sealed record DeletedSnapshot(string RelativePath, List<string> Tags, string? Note,
	List<MediaField> Fields, bool Favorite, List<long> Albums);
