using Prinotor.Core.Editing;
using SkiaSharp;

namespace Prinotor.Web.Services;

// The editor's pictures (RgbaImage, straight alpha) in and out.
public sealed partial class ImageService
{
    /// <summary>A picture for the editor, scaled to fit <paramref name="maxSide"/>, transparency kept; null when unreadable.</summary>
    public async Task<RgbaImage?> DecodeRgbaAsync(Func<Stream> open, int maxSide)
    {
        using var bitmap = await DecodeAsync(open, maxSide, null, CancellationToken.None);
        return bitmap is null ? null : ToRgba(bitmap);
    }

    /// <summary>The picture as a PNG (transparency kept) or a JPEG of that <paramref name="quality"/> (flattened on white).</summary>
    public Task<byte[]> EncodeAsync(RgbaImage image, bool png, int quality) => Task.Run(() =>
    {
        using var bitmap = ToBitmap(image);
        if (png)
        {
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
        return Encode(bitmap, keepTransparency: false, quality);
    });

    /// <summary>
    /// The picture with a line of text across it at the top, middle or foot, centred, in that colour with a
    /// soft shadow so it reads on any photo. <paramref name="size"/> is the letters' height as a share of the
    /// picture's shorter side; a line too wide for the picture is made smaller to fit.
    /// </summary>
    public Task<RgbaImage> DrawTextAsync(RgbaImage image, string text, TextPlacement place, Rgb color, float size = 0.06f) => Task.Run(() =>
    {
        using var bitmap = ToBitmap(image);
        using var canvas = new SKCanvas(bitmap);
        using var font = new SKFont(Typeface(), Math.Max(8, size * Math.Min(image.Width, image.Height)));
        var margin = image.Width * 0.05f;
        var width = font.MeasureText(text);
        if (width > image.Width - 2 * margin) font.Size *= (image.Width - 2 * margin) / width;
        var metrics = font.Metrics;
        var height = metrics.Descent - metrics.Ascent;
        var top = place switch
        {
            TextPlacement.Top => margin,
            TextPlacement.Middle => (image.Height - height) / 2,
            _ => image.Height - margin - height,
        };
        var baseline = top - metrics.Ascent;
        using var shadow = new SKPaint { Color = new SKColor(0, 0, 0, 140), IsAntialias = true,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, font.Size / 14) };
        using var paint = new SKPaint { Color = new SKColor(color.R, color.G, color.B), IsAntialias = true };
        canvas.DrawText(text, image.Width / 2f + font.Size / 24, baseline + font.Size / 24, SKTextAlign.Center, font, shadow);
        canvas.DrawText(text, image.Width / 2f, baseline, SKTextAlign.Center, font, paint);
        canvas.Flush();
        return ToRgba(bitmap);
    });

    // A sans-serif face; where the PC has no font service, the first font found in the usual folders.
    private static SKTypeface Typeface()
    {
        var face = SKFontManager.Default.MatchFamily("sans-serif") ?? SKFontManager.Default.MatchFamily("Segoe UI");
        if (face is not null) return face;
        foreach (var folder in new[] { "/usr/share/fonts", "/usr/local/share/fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) })
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
            var file = Directory.EnumerateFiles(folder, "*.ttf", SearchOption.AllDirectories)
                .OrderBy(f => Path.GetFileName(f).Contains("Sans", StringComparison.OrdinalIgnoreCase) ? 0 : 1).FirstOrDefault();
            if (file is not null && SKTypeface.FromFile(file) is { } found) return found;
        }
        return SKTypeface.Default;
    }

    private static SKBitmap ToBitmap(RgbaImage image)
    {
        var bitmap = new SKBitmap(new SKImageInfo(image.Width, image.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        var info = new SKImageInfo(image.Width, image.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var straight = new SKPixmap();
        unsafe
        {
            fixed (byte* px = image.Px)
            {
                straight.Reset(info, (IntPtr)px, image.Width * 4);
                straight.ReadPixels(bitmap.Info, bitmap.GetPixels(), bitmap.RowBytes);
            }
        }
        return bitmap;
    }

    private static RgbaImage ToRgba(SKBitmap bitmap)
    {
        var image = new RgbaImage(bitmap.Width, bitmap.Height);
        var info = new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var pixmap = bitmap.PeekPixels();
        unsafe
        {
            fixed (byte* px = image.Px)
                pixmap.ReadPixels(info, (IntPtr)px, bitmap.Width * 4);
        }
        return image;
    }
}
