namespace Prinotor.Core.Licensing;

/// <summary>The Premium features, one per line of <see cref="Edition.Name"/>.</summary>
public enum Feature
{
    SmartSearch, People, AlbumIdeas, SimilarPhotos, AskPrinotor, AiEditing, CloudAi, Profiles, PrivateVault,
    MoreBackups, Tools, Cast, History, Places, Subtitles, OwnLibraries, WatchLater, WatchedFolders, PhoneImport,
    NotesAndFields, OnlineDetails, ViewOnly
}
