namespace Prinotor.Core.Model;

/// <summary>What image analysis found for one file: the model used, its embedding, when the
/// picture was taken, or the error that stopped the analysis.</summary>
public sealed record MediaAnalysis(long MediaId, string Model, float[] Embedding,
    DateTime? TakenLocal, string? Error);
