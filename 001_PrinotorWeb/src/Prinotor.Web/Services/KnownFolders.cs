/*
 * Finds folders that belong to the current user. Downloads asks the Windows shell where that
 * folder actually is, and falls back to a Downloads folder under the user profile. All collects
 * Downloads and five other special folders, keeping only those that exist on disk.
 */
using System.Runtime.InteropServices;

namespace Prinotor.Web.Services;

/// <summary>
/// Folders Windows itself treats as a user's own.
/// </summary>
public static class KnownFolders
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, nint hToken, out nint ppszPath);

    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

    public static string? Downloads
    {
        get
        {
            // Wherever the folder really lives — it may have been moved off C:.
            string? Fallback()
            {
                var guess = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                return Directory.Exists(guess) ? guess : null;
            }

            if (!OperatingSystem.IsWindows())
            {
                return Fallback();
            }

            try
            {
                // A non-zero result means the lookup failed, so the guess under the user profile
                // is used instead.
                if (SHGetKnownFolderPath(DownloadsId, 0, 0, out var ptr) != 0)
                {
                    return Fallback();
                }
                try
                {
                    // The string is copied out of the shell's buffer before the finally frees that
                    // buffer with the COM allocator; the free still runs if the copy throws.
                    var path = Marshal.PtrToStringUni(ptr);
                    // An empty path, or one that no longer exists, is treated like a failed
                    // lookup.
                    return path is { Length: > 0 } && Directory.Exists(path) ? path : Fallback();
                }
                finally { Marshal.FreeCoTaskMem(ptr); }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException)
            {
                return Fallback();
            }
        }
    }

    public static IReadOnlyList<(string Name, string Path)> All()
    {
        var list = new List<(string Name, string Path)>();
        // Blank or missing paths are skipped. The list can therefore hold fewer than six entries,
        // or none, but keeps this order.
        void Add(string name, string? path)
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            {
                list.Add((name, path));
            }
        }
        Add("Downloads", Downloads);
        Add("Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        Add("Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        Add("Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
        Add("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        Add("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        return list;
    }
}
