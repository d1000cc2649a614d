namespace Prinotor.Core.Editing;

/// <summary>
/// The pixel work of the editor, the AI edits and the collage, on <see cref="RgbaImage"/>s and on masks. A mask is
/// one float a pixel, 0 (not in it) to 1 (in it), row after row, as wide as its picture. Each operation returns a
/// new picture or mask and leaves what it was given as it was.
/// </summary>
public static class PhotoOps
{
    // ---- size and shape ----

    /// <summary>
    /// The picture at another size, smoothly: colours are averaged over what each new pixel covers when shrinking
    /// and blended between neighbours when enlarging. See-through pixels don't bleed their colour into the rest.
    /// </summary>
    public static RgbaImage Resize(RgbaImage img, int width, int height) =>
        Unpremultiply(Resample(Premultiply(img), 4, img.Width, img.Height, width, height), width, height);

    /// <summary>A mask of <paramref name="width"/>×<paramref name="height"/> at another size, smoothed the same way.</summary>
    public static float[] Resize(float[] mask, int width, int height, int newWidth, int newHeight) =>
        Resample(mask, 1, width, height, newWidth, newHeight);

    /// <summary>The part of the picture inside the box; a box reaching past the picture's edges is cut back to them.</summary>
    public static RgbaImage Crop(RgbaImage img, Box box)
    {
        var b = Clip(box, img.Width, img.Height);
        var o = new RgbaImage(b.W, b.H);
        for (var y = 0; y < b.H; y++)
            Array.Copy(img.Px, ((b.Y + y) * img.Width + b.X) * 4, o.Px, y * b.W * 4, b.W * 4);
        return o;
    }

    /// <summary>The part of a mask (<paramref name="width"/> wide) inside the box, cut back to the mask's edges.</summary>
    public static float[] Crop(float[] mask, int width, Box box)
    {
        var b = Clip(box, width, mask.Length / width);
        var o = new float[b.W * b.H];
        for (var y = 0; y < b.H; y++)
            Array.Copy(mask, (b.Y + y) * width + b.X, o, y * b.W, b.W);
        return o;
    }

    /// <summary>
    /// The size to generate a <paramref name="width"/>×<paramref name="height"/> area at: the same shape with its long
    /// side <paramref name="side"/>, each side a multiple of <paramref name="step"/> (the generators work in blocks).
    /// </summary>
    public static (int W, int H) GenerationSize(int width, int height, int side, int step)
    {
        var scale = (float)side / Math.Max(width, height);
        int Snap(float v) => Math.Max(step, (int)MathF.Round(v / step) * step);
        return (Snap(width * scale), Snap(height * scale));
    }

    // ---- layers ----

    /// <summary><paramref name="top"/> laid over <paramref name="bottom"/> (the same size): its see-through parts show what is beneath.</summary>
    public static RgbaImage Over(RgbaImage top, RgbaImage bottom)
    {
        var o = new RgbaImage(top.Width, top.Height);
        for (var i = 0; i < o.Px.Length; i += 4)
        {
            var at = top.Px[i + 3] / 255f;
            var ab = bottom.Px[i + 3] / 255f * (1 - at);
            var a = at + ab;
            if (a <= 0) continue;
            for (var k = 0; k < 3; k++) o.Px[i + k] = ToByte((top.Px[i + k] * at + bottom.Px[i + k] * ab) / a);
            o.Px[i + 3] = ToByte(a * 255);
        }
        return o;
    }

    /// <summary>The picture with what's outside the mask made see-through: each pixel's alpha times its mask value.</summary>
    public static RgbaImage CutOut(RgbaImage img, float[] mask)
    {
        var o = new RgbaImage(img.Width, img.Height);
        Array.Copy(img.Px, o.Px, o.Px.Length);
        for (var i = 0; i < mask.Length; i++) o.Px[i * 4 + 3] = ToByte(img.Px[i * 4 + 3] * Math.Clamp(mask[i], 0f, 1f));
        return o;
    }

