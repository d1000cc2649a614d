using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>
/// Hidden files: kept out of sight everywhere in Prinotor without being deleted. The files stay on disk and
/// backups include them; Settings › Hidden lists them and unhides them. Hiding is the owner's.
/// </summary>
public sealed class HiddenService(CatalogDb catalog)
{
    /// <summary>Whether the current viewer may hide this file: the owner, and a file not hidden yet.</summary>
    public static bool CanHide(MediaFile f) => ViewerScope.Role == ProfileRole.Owner && !f.IsHidden;

    /// <summary>Hides the files. Returns how many were hidden.</summary>
    public int Hide(IEnumerable<MediaFile> files)
    {
        ViewerScope.OwnerOnly("hide files");
        return catalog.SetHidden(files.Select(f => f.Id), true);
    }

    /// <summary>Puts the files back where they were. Returns how many came back.</summary>
    public int Unhide(IEnumerable<long> mediaIds)
    {
        ViewerScope.OwnerOnly("unhide files");
        return catalog.SetHidden(mediaIds, false);
    }

    /// <summary>Every hidden file.</summary>
    public IReadOnlyList<MediaFile> All() => catalog.GetHiddenMedia();

    public int Count() => catalog.CountHidden();
}
