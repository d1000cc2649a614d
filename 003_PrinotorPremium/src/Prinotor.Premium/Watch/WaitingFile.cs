using Prinotor.Core.Model;

namespace Prinotor.Premium.Watch;

/// <summary>Something that arrived in a watched folder and is waiting to go
/// into the library.</summary>
public sealed record WaitingFile(string Path, string Name, long Size, DateTime ArrivedUtc, MediaKind Kind);
