/*
 * Checks PhotoOps on small images built in code, where exact pixel values can be worked out by
 * hand. It covers cropping clipped to the picture, resizing by averaging, colour filters that
 * leave alpha alone, compositing by alpha or a mask, and a blur across a hard edge. Several
 * asserts confirm that the operations return new images and leave their input unchanged.
 */
using Prinotor.Core.Editing;

namespace Prinotor.Tests.Editing;

public sealed class PhotoOpsTests
{
    /// <summary>A picture whose left half is black and right half white, opaque.</summary>
    private static RgbaImage Halves(int w, int h)
    {
        var img = RgbaImage.Solid(w, h, new Rgb(0, 0, 0));
        // (y*w+x)*4 is the red byte of pixel (x, y) in RGBA order. The next two bytes are green
        // and blue, and alpha stays 255.
        for (var y = 0; y < h; y++)
        for (var x = w / 2; x < w; x++)
            img.Px[(y * w + x) * 4] = img.Px[(y * w + x) * 4 + 1] = img.Px[(y * w + x) * 4 + 2] = 255;
        return img;
    }

    [Fact]
    public void CropAndResizeKeepToTheirBoundsAndSizes()
    {
        var img = Halves(8, 4);
        var right = PhotoOps.Crop(img, new Box(4, 1, 4, 2));
        Assert.Equal((4, 2), (right.Width, right.Height));
        Assert.All(right.Px, b => Assert.Equal(255, b));
        // On the 8×4 image, x from 6 to 16 is clipped to 6–8 and y from −2 to 8 is clipped to 0–4,
        // giving 2×4.
        var past = PhotoOps.Crop(img, new Box(6, -2, 10, 10));            // cut back to the picture
        Assert.Equal((2, 4), (past.Width, past.Height));
        // 32 floats at width 8 make an 8×4 plane. x from −1 to 2 clips to 0–2 and y from 3 to 8
        // clips to 3–4, so 2×1 values remain.
        Assert.Equal(2, PhotoOps.Crop(new float[32], 8, new Box(-1, 3, 3, 5)).Length); // 2 × 1

        var small = PhotoOps.Resize(img, 2, 1);
        Assert.Equal((2, 1), (small.Width, small.Height));
        // Shrinking 8×4 to 2×1 averages the black left half into one pixel and the white right
        // half into the other.
        Assert.Equal([0, 0, 0, 255, 255, 255, 255, 255], small.Px);        // each half averaged into its pixel
        var big = PhotoOps.Resize(RgbaImage.Solid(3, 2, new Rgb(10, 200, 30)), 7, 5);
        Assert.Equal(7 * 5 * 4, big.Px.Length);
        Assert.False(big.HasTransparency());
        Assert.Equal([10, 200, 30, 255], big.Px[^4..]);
        Assert.Equal(12, PhotoOps.Resize(new float[6], 3, 2, 4, 3).Length);
        // 1000×700 scaled so the long side is 640 gives 448 for the short side, which is exactly 7
        // steps of 64.
        Assert.Equal((640, 448), PhotoOps.GenerationSize(1000, 700, side: 640, step: 64));
    }

    [Fact]
    public void FiltersChangeColoursAsNamed()
    {
        var img = RgbaImage.Solid(2, 2, new Rgb(120, 140, 160));
        // Only the first pixel's alpha is set to 90, to show that the filter keeps it.
        img.Px[3] = 90;
        var bw = PhotoOps.Apply(img, PhotoFilter.Bw);
        Assert.True(bw.Px[0] == bw.Px[1] && bw.Px[1] == bw.Px[2]);
        Assert.Equal(90, bw.Px[3]);                                       // alpha is left alone
        var warm = PhotoOps.Apply(img, PhotoFilter.Warm).Px;
        var cool = PhotoOps.Apply(img, PhotoFilter.Cool).Px;
        Assert.True(warm[0] - warm[2] > 120 - 160);                       // red gains on blue
        Assert.True(cool[2] - cool[0] > 160 - 120);                       // blue gains on red
        var vivid = PhotoOps.Apply(img, PhotoFilter.Vivid).Px;
        var fade = PhotoOps.Apply(img, PhotoFilter.Fade).Px;
        Assert.True(vivid[2] - vivid[0] > 40 && fade[2] - fade[0] < 40);  // more and less colour
    }

    [Fact]
    public void CompositingFollowsAlpha()
    {
        var red = RgbaImage.Solid(3, 1, new Rgb(255, 0, 0));
        var blue = RgbaImage.Solid(3, 1, new Rgb(0, 0, 255));
        var cut = PhotoOps.CutOut(red, [1f, 0.5f, 0f]);
        // A mask of 0.5 gives an alpha of 127.5, rounded to 128.
        Assert.Equal([255, 128, 0], new[] { cut.Px[3], cut.Px[7], cut.Px[11] });
        Assert.True(cut.HasTransparency());

        var over = PhotoOps.Over(cut, blue);
        // The middle pixel is red at alpha 128 over blue: red 255×128/255 = 128, blue 255×127/255
        // = 127. The result is opaque.
        Assert.Equal([255, 0, 0, 255, 128, 0, 127, 255, 0, 0, 255, 255], over.Px);

        var patch = RgbaImage.Solid(2, 1, new Rgb(0, 255, 0));
        var pasted = PhotoOps.PasteBlended(blue, patch, [1f, 0.5f], new Box(1, 0, 2, 1));
        // The patch covers x 1–2. Pixel 1 with mask 1 is fully green, pixel 2 with mask 0.5 is 128
        // green and 128 blue, and pixel 0 stays blue.
        Assert.Equal([0, 0, 255, 255, 0, 255, 0, 255, 0, 128, 128, 255], pasted.Px);
        Assert.Equal(255, blue.Px[6]);                                     // the original is untouched
    }

    [Fact]
    public void BlurSmoothsAnEdge()
    {
        var img = Halves(40, 3);
        var soft = PhotoOps.Blur(img, 3);
        // This reads the red byte of row 1, whose pixels start at index 40.
        byte At(int x) => soft.Px[(40 + x) * 4];
        // The edge lies between x 19 (black) and x 20 (white). After the blur they straddle the
        // middle, the row only rises, and both far ends keep their values.
        Assert.InRange(At(19), 1, 127);
        Assert.InRange(At(20), 128, 254);
        for (var x = 1; x < 40; x++) Assert.True(At(x) >= At(x - 1));
        Assert.Equal(0, At(0));
        Assert.Equal(255, At(39));
        Assert.False(soft.HasTransparency());
        Assert.Equal(0, img.Px[19 * 4]);                                   // the original is untouched
    }
}
