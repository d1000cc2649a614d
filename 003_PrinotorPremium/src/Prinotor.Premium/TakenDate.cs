using Prinotor.Core.Organize;

namespace Prinotor.Premium;

/// <summary>When a photo was taken, read from the EXIF at the start of its file; null when it has none.</summary>
internal static class TakenDate
{
    public static DateTime? Read(Stream stream) => FileMover.ExifTaken(stream);
}
