using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
#if WINDOWS
using System.Windows.Media;
using System.Windows.Media.Imaging;
#endif
using Prinotor.Core.Catalog;
using Prinotor.Core.IO;
using Prinotor.Core.Model;
using Prinotor.Core.Organize;
using Prinotor.Core.Profiles;
using Prinotor.Core.Scanning;
using Prinotor.Web.Services;

namespace Prinotor.Premium.Tools;

/// <summary>
/// Makes the library smaller without losing anything you can see or hear.
///
/// Three kinds of work, all local, none asking anything online:
///
///   • Videos in an older codec are re-encoded as HEVC. Audio that is
///     already AAC, MP3 or ALAC is copied as it is; other audio becomes AAC.
///     Anything already HEVC, AV1, VP9 or VVC, and 10- or 12-bit footage,
///     is left alone.
///
///   • BMP stills and large PNGs are saved out again as a PNG with tighter
///     compression. The picture afterwards is checked pixel for pixel
///     against the original; if it isn't identical, the original stays.
///
///   • Camera RAW photos without a JPEG beside them are written as a
///     best-quality JPEG.
///
/// Nothing is thrown away. The original is sent to Recently deleted, so the
/// switch can be undone from there, or it is kept where it is.
/// </summary>
public sealed class ShrinkService
{
    // Below this there isn't room for the codec to do much, and the risk of
    // the file ending up larger than the original rises above the saving.
    public const long MinVideoBytes = 30L * 1024 * 1024;

    // Small PNGs (icons, ticker graphics) are usually already as small as
    // they get; the re-save is only kept when it actually improves on it.
    public const long MinPngBytes = 1L * 1024 * 1024;

    // A file must come out at least this much smaller to be worth touching.
    private const double MinSaving = 0.10;

    public const string NoRawCodec = "Windows can't read this RAW format yet. Install Microsoft's free “Raw Image Extension” from the Microsoft Store, then try again";

    /// <summary>Whether FFmpeg and FFprobe are both there. Without them,
    /// videos and PNG/BMP stills can't be converted.</summary>
    public bool Available => _ffmpeg.IsAvailable && _ffmpeg.FfprobePath != null;

    readonly Ffmpeg _ffmpeg;
    readonly RootRegistry _roots;
    readonly CatalogDb _catalog;
    readonly FileLog _log;

    // Where originals go, and whether a path's drive can take them.
    internal Func<string, string> SendToRecycleBin { get; set; }
    internal Func<string, bool> HasRecycleBin { get; set; }

    // With a holder, originals go to Recently deleted through it; without
    // one, to the recycle bin.
    public ShrinkService(Ffmpeg ffmpeg, RootRegistry roots, CatalogDb catalog,
        FileLog log, RecentlyDeleted holding = null)
    {
        _ffmpeg = ffmpeg; _roots = roots; _catalog = catalog; _log = log;
        SendToRecycleBin = holding is null ? RecycleBin.Send : p => holding.Hold(p);
        HasRecycleBin = holding is null ? DeleteService.HasRecycleBin : holding.CanHold;
    }

    /// <summary>The camera RAW extensions Windows' imaging codecs are asked
    /// to read.</summary>
    public static HashSet<string> RawExtensions => RawPhotos.Extensions;

    /// <summary>Whether a file is a camera RAW photo.</summary>
    public static bool IsRaw(MediaFile f) =>
        f.Kind == MediaKind.Photo && RawExtensions.Contains(f.Extension);