    /// <summary>
    /// The picture with <paramref name="patch"/> (the box's size) put into <paramref name="box"/>, each pixel mixed by
    /// <paramref name="blend"/> (a mask the box's size): 1 takes the patch, 0 keeps the picture, between mixes them.
    /// </summary>
    public static RgbaImage PasteBlended(RgbaImage img, RgbaImage patch, float[] blend, Box box)
    {
        var o = new RgbaImage(img.Width, img.Height);
        Array.Copy(img.Px, o.Px, o.Px.Length);
        for (var y = 0; y < box.H; y++)
        for (var x = 0; x < box.W; x++)
        {
            int ix = box.X + x, iy = box.Y + y;
            var t = Math.Clamp(blend[y * box.W + x], 0f, 1f);
            if (t <= 0 || ix < 0 || iy < 0 || ix >= img.Width || iy >= img.Height) continue;
            int d = (iy * img.Width + ix) * 4, s = (y * box.W + x) * 4;
            for (var k = 0; k < 4; k++) o.Px[d + k] = ToByte(img.Px[d + k] + (patch.Px[s + k] - img.Px[d + k]) * t);
        }
        return o;
    }

    /// <summary>A soft-focus copy: a Gaussian-like blur (three box blurs) that spreads about <paramref name="radius"/> pixels.</summary>
    public static RgbaImage Blur(RgbaImage img, int radius) =>
        Unpremultiply(BoxBlur(Premultiply(img), 4, img.Width, img.Height, radius), img.Width, img.Height);

    // ---- looks ----

    /// <summary>
    /// The picture in one of the looks. They follow the CSS filters the collage's grid previews them with
    /// (CollageService.CssFilter), as colour matrices; Cool tints towards blue where CSS turns the hue.
    /// </summary>
    public static RgbaImage Apply(RgbaImage img, PhotoFilter look)
    {
        var m = look switch
        {
            PhotoFilter.Vivid => Chain(Saturate(1.4f), Contrast(1.06f)),
            PhotoFilter.Warm => Chain(Sepia(0.22f), Saturate(1.15f)),
            PhotoFilter.Cool => Chain(Saturate(0.95f), Tint(0.94f, 1f, 1.08f), Tint(1.02f, 1.02f, 1.02f)),
            PhotoFilter.Bw => Chain(Saturate(0), Contrast(1.08f)),
            PhotoFilter.Vintage => Chain(Sepia(0.45f), Contrast(0.92f), Tint(1.04f, 1.04f, 1.04f)),
            PhotoFilter.Fade => Chain(Contrast(0.82f), Tint(1.08f, 1.08f, 1.08f), Saturate(0.8f)),
            _ => Tint(1, 1, 1),
        };
        var o = new RgbaImage(img.Width, img.Height);
        Parallel.For(0, img.Height, y =>
        {
            for (int i = y * img.Width * 4, end = i + img.Width * 4; i < end; i += 4)
            {
                float r = img.Px[i], g = img.Px[i + 1], b = img.Px[i + 2];
                for (var k = 0; k < 3; k++) o.Px[i + k] = ToByte(m[k * 4] * r + m[k * 4 + 1] * g + m[k * 4 + 2] * b + m[k * 4 + 3]);
                o.Px[i + 3] = img.Px[i + 3];
            }
        });
        return o;
    }

    // ---- masks ----

    /// <summary>How much of the picture the mask covers, 0 to 1.</summary>
    public static float Coverage(float[] mask) =>
        mask.Length == 0 ? 0 : (float)(mask.Sum(m => (double)Math.Clamp(m, 0f, 1f)) / mask.Length);

    /// <summary>The mask spread outwards by <paramref name="pixels"/> on every side.</summary>
    public static float[] Grow(float[] mask, int width, int height, int pixels) =>
        MaxPass(MaxPass(mask, width, height, pixels, true), width, height, pixels, false);

    /// <summary>The mask's edges softened over about <paramref name="radius"/> pixels, for blending without a seam.</summary>
    public static float[] Feather(float[] mask, int width, int height, int radius) =>
        BoxBlur(mask, 1, width, height, radius);

