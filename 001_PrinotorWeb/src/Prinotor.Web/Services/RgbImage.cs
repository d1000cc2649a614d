namespace Prinotor.Web.Services;

/// <summary>
/// A decoded image: its pixel bytes, with width, height and row stride.
/// </summary>
public sealed record RgbImage(byte[] Pixels, int Width, int Height, int Stride);
