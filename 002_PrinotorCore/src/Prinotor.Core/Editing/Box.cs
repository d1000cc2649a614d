namespace Prinotor.Core.Editing;

/// <summary>A rectangle in image pixel space.</summary>
public record struct Box(int X, int Y, int W, int H);
