using Prinotor.Core.Model;

namespace Prinotor.Premium.Watch;

/// <summary>One file a person chose to bring in, and the library root it goes into.</summary>
public sealed record ImportPick(WaitingFile File, LibraryRoot Root);
