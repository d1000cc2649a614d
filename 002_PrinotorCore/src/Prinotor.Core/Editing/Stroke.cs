namespace Prinotor.Core.Editing;

/// <summary>
/// One brush stroke painted over a picture: its points in order and the brush's radius. Points are fractions of the
/// picture (0–1 of its width and of its height), the radius a fraction of its width, so they hold at any size.
/// </summary>
public sealed record Stroke(IReadOnlyList<(float X, float Y)> Points, float Radius);
