/*
 * Exercises the Shrink and Collage tools from start to finish. Each test that needs the program
 * goes through WithProgram, which starts a fresh TestProgram with a PersonalMedia library over its
 * "Media" folder. The test then makes real media with the ffmpeg command line, registers the files
 * in CatalogDb with Add, and drives ShrinkService or CollageService from the program's services.
 * Ffmpeg fails the test with ffmpeg's own error text when it exits non-zero, so a missing or
 * broken ffmpeg shows up there rather than inside the tool being tested. The layout test calls
 * Collage.Arrange directly and starts no program.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Premium.Tools;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Tools;

/// <summary>Premium's Shrink and Collage tools, through the services the module registers (behind the licence gate, which is not passed).</summary>
[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class PremiumToolsTests
{
    /// <summary>
    /// Runs ffmpeg with errors-only logging and with -y, so an existing output file is overwritten.
    /// Standard error is read to the end before waiting, so a full pipe can't stall the process,
    /// and that text becomes the assertion message when the exit code isn't zero.
    /// </summary>
    private static void Ffmpeg(params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var a in (string[])["-v", "error", "-y", .. args]) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
    }

    /// <summary>
    /// Each test gets its own program and scratch folder. The await using disposes them even when
    /// the job throws, which clears the environment settings and deletes the folder. The job's
    /// third argument is the library's folder on disk.
    /// </summary>
    private static async Task WithProgram(Func<IServiceProvider, LibraryRoot, string, Task> job)
    {
        await using var app = new TestProgram();
        var root = app.AddRoot(LibraryKind.PersonalMedia, "Media", "Media");
        await job(app.Services, root, root.Path);
    }

    /// <summary>
    /// Registers an existing file under the root by its path relative to the root, with its current
    /// size and the current UTC time. The root was added without a scan, so the catalog knows these
    /// files only through this call.
    /// </summary>
    private static MediaFile Add(IServiceProvider sp, LibraryRoot root, string path, MediaKind kind) =>
        sp.GetRequiredService<CatalogDb>().AddMedia(root.Id, Path.GetRelativePath(root.Path, path), kind, new FileInfo(path).Length, DateTime.UtcNow);

    [Fact]
    public Task ABigVideoIsFoundAndShrunkToHevcAndTheOriginalIsKeptInRecentlyDeleted() => WithProgram(async (sp, root, media) =>
    {
        var big = Path.Combine(media, "Party.avi");
        // 11 seconds at 25 fps is 275 raw 320×240 yuv420p frames of 115,200 bytes each, about 31.7
        // MB; the 1-second clip below has 25 frames, about 2.9 MB.
        Ffmpeg("-f", "lavfi", "-i", "testsrc2=s=320x240:r=25:d=11", "-c:v", "rawvideo", "-pix_fmt", "yuv420p", big);
        var small = Path.Combine(media, "Clip.avi");
        Ffmpeg("-f", "lavfi", "-i", "testsrc2=s=320x240:r=25:d=1", "-c:v", "rawvideo", "-pix_fmt", "yuv420p", small);
        var file = Add(sp, root, big, MediaKind.Video);
        Add(sp, root, small, MediaKind.Video);
        var shrink = sp.GetRequiredService<ShrinkService>();

        var found = Assert.Single(await shrink.FindVideosAsync()); // the small one isn't worth it
        // Detail names the codec the file has and the one it would be turned into.
        Assert.Equal((file.Id, "RAWVIDEO → HEVC"), (found.File.Id, found.Detail));
        var before = new FileInfo(big).Length;
        var report = await shrink.ShrinkAsync([found], useGpu: await shrink.GpuWorksAsync()); // no NVIDIA card here: the processor

        // BytesBefore has to match the size read before shrinking, because the original is gone
        // afterwards.
        Assert.Equal((1, 0, before), (report.Shrunk, report.Skipped, report.BytesBefore));
        // The result goes into "Made with Prinotor/Shrunk Videos" under the library, with the name
        // kept and the extension changed to .mp4.
        var now = Path.Combine(media, "Made with Prinotor", "Shrunk Videos", "Party.mp4");
        Assert.Equal(new FileInfo(now).Length, report.BytesAfter);
        // The saving must be more than half the original size, which for the roughly 31.7 MB raw
        // file is more than about 15.8 MB.
        Assert.True(report.Saved > report.BytesBefore / 2);
        Assert.False(File.Exists(big)); // held in Recently deleted, where it can be brought back from
        Assert.Single(sp.GetRequiredService<RecentlyDeleted>().Items());
        // The catalog entry keeps its Id but now names the new file.
        Assert.Equal("Party.mp4", sp.GetRequiredService<CatalogDb>().GetMedia(file.Id)!.FileName);
    });

    [Fact]
    public Task LosslessPhotosAreResavedOnlyWhenThePixelsMatchAndTheFileComesOutSmaller() => WithProgram(async (sp, root, media) =>
    {
        var bmp = Path.Combine(media, "Scan.bmp");
        // An uncompressed BMP, the case that is worth resaving losslessly.
        Ffmpeg("-f", "lavfi", "-i", "testsrc2=s=800x600", "-frames:v", "1", bmp);
        var noise = Path.Combine(media, "Noise.png"); // already as small as it gets
        // Every pixel gets random colours and the PNG is written at the highest compression level,
        // so resaving it can't gain much.
        Ffmpeg("-f", "lavfi", "-i", "nullsrc=s=700x700,geq=random(1)*255:random(2)*255:random(3)*255", "-frames:v", "1", "-compression_level", "9", noise);
        var small = Path.Combine(media, "Icon.png");
        Ffmpeg("-f", "lavfi", "-i", "testsrc2=s=64x64", "-frames:v", "1", small);
        var scan = Add(sp, root, bmp, MediaKind.Photo);
        Add(sp, root, noise, MediaKind.Photo);
        Add(sp, root, small, MediaKind.Photo);
        var shrink = sp.GetRequiredService<ShrinkService>();

        var found = shrink.FindLosslessPhotos();
        // Sorting the names and reversing them puts "Scan.bmp" before "Noise.png", so the check
        // doesn't depend on the order FindLosslessPhotos returns.
        Assert.Equal(["Scan.bmp", "Noise.png"], found.Select(c => c.File.FileName).Order().Reverse()); // the small PNG isn't worth it
        var noiseBytes = File.ReadAllBytes(noise);
        var report = await shrink.ShrinkAsync(found, useGpu: false);

        Assert.Equal((1, 1), (report.Shrunk, report.Skipped));
        Assert.Contains("Noise.png: wouldn't save much, left as it is", report.Notes);
        // A skipped file is left byte for byte as it was.
        Assert.Equal(noiseBytes, File.ReadAllBytes(noise));
        Assert.False(File.Exists(bmp));
        // The BMP is resaved as a PNG under "Made with Prinotor/Shrunk Photos", and the catalog
        // entry is renamed to match.
        var png = Path.Combine(media, "Made with Prinotor", "Shrunk Photos", "Scan.png");
        Assert.Equal(report.BytesAfter, new FileInfo(png).Length);
        Assert.Equal("Scan.png", sp.GetRequiredService<CatalogDb>().GetMedia(scan.Id)!.FileName);
    });

    [Fact]
    public Task AFourPhotoCollageFollowsAMovedFocusAndIsSavedIntoTheLibrary() => WithProgram(async (sp, root, media) =>
    {
        // Wide.jpg is two 300×200 frames side by side, 600×200 with red on the left and blue on
        // the right; the other three photos are 300×300 squares.
        Ffmpeg("-f", "lavfi", "-i", "color=red:s=300x200", "-f", "lavfi", "-i", "color=blue:s=300x200",
            "-filter_complex", "[0][1]hstack", "-frames:v", "1", Path.Combine(media, "Wide.jpg"));
        foreach (var (name, color) in new[] { ("Green.jpg", "green"), ("Yellow.jpg", "yellow"), ("White.jpg", "white") })
            Ffmpeg("-f", "lavfi", "-i", $"color={color}:s=300x300", "-frames:v", "1", Path.Combine(media, name));
        foreach (var f in new[] { "Wide.jpg", "Green.jpg", "Yellow.jpg", "White.jpg" }) Add(sp, root, Path.Combine(media, f), MediaKind.Photo);
        var collages = sp.GetRequiredService<CollageService>();

        var s = new CollageState { Layout = CollageLayout.Grid, Output = new ToolsOutput(root.Id) };
        // false sorts before true, so Wide.jpg comes first and is Items[0].
        s.Items.AddRange(await collages.PrepareAsync(collages.Photos().OrderBy(f => f.FileName != "Wide.jpg")));
        Assert.Equal(4, s.Items.Count);
        // 600 / 200 gives an aspect of 3.
        Assert.Equal(3f, s.Items[0].Aspect, 0.01f);
        // The wide photo's frame is square: where its focus is decides whether the red or the blue half shows.
        var cell = CollageService.Cells(s)[0];
        // Renders the collage at 400 and samples the pixel at the centre of the first cell, whose
        // position and size are fractions of the canvas. Px holds four bytes a pixel, row by row,
        // and the assertions read the first three as red, green and blue.
        async Task<byte[]> Middle()
        {
            var image = await collages.RenderAsync(s, 400);
            // For example, on a 400×300 image with the cell centre at (0.25, 0.5), the row is 150
            // and the column 100, so i = (150 × 400 + 100) × 4 = 240,400.
            var i = ((int)((cell.Y + cell.H / 2) * image.Height) * image.Width + (int)((cell.X + cell.W / 2) * image.Width)) * 4;
            return image.Px[i..(i + 3)];
        }
        s.Items[0].FocusX = 0; // as the script's SetFocus leaves it after a drag to the right
        Assert.True((await Middle()) is [> 200, < 60, < 60]);
        // At the other end of the focus the blue half fills the square frame.
        s.Items[0].FocusX = 1;
        Assert.True((await Middle()) is [< 60, < 60, > 200]);

        // The collage is written into "Made with Prinotor/Collages" of the root named by Output
        // and added to the catalog.
        var saved = await collages.SaveAsync(s);
        Assert.True(File.Exists(Path.Combine(media, saved.RelativePath)));
        Assert.StartsWith(Path.Combine("Made with Prinotor", "Collages"), saved.RelativePath);
        Assert.Contains(collages.Photos(), f => f.Id == saved.Id); // in the library, among the photos
    });

    [Fact]
    public void ArrangeFillsTheCanvasInsideItsGapsWithoutOverlapForEveryLayout()
    {
        // The aspects mix wide, tall and square photos; the canvas is 1.5 times as wide as it is
        // high.
        float[] aspects = [3f, 0.75f, 1f, 1.5f];
        const float gap = 0.02f;
        foreach (var layout in Enum.GetValues<CollageLayout>())
        {
            var cells = Collage.Arrange(layout, aspects, 1.5f, gap);
            Assert.Equal(4, cells.Count);
            // Cell coordinates are fractions of the canvas, and the gap is measured in heights.
            // Across the width the border is therefore gap / 1.5, about 0.0133, and down the
            // height it is 0.02, with 1e-4 of slack.
            Assert.All(cells, c => Assert.True(c.X >= gap / 1.5f - 1e-4 && c.Y >= gap - 1e-4 && c.X + c.W <= 1 - gap / 1.5f + 1e-4 && c.Y + c.H <= 1 - gap + 1e-4, $"{layout}: {c}"));
            for (var i = 0; i < 4; i++)
                for (var j = i + 1; j < 4; j++)
                {
                    var (a, b) = (cells[i], cells[j]);
                    // Two rectangles overlap only when they overlap on both axes; the slack lets
                    // cells that merely touch pass.
                    Assert.False(a.X < b.X + b.W - 1e-4 && b.X < a.X + a.W - 1e-4 && a.Y < b.Y + b.H - 1e-4 && b.Y < a.Y + a.H - 1e-4, $"{layout}: {a} overlaps {b}");
                }
            // Flush: the cells and the gaps between them cover the area inside the border.
            var covered = cells.Sum(c => c.W * c.H);
            // The upper bound is the area inside the border, (1 − 0.0267) × (1 − 0.04), about
            // 0.934. At least 0.8 of the canvas must be covered by cells.
            Assert.InRange(covered, 0.8f, (1 - 2 * gap / 1.5f) * (1 - 2 * gap));
        }
        var grid = Collage.Arrange(CollageLayout.Grid, aspects, 1.5f, gap);
        // In Grid every cell has the same height, compared after rounding to four places.
        Assert.Single(grid.Select(c => MathF.Round(c.H, 4)).Distinct());
        var hero = Collage.Arrange(CollageLayout.Hero, aspects, 1.5f, gap);
        // In Hero each other cell has less than half the area of the first.
        Assert.All(hero.Skip(1), c => Assert.True(c.W * c.H < hero[0].W * hero[0].H / 2));
        var rows = Collage.Arrange(CollageLayout.Mosaic, aspects, 1.5f, gap);
        // Mosaic cells are grouped into rows by their Y, and each row must reach the right border
        // at 1 − 0.02 / 1.5, about 0.9867, to three places.
        Assert.All(rows.GroupBy(c => MathF.Round(c.Y, 4)), row => Assert.Equal(1 - gap / 1.5f, row.Max(c => c.X + c.W), 3));
        // An unreadable shape counts as 1.5.
        Assert.Equal(Collage.Arrange(CollageLayout.Mosaic, [1.5f, 1f], 1f, 0), Collage.Arrange(CollageLayout.Mosaic, [float.NaN, 1f], 1f, 0));
        // With no photos there are no cells.
        Assert.Empty(Collage.Arrange(CollageLayout.Grid, [], 1f, gap));
    }
}
