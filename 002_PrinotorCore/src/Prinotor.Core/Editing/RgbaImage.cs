namespace Prinotor.Core.Editing;

/// <summary>
/// A decoded picture the editor works on: 4 bytes a pixel (red, green, blue, alpha), row after row, no padding.
/// Alpha is straight (not premultiplied). Decoding and encoding are the web app's ImageService.
/// </summary>
public sealed class RgbaImage(int width, int height)
{
    public int Width { get; } = width;
    public int Height { get; } = height;

    /// <summary>The pixels: (y * Width + x) * 4 is red, then green, blue and alpha.</summary>
    public byte[] Px { get; } = new byte[width * height * 4];

    /// <summary>True when any pixel is not fully opaque (a cut-out, a see-through PNG).</summary>
    public bool HasTransparency()
    {
        for (var i = 3; i < Px.Length; i += 4)
            if (Px[i] != 255) return true;
        return false;
    }

    /// <summary>An opaque picture of one colour.</summary>
    public static RgbaImage Solid(int width, int height, Rgb color) => Gradient(width, height, color, color);

    /// <summary>An opaque picture running from <paramref name="top"/> at the top to <paramref name="bottom"/> at the foot.</summary>
    public static RgbaImage Gradient(int width, int height, Rgb top, Rgb bottom)
    {
        var img = new RgbaImage(width, height);
        for (var y = 0; y < height; y++)
        {
            var t = height > 1 ? y / (float)(height - 1) : 0f;
            byte r = Mix(top.R, bottom.R, t), g = Mix(top.G, bottom.G, t), b = Mix(top.B, bottom.B, t);
            for (int x = 0, i = y * width * 4; x < width; x++, i += 4)
            {
                img.Px[i] = r; img.Px[i + 1] = g; img.Px[i + 2] = b; img.Px[i + 3] = 255;
            }
        }
        return img;
    }

    /// <summary>An opaque copy of a decoded RGB picture: 3 bytes a pixel, rows <paramref name="stride"/> bytes apart.</summary>
    public static RgbaImage FromRgb(byte[] pixels, int width, int height, int stride)
    {
        var img = new RgbaImage(width, height);
        for (var y = 0; y < height; y++)
        for (int x = 0, s = y * stride, d = y * width * 4; x < width; x++, s += 3, d += 4)
        {
            img.Px[d] = pixels[s]; img.Px[d + 1] = pixels[s + 1]; img.Px[d + 2] = pixels[s + 2]; img.Px[d + 3] = 255;
        }
        return img;
    }

    private static byte Mix(byte a, byte b, float t) => (byte)MathF.Round(a + (b - a) * t);
}
