using Prinotor.Web.Components.Shared;

namespace Prinotor.Web.Components.Pages;

public partial class Photos : RootAwarePage
{
    private enum ViewMode { All, Folders, Albums, Places }
    private enum SortOrder { Newest, Oldest, NameAsc, NameDesc, Largest, Added }
    private enum SlideOrder { Shuffle, ByYear, ByOccasion, OldestTaken, NewestTaken, RecentlyAdded, OldestAdded }
}
