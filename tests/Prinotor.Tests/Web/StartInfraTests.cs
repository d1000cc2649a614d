using Prinotor.Core.Model;
using Prinotor.Web.Services;
using SkiaSharp;

namespace Prinotor.Tests.Web;

public sealed class StartInfraTests
{
    [Fact]
    public void FormatReadsSizesAndPlayTimes()
    {
        Assert.Equal("512 bytes", Format.Size(512));
        Assert.Equal("1.5 KB", Format.Size(1536));
        Assert.Equal("340 MB", Format.Size(340L << 20));
        Assert.Equal("2.9 GB", Format.Size((long)(2.9 * (1L << 30))));
        Assert.Equal("0:00", Format.Duration(double.NaN));
        Assert.Equal("4:05", Format.Duration(245.7));
        Assert.Equal("1:02:03", Format.Duration(3723));
    }

    [Fact]
    public void WebMediaTellsTypesAndWhatTheBrowserPlays()
    {
        Assert.Equal("image/jpeg", WebMedia.ContentType(".JPG"));
        Assert.Equal("image/heic", WebMedia.ContentType(".heic"));
        Assert.Equal("video/mp4", WebMedia.ContentType(".mp4"));
        Assert.Equal("application/octet-stream", WebMedia.ContentType(".nope"));
        Assert.True(WebMedia.BrowserShowsImage(".webp"));
        Assert.False(WebMedia.BrowserShowsImage(".heic"));
        Assert.True(WebMedia.BrowserCanTryPlaying(".mp4"));
        Assert.False(WebMedia.BrowserCanTryPlaying(".avi"));
        var video = new MediaFile(1, 1, "a.avi", "a.avi", ".avi", MediaKind.Video, 1, DateTime.UtcNow, "", false);
        Assert.True(WebMedia.IsPlayable(video));
        Assert.False(WebMedia.IsPlayable(video with { Kind = MediaKind.Photo }));
        Assert.Equal(Availability.Offline, RootStatus.Of(video, rootOnline: false));
        Assert.Equal(Availability.Missing, RootStatus.Of(video with { IsMissing = true }, rootOnline: true));
    }

    [Fact]
    public void LocateFindsAnExecutableOnThePathByItsLinuxName()
    {
        if (OperatingSystem.IsWindows()) return;
        using var dir = new TempFolder();
        var idle = dir.File("a/yt-dlp", "not runnable");
        var tool = dir.File("b/yt-dlp", "#!/bin/sh\necho hi\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(idle) + Path.PathSeparator + Path.GetDirectoryName(tool));
            Assert.Equal(tool, Ffmpeg.Locate(null, "yt-dlp.exe", "*yt-dlp*"));
            Assert.Equal(idle, Ffmpeg.Locate(idle, "yt-dlp.exe", "*yt-dlp*"));
            Assert.Null(Ffmpeg.Locate(null, "ffprobe.exe", "*FFmpeg*"));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task ThumbnailsArePhotosScaledAndVideoFrames()
    {
        using var dir = new TempFolder();
        var lib = Directory.CreateDirectory(Path.Combine(dir.Path, "lib")).FullName;
        using (var bitmap = new SKBitmap(800, 400))
        {
            bitmap.Erase(SKColors.OrangeRed);
            using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(Path.Combine(lib, "wide.png"), png.ToArray());
        }
        var log = new FileLog(Path.Combine(dir.Path, "logs"));
        var ffmpeg = new Ffmpeg(log);
        var thumbs = Path.Combine(dir.Path, "thumbs");
        var images = new ImageService(ffmpeg, log, thumbs);
        var root = new LibraryRoot(1, LibraryKind.PersonalMedia, lib, "Photos", DateTime.UtcNow, null);
        var photo = new MediaFile(7, 1, "wide.png", "wide.png", ".png", MediaKind.Photo, 1, DateTime.UtcNow, "", false);

        var thumb = await images.ThumbnailAsync(photo, root);
        using (var decoded = SKBitmap.Decode(thumb))
            Assert.Equal((320, 160), (decoded.Width, decoded.Height));
        Assert.Equal(0xFF, thumb![0]); // a JPEG: the photo has no transparency
        Assert.Single(Directory.GetFiles(thumbs));
        images.Forget([7]);
        Assert.Empty(Directory.GetFiles(thumbs));

        if (!ffmpeg.IsAvailable) return;
        var clip = Path.Combine(lib, "clip.mp4");
        using (var make = ChildProcesses.Start(new System.Diagnostics.ProcessStartInfo(ffmpeg.FfmpegPath!,
            ["-v", "error", "-f", "lavfi", "-i", "testsrc=size=640x360:rate=10:duration=2", "-pix_fmt", "yuv420p", clip])))
            await make.WaitForExitAsync();
        Assert.Equal(2, await ffmpeg.ProbeDurationAsync(clip) ?? 0, 1);
        var video = photo with { Id = 8, RelativePath = "clip.mp4", FileName = "clip.mp4", Extension = ".mp4", Kind = MediaKind.Video };
        using var frame = SKBitmap.Decode(await images.ThumbnailAsync(video, root));
        Assert.Equal((320, 180), (frame.Width, frame.Height));
    }
}
