using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using SkiaSharp;

namespace Prinotor.Web.Services;

/// <summary>
/// Pictures for the pages: thumbnails (kept in the thumbnail folder; none is kept in private mode), previews,
/// and photos decoded for the AI, faces and tools. SkiaSharp reads JPEG, PNG, GIF, WebP, BMP and more, turned
/// the way the camera's orientation tag says; what it can't read (TIFF, HEIC, video) goes through FFmpeg, and
/// on Windows through the shell's own thumbnails.
/// </summary>
public sealed partial class ImageService(Ffmpeg ffmpeg, FileLog log, string? thumbsFolder)
{
    public const int ThumbSide = 320;
    public const int PreviewSide = 2560;
    private const int AiSide = 512;

    // Decoding takes memory and CPU: a page of thumbnails doesn't decode sixty photos at once.
    private readonly SemaphoreSlim _gate = new(Math.Max(2, Environment.ProcessorCount));

    /// <summary>The cache name of one rendering (<paramref name="variant"/>) of a file; it changes when the file does.</summary>
    public static string Key(MediaFile file, string variant) => $"{file.Id}-{file.Size:x}-{file.ModifiedUtc.Ticks:x}-{variant}";

    /// <summary>A thumbnail no bigger than 320 pixels: a JPEG, or a PNG for a picture with transparency.
    /// A video's is a frame from it. Null when the file can't be read.</summary>
    public async Task<byte[]?> ThumbnailAsync(MediaFile file, LibraryRoot root, CancellationToken ct = default)
    {
        var cached = thumbsFolder is null ? null : Path.Combine(thumbsFolder, Key(file, "t"));
        if (cached is not null && File.Exists(cached))
        {
            try { return await File.ReadAllBytesAsync(cached, ct); }
            catch (IOException) { /* made again below */ }
        }
        var bytes = await RenderAsync(file, root, ThumbSide, keepTransparency: true, ct);
        if (bytes is not null && cached is not null)
        {
            try
            {
                Directory.CreateDirectory(thumbsFolder!);
                var part = cached + "." + Guid.NewGuid().ToString("N")[..8];
                await File.WriteAllBytesAsync(part, bytes, ct);
                File.Move(part, cached, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { log.Info("Thumbnail not kept: " + e.Message); }
        }
        return bytes;
    }

    /// <summary>A JPEG for the viewer (or a TV) of a photo the browser can't show as it is, up to 2560 pixels.</summary>
    public Task<byte[]?> PreviewAsync(MediaFile file, LibraryRoot root) =>
        RenderAsync(file, root, PreviewSide, keepTransparency: false, CancellationToken.None);

    /// <summary>Drops the kept thumbnails of deleted media.</summary>
    public void Forget(IReadOnlyCollection<long> ids)
    {
        if (thumbsFolder is null || !Directory.Exists(thumbsFolder)) return;
        foreach (var id in ids)
            foreach (var path in Directory.EnumerateFiles(thumbsFolder, $"{id}-*"))
            {
                try { File.Delete(path); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
    }

    /// <summary>A picture scaled to fit <paramref name="maxSide"/>, as a JPEG; a PNG when it has transparency
    /// and <paramref name="keepTransparency"/> (else it is flattened on white). Nothing is kept. Null when it can't be read.</summary>
    public async Task<byte[]?> DecodeUncachedAsync(Func<Stream> open, int maxSide, bool keepTransparency = true)
    {
        using var bitmap = await DecodeAsync(open, maxSide, null, CancellationToken.None);
        return bitmap is null ? null : Encode(bitmap, keepTransparency);
    }

    /// <summary>A photo as RGB pixels (3 bytes a pixel), scaled to fit <paramref name="maxSide"/>, transparency
    /// flattened on white; <paramref name="extension"/> names the file's format in the log when it can't be read.</summary>
    public async Task<RgbImage?> DecodeRgbAsync(Func<Stream> open, int maxSide, string? extension = null)
    {
        using var bitmap = await DecodeAsync(open, maxSide, extension, CancellationToken.None);
        if (bitmap is null) return null;
        using var flat = Flatten(bitmap);
        var px = flat.GetPixelSpan();
        int w = flat.Width, h = flat.Height, from = flat.RowBytes;
        var rgb = new byte[w * h * 3];
        for (var y = 0; y < h; y++)
            for (int x = 0, s = y * from, d = y * w * 3; x < w; x++, s += 4, d += 3)
            {
                rgb[d] = px[s]; rgb[d + 1] = px[s + 1]; rgb[d + 2] = px[s + 2];
            }
        return new RgbImage(rgb, w, h, w * 3);
    }

    /// <summary>A photo or a video frame at the size the AI models look at.</summary>
    public Task<RgbImage?> DecodeForAiAsync(Func<Stream> open, string? extension = null) => DecodeRgbAsync(open, AiSide, extension);

    /// <summary>The box (in pixels) cut out of a decoded photo as a JPEG no bigger than <paramref name="size"/>;
    /// null when the box lies outside it.</summary>
    public Task<byte[]?> CropJpegAsync(RgbImage img, float x, float y, float w, float h, int size) => Task.Run<byte[]?>(() =>
    {
        int left = Math.Clamp((int)x, 0, img.Width), top = Math.Clamp((int)y, 0, img.Height);
        int cw = Math.Min(img.Width, (int)MathF.Ceiling(x + w)) - left, ch = Math.Min(img.Height, (int)MathF.Ceiling(y + h)) - top;
        if (cw <= 0 || ch <= 0) return null;
        using var crop = new SKBitmap(new SKImageInfo(cw, ch, SKColorType.Rgba8888, SKAlphaType.Opaque));
        var px = crop.GetPixelSpan();
        for (var row = 0; row < ch; row++)
            for (int col = 0, s = (top + row) * img.Stride + left * 3, d = row * crop.RowBytes; col < cw; col++, s += 3, d += 4)
            {
                px[d] = img.Pixels[s]; px[d + 1] = img.Pixels[s + 1]; px[d + 2] = img.Pixels[s + 2]; px[d + 3] = 255;
            }
        using var fitted = Fit(crop, size);
        return Encode(fitted, keepTransparency: false);
    });

    private async Task<byte[]?> RenderAsync(MediaFile file, LibraryRoot root, int side, bool keepTransparency, CancellationToken ct)
    {
        string full;
        try { full = PathGuard.Resolve(root.Path, file.RelativePath); }
        catch (PathGuardException) { return null; }
        byte[]? bytes = null;
        if (file.Kind == MediaKind.Photo)
        {
            using var bitmap = await DecodeAsync(() => File.OpenRead(full), side, file.Extension, ct);
            if (bitmap is not null) bytes = Encode(bitmap, keepTransparency);
        }
        else if (file.Kind == MediaKind.Video)
            bytes = await ffmpeg.VideoFrameAsync(full, side, ct);
#if WINDOWS
        bytes ??= ShellThumbnail.Jpeg(full, side);
#endif
        return bytes;
    }

    // Reads the picture whole, then decodes it; a file SkiaSharp can't read is handed to FFmpeg by its path.
    private async Task<SKBitmap?> DecodeAsync(Func<Stream> open, int maxSide, string? extension, CancellationToken ct)
    {
        byte[] data;
        string? path;
        try
        {
            await using var stream = open();
            path = (stream as FileStream)?.Name;
            using var copy = new MemoryStream();
            await stream.CopyToAsync(copy, ct);
            data = copy.ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Info($"Can't read a picture: {e.Message}");
            return null;
        }
        await _gate.WaitAsync(ct);
        try
        {
            var bitmap = await Task.Run(() => Decode(data, maxSide), ct);
            if (bitmap is null && path is not null && await ffmpeg.VideoFrameAsync(path, maxSide, ct) is { } frame)
                bitmap = Decode(frame, maxSide);
            if (bitmap is null) log.Info($"Can't decode a {extension ?? Path.GetExtension(path) ?? "picture"} ({data.Length:N0} bytes).");
            return bitmap;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Decodes premultiplied RGBA, fitted in <paramref name="maxSide"/> and turned upright; null when unreadable.</summary>
    private static SKBitmap? Decode(byte[] data, int maxSide)
    {
        using var skData = SKData.CreateCopy(data);
        using var codec = SKCodec.Create(skData);
        if (codec is null) return null;
        var size = codec.Info.Size;
        // A JPEG decodes straight at a few eighths of its size, far quicker than scaling afterwards. The codec
        // rounds to the nearest eighth, which may fall short of the size wanted: then the next step up is taken.
        var want = Math.Min(1f, maxSide / (float)Math.Max(size.Width, size.Height));
        var scaled = codec.GetScaledDimensions(want);
        if (Math.Max(scaled.Width, scaled.Height) < maxSide) scaled = codec.GetScaledDimensions(Math.Min(1f, want * 2));
        var bitmap = Pixels(codec, scaled) ?? Pixels(codec, size);
        if (bitmap is null) return null;
        var fitted = Fit(bitmap, maxSide);
        if (fitted != bitmap) bitmap.Dispose();
        return Upright(fitted, codec.EncodedOrigin);
    }

    private static SKBitmap? Pixels(SKCodec codec, SKSizeI size)
    {
        var bitmap = new SKBitmap(new SKImageInfo(size.Width, size.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        var result = codec.GetPixels(bitmap.Info, bitmap.GetPixels());
        if (result is SKCodecResult.Success or SKCodecResult.IncompleteInput) return bitmap;
        bitmap.Dispose();
        return null;
    }

    /// <summary>The same bitmap when it fits in <paramref name="maxSide"/>, else a scaled copy.</summary>
    private static SKBitmap Fit(SKBitmap bitmap, int maxSide)
    {
        var scale = maxSide / (double)Math.Max(bitmap.Width, bitmap.Height);
        if (scale >= 1) return bitmap;
        var info = bitmap.Info.WithSize(Math.Max(1, (int)Math.Round(bitmap.Width * scale)), Math.Max(1, (int)Math.Round(bitmap.Height * scale)));
        return bitmap.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)) ?? bitmap;
    }

    /// <summary>Turns a photo the way its EXIF orientation says it was held.</summary>
    private static SKBitmap Upright(SKBitmap bitmap, SKEncodedOrigin origin)
    {
        if (origin == SKEncodedOrigin.TopLeft) return bitmap;
        float w = bitmap.Width, h = bitmap.Height;
        var turned = origin >= SKEncodedOrigin.LeftTop;
        var matrix = origin switch
        {
            SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
            _ => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1), // LeftBottom
        };
        var upright = new SKBitmap(bitmap.Info.WithSize(turned ? bitmap.Height : bitmap.Width, turned ? bitmap.Width : bitmap.Height));
        using (var canvas = new SKCanvas(upright))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.SetMatrix(matrix);
            canvas.DrawBitmap(bitmap, 0, 0);
        }
        bitmap.Dispose();
        return upright;
    }

    private static bool HasTransparency(SKBitmap bitmap)
    {
        if (bitmap.AlphaType == SKAlphaType.Opaque) return false;
        var px = bitmap.GetPixelSpan();
        for (var i = 3; i < px.Length; i += 4)
            if (px[i] != 255) return true;
        return false;
    }

    /// <summary>An opaque copy on white (the bitmap itself when it has no transparency).</summary>
    private static SKBitmap Flatten(SKBitmap bitmap)
    {
        if (!HasTransparency(bitmap)) return bitmap.Copy();
        var flat = new SKBitmap(bitmap.Info.WithAlphaType(SKAlphaType.Opaque));
        using var canvas = new SKCanvas(flat);
        canvas.Clear(SKColors.White);
        canvas.DrawBitmap(bitmap, 0, 0);
        return flat;
    }

    private static byte[] Encode(SKBitmap bitmap, bool keepTransparency, int quality = 85)
    {
        if (keepTransparency && HasTransparency(bitmap))
        {
            using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return png.ToArray();
        }
        using var flat = Flatten(bitmap);
        using var jpeg = flat.Encode(SKEncodedImageFormat.Jpeg, quality);
        return jpeg.ToArray();
    }
}