    /// <summary>
    /// The box around the masked area (values above a half), widened by <paramref name="margin"/> of its size on every
    /// side and kept inside the picture; null when nothing is masked.
    /// </summary>
    public static Box? RegionFor(float[] mask, int width, int height, float margin)
    {
        int x0 = width, y0 = height, x1 = -1, y1 = -1;
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            if (mask[y * width + x] <= 0.5f) continue;
            x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
            y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
        }
        if (x1 < 0) return null;
        int mx = (int)MathF.Ceiling((x1 - x0 + 1) * margin), my = (int)MathF.Ceiling((y1 - y0 + 1) * margin);
        x0 = Math.Max(0, x0 - mx); y0 = Math.Max(0, y0 - my);
        x1 = Math.Min(width - 1, x1 + mx); y1 = Math.Min(height - 1, y1 + my);
        return new Box(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
    }

    /// <summary>The painted strokes as a mask the picture's size: 1 under the brush, 0 elsewhere.</summary>
    public static float[] Rasterize(IReadOnlyList<Stroke> strokes, int width, int height)
    {
        var mask = new float[width * height];
        foreach (var s in strokes)
        {
            var r = s.Radius * width;
            var pts = s.Points.Select(p => (X: p.X * width, Y: p.Y * height)).ToList();
            for (var i = 0; i < pts.Count; i++)
            {
                var (a, b) = (pts[i], pts[Math.Min(i + 1, pts.Count - 1)]);
                int xa = Math.Max(0, (int)MathF.Floor(MathF.Min(a.X, b.X) - r)), xb = Math.Min(width - 1, (int)MathF.Ceiling(MathF.Max(a.X, b.X) + r));
                int ya = Math.Max(0, (int)MathF.Floor(MathF.Min(a.Y, b.Y) - r)), yb = Math.Min(height - 1, (int)MathF.Ceiling(MathF.Max(a.Y, b.Y) + r));
                for (var y = ya; y <= yb; y++)
                for (var x = xa; x <= xb; x++)
                    if (Distance(x + 0.5f, y + 0.5f, a, b) <= r) mask[y * width + x] = 1;
            }
        }
        return mask;
    }

    /// <summary>
    /// Where the open sky is: the smooth, bright, blue or overcast-grey area reached from the top edge, going no
    /// further down than <paramref name="depth"/> of the picture's height. 1 for sky, 0 elsewhere.
    /// </summary>
    public static float[] SkyMask(RgbaImage img, float depth)
    {
        int w = img.Width, rows = Math.Clamp((int)(img.Height * depth), 0, img.Height);
        var px = img.Px;
        var mask = new float[w * img.Height];
        bool Sky(int p)
        {
            int r = px[p * 4], g = px[p * 4 + 1], b = px[p * 4 + 2];
            int hi = Math.Max(r, Math.Max(g, b)), lo = Math.Min(r, Math.Min(g, b));
            return hi >= 110 && (b >= r && b + 10 >= g || lo >= 150 && hi - lo <= 30);
        }
        int Step(int p, int q) =>
            Math.Abs(px[p * 4] - px[q * 4]) + Math.Abs(px[p * 4 + 1] - px[q * 4 + 1]) + Math.Abs(px[p * 4 + 2] - px[q * 4 + 2]);

        var queue = new Queue<int>();
        for (var x = 0; x < w && rows > 0; x++)
            if (Sky(x)) { mask[x] = 1; queue.Enqueue(x); }
        while (queue.TryDequeue(out var p))
        {
            int x = p % w, y = p / w;
            foreach (var q in (ReadOnlySpan<int>)[x > 0 ? p - 1 : -1, x < w - 1 ? p + 1 : -1, y > 0 ? p - w : -1, y < rows - 1 ? p + w : -1])
            {
                if (q < 0 || mask[q] > 0 || !Sky(q) || Step(p, q) > 24) continue;
                mask[q] = 1;
                queue.Enqueue(q);
            }
        }
        return mask;
    }

    // ---- helpers ----

    private static byte ToByte(float v) => (byte)Math.Clamp(MathF.Round(v), 0f, 255f);

    private static Box Clip(Box b, int width, int height)
    {
        int x0 = Math.Clamp(b.X, 0, width), y0 = Math.Clamp(b.Y, 0, height);
        int x1 = Math.Clamp(b.X + b.W, x0, width), y1 = Math.Clamp(b.Y + b.H, y0, height);
        return new Box(x0, y0, x1 - x0, y1 - y0);
    }

