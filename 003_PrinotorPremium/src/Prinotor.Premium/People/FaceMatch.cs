/*
 * Immutable records for a face matched to a person, and for the outcome of one file upload.
 */
using System.Collections.Immutable;

namespace Prinotor.Premium.People;

public sealed record FaceMatch(
	long FaceId,
	long MediaId,
	long PersonId,
	float Similarity,
	bool Confirmed,
	bool Likely = false)
{
	/// <summary>
	/// A match counts as sure when it is either confirmed or marked likely.
	/// </summary>
	public bool IsSure => Confirmed || Likely;
}

public sealed record UploadResult(string FileName, bool Ok, string Message);
