namespace Prinotor.Core.Model;

public enum LibraryKind { Books, Comics, Photos, Music, Movies, Documents }

public sealed record LibraryRoot(long Id, LibraryKind Kind, string Path, string? Label, DateTime CreatedUtc, DateTime? LastScanUtc, long? LibraryId = null);