    private static float Distance(float px, float py, (float X, float Y) a, (float X, float Y) b)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y, len = dx * dx + dy * dy;
        var t = len > 0 ? Math.Clamp(((px - a.X) * dx + (py - a.Y) * dy) / len, 0f, 1f) : 0f;
        float ex = px - a.X - t * dx, ey = py - a.Y - t * dy;
        return MathF.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>Colours weighted by their alpha (0–255 each), so averaging never mixes in a see-through pixel's colour.</summary>
    private static float[] Premultiply(RgbaImage img)
    {
        var f = new float[img.Px.Length];
        for (var i = 0; i < f.Length; i += 4)
        {
            var a = img.Px[i + 3] / 255f;
            f[i] = img.Px[i] * a; f[i + 1] = img.Px[i + 1] * a; f[i + 2] = img.Px[i + 2] * a;
            f[i + 3] = img.Px[i + 3];
        }
        return f;
    }

    private static RgbaImage Unpremultiply(float[] f, int width, int height)
    {
        var o = new RgbaImage(width, height);
        for (var i = 0; i < f.Length; i += 4)
        {
            var a = f[i + 3];
            if (a <= 0) continue;
            var k = 255f / a;
            o.Px[i] = ToByte(f[i] * k); o.Px[i + 1] = ToByte(f[i + 1] * k); o.Px[i + 2] = ToByte(f[i + 2] * k);
            o.Px[i + 3] = ToByte(a);
        }
        return o;
    }

    /// <summary>Resamples <paramref name="channels"/> floats a pixel: across the rows, then down the columns.</summary>
    private static float[] Resample(float[] src, int channels, int sw, int sh, int dw, int dh) =>
        ResamplePass(ResamplePass(src, channels, sw, sh, dw, true), channels, dw, sh, dh, false);

    /// <summary>
    /// One direction of a resample to <paramref name="n"/> samples. Shrinking, each is the average of the inputs it
    /// covers (by how much of each it covers); enlarging, the blend of the two inputs nearest it.
    /// </summary>
    private static float[] ResamplePass(float[] src, int ch, int w, int h, int n, bool across)
    {
        int len = across ? w : h, lines = across ? h : w, outW = across ? n : w;
        var scale = (float)len / n;
        var first = new int[n];
        var weights = new float[n][];
        for (var o = 0; o < n; o++)
        {
            var c = (o + 0.5f) * scale - 0.5f;
            int lo = scale > 1 ? (int)MathF.Floor(o * scale) : Math.Max(0, (int)MathF.Floor(c));
            int hi = scale > 1 ? Math.Min(len - 1, (int)MathF.Ceiling((o + 1) * scale) - 1) : Math.Min(len - 1, (int)MathF.Floor(c) + 1);
            var ws = new float[Math.Max(0, hi - lo + 1)];
            float total = 0;
            for (var i = lo; i <= hi; i++)
                total += ws[i - lo] = scale > 1
                    ? MathF.Min(i + 1, (o + 1) * scale) - MathF.Max(i, o * scale)
                    : MathF.Max(0, 1 - MathF.Abs(i - c));
            for (var i = 0; i < ws.Length; i++) ws[i] /= total;
            first[o] = lo;
            weights[o] = ws;
        }
        var dst = new float[outW * (across ? h : n) * ch];
        Parallel.For(0, lines, l =>
        {
            for (var o = 0; o < n; o++)
            {
                var at = (across ? l * n + o : o * w + l) * ch;
                var ws = weights[o];
                for (var j = 0; j < ws.Length; j++)
                {
                    var i = first[o] + j;
                    var from = (across ? l * w + i : i * w + l) * ch;
                    for (var k = 0; k < ch; k++) dst[at + k] += src[from + k] * ws[j];
                }
            }
        });
        return dst;
    }

