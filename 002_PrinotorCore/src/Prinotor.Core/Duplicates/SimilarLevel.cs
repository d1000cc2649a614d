namespace Prinotor.Core.Duplicates;

/// <summary>How alike photos must look to be grouped as similar, strictest first.</summary>
public enum SimilarLevel { NearlyIdentical, VerySimilar, Similar }
