/*
 * Supplies the edition limits and the user-facing text for premium features: two switch
 * expressions map each Feature value to a short display name and to a one-line pitch. Both methods
 * are pure and share no state, so they can be called in any order. A Feature value without a
 * matching arm falls back to its enum identifier in Name and to an empty string in Pitch. Adding a
 * member to Feature therefore needs a new arm in each switch, or it shows its raw identifier with
 * no pitch.
 */
namespace Prinotor.Core.Licensing;

/// <summary>
/// Static and stateless: every member is either a compile-time constant or a pure lookup, so it
/// needs no instance and no setup before use.
/// </summary>
public static class Edition
{
    /// <summary>
    /// Device limits per edition, 1 for free and 10 for premium. Being const, these values are
    /// copied into each compiled caller, so a change here only takes effect in other assemblies
    /// once they are rebuilt.
    /// </summary>
    public const int FreeDevices = 1;
    public const int PremiumDevices = 10;
    /// <summary>
    /// Backup count for the free edition. Unlike the device limits, this class defines no premium
    /// counterpart, so any premium backup limit is not set here.
    /// </summary>
    public const int FreeBackups = 1;

    /// <summary>Short name of each premium feature.</summary>
    public static string Name(Feature f) => f switch
    {
        Feature.SmartSearch => "Smart search and AI tags",
        Feature.People => "People (face recognition)",
        Feature.AlbumIdeas => "Album ideas",
        Feature.SimilarPhotos => "Similar and blurry photos",
        Feature.AskPrinotor => "Ask Prinotor for your files",
        Feature.AiEditing => "AI photo editing",
        Feature.CloudAi => "Cloud AI",
        Feature.Profiles => "Family and Kids profiles",
        Feature.PrivateVault => "Private vault",
        Feature.MoreBackups => "More backups",
        Feature.Tools => "Shrink, RAW and Collage",
        Feature.Cast => "Cast to TV",
        Feature.History => "History",
        Feature.Places => "Places",
        Feature.Subtitles => "Subtitles",
        Feature.OwnLibraries => "Your own libraries",
        Feature.WatchLater => "Watch later",
        Feature.WatchedFolders => "Watched folders",
        Feature.PhoneImport => "Phone import",
        Feature.NotesAndFields => "Notes and fields",
        Feature.OnlineDetails => "Movie and song details",
        Feature.ViewOnly => "View only mode for phones",
        _ => f.ToString()
    };

    /// <summary>One-line reason for each premium feature.</summary>
    public static string Pitch(Feature f) => f switch
    {
        Feature.SmartSearch => "Find photos by describing them (\"dog on the beach\") and get AI tags, all on this PC.",
        Feature.People => "Name someone once and Prinotor finds them in all your photos.",
        Feature.AlbumIdeas => "Trips, birthdays and family days found in your photos, ready to become albums.",
        Feature.SimilarPhotos => "Spot near-duplicates and blurry shots, and get suggestions while you organize.",
        Feature.AskPrinotor => "Ask for \"beach photos from last summer\" or \"a playlist of my 90s songs\" and Prinotor does it.",
        Feature.AiEditing => "Remove or replace backgrounds, describe a change, and create new pictures.",
        Feature.CloudAi => "Use Claude or OpenAI with your own key for captions and chat.",
        Feature.Profiles => "Separate profiles for the family and safe Kids profiles with blocked folders and scene skipping.",
        Feature.PrivateVault => "A locked, encrypted place for private photos and files.",
        Feature.MoreBackups => "Back up to more drives, with versions.",
        Feature.Tools => "Shrink big videos and photos without losing quality, convert RAW, make collages.",
        Feature.Cast => "Play movies, music and slideshows on your TV, Chromecast or Apple TV.",
        Feature.History => "Everything you watched and listened to, by day.",
        Feature.Places => "Your photos on a map, by country and town.",
        Feature.Subtitles => "Subtitles for your movies, in your language.",
        Feature.OwnLibraries => "Make your own libraries (Concerts, Kids' videos…) with their own folders.",
        Feature.WatchLater => "Save movies and videos to watch later.",
        Feature.WatchedFolders => "New photos in a folder you choose show up in Prinotor by themselves.",
        Feature.PhoneImport => "Copy photos and videos straight from a phone plugged into this PC.",
        Feature.NotesAndFields => "Notes and your own fields on any file; Prinotor reads your notes and offers them to similar photos.",
        Feature.OnlineDetails => "Genres, cast, albums and years for your movies and songs, looked up for you.",
        Feature.ViewOnly => "Phones and tablets open in View only: watch and browse from the couch without deleting or changing anything by accident.",
        _ => ""
    };
}
