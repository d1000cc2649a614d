using MetadataExtractor.Formats.Exif;

namespace Prinotor.Premium;

/// <summary>When a photo was taken, read from the EXIF at the start of its file; null when it has none.</summary>
internal static class TakenDate
{
    public static DateTime? Read(Stream stream)
    {
        try
        {
            var exif = MetadataExtractor.ImageMetadataReader.ReadMetadata(stream).OfType<ExifSubIfdDirectory>().FirstOrDefault();
            if (exif is not null && MetadataExtractor.DirectoryExtensions.TryGetDateTime(exif, ExifDirectoryBase.TagDateTimeOriginal, out var taken))
                return taken;
        }
        catch (Exception e) when (e is IOException or MetadataExtractor.ImageProcessingException or MetadataExtractor.MetadataException) { }
        return null;
    }
}
