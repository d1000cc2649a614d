/*
 * Records one paired device: its id, name, creation time and optional last-seen time.
 */
namespace Prinotor.Core.Catalog;

public sealed record PairedDevice(long Id, string Name, DateTime CreatedUtc,
    DateTime? LastSeenUtc);
