/*
 * Immutable value record for one disk in a backup set, with an optional physical identifier.
 */
namespace Prinotor.Core.Model;

public sealed record BackupDisk(long Id, long SetId, string Key, string Label, string Path, int Sort, string? PhysicalId, DateTime AddedUtc);
