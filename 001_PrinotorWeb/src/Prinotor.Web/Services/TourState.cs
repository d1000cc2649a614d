/*
 * Keeps the guided tour's running flag and its fixed, ordered list of stops, and notifies
 * listeners through Changed when the flag moves. Start and Stop only switch that flag; which stop
 * is on screen is not tracked here. For narrows the shared list to one profile role by asking each
 * stop's IsFor, and it keeps the array's order.
 */
using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>The guided tour: an ordered list of stops, each pointing at a sidebar element.
/// Descriptions tell beginners what a thing does, not what it is.</summary>
public sealed class TourState
{
    /// <summary>
    /// Carries no arguments, so subscribers read Running again to learn the new state.
    /// </summary>
    public event Action? Changed;
    /// <summary>
    /// Starts false, so no tour shows until Start is called; only Start and Stop change it.
    /// </summary>
    public bool Running { get; private set; }

    /// <summary>Remembers that this profile saw the tour.</summary>
    public const string DonePref = "tour.done";

    /// <summary>
    /// Static, so every instance shares this one array, and its order is the tour's order. Each
    /// stop's first argument is null, empty or a short name, and the second is a selector for the
    /// sidebar element or null. The opening and closing stops pass null for both. The last argument
    /// is the audience value that For checks through IsFor. With this list, Everyone marks nine
    /// stops, NotKids six and Owner three.
    /// </summary>
    public static readonly TourStop[] Stops =
    [
        new(null, null, "sparkles", "#8b5cf6", "Welcome to Prinotor",
            "Your photos, videos, movies, music and documents, together in one place on this PC. Nothing is uploaded. This quick tour shows you around (about two minutes). Use the buttons or the arrow keys; Esc ends it.",
            TourFor.Everyone),
        new("", ".n-photos", "image", "#ec4899", "Photos & videos",
            "Every photo and video by date, plus Albums, Folders and Places (where they were taken). Search with words like \"beach at sunset\". Open one for the viewer and editor; ⓘ shows its details.", TourFor.Everyone),
        new("movies", ".n-movies", "film", "#f59e0b", "Movies",
            "Posters, collections and Continue watching. While a movie plays you get subtitles, Scenes, and the cast button to play it on your TV.", TourFor.Everyone),
        new("music", ".n-music", "music", "#10b981", "Music",
            "Albums, artists, genres and playlists. \"Play next\" and \"Add to queue\" line up what plays after the current song.", TourFor.Everyone),
        new("documents", ".n-documents", "file", "#3b82f6", "Documents",
            "PDFs, Word, Excel and more, found by what's written inside them.", TourFor.NotKids),
        new("watch-later", ".n-later", "clock", "#0ea5e9", "Watch later",
            "Press the clock on anything to save it for later. It waits here until you get to it.", TourFor.Everyone),
        new("history", ".n-history", "history", "#06b6d4", "History",
            "What you watched and listened to, day by day. Each profile has its own.", TourFor.Everyone),
        new("people", ".n-people", "user", "#d946ef", "People",
            "Prinotor finds the faces in your photos, right here on this PC. Name someone once and it finds them in the rest.", TourFor.NotKids),
        new("tags", ".n-tags", "tag", "#f43f5e", "Tags",
            "Your own tags, and AI tags like beach, dog or birthday. Tags live only in Prinotor: your files are never changed.", TourFor.NotKids),
        new("organize", ".n-organize", "folder", "#84cc16", "Organize",
            "Prinotor suggests folders for your photos, by occasion and year. You decide; nothing moves until you say so.", TourFor.NotKids),
        new("tools", ".n-tools", "shrink", "#f97316", "Tools",
            "Free up space: shrink videos and photos, find duplicates, clean up blurry photos and leftovers, make collages and see where your storage goes. Deleted files go to Recently deleted.", TourFor.Owner),
        new("libraries", ".n-libraries", "drive", "#6366f1", "Libraries: your folders",
            "Libraries (under Add files) is where you tell Prinotor where your files are. \"Find my media\" looks around this PC and suggests the folders for you, or use \"Add a folder\". Prinotor reads them where they are and never moves or changes them.", TourFor.Owner),
        new("downloads", ".n-downloads", "download", "#14b8a6", "Add files",
            "Save videos from web links in Downloads, or copy new photos and videos from an iPhone or Android phone with Phone import.", TourFor.NotKids),
        new("backup", ".n-backup", "archive", "#eab308", "Backup",
            "Copy your libraries to external drives. A badge shows when a backup has fallen behind.", TourFor.Owner),
        new(null, ".ask-side", "sparkles", "#a855f7", "Ask Prinotor",
            "Ask anything, in your own words: \"how do I make a slideshow?\" or \"videos from last summer\". It knows the app, and it runs on this PC.", TourFor.NotKids),
        new(null, ".profile-chip", "user", "#ec4899", "Your profile",
            "Change your picture, or Switch to someone else's profile. Each profile keeps its own history and favourites.", TourFor.Everyone),
        new(null, ".sidebar-help", "info", "#8b5cf6", "Help is always here",
            "Light or dark theme just above. Down here: Tour plays this again, Help explains every part of Prinotor, and About tells you what's inside.", TourFor.Everyone),
        new(null, null, "check", "#10b981", "You're all set",
            "That's the tour. Enjoy your memories! You can take it again any time from \"Tour\" at the bottom of the sidebar.", TourFor.Everyone),
    ];

    /// <summary>
    /// Raises Changed even when the tour is already running, so a repeated Start still makes
    /// listeners refresh.
    /// </summary>
    public void Start() { Running = true; Changed?.Invoke(); }
    public void Stop()
    {
        // A second Stop returns here without raising Changed, so listeners are notified once per
        // real change.
        if (!Running) return;
        // The flag is cleared before the event fires, so a handler that reads Running already sees
        // false.
        Running = false; Changed?.Invoke();
    }

    /// <summary>
    /// Builds a new list on each call, so a caller can hold or change it without touching Stops. If
    /// IsFor rejects every stop for a role, the result is empty.
    /// </summary>
    public static IReadOnlyList<TourStop> For(ProfileRole role) =>
        Stops.Where(s => s.IsFor(role)).ToList();
}
