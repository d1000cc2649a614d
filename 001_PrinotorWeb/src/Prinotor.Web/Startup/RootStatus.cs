using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

/// <summary>Whether a file can be opened now: its drive connected and the file still there.</summary>
public enum Availability { Online, Offline, Missing }

/// <summary>Tells a root's and a file's <see cref="Availability"/>.</summary>
public static class RootStatus
{
    /// <summary>A root is online when its folder can be reached (its drive is connected).</summary>
    public static bool IsOnline(LibraryRoot root) => Directory.Exists(root.Path);

    /// <summary>Offline when its root is; missing when the scan no longer found it; else online.</summary>
    public static Availability Of(MediaFile file, bool rootOnline) =>
        !rootOnline ? Availability.Offline : file.IsMissing ? Availability.Missing : Availability.Online;
}
