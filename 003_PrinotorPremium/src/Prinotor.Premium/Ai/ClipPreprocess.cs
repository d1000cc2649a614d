using Microsoft.ML.OnnxRuntime.Tensors;

namespace Prinotor.Premium.Ai;

/// <summary>
/// A picture made ready for CLIP's vision side, the way CLIP was trained: the short side scaled
/// to 224, the middle 224×224 cut out, and each colour scaled with CLIP's mean and spread.
/// </summary>
public static class ClipPreprocess
{
    public const int Size = 224;
    static readonly float[] Mean = [0.48145466f, 0.4578275f, 0.40821073f];
    static readonly float[] Std = [0.26862954f, 0.26130258f, 0.27577711f];

    /// <summary>The <c>pixel_values</c> tensor [1,3,224,224] from 8-bit RGB rows (3 bytes a pixel, <paramref name="stride"/> bytes a row).</summary>
    public static DenseTensor<float> FromRgb(byte[] pixels, int width, int height, int stride)
    {
        var tensor = new DenseTensor<float>([1, 3, Size, Size]);
        float scale = (float)Size / Math.Min(width, height);
        float left = (width * scale - Size) / 2, top = (height * scale - Size) / 2;
        for (int y = 0; y < Size; y++)
        {
            // The source point under this pixel's centre, read with bilinear weights.
            float sy = Math.Clamp((y + top + .5f) / scale - .5f, 0, height - 1);
            int y0 = (int)sy, y1 = Math.Min(y0 + 1, height - 1);
            float fy = sy - y0;
            for (int x = 0; x < Size; x++)
            {
                float sx = Math.Clamp((x + left + .5f) / scale - .5f, 0, width - 1);
                int x0 = (int)sx, x1 = Math.Min(x0 + 1, width - 1);
                float fx = sx - x0;
                for (int c = 0; c < 3; c++)
                {
                    float a = pixels[y0 * stride + x0 * 3 + c], b = pixels[y0 * stride + x1 * 3 + c];
                    float d = pixels[y1 * stride + x0 * 3 + c], e = pixels[y1 * stride + x1 * 3 + c];
                    float v = (a + (b - a) * fx) * (1 - fy) + (d + (e - d) * fx) * fy;
                    tensor[0, c, y, x] = (v / 255f - Mean[c]) / Std[c];
                }
            }
        }
        return tensor;
    }
}
