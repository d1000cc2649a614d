using Prinotor.Core.Model;

namespace Prinotor.Premium.Tools;

/// <summary>One photo the Shrink tool would consider: the file, its full path, a one-line
/// detail, and the estimated saving.</summary>
public sealed record ShrinkCandidate(MediaFile File, string FullPath, string Detail, long EstimatedSaving);
