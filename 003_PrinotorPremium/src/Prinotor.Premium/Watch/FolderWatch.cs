using Prinotor.Core.Model;
using Prinotor.Core.Policy;

namespace Prinotor.Premium.Watch;

/// <summary>Watch folders on Premium: listing the media that is sitting there, waiting to be brought into a library.</summary>
public static class FolderWatch
{
    // A watch folder is often a heavily-used directory (Downloads, an export target): one entry that
    // cannot be read must not fail the listing, and the tree below it is only followed a few levels deep.
    private static readonly EnumerationOptions Listing = new()
    {
        IgnoreInaccessible = true, ReturnSpecialDirectories = false, MaxRecursionDepth = 4,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary,
    };

    /// <summary>Media under a watch that arrived after its start, newest first. Anything inside one of
    /// the <paramref name="skip"/> roots is left out, as is a file smaller than <paramref name="minSize"/> bytes,
    /// and the list stops at <paramref name="max"/> entries.</summary>
    public static List<WaitingFile> Waiting(WatchedFolder watch, IReadOnlyCollection<string> skip, int max = 2000, long minSize = 1)
    {
        var found = new List<WaitingFile>();
        if (!Directory.Exists(watch.Path)) return found;
        List<string> skipped = skip.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        // A fresh copy per call, because recursion depends on the watch and the shared static
        // Listing must not be changed.
        EnumerationOptions options = new()
        {
            IgnoreInaccessible = Listing.IgnoreInaccessible,
            ReturnSpecialDirectories = Listing.ReturnSpecialDirectories,
            MaxRecursionDepth = Listing.MaxRecursionDepth,
            AttributesToSkip = Listing.AttributesToSkip,
            RecurseSubdirectories = watch.Subfolders,
        };
        IEnumerable<FileInfo> infos;
        // EnumerateFiles is lazy, so errors can also surface once iteration starts; the try around
        // the loop catches those.
        try { infos = new DirectoryInfo(watch.Path).EnumerateFiles("*", options); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return found; }
        try
        {
            foreach (FileInfo info in infos)
            {
                MediaKind? kind = MediaTypes.Classify(info.Extension);
                if (kind is not { } media)
                    continue;
                long size;
                DateTime arrived;
                // The later of creation and last write time is used, so a file copied in with an
                // old write time still counts as new by its fresh creation time.
                try { size = info.Length; arrived = info.CreationTimeUtc > info.LastWriteTimeUtc ? info.CreationTimeUtc : info.LastWriteTimeUtc; }
                catch (IOException) { continue; } // it went away under us
                // Testing size == 0 drops empty files even when minSize is 0 or negative.
                if (size == 0 || size < minSize || arrived <= watch.SinceUtc) // empty or too small, or there before the watch began
                    continue;
                // DirectoryName is null only for a path with no parent; the full path then stands
                // in.
                if (skipped.Any(s => RootPolicy.IsWithin(s, info.DirectoryName ?? info.FullName)))
                    continue; // inside a skipped root
                found.Add(new WaitingFile(info.FullName, info.Name, size, arrived, media));
                // The cap applies in listing order, before sorting. With more than max files, the
                // result holds the first max found, not necessarily the newest.
                if (found.Count >= max)
                    break; // a huge tree gets a bounded answer
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { // a listing that fails part-way keeps what it found so far
        }
        return found.OrderByDescending(w => w.ArrivedUtc).ToList();
    }
}