    /// <summary>RAW camera photos with no same-name JPEG beside them — the
    /// ones worth converting. A RAW that already has a JPEG counterpart is
    /// just counted and left alone. <paramref name="alreadyHaveJpeg"/> counts
    /// RAWs that have one in the folder the converted copy would go to, or
    /// beside the original; <paramref name="output"/> picks which folder that
    /// is, same as Shrink writing to it.</summary>
    public List<ShrinkCandidate> FindRawPhotos(out int alreadyHaveJpeg,
        ToolsOutput output = null)
    {
        output ??= new ToolsOutput();
        var present = Present(MediaKind.Photo)
            .Where(p => IsRaw(p.File))
            .OrderByDescending(p => p.File.Size)
            .ToList();
        var found = new List<ShrinkCandidate>();
        alreadyHaveJpeg = 0;
        var dest = output.FullPath(_roots, _catalog) is { } o
            ? Path.Combine(o, "Shrunk Photos") : null;
        foreach (var (f, path) in present)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            // A folder the user already chose, or a previous run's
            // "Shrunk Photos" folder, counts the same as one beside the
            // original.
            var folders = new List<string> { Path.GetDirectoryName(path) };
            if (dest is not null) folders.Add(dest);
            if (folders.Any(d =>
                File.Exists(Path.Combine(d, name + ".jpg"))
                || File.Exists(Path.Combine(d, name + ".jpeg"))
                || File.Exists(Path.Combine(d, name + ".jfif"))))
            {
                alreadyHaveJpeg++;
                continue;
            }
            // No cheap probe for the compressed size; about 55% is the
            // estimate shown.
            found.Add(new(f, path,
                $"{f.Extension.TrimStart('.').ToUpperInvariant()} → JPEG, best quality",
                (long)(f.Size * 0.55)));
        }
        return found;
    }

    /// <summary>Quality the RAW → JPEG conversion is written at.</summary>
    public const int RawJpegQuality = 95;


    // ----------------------------------------------------------------------
    //  GPU encoding
    // ----------------------------------------------------------------------

    /// <summary>Whether the machine has an NVIDIA card at all.</summary>
    public static bool HasGpu => Prinotor.Premium.Ask.PhotoAi.HasNvidia;

    // One probe per process. Some systems have an NVIDIA card FFmpeg simply
    // wasn't built to use; there's no point finding out again on every clip,
    // or calling FFmpeg a failure for it.
    static Task<bool> _gpuWorks;
    public Task<bool> GpuWorksAsync() => _gpuWorks ??= TestGpuAsync();

    private async Task<bool> TestGpuAsync()
    {
        if (!HasGpu || !_ffmpeg.IsAvailable) return false;

        try
        {
            var (code, _, err) = await RunAsync(_ffmpeg.FfmpegPath, [
                "-hide_banner", "-loglevel", "error", "-nostdin",
                "-f", "lavfi", "-i", "color=c=black:s=256x256:d=0.2",
                "-c:v", "hevc_nvenc", "-f", "null", "-"],
                null, CancellationToken.None);
            if (code != 0)
                _log.Info("Shrink: the graphics card can't encode HEVC, using the "
                    + "processor instead. FFmpeg said: " + err);
            return code == 0;
        }
        catch (Exception e) when (
            e is InvalidOperationException or Win32Exception) { return false; }
    }

    // ----------------------------------------------------------------------
    //  Reading the library
    // ----------------------------------------------------------------------

    // Files of one kind in local, connected libraries whose path still
    // resolves, outside the reserved folders.
    private IEnumerable<(MediaFile File, string Path)> Present(MediaKind kind)
    {
        foreach (var f in _catalog.QueryMedia(new() { Kind = kind, IncludeMissing = false }))
        {
            var root = _roots.Get(f.RootId);
            if (root is null || root.Kind == LibraryKind.Reserved || !_roots.IsOnline(f.RootId))
                continue;

            var path = _roots.TryResolve(f, out _);
            if (path is null) continue;
            if (_roots.IsReservedPath(path)) continue; // reserved folders are never touched

            yield return (f, path);
        }
    }

    // ----------------------------------------------------------------------
    //  Analysis
    // ----------------------------------------------------------------------

    /// <summary>The facts of a file the encoders need, read from one
    /// <c>ffprobe</c> call. <see cref="VideoCodec"/>/<see cref="PixFmt"/>
    /// are null when there's no video stream;
    /// <see cref="AudioCodec"/>/<see cref="Duration"/> are null when the
    /// corresponding fields aren't there. <see cref="Frames"/> is 1 when
    /// `nb_frames` isn't reported.</summary>
    private sealed record Probe(string VideoCodec, string PixFmt,
        string AudioCodec, double? Duration, int Frames);

    private async Task<Probe> ProbeAsync(string path, CancellationToken ct)
    {
        var (code, output, _) = await RunAsync(_ffmpeg.FfprobePath, [
            "-v", "error",
            // format.duration rides along so nothing downstream needs a probe
            // of its own — the converted file is checked against this figure.
            "-show_entries", "stream=codec_type,codec_name,pix_fmt,nb_frames:format=duration",
            "-of", "json",
            path],
            null, ct);
        if (code != 0) return null;

        try
        {
            var doc = JsonNode.Parse(output);
            var streams = doc?["streams"]?.AsArray() ?? new JsonArray();
            var v = streams.FirstOrDefault(s => s?["codec_type"]?.GetValue<string>() == "video");
            var a = streams.FirstOrDefault(s => s?["codec_type"]?.GetValue<string>() == "audio");
            var dur = double.TryParse(doc?["format"]?["duration"]?.GetValue<string>(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : (double?)null;
            return new Probe(
                v?["codec_name"]?.GetValue<string>(),
                v?["pix_fmt"]?.GetValue<string>(),
                a?["codec_name"]?.GetValue<string>(),
                dur,
                int.TryParse(v?["nb_frames"]?.GetValue<string>(), out var n) ? n : 1);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>Videos worth converting. <paramref name="progress"/> gets
    /// one call per video and a last one at the end — each file takes a
    /// probe to inspect.</summary>
    public async Task<List<ShrinkCandidate>> FindVideosAsync(
        Action<int, int> progress = null, CancellationToken ct = default)
    {
        var found = new List<ShrinkCandidate>();
        if (!Available) return found;

        var videos = Present(MediaKind.Video)
            .Where(v => v.File.Size >= MinVideoBytes)
            .OrderByDescending(v => v.File.Size)
            .ToList();

        for (var i = 0; i < videos.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Invoke(i, videos.Count);

            var (f, path) = videos[i];
            var probe = await ProbeAsync(path, ct);
            if (probe is not { VideoCodec: { } codec }) continue;

            // These are already efficient codecs; converting them again
            // throws quality and time away for a file that may not even get
            // smaller.
            if (codec is "hevc" or "av1" or "vp9" or "vvc") continue;

            // 10-bit and 12-bit footage would lose depth going to the 8-bit
            // output — leave those alone.
            if (probe.PixFmt is { } pix && (pix.Contains("10") || pix.Contains("12"))) continue;

            // The saving isn't known until it's been encoded; a bit under
            // half is the estimate shown.
            found.Add(new(f, path,
                $"{codec.ToUpperInvariant()} → HEVC",
                (long)(f.Size * 0.45)));
        }
        progress?.Invoke(videos.Count, videos.Count);
        return found;
    }

    /// <summary>BMP, and PNGs a camera or screenshot left larger than they
    /// have to be. These are re-saved losslessly, so the pixels don't move at
    /// all — the saving is entirely in the file.</summary>
    public List<ShrinkCandidate> FindLosslessPhotos() =>
        Present(MediaKind.Photo)
            .Where(p => p.File.Extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase)
                     || (p.File.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
                         && p.File.Size >= MinPngBytes))
            .OrderByDescending(p => p.File.Size)
            .Select(p => p.File.Extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase)
                ? new ShrinkCandidate(p.File, p.Path, "BMP → PNG, identical pixels",
                    // A BMP is uncompressed, so a PNG usually takes a lot off.
                    (long)(p.File.Size * 0.60))
                : new ShrinkCandidate(p.File, p.Path, "PNG → tighter PNG, identical pixels",
                    // Deflate level 9 tends to beat a PNG's own first save
                    // by a little; how much is for the encode to say.
                    (long)(p.File.Size * 0.15)))
            .ToList();

    // ----------------------------------------------------------------------
    //  The work
    // ----------------------------------------------------------------------

    /// <param name="keepOriginals">Leave each original where it is and put
    /// the converted copy in the tools' output folder instead; nothing goes
    /// to Recently deleted. A RAW's JPEG is kept then even when it saves
    /// little.</param>
    public async Task<ShrinkReport> ShrinkAsync(
        IReadOnlyList<ShrinkCandidate> items,
        bool useGpu,
        Action<int, int, string, double?> progress = null,
        CancellationToken ct = default,
        bool keepOriginals = false,
        ToolsOutput output = null)
    {
        ViewerScope.OwnerOnly("shrink files");
        output ??= new ToolsOutput();
        var outRoot = output.Root(_roots, _catalog);
        // Videos and PNG/BMP stills need FFmpeg; a RAW doesn't (it goes
        // through Windows' own imaging codec, below). Say so once with the
        // real situation rather than failing each item the same way.
        if (!Available
            && items.Any(i => !IsRaw(i.File)))
            throw new InvalidOperationException(
                "FFmpeg isn't installed, so files can't be converted.");

        var shrunk = 0;
        var skipped = 0;
        long before = 0, after = 0;
        var notes = new List<string>();
        void Note(string s) { if (notes.Count < 30) notes.Add(s); }

        var touchedRoots = new HashSet<long>();

        for (var i = 0; i < items.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var f = items[i].File;
            var src = items[i].FullPath;
            progress?.Invoke(i, items.Count, f.FileName, null);

            if (!File.Exists(src))
            { skipped++; Note($"{f.FileName}: not found"); continue; }

            var raw = IsRaw(f);
            var keep = keepOriginals;

            // Recently deleted needs a drive that can keep deleted files.
            // Nearly always true, but not always — a drive just pulled out,
            // or a library folder sitting on a network share, and it's
            // checked here rather than guessed at. Keeping originals doesn't
            // take that path at all, so it doesn't need it either.
            if (!keep && !HasRecycleBin(src))
            { skipped++; Note($"{f.FileName}: its drive can't keep deleted files, so the original couldn't be kept safe; left as it is"); continue; }

            // A video's output is .mp4; a RAW's is a plain .jpg; everything
            // else becomes a .png.
            bool isVideo = f.Kind == MediaKind.Video;
            string outExt = isVideo ? ".mp4" : (raw ? ".jpg" : ".png");

            // Staged beside the original, hidden by the leading dot.
            var dir = Path.GetDirectoryName(src);
            var tmp = Path.Combine(dir,
                "." + Path.GetFileNameWithoutExtension(src) + ".prinotor-shrink" + outExt);

            try
            {
                // A leftover from an earlier run that can't be removed gets a
                // fresh name instead.
                try
                {
                    if (File.Exists(tmp)) File.Delete(tmp);
                }
                catch (IOException)
                {
                    tmp = Path.Combine(dir,
                        "." + Path.GetFileNameWithoutExtension(src) + ".prinotor-shrink-"
                            + Guid.NewGuid().ToString("N")[..6] + outExt);
                }

                // Null from each branch means it worked; anything else is why
                // the file was left alone — a skip, not an error.
                string encodeSkip = isVideo
                    ? await EncodeVideoAsync(src, tmp, useGpu,
                        fr => progress?.Invoke(i, items.Count, f.FileName, fr), ct)
                    : raw
                        ? await OnStaAsync(() => ConvertRawToJpeg(src, tmp))
                        : await EncodeLosslessImageAsync(src, tmp, ct);

                if (encodeSkip is not null)
                { skipped++; Note($"{f.FileName}: {encodeSkip}"); continue; }

                var origLen = new FileInfo(src).Length;
                var newLen = new FileInfo(tmp).Length;
                if (!(raw && keep) && newLen > origLen * (1 - MinSaving))
                { skipped++; Note($"{f.FileName}: wouldn't save much, left as it is"); continue; }

                // The clock the file has in Explorer and the one the catalogue
                // uses are different columns, and the encoder writes fresh
                // ones stamped with the moment it finished.
                var at = new FileInfo(src);
                File.SetCreationTimeUtc(tmp, at.CreationTimeUtc);
                File.SetLastWriteTimeUtc(tmp, at.LastWriteTimeUtc);

                // In the chosen output library if there is one, otherwise the
                // original's own.
                var root = outRoot
                    ?? _roots.Get(f.RootId)
                    ?? throw new InvalidOperationException("its library isn't connected");
                var dstDir = FileMover.ResolveFolder(root.Path,
                    output.RelativeFor(ToolsOutput.ToolFolderFor(f)));
                // Never into a reserved folder.
                if (_roots.IsReservedPath(dstDir))
                    throw new InvalidOperationException(
                        "that folder is reserved");
                Directory.CreateDirectory(dstDir);
                var dst = Path.Combine(dstDir, Path.GetFileNameWithoutExtension(src) + outExt);
                // When originals are kept, the copy never takes the original's
                // own path; any other name already taken gets a number.
                if (keep && dst.Equals(src, StringComparison.OrdinalIgnoreCase))
                    dst = Path.Combine(dstDir, Path.GetFileNameWithoutExtension(src) + " (smaller)" + outExt);
                if (!dst.Equals(src, StringComparison.OrdinalIgnoreCase))
                {
                    for (var n = 2; File.Exists(dst); n++)
                        dst = Path.Combine(dstDir,
                            SafeCopy.WithSuffix(Path.GetFileNameWithoutExtension(src) + outExt, n));
                }

                if (keep)
                {
                    // File.Move before touching anything else — if this one
                    // throws, the database and count are untouched and the
                    // outer finally removes the tmp file as usual. Nothing
                    // filed under Recently deleted: the user didn't consent
                    // to anything being gone.
                    File.Move(tmp, dst);
                    touchedRoots.Add(root.Id);
                    shrunk++;
                    before += origLen;
                    after += newLen;
                    _log.Info($"Converted {src} → {dst} ({origLen:N0} → {newLen:N0} bytes); the original is kept");
                    continue;
                }

                // The original goes somewhere it can still be brought back
                // from, not into a permanent delete.
                var held = SendToRecycleBin(src);
                if (held is not null) { skipped++; Note($"{f.FileName}: couldn't move the original to Recently deleted ({held}); left as it is"); continue; }

                try { File.Move(tmp, dst); }
                catch (IOException e)
                {
                    Note($"{f.FileName}: the smaller copy is at {tmp} ({e.Message}); the original is in Recently deleted");
                    skipped++; tmp = null; continue;
                }

                // A file that now lives under another name or in another
                // place takes its catalog row along; the same path keeps it.
                if (!dst.Equals(src, StringComparison.OrdinalIgnoreCase))
                    _catalog.MoveMedia(f.Id,
                        Path.GetRelativePath(root.Path, dst), Path.GetFileName(dst),
                        root.Id != f.RootId ? root.Id : null);

                // Both libraries get a scan for what's new once the run is
                // done.
                touchedRoots.Add(f.RootId);
                touchedRoots.Add(root.Id);

                shrunk++;
                before += origLen;
                after += newLen;
                _log.Info($"Shrank {src} → {dst}: {origLen:N0} → {newLen:N0} bytes");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                       or InvalidOperationException or Win32Exception)
            { skipped++; Note($"{f.FileName}: {e.Message}"); }
            finally
            {
                // A halfway-written output from a cancel or failure is
                // nothing the user asked for, and left lying around it would
                // look like a file Organize or Rescan had filed by accident.
                try { if (File.Exists(tmp)) File.Delete(tmp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        if (touchedRoots.Count > 0)
        {
            var scanner = new LibraryScanner(_catalog);
            foreach (var id in touchedRoots)
            {
                var root = _roots.Get(id);
                if (root is not null)
                    scanner.Scan(root, null, ct, _roots.ReservedPaths(), ScanMode.Quick);
            }
            _roots.Reload();
        }

        progress?.Invoke(items.Count, items.Count, "", 1);
        return new(shrunk, skipped, before, after, notes, keepOriginals,
            items.Count > 0 && items.All(i => IsRaw(i.File)));
    }

    // ----------------------------------------------------------------------
    //  Still images
    // ----------------------------------------------------------------------

    // WPF's imaging classes want an STA thread, so the work runs on one of
    // its own and hands back its result or its exception.
    private static Task<T> OnStaAsync<T>(Func<T> work)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var t = new Thread(() =>
        {
            // Exceptions are returned, not left to kill this thread — letting
            // them propagate would crash the whole process.
            try { tcs.SetResult(work()); }
            catch (Exception e) { tcs.SetException(e); }
        })
        { IsBackground = true, Name = "Prinotor RAW" };
        if (OperatingSystem.IsWindows()) t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return tcs.Task;
    }

    /// <summary>Decodes a camera RAW with Windows' imaging codecs and writes
    /// it as a JPEG, carrying over the date taken, the camera and the
    /// orientation.
    ///
    /// Returns null, or why the file was left alone.</summary>
#if !WINDOWS
    internal static string ConvertRawToJpeg(string src, string dst) => NoRawCodec; // WPF imaging: Windows only.
#else
    internal static string ConvertRawToJpeg(string src, string dst)
    {
        BitmapFrame frame;
        try { frame = BitmapDecoder.Create(new Uri(src),
                         BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0]; }
        catch (Exception e) when (e is NotSupportedException or FileFormatException
                                    or COMException or ArgumentException or IOException)
        {
            // Most likely codec not installed at all — the single,
            // surface-able reason a user can act on, not a per-file mystery.
            return NoRawCodec;
        }

        if (frame.PixelWidth < 64 || frame.PixelHeight < 64)
            // A thumbnail preview, not the image — a downscaled copy saved
            // with the original's timestamps would hide in the library at the
            // original's date, looking like a real photo that just happens to
            // be small.
            return "Windows could only read a small preview of this RAW, so it was left as it is";

        // JPEG wants three 8-bit channels; anything else is converted first.
        BitmapSource rgb = frame.Format == PixelFormats.Bgr24
            ? frame : new FormatConvertedBitmap(frame, PixelFormats.Bgr24, null, 0);

        // Date taken and camera come along, so the copy sorts next to its
        // original; the orientation is written as the EXIF tag, so a
        // portrait photo comes out the right way up.
        var meta = new BitmapMetadata("jpg");
        try
        {
            if (frame.Metadata is BitmapMetadata m)
            {
                if (m.DateTaken is { Length: > 0 } dt) meta.DateTaken = dt;
                if (m.CameraManufacturer is { Length: > 0 } mk) meta.CameraManufacturer = mk;
                if (m.CameraModel is { Length: > 0 } md) meta.CameraModel = md;
                if (m.GetQuery("System.Photo.Orientation") is { } ori)
                {
                    var o = Convert.ToUInt16(ori);
                    if (o is > 1 and <= 8)
                        meta.SetQuery("/app1/ifd/{ushort=274}", o);
                }
            }
        }
        // A missing or unreadable field doesn't stop the conversion.
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException
                                    or ArgumentException or FormatException
                                    or InvalidCastException or COMException)
        { }

        var encoder = new JpegBitmapEncoder { QualityLevel = RawJpegQuality };
        encoder.Frames.Add(BitmapFrame.Create(rgb, null, meta, null));
        using (var fs = File.Create(dst)) encoder.Save(fs);

        // A JPEG that doesn't decode back at the same size isn't kept.
        var check = BitmapDecoder.Create(new Uri(dst),
            BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        if (check.PixelWidth != frame.PixelWidth || check.PixelHeight != frame.PixelHeight)
            return "the JPEG came out a different size, so it was thrown away";
        return null;
    }
#endif

    // ----------------------------------------------------------------------
    //  Video
    // ----------------------------------------------------------------------

    private async Task<string> EncodeVideoAsync(string src, string dst, bool useGpu,
        Action<double> progress, CancellationToken ct)
    {
        var p = await ProbeAsync(src, ct);
        if (p?.VideoCodec is null || p.Duration is not { } duration)
            return "couldn't read this video";

        // Only an actual failure of the hardware path gets a retry on the
        // processor. The cancel the caller made never reaches this, because
        // cancel means it.
        var gpuUsable = useGpu && await GpuWorksAsync();

        // First video stream, every audio stream, and the original's
        // metadata.
        List<string> Args(bool onGpu) => ["-hide_banner", "-loglevel", "error", "-nostdin",
            "-y", "-i", src,
            "-map", "0:v:0", "-map", "0:a?",
            "-map_metadata", "0",
            ..(onGpu
                ? new[] { "-c:v", "hevc_nvenc", "-preset", "p7", "-tune", "hq",
                          "-rc", "vbr", "-cq", "22", "-b:v", "0" }
                : new[] { "-c:v", "libx265", "-preset", "medium", "-crf", "22",
                          "-x265-params", "log-level=error" }),
            // HEVC can't take odd dimensions, and a 1-pixel-off-square video
            // is more common than it sounds.
            "-vf", "scale=trunc(iw/2)*2:trunc(ih/2)*2",
            "-pix_fmt", "yuv420p",
            "-tag:v", "hvc1",                     // what Apple players ask for
            // Audio an MP4 takes as it is is copied; anything else becomes AAC.
            ..(p.AudioCodec is "aac" or "mp3" or "alac"
                ? new[] { "-c:a", "copy" }
                : new[] { "-c:a", "aac", "-b:a", "192k" }),
            "-movflags", "+faststart+use_metadata_tags",
            // Structured progress on stdout lets the page show a bar,
            // instead of sitting on a spinner for however long a phone film
            // takes.
            "-progress", "pipe:1",
            dst];

        Action<string> onLine = line =>
        {
            if (line.StartsWith("out_time_us=", StringComparison.Ordinal)
                && long.TryParse(line.AsSpan(12), out var us) && us > 0)
                progress?.Invoke(Math.Clamp(us / 1_000_000.0 / duration, 0, 1));
        };

        var (code, _, err) = await RunAsync(_ffmpeg.FfmpegPath, Args(gpuUsable), onLine, ct);

        if (code != 0 && gpuUsable)
        {
            _log.Info($"Shrink: graphics card failed on {src}, retrying on the "
                + $"processor. FFmpeg said: {err}");
            (code, _, err) = await RunAsync(_ffmpeg.FfmpegPath, Args(false), onLine, ct);
        }
        if (code != 0 || !File.Exists(dst))
        {
            _log.Info($"Shrink failed for {src} (exit {code}). FFmpeg said: {err}");
            var head = FirstError(err);
            return "the conversion failed" + (head is null ? "" : $" ({head})");
        }

        // A converted file whose duration disagrees with the original by more
        // than rounding is a decode problem worth not keeping.
        var check = await ProbeAsync(dst, ct);
        if (check?.Duration is not { } d
            || Math.Abs(d - duration) > Math.Max(1, duration * 0.01))
            return "the converted video wasn't the same length, so it was thrown away";

        return null;
    }

    // ----------------------------------------------------------------------
    //  Lossless stills
    // ----------------------------------------------------------------------

    // FFmpeg's framemd5 hashes the decoded samples, not the file's header,
    // compression or chunk layout — so two files that render identically
    // hash identically even when their bytes differ in every other respect.
    private async Task<string> EncodeLosslessImageAsync(string src, string dst, CancellationToken ct)
    {
        var kind = (await ProbeAsync(src, ct))?.VideoCodec;
        if (kind is not "png" and not "bmp")
            return "not a plain PNG or BMP (animated or unusual), left as it is";

        // FFmpeg's own PNG encoder: it writes the colour type itself and
        // keeps an indexed-colour source indexed, rather than expanding it
        // to 32-bit pixels and growing the file.
        var code = (await RunAsync(_ffmpeg.FfmpegPath, [
            "-hide_banner", "-loglevel", "error", "-nostdin", "-y",
            "-i", src,
            "-frames:v", "1",                     // animated PNG → first frame only, same as a viewer
            "-c:v", "png",
            "-compression_level", "9",
            "-pred", "mixed",
            "-f", "image2",
            dst], null, ct)).Item1;

        if (code != 0 || !File.Exists(dst))
            return "the conversion failed";

        var before = await PixelHashAsync(src, ct);
        var after  = await PixelHashAsync(dst, ct);
        // null over null is not evidence — a file FFmpeg decodes twice as
        // nothing, or not at all, must never come out as "identical".
        return before is not null && before == after
            ? null
            : "the pixels didn't match exactly, so it was thrown away";
    }

    /// <summary>FFmpeg's MD5 of the decoded frame, or null when it produced
    /// nothing to compare.</summary>
    private async Task<string> PixelHashAsync(string path, CancellationToken ct)
    {
        var (code, output, _) = await RunAsync(_ffmpeg.FfmpegPath, [
            "-hide_banner", "-loglevel", "error", "-nostdin",
            "-i", path,
            "-frames:v", "1",
            // rgba64le at native depth: the comparison has to be of the
            // *decoded* image, not of whichever byte layout the file
            // happens to store it in.
            "-pix_fmt", "rgba64le",
            "-f", "framemd5", "-"], null, ct);
        if (code != 0) return null;

        // The last non-comment line ends in the frame's hash.
        var last = output.Split('\n').Select(l => l.Trim())
            .LastOrDefault(l => l.Length > 0 && !l.StartsWith('#'));
        return last?.Split(',').Last().Trim();
    }

    /// <summary>The first line FFmpeg said, for the "couldn't do X" note —
    /// the full text is in the log.</summary>
    private static string FirstError(string err)
    {
        var line = err.Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => l.Length > 0);
        if (line is null) return null;

        // Prefix FFmpeg itself puts in, not content.
        line = System.Text.RegularExpressions.Regex.Replace(line, @"^\[[^\]]*\]\s*", "");
        return line.Length <= 160 ? line : line[..160] + "…";
    }

    // ----------------------------------------------------------------------

    /// <summary>Runs FFmpeg with its output read as it arrives, since the
    /// video one reports its own progress there. Arguments go through
    /// ArgumentList, not an Arguments string, so a path with a quote in it
    /// can't end the argument early.</summary>
    private static async Task<(int Exit, string Stdout, string Stderr)> RunAsync(
        string exe, IEnumerable<string> args, Action<string> onLine, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var p = ChildProcesses.Start(psi);
        var output = new StringBuilder();
        var errors = new StringBuilder();

        p.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (output) output.AppendLine(e.Data);
            onLine?.Invoke(e.Data);
        };
        p.ErrorDataReceived += (_, e) =>
        { if (e.Data is not null) lock (errors) { if (errors.Length < 4000) errors.AppendLine(e.Data); } };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { Ffmpeg.TryKill(p); throw; }

        lock (output) lock (errors)
            return (p.ExitCode, output.ToString(), errors.ToString().Trim());
    }
}
