using Prinotor.Core.Catalog;
using Prinotor.Web.Components.Shared;

namespace Prinotor.Web.Components.Pages;

public partial class Photos : RootAwarePage
{
    private enum ViewMode { All, Folders, Albums, Places }
    private enum SortOrder { Newest, Oldest, NameAsc, NameDesc, Largest, Added }
    private enum SlideOrder { Shuffle, ByYear, ByOccasion, OldestTaken, NewestTaken, RecentlyAdded, OldestAdded }

    /// <summary>How the slideshow plays: its order, the seconds each photo stays, and whether videos play too.
    /// The setup form changes them in place; they are kept for the next slideshow.</summary>
    private sealed record SlideOptions(SlideOrder Order, int Seconds, bool Videos)
    {
        /// <summary>
        /// These are redeclared with setters so the slideshow form can edit them in place. Record
        /// equality and hashing follow the current values.
        /// </summary>
        public SlideOrder Order { get; set; } = Order;
        public int Seconds { get; set; } = Seconds;
        public bool Videos { get; set; } = Videos;
    }

    /// <summary>How the page was set up at the last visit (view, folder, album, search, filters, sort).</summary>
    private sealed record SavedView(ViewMode View, long? FolderRoot, string? Folder, long? Album, string? Search,
        List<FieldTerm>? Fields, List<long>? Kinds, List<long>? Roots, List<long>? People, List<long>? Tags,
        bool FavOnly, SortOrder Sort, bool Watching, bool SortChosen);
}
