using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Prinotor.Web.Services;

/// Reads the thumbnail from inside the file itself through the same engine
/// Explorer uses: IShellItemImageFactory::GetImage with SIIGBF_THUMBNAILONLY,
/// which fails rather than rendering the photo itself when there is no
/// thumbnail to return.
internal static class ShellThumbnail
{
    private const int ThumbnailOnly = 0x8;        // fail rather than return a full-size image
    private const int BiggerSizeOk = 0x1;         // a larger image is fine; it is scaled down below

    /// A JPEG no wider than the requested width.
    /// Null when the file has no thumbnail, or on any shell error
    /// (a flaky codec must degrade to the next step, never abort).
    public static byte[]? Jpeg(string fullPath, int width, int quality = 82)
    {
        IShellItemImageFactory? factory = null;
        var bitmap = IntPtr.Zero;

        try
        {
            // PreserveSig is false here, so a failure HRESULT throws COMException. The catch below
            // turns that into null.
            SHCreateItemFromParsingName(fullPath, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out factory);
            // Width is passed as both sides, so the shell fits the image in a square box. A
            // nonzero HRESULT or a null handle both mean there is no embedded thumbnail.
            if (factory.GetImage(new NativeSize { Cx = width, Cy = width }, ThumbnailOnly | BiggerSizeOk, out bitmap) != 0 || bitmap == IntPtr.Zero)
                return null;

            BitmapSource image = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // The image is only ever scaled down. A 256-pixel-wide thumbnail for width 160 scales
            // by 0.625, keeping its aspect ratio.
            if (image.PixelWidth > width)
            {
                var scale = width / (double)image.PixelWidth;
                image = new TransformedBitmap(image, new ScaleTransform(scale, scale));
            }

            // Flatten to a pixel format the JPEG encoder accepts.
            image = new FormatConvertedBitmap(image, PixelFormats.Bgr24, null, 0);

            // QualityLevel takes 1–100. The default is 82.
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(image));

            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }
        catch (Exception e) when (e is COMException or ArgumentException or InvalidOperationException or FileNotFoundException or UnauthorizedAccessException or IOException or NotSupportedException)
        {
            return null;
        }
        finally
        {
            // The HBITMAP is owned here and freed on every path, including early returns and
            // caught errors. Encoding has finished by then.
            if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
            // Releases the COM object now rather than waiting for the finalizer.
            if (factory is not null) Marshal.FinalReleaseComObject(factory);
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
        string path, IntPtr bindContext, [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(NativeSize size, int flags, out IntPtr phbm);
    }

    /// <summary>
    /// Must match the native SIZE layout: two 32-bit ints in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeSize
    {
        public int Cx;
        public int Cy;
    }
}