    /// <summary>
    /// Three box blurs of <paramref name="r"/> pixels each way, which come close to a Gaussian: along the rows, then
    /// (turned a quarter, so the memory is read in order) along the columns. Edge pixels repeat past the edge.
    /// </summary>
    private static float[] BoxBlur(float[] f, int ch, int w, int h, int r)
    {
        r = Math.Max(0, r);
        for (var n = 0; n < 3; n++) f = BoxPass(f, ch, w, h, r);
        f = Transpose(f, ch, w, h);
        for (var n = 0; n < 3; n++) f = BoxPass(f, ch, h, w, r);
        return Transpose(f, ch, h, w);
    }

    private static float[] Transpose(float[] src, int ch, int w, int h)
    {
        var dst = new float[src.Length];
        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            for (var k = 0; k < ch; k++) dst[(x * h + y) * ch + k] = src[(y * w + x) * ch + k];
        });
        return dst;
    }

    /// <summary>One box blur along each row.</summary>
    private static float[] BoxPass(float[] src, int ch, int w, int h, int r)
    {
        var dst = new float[src.Length];
        Parallel.For(0, h, l =>
        {
            var start = l * w * ch;
            var sum = new double[ch];
            for (var k = -r; k <= r; k++)
                for (var c = 0; c < ch; c++) sum[c] += src[start + Math.Clamp(k, 0, w - 1) * ch + c];
            for (var i = 0; i < w; i++)
            {
                int at = start + i * ch, add = start + Math.Min(i + r + 1, w - 1) * ch, drop = start + Math.Max(i - r, 0) * ch;
                for (var c = 0; c < ch; c++)
                {
                    dst[at + c] = (float)(sum[c] / (2 * r + 1));
                    sum[c] += src[add + c] - src[drop + c];
                }
            }
        });
        return dst;
    }

    /// <summary>The largest value within <paramref name="r"/> pixels along a row (or a column).</summary>
    private static float[] MaxPass(float[] src, int w, int h, int r, bool across)
    {
        var dst = new float[src.Length];
        int len = across ? w : h;
        Parallel.For(0, across ? h : w, l =>
        {
            for (var i = 0; i < len; i++)
            {
                var m = float.MinValue;
                for (var k = Math.Max(0, i - r); k <= Math.Min(len - 1, i + r); k++)
                    m = MathF.Max(m, src[across ? l * w + k : k * w + l]);
                dst[across ? l * w + i : i * w + l] = m;
            }
        });
        return dst;
    }

    // Colour matrices: three rows of (red, green, blue, offset), on 0–255 values.

    /// <summary>The matrices one after another, the first applied first.</summary>
    private static float[] Chain(params float[][] steps) => steps.Aggregate((a, b) =>
    {
        var c = new float[12];
        for (var k = 0; k < 3; k++)
        for (var j = 0; j < 4; j++)
            c[k * 4 + j] = b[k * 4] * a[j] + b[k * 4 + 1] * a[4 + j] + b[k * 4 + 2] * a[8 + j] + (j == 3 ? b[k * 4 + 3] : 0);
        return c;
    });

    private static float[] Tint(float r, float g, float b) => [r, 0, 0, 0, 0, g, 0, 0, 0, 0, b, 0];

    private static float[] Contrast(float v)
    {
        var o = 127.5f * (1 - v);
        return [v, 0, 0, o, 0, v, 0, o, 0, 0, v, o];
    }

    /// <summary>CSS saturate(s); 0 is grey, weighting the channels as the eye does.</summary>
    private static float[] Saturate(float s) =>
    [
        0.213f + 0.787f * s, 0.715f - 0.715f * s, 0.072f - 0.072f * s, 0,
        0.213f - 0.213f * s, 0.715f + 0.285f * s, 0.072f - 0.072f * s, 0,
        0.213f - 0.213f * s, 0.715f - 0.715f * s, 0.072f + 0.928f * s, 0,
    ];

    /// <summary>CSS sepia(a): a brown, old-print cast, a = 1 fully.</summary>
    private static float[] Sepia(float a)
    {
        var k = 1 - a;
        return
        [
            0.393f + 0.607f * k, 0.769f - 0.769f * k, 0.189f - 0.189f * k, 0,
            0.349f - 0.349f * k, 0.686f + 0.314f * k, 0.168f - 0.168f * k, 0,
            0.272f - 0.272f * k, 0.534f - 0.534f * k, 0.131f + 0.869f * k, 0,
        ];
    }
}
