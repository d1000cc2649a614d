/*
 * Gives offline help and fixed answers about the app from static text tables. Help sections are
 * stored as title, keywords and text. Search scores them against a lowercased, space-padded
 * question, and For joins the page's own section with the best matches into one markdown block.
 * FactAnswer and EditionAnswer answer separately: FactAnswer returns the newest release items or a
 * fixed reply picked by regex, and EditionAnswer tries an Ask Prinotor check, then Premium
 * patterns, then Free patterns before falling back to Overview. Overview's text also becomes the
 * last help section, built when the type is first used. No instance state exists; every method
 * reads the static tables.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Prinotor.Core.Licensing;

namespace Prinotor.Web.Services;

/// <summary>
/// Offline help about Prinotor itself. Two answer modes use it: the window next to
/// each page (grounded in the page the user is looking at) and Ask Prinotor's
/// "how do I ...?" questions.
/// </summary>
public static partial class AppGuide
{
    /// <param name="Section">What the page is called (and the sidebar link, mostly).</param>
    /// <param name="Keywords">Words that should find this section from a question.</param>
    /// <param name="Text">The section itself: short lines, using the app's own words.</param>
    public sealed record Topic(string Section, string[] Keywords, string Text);

    /// <summary>Where a locked feature card and the Ask Prinotor fact sheet both point readers.</summary>
    public const string WhereToGetPremium =
        "**About** (bottom of the sidebar) › **See Premium**";

    /// <summary>What version this copy of Prinotor is, from the assembly's informational
    /// version (or its assembly version).</summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>Titles of what's in Prinotor today, for Ask Prinotor's "what's new" questions.
    /// Newest first; add a block per update.</summary>
    public static readonly (string Version, string[] Items)[] ReleaseNotes =
    {
        // Shown when a visitor asks "what's new".
        ("1.0", new[]
        {
            "Getting started: a three-step guide that brings your photos, videos, movies and music in, right where they are",
            "Smart search, AI tags, People and Album ideas, all running on this PC",
            "Ask Prinotor: find, tag and edit your files by asking, and help with anything in the app (it also knows what's Free and Premium, and how your backups, drives and libraries are doing)",
            "Phone import: bring new photos and videos from an iPhone or Android phone with a cable, only what's new each time",
            "Backups spread over several disks when one isn't big enough, with a restore check; Premium adds more backups",
            "Libraries on an external drive reconnect by themselves when Windows gives the drive a new letter",
            "Home Wi-Fi: pair a phone with a QR code and browse or upload from it",
            "Cast to TVs (Samsung, LG, Sony and others) and Chromecast, including TVs that only answer on the home network's name service",
            "Tools: shrink videos and photos without losing quality, find duplicates, clean up blurry shots, collages",
            "Recently deleted keeps what you delete for 6 months",
            "On this day: photos from today's date in earlier years, at the top of Photos & videos",
            "Move to a new PC: one file takes your libraries, tags, people, albums and playlists to another PC",
            "Music: Repeat (all or one), and Most played and Recently added playlists that keep themselves up to date",
        }),
    };

    /// <summary>A versioned build reads like "0.9.7 (67201ff)": the version, then the first
    /// seven characters of what follows the '+'. Without a '+' the version stays as it is.</summary>
    private static string ReadVersion()
    {
        // The version comes from the assembly that defines this class, found through typeof, not
        // from whichever assembly started the process. A host that loads this library from another
        // executable still reports the library's own build.
        Assembly asm = typeof(AppGuide).Assembly;
        string raw = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                     ?? asm.GetName().Version?.ToString() ?? "1.0";
        // IndexOf returns the first '+' only. A value of -1 means there is no build suffix, and
        // the text is returned as it is. Any later '+' characters stay inside the suffix part that
        // is cut below.
        int plus = raw.IndexOf('+');
        // Worked example: for "0.9.7+67201ffa3c", plus is 5, raw[..5] is "0.9.7", and the 10
        // characters after the '+' give Min(7, 16 - 5 - 1) = 7, so the result is "0.9.7
        // (67201ff)". A short suffix such as "2.0+ab" gives Min(7, 2) = 2 and "2.0 (ab)", so the
        // slice never runs past the end. A '+' as the last character gives a count of 0 and empty
        // parentheses.
        return plus < 0 ? raw : raw[..plus] + " (" + raw[(plus + 1)..][..System.Math.Min(7, raw.Length - plus - 1)] + ")";
    }

    /// <summary>Direct answers for common questions, word for word, so two different
    /// replies never contradict each other (e.g. on the refund period).</summary>
    private static readonly (string Question, string Answer)[] FactAnswers =
    {
        ("refund|money back|return (it|prinotor|premium)|cancel (my )?(order|purchase)",
            "Yes: within **14 days** of buying, just reply to your licence email and you get your money back."),
        ("lost (my )?(licen[cs]e )?key|forgot (my )?(licen[cs]e )?key|can'?t find (my )?(licen[cs]e )?key|key (again|resent)|resend (my )?key",
            "Get it again on the **Lost key** page (https://media-vendor.example/lost-key): enter the email you bought with and it's sent straight away. Then **About** (bottom of the sidebar) › **See Premium** and paste it."),
        ("how many (pcs|computers|machines)|(another|second|new|other) (pc|computer|laptop)|two pcs|2 pcs|move (prinotor|premium|my licen[cs]e|my key) to|activations?",
            "Premium covers **2 PCs in your home**: Prinotor runs on one PC and your phones and tablets use it over Home Wi-Fi (they don't need a licence). If a second PC has its own library, the same key covers it. Moving to a new PC is always fine: Settings › **Move to a new PC** takes your whole library across, and on the old PC \"Remove the key from this PC\" (About › See Premium) frees its place. Old PC broken or gone? If the key is refused, press **Free my PCs**: Prinotor emails a link to the address you bought with, then press **Try again**."),
        ("subscription|monthly|yearly|every year|renew|pay (again|every)|one[- ]time|lifetime|for life",
            "No subscription: Premium is **one payment, yours for life**, with every Prinotor 1.x update. When Prinotor 2.0 comes, Premium owners upgrade at half price, or keep using 1.x forever."),
        ("(do|does|will|are) (my |our )?(photos|files|videos|pictures|data|anything) (leave|get uploaded|go to|sent)|upload(ed|s)? (my|anything)|send (my )?(photos|data|files)|privacy|track(ing|s)? me|telemetry|cloud\\b.*(photos|files)|(is|are) (my )?(photos|files) safe",
            "Your photos never leave this PC. Prinotor, its AI and your files all stay here: nothing is uploaded, and there's no account or tracking. Two things go online only if you turn them on: looking up **movie and song details** (sends just titles) and **Cloud AI** (Claude or OpenAI with your own key, for the photos you ask about). With Premium, the licence check talks to the Prinotor website, without any of your files."),
        ("which windows|windows (10|11|7|8)|system requirements|requirements|will it run on|(how much )?(memory|ram) (do i need|does it need)|graphics card|gpu|mac\\b|macos|linux",
            "Prinotor runs on **Windows 10 or 11, 64-bit**, with no administrator rights needed to install. The AI features run better with 8 GB of memory or more, and fastest with a graphics card. Phones and tablets (iPhone, Android, iPad) use it in their browser over Home Wi-Fi. There's no Mac or Linux version yet."),
        ("report (a )?(problem|bug|issue)|found a bug|something('s| is) (broken|wrong)|contact (you|support|prinotor)|support (email|team|page)|suggest(ion)? (an? )?(idea|feature)|feature request|send feedback|give feedback",
            "Open **About** (bottom of the sidebar) › **Report a problem or suggest an idea**. It opens the Prinotor website's support form with your Prinotor and Windows versions filled in. We reply by email and tell you when it's fixed."),
        ("is prinotor (really )?free|free (forever|for ever|for good)|how long is (it )?free|trial",
            "Yes: **Prinotor Free** is free for as long as you like, a complete media library for this PC with 1 phone. Premium adds the smart features, family profiles and more, for one payment."),
    };

    /// <summary>Words that name a Premium feature in a question about editions.</summary>
    private static readonly (Feature Feature, string Keywords)[] PremiumWords =
    {
        (Feature.ViewOnly, "view[- ]only|play[- ]only|read[- ]only|play (&|and) edit"),
        (Feature.PhoneImport, "iphone import|phone import|import from (my |an |the )?(iphone|android|phone)|cable|plug(ged)? in"),
        (Feature.AiEditing, "ai edit|edit(ing)? with ai|background|describe a change|generate|create (a |new )?pictures?|make (a |new )?pictures?|add with ai"),
        (Feature.SimilarPhotos, "similar|blurry|look-?alike|near[- ]duplicate"),
        (Feature.MoreBackups, "(more|second|another|several|multiple|extra) backups?|backup sets"),
        (Feature.SmartSearch, "smart search|ai tags?|find with ai|search by (describing|description)|describe (a|the) photo|ai search"),
        (Feature.People, "\\bpeople\\b|\\bfaces?\\b|face recognition|who'?s who|recogni[sz]e"),
        (Feature.AlbumIdeas, "album ideas?|suggested albums?|best shots?"),
        (Feature.CloudAi, "cloud ai|claude|openai|chatgpt|gpt|api key"),
        (Feature.Profiles, "profiles?|kids?|children|family|parental"),
        (Feature.PrivateVault, "vault|private (photos|files|place)"),
        (Feature.Tools, "shrink|compress|\\braw\\b|collage|convert"),
        (Feature.Cast, "\\bcast(ing)?\\b|\\btv\\b|chromecast|airplay|apple tv"),
        (Feature.Subtitles, "subtitles?|captions? for (movies|videos)"),
        (Feature.WatchLater, "watch later"),
        (Feature.History, "\\bhistory\\b"),
        (Feature.Places, "\\bplaces\\b|\\bmap\\b|locations?|\\bgps\\b"),
        (Feature.OwnLibraries, "(own|custom|new|my) librar(y|ies)"),
        (Feature.WatchedFolders, "watched folders?|watch (a )?folder|auto(matic)?(ally)? import"),
        (Feature.NotesAndFields, "\\bnotes?\\b|\\bfields?\\b"),
        (Feature.OnlineDetails, "movie details|song details|genres?|wikipedia|musicbrainz"),
    };

    /// <summary>
    /// Maps words in an edition question to a Free feature. Each Index is a position in
    /// FreeFeatures: 0 is the four libraries, 1 search, 2 albums and tags, 3 getting started, 4
    /// Home Wi-Fi, 5 recently deleted, 6 backup, 7 exact duplicates and 8 the photo editor. The
    /// entries are tried in array order and the first match wins, so "search by tags" stops at the
    /// tags entry (index 2) before the plain "search" entry. Reordering FreeFeatures means
    /// renumbering every Index here. These patterns are only tried after no PremiumWords pattern
    /// matched.
    /// </summary>
    private static readonly (string Keywords, int Index)[] FreeWords =
    {
        ("home wi-?fi|wifi|upload (from|on) (my |the )?phone|from my phone|phones?|tablets?", 4),
        ("backups?|back up", 6),
        ("duplicates?|exact copies", 7),
        ("edit(or|ing)?|crop|rotate|filters?|frames?|looks", 8),
        ("recently deleted|undelete|restore deleted", 5),
        ("albums?|playlists?|\\btags?\\b", 2),
        ("search", 1),
        ("slideshows?|viewer|player|movies|music|documents|librar(y|ies)", 0),
        ("find my media|getting started", 3),
    };

    /// <summary>Words that mean the question is about Free or Premium.</summary>
    [GeneratedRegex(
        @"\b(premium|paid|pay for|have to pay|need to pay|upgrade|unlock|licen[cs]e|subscription|edition|cost|price|how much is)\b" +
        @"|\bfree\b(?!\s+(up|space|disk|room))|\bfor free\b")]
    private static partial Regex AboutEditions();

    /// <summary>Every section of the help, one per page or part of Prinotor.</summary>
    public static readonly Topic[] Topics = new[]
    {
        new Topic("Prinotor in general", new[] { "prinotor", "app", "tour", "guided tour", "help", "about", "version", "license", "copyright", "getting started", "new here", "privacy", "private", "local", "offline", "sidebar", "theme", "dark", "light", "quit", "stop", "shortcut", "keyboard", "recycle", "delete", "drive", "offline", "unplugged", "job", "cancel" },
            "Prinotor is a private media library that runs on this PC: photos, videos, movies, music and documents. Nothing is uploaded; all AI runs locally after a one-time download.\n" +
            "- The sidebar: Photos & videos, Movies, Music (with Playlists as a tab), Documents, your own libraries, Watch later, History; then \"Sort & find\": People, Tags, Organize, Tools (with Duplicates); then \"Add files\": Libraries (where your folders are, Find my media, watched folders), Downloads, Phone import; then Backup and Settings (Profiles, AI models, Home Wi-Fi). \"Ask Prinotor\" is at the bottom.\n" +
            "- First step: on a new install the tour ends in Getting started, a three-step guide that brings your files in (see Getting started). Later, an empty page's \"Bring in my …\" button opens it again, or add folders in Libraries (sidebar, under Add files). Files are read where they are, never copied or moved: each folder you add becomes part of that library, and its files show on the library's page (photos and videos together on Photos & videos, and so on). A library can have several folders, even on different drives.\n" +
            "- Theme: the sun / moon buttons at the bottom of the sidebar switch light and dark. \"Quit\" stops Prinotor (start it again from its shortcut).\n" +
            "- Under them: \"Tour\" (a two-minute walk around the app, page by page; it starts by itself the first time each profile opens Prinotor; arrow keys move, Esc ends), \"Help\" (every part of Prinotor explained, with a search box) and \"About\" (version, privacy, license and the open-source parts inside).\n" +
            "- Long jobs (scans, backups, conversions) show progress at the bottom of the sidebar with a \"Cancel\" button. One job runs at a time.\n" +
            "- Deleting anything in Prinotor moves it to Recently deleted (Settings › Recently deleted, owner only), Prinotor's own recycle bin: it waits there 6 months (or the time you choose) and \"Restore\" puts it back with its tags, notes and albums. See Recently deleted.\n" +
            "- Files on a drive that isn't plugged in show as Offline; nothing is lost while it's away.\n" +
            "- If a library's drive is gone or broken and a backup disk with its copy is plugged in, Prinotor offers \"Use the backup\" (a banner, and on that folder in Libraries): the library is shown from the backup copy, with its tags, people and notes, until \"Switch back\" once the drive is back, or \"It has a new home\" after copying the files to a new drive. While on the backup copy, backups leave that library alone, and deleting or editing changes the backup copy.\n" +
            "- Tags, notes, favorites, albums and fields live only in Prinotor; your files are never changed by them.\n" +
            "- On a phone or tablet (Home Wi-Fi), Prinotor fits the screen: see Phones and tablets.\n" +
            "- Installing, updating, add-ons and uninstalling: see Installing, add-ons and uninstalling.\n" +
            "- Keyboard: in the photo viewer ← → move, F favourite, I info, N notes, E edit, Del delete, Esc close. In a slideshow Space/K pause, F full screen. Ctrl+Enter saves notes. \"/\" then \"p\" opens the private vault."),

        new Topic("Getting started", new[] { "getting started", "get started", "start", "first time", "first step", "new install", "just installed", "welcome", "bring in", "bring my", "import my", "add my photos", "no photos", "nothing here", "empty", "where do i start", "set up", "setup" },
            "Getting started brings your photos, videos, movies and music into Prinotor, one step at a time. It opens by itself after the tour on a new install (when Prinotor has no libraries yet), and an empty page's \"Bring in my …\" button opens it again (owner only; other profiles are asked to get the owner to do it).\n" +
            "- Step 1, Where: \"Find them for me\" (easiest: Prinotor looks in Pictures, Videos, Music, Documents and your other drives), \"I know where they are\" (pick the folder yourself, on this PC or an external drive) or \"They're on my phone\". \"Not now, I'll do it later\" goes to Photos & videos.\n" +
            "- Step 2, Choose: with Find them for me, Prinotor lists the folders it found with sample pictures; tidy ones are ticked. Untick any you don't want, change the library on a row if needed, then press \"Add n folder(s) as libraries\". With I know where they are: \"Choose a folder…\", then what's in it (Photos & videos, Movies, Music or Documents; Prinotor guesses from the name), then \"Add this folder\".\n" +
            "- They're on my phone: first a home on this PC for the phone's photos (\"Use this folder\", or \"Change…\"; if a Photos & videos folder exists it's used). Then \"With a cable\" (opens Phone import, for an iPhone or Android phone) or \"Any phone, over home Wi-Fi\" (opens Settings › Home Wi-Fi to pair the phone; then on the phone, Photos & videos › \"Add\" › \"Your phone\").\n" +
            "- Step 3, Enjoy: Prinotor reads the files (\"Start looking now\" if you don't want to wait), then shows tiles like \"3,010 photos and videos in Photos & videos\" or \"92 songs in Music\". Tap one to open it, or \"Add more\" for more folders.\n" +
            "- Files stay where they are: nothing is moved, copied or uploaded. Prinotor keeps watching the folders, so files you add to them later show up by themselves."),

        new Topic("Move to a new PC", new[] { "move", "moving", "new pc", "new computer", "new laptop", "another pc", "old pc", "old computer", "migrate", "migration", "transfer prinotor", "replace my pc", "reinstall windows", "move file", "chestrmove" },
            "Settings › \"Move to a new PC\" (owner only) takes everything Prinotor knows to another PC: libraries and where they are, tags, people and faces, albums, collections, playlists, notes and fields, favorites, profiles and PINs, History, backups, settings and the Premium key. Photos, videos and music stay on their drives; nothing is uploaded.\n" +
            "- On the old PC: \"Save move file\" (it suggests a USB stick, else Downloads; \"Choose…\" picks another folder). One file, \"Prinotor move <date>.chestrmove\", about a third the size of Prinotor's catalog. The old PC's Prinotor isn't changed.\n" +
            "- On the new PC: install Prinotor, then Settings › Move to a new PC › \"Choose the move file…\" (or \"Coming from another PC?\" on the first Getting started screen). It shows what's in the file and where each library is on this PC: found in the same place, under the new Windows user folder, or on another drive letter, checked by a few of its files. \"Choose…\" or \"Change…\" points a library somewhere else; one that isn't found comes in as offline, and its folder icon in Libraries (\"Moved it?\") points it at its new place later.\n" +
            "- \"Bring it in and restart Prinotor\": Prinotor restarts and swaps the catalog in. If this PC's Prinotor already had libraries, they're replaced, and what was there is kept as a copy (catalog.before-move-<date>.db in Prinotor's data folder).\n" +
            "- Stays on the old PC: the AI models (download them again in Settings › AI models), the licence activation (the new PC activates itself with the same key; the licence covers 2 PCs, and \"Remove the key from this PC\" on the old one frees its place), paired phones (pair them again in Home Wi-Fi), Home Wi-Fi, the private vault's location, and what's in Recently deleted on the old PC's own drive.\n" +
            "- A move file made by a newer Prinotor is refused until Prinotor is updated on this PC."),

        new Topic("Phones and tablets", new[] { "phone", "phones", "iphone", "android", "mobile", "tablet", "ipad", "small screen", "touch", "swipe", "upload from phone", "from my phone", "from phone", "on my phone", "upload photos", "upload videos", "upload", "send photos", "slow upload", "progress" },
            "With Home Wi-Fi on and the phone paired (see Home Wi-Fi), Prinotor works in the phone's or tablet's browser and fits the screen.\n" +
            "- The ☰ button (top left) opens the sidebar. \"Ask\" (top right) opens Ask Prinotor full screen.\n" +
            "- Photos & videos shows 3 photos across, edge to edge, like the phone's own Photos app. Movies and Documents show 2 across. The page buttons (Add, Slideshow, Find with AI, Select) sit in one row: swipe it sideways to see them all. Tab rows (like Music's) also scroll sideways.\n" +
            "- The photo viewer: swipe left or right for the next or previous photo, swipe down to close, pinch to zoom.\n" +
            "- \"Filters\" slides up from the bottom of the screen. While selecting, the bar of actions stays at the top as you scroll.\n" +
            "- The player bar only shows while something plays.\n" +
            "- Add from the phone: on Photos & videos (or Documents, Movies, Music) tap \"Add\", keep \"Your phone\" (\"Your tablet\" on a tablet) and tap \"Tap to upload … from your phone\" to pick photos and videos. A bar shows each file's progress (\"Sending 2 of 5\"); keep the page open until it says Adding (Prinotor keeps the screen on meanwhile). Big videos go to the PC in one piece, as fast as the Wi-Fi allows. Copies are checked, and the originals on the phone aren't changed.\n" +
            "- Lots of photos on the phone? A cable is faster: see Phone import."),

        new Topic("Installing, add-ons and uninstalling", new[] { "install", "installer", "installing", "setup", "prinotor setup", "update", "updating", "upgrade", "uninstall", "uninstaller", "remove prinotor", "add-on", "add-ons", "addon", "extras", "optional", "ffmpeg", "yt-dlp", "ollama", "veracrypt", "gpu", "graphics card", "hardware", "requirements", "slow pc", "disk space" },
            "\"Prinotor Setup.exe\" installs Prinotor for your Windows user: no administrator rights, nothing uploaded. Running it again updates Prinotor and keeps your libraries, tags, people and settings (they live separately, in Prinotor's data folder).\n" +
            "- Setup is a wizard. Page 1: the shortcuts (Start menu, desktop, start when you sign in, open when done) and a line about this PC (memory, processor cores, graphics card, free space).\n" +
            "- Then one page per optional add-on Prinotor doesn't have yet: what it does, its download size, and advice for this PC in colour: green \"Recommended for this PC\", amber \"Optional\", red \"Probably not worth it on this PC\". Choose \"Install it\" or \"Skip it\" (Install is chosen for you only when it's recommended).\n" +
            "- The add-ons: FFmpeg (about 90 MB: plays every video format, video thumbnails, shrinking), Face recognition (about 40 MB, for People), Smart search and tags (about 430 MB: find photos by describing them, AI tags), Ask Prinotor, the assistant (about 3 GB: Ollama plus its AI model, so it works straight away), Save videos from websites (yt-dlp, about 20 MB) and Private vault (VeraCrypt, about 40 MB; Windows asks for administrator approval).\n" +
            "- The advice comes from this PC's hardware. Ask Prinotor is recommended with an NVIDIA (or other dedicated) graphics card with 4 GB or more; with no such card and 16 GB of memory or more it's optional (answers take about 5 to 20 seconds); with less it isn't worth it, and a Claude or OpenAI key works better (Settings › AI models). Smart search is optional on PCs with under 8 GB of memory or few cores. The vault is marked not worth it when this Windows account can't approve administrator changes (common on work PCs).\n" +
            "- A summary lists what will install and the total download, and warns when the disk is too full; then \"Install\". Progress shows for Prinotor and each add-on; one that fails doesn't stop the rest. The last page lists every add-on, with \"Install\" for any you skipped.\n" +
            "- Skipped one? The AI models and Ask Prinotor can be added later from Settings › AI models (and People for faces); FFmpeg, yt-dlp and VeraCrypt by running Prinotor Setup again.\n" +
            "- Uninstalling (Windows Settings › Apps › Prinotor, or \"Uninstall Prinotor…\" in Setup) is a wizard too: keep or remove Prinotor's own data (libraries list, tags, people, notes, playlists, settings); keep or remove the AI models it downloaded (it shows the space they take); keep or delete for good what's in Recently deleted (kept unless you choose otherwise, and Prinotor asks a second time before deleting it); then tick the helper apps to remove (FFmpeg, Ollama with its AI models, yt-dlp, VeraCrypt). Only the ones Prinotor Setup installed are ticked for you, since other programs may use them. A summary, then \"Uninstall\". Your photos, videos, music and documents are never touched."),

        new Topic("Hidden", new[] { "hide", "hidden", "unhide", "hide a photo", "hide a song", "hide a movie", "hide a document", "don't want to see", "keep out of sight" },
            "Hide keeps a file out of sight without deleting it: Photos & videos, Movies, Music, Documents, Downloads and your own libraries all have it (the owner only).\n" +
            "- Tick the files (in Photos & videos press Select first) and choose Hide (the lock button) in the bar that appears.\n" +
            "- A hidden file is never listed, shown, previewed or played anywhere in Prinotor: not in its section, search, albums, playlists, People, History or on a paired phone.\n" +
            "- Settings › Hidden lists them by name only (there's no button for it anywhere else, so it stays out of sight). Tick some and Unhide puts them back where they were; Download and Delete are there too.\n" +
            "- Nothing on disk changes, and backups still include hidden files."),

        new Topic("Recently deleted", new[] { "recently deleted", "deleted", "delete", "deleting", "undelete", "restore", "recover", "get back", "lost", "missing photo", "accidentally deleted", "recycle bin", "trash", "bin", "empty", "free space", "permanently", "for good", "6 months", "six months" },
            "Recently deleted is Prinotor's own recycle bin: Settings › Recently deleted (the owner only; Family and Kids profiles can't delete or see it).\n" +
            "- Everything deleted in Prinotor goes there: from Photos & videos, the viewer, the info panel, Documents, Movies, Music, Organize (files and folders), Hidden, Tools (Duplicates, Clean up, and the originals that Shrink and RAW to JPEG replace) and watched folders' originals.\n" +
            "- Deleting moves the file into a hidden \".prinotor-deleted\" folder on the same drive (on the drive Prinotor is installed on, inside Prinotor's data folder). It's instant even for big videos, nothing is copied, and scans, backups and Organize never look in there.\n" +
            "- It waits there for 6 months, then goes for good. \"Keep deleted files for\" changes that: 1 month, 3 months, 6 months or 1 year. Each item shows how many days it has left; the clean-up runs when Prinotor starts and twice a day.\n" +
            "- \"Restore\" (on an item, or tick several and press Restore) puts it back exactly where it was, with its tags, notes, custom fields, favourite and albums. If a new file with the same name is there now, it comes back as \"name (restored)\". Folders come back whole.\n" +
            "- \"Delete for good\" (the trash button on an item, or ticked items) and \"Empty Recently deleted\" remove them for good, after you confirm; that's when the space is freed. Items on a drive that isn't plugged in say so and wait until it's back.\n" +
            "- Why not the Windows Recycle Bin? Windows can delete a big video for good without asking when it doesn't fit, empties itself when it's full, and Storage Sense or cleanup apps empty it. Recently deleted keeps everything until its time is up or you say so, and works on USB drives too. Only if a drive can't have the hidden folder (read-only for this account) does Prinotor fall back to the Windows Recycle Bin.\n" +
            "- Uninstalling Prinotor asks about Recently deleted separately: \"Keep them\" (the default; they stay in the hidden folders, and come back in Settings if you install Prinotor again with its data) or \"Delete them for good\", which asks \"are you sure?\" once more before anything happens."),

        new Topic("Photos & videos", new[] { "photo", "photos", "picture", "pictures", "video", "videos", "home video", "album", "albums", "slideshow", "favorite", "favourite", "filter", "filters", "sort", "folders view", "select", "search", "field", "viewer", "add", "import", "copy in", "upload", "phone", "sd card" },
            "Your personal photos and home videos.\n" +
            "- Header buttons: \"Add\" (copy new photos/videos in), \"Slideshow\", \"Find with AI\", \"Select\" / \"Done\".\n" +
            "- View tabs: \"All\", \"Folders\" (your real folders, with an \"Organize here\" button) and \"Albums\" (\"New album\"; an open album has rename and delete; deleting an album keeps the photos).\n" +
            "- \"On this day\" (top of All, when nothing is searched or filtered): photos taken on today's date in earlier years, one card per year (\"3 years ago · Tuesday 19 Nov 2023 · 12 photos\"); click one to look through them. When no year has photos from today, it shows \"This week, years ago\" (3 days either side) instead, and nothing when there are none. It uses the date each photo was taken (read by the background helper, no AI needed); screenshots are left out. \"Hide for today\" hides it until tomorrow.\n" +
            "- \"Album ideas\" (top of the Albums tab): days out, trips and occasions Prinotor found in your photos, named by where and when they were taken and what's in them (e.g. \"Paris trip · June 2025\", \"Wedding · 3 May 2025\"). \"Make album\" (you can change the name) or \"Not now\" (it isn't suggested again). The background helper works them out after new photos arrive.\n" +
            "- Search box: words match names, folders, tags, people, notes and fields; field:value searches one custom field (e.g. location:paris, rating>=4).\n" +
            "- \"Filters\": Show (Photos, Videos, Favorites), Library, People, Tags (yours and AI tags), Custom fields. Active filters appear as chips with \"Clear all\".\n" +
            "- Sort: Recently added (the default: what came into Prinotor last, first), Newest first (by date taken), Oldest first, Name A–Z / Z–A, Largest first.\n" +
            "- Click a photo to open the viewer; a video plays in the player. Hover a tile for ⓘ (info, notes, tags) and ♥ (favourite).\n" +
            "- Getting around a big library: drag the scrubber down the right edge of the grid (it's marked with the years when sorted Newest/Oldest first, and a bubble says where you are, e.g. \"March 2024\"). Arrow keys move from photo to photo (Page Up/Down, Home/End too); Enter opens it, Space selects it, Esc lets go. Smaller tiles, more on screen: Ctrl+mouse wheel, a touchpad pinch, or the - and + keys (the smallest sizes show only the photos, like a phone). The header and toolbar stay at the top while the photos scroll, slimming to one line once you scroll down. Movies, Music and your own libraries work the same way in their thumbnail view (scrubber, arrow keys, Space to tick, Ctrl+wheel or - and + for bigger or smaller cards).\n" +
            "- Thumbnails are kept in Prinotor's data folder after they're first made, so scrolling stays quick after a restart, even for photos on a slow network drive.\n" +
            "- Select several: press \"Select\" (or Shift/Ctrl+click). The bar offers \"Add to album…\", \"Tag…\", \"Download\", \"Delete\" (to Recently deleted) and \"Clear\".\n" +
            "- Genres: in Music, Movies or your own libraries open an album or artist and press \"Genre…\", or tick songs and press Genre…, or use \"Change\" next to Genre in a file's info panel. Tap genres from the list or type your own (two or more are fine). Yours always wins over the file's genre and the AI's guess. The Genres tab groups by them.\n" +
            "- Download: one file saves as itself to your Downloads folder; several come as one zip. Download is also on Music, Movies, Documents, Organize, Hidden, the info panel, playlists, Watch later, an open album (photo albums, music albums, artists, genres and folders: \"Download album\"), a movie collection, a person on People (\"Download photos\"), each tag on Tags, Biggest files (in Tools › Storage), and Collage (downloads the collage without adding it to the library).\n" +
            "- \"Add\": choose the library folder and an optional subfolder (e.g. 2026\\Birthday Party), then drop files / click to choose (\"This computer\"; on a phone it says \"Your phone\" and \"Tap to upload photos and videos from your phone\", with a progress bar while they send), or \"A folder or drive\" (phone, SD card) with \"Look\". Files are copied (originals untouched), checked byte for byte; duplicates are skipped and name clashes kept as \"name (2)\".\n" +
            "- \"Slideshow\": choose the order (Shuffle, By year, By occasion, oldest/newest taken, recently added), seconds per photo (3/5/8/12), whether to include videos, then \"Start\". It plays what you're looking at, filters included."),

        new Topic("Photo viewer and editor", new[] { "viewer", "edit", "editor", "edit photo", "background", "remove background", "blur", "describe a change", "add with ai", "paint", "filter", "look", "vivid", "warm", "cool", "b&w", "black and white", "vintage", "fade", "brightness", "contrast", "text", "caption", "frame", "polaroid", "undo", "reset", "save as copy", "flux", "klein", "sd 1.5", "dreamshaper", "picture model", "model" },
            "The viewer opens when you click a photo. Buttons: ♥ (F), ⓘ info (I), \"Edit\" (E), download (D), \"Show in Explorer\", delete (Del, to Recently deleted), close (Esc); arrows move between photos. On a phone or tablet: swipe left or right for the next photo, swipe down to close, pinch to zoom.\n" +
            "The photo editor (\"Edit\" in the viewer) works on a copy: \"Undo\", \"Reset\" (back to the original) and \"Save as copy\" (a new file next to the original, e.g. \"name (edited).jpg\"). The original is never changed.\n" +
            "- Sliders icon (top right): pick the \"Chat\" model and the \"Pictures\" model (FLUX.2 klein · better, SD 1.5 · faster, DreamShaper 8).\n" +
            "- \"Describe a change\": type it and press \"Change\". With FLUX.2 klein it follows instructions (\"make it winter\", \"add a party hat to the dog\"). With SD 1.5 / DreamShaper it repaints the whole picture towards a description (\"snowy winter scene, oil painting\"); they don't do \"add a dog\". For those, \"How much to change\" picks Subtle, Medium or Strong (DreamShaper starts at Subtle). Needs a one-time download of the picked model.\n" +
            "- \"Background\": \"Remove\" (see-through PNG), \"Blur\", colour swatches for a plain backdrop, or type \"New background, e.g. a beach at sunset\" and press \"Make\". Needs the background AI (one-time download).\n" +
            "- \"Add with AI\": press \"Paint\", paint where it should go, type what to add (\"fireworks in the sky\") and press \"Add\". With nothing painted it goes in the open sky. Uses SD 1.5.\n" +
            "- \"Look\": Vivid, Warm, Cool, B&W, Vintage, Fade, plus Brightness and Contrast with \"Apply\".\n" +
            "- \"Text\": type it (e.g. \"Happy birthday!\"), pick Top / Middle / Bottom and a colour, \"Add text\".\n" +
            "- \"Frame\": White, Black, Polaroid.\n" +
            "- AI steps show progress with \"Cancel\". Everything runs on this PC (fastest with an NVIDIA graphics card)."),

        new Topic("Info panel, tags, notes and fields", new[] { "info", "ⓘ", "notes", "note", "tag", "tags", "tagging", "custom field", "fields", "similar photos", "same place", "same people", "tag similar", "apply to similar", "favorite", "favourite", "details", "metadata" },
            "The ⓘ info panel opens from a tile's ⓘ, the viewer's ⓘ (I) or a row's ⓘ. It shows details (type, size, dates, library, folder), notes, tags (yours and AI ✨), people and, for videos, marked scenes.\n" +
            "- Press \"Edit\" in the panel to change: \"Notes\", \"Tags\" (\"Add a tag…\", Enter), and \"Custom fields\" (\"Add field\", e.g. Location = Paris, rating = 4). \"Save\" or Ctrl+Enter.\n" +
            "- Notes are read too: write \"Mia's 5th birthday at Grandma's house in Denver #family\" and save, and Prinotor suggests the tags Birthday and family and Location = Denver (\"Prinotor read your note\", remove any chip, then \"Add to this photo\"). It picks up #hashtags, occasions (birthday, wedding, Diwali, Christmas, trip…), tags you already use, and a place (a town your photos were taken in, a Location you used before, or \"in …\"). Then the similar-photos offer can add them, and the note itself if you tick \"Also add the note\", to the other photos.\n" +
            "- \"People in this photo\" (in the panel): every face found, left to right, named or with \"Who is this?\" to pick a person or \"+ New person…\" (\"Name?\" confirms a guess; \"Not them\" takes a name back; \"Skip\" for strangers). Group photos included.\n" +
            "- \"Do the same for similar photos?\": after you add a tag or a field to a photo and save, the panel offers to add it to the photos from the same moment (camera time), the same place (GPS), or with the same people you named. \"Find them\" shows them ticked, each with why (\"same moment\", \"same place\", \"with Anna\"); untick any that don't belong and press \"Add to n photos\". \"No thanks\" just closes it. Photos that already have it aren't shown; looking alike alone isn't enough.\n" +
            "- Removing an AI tag there removes it from that file only.\n" +
            "- Tag many files at once: select them and use \"Tag…\".\n" +
            "- Search by a field anywhere with field:value, e.g. location:paris, rating>=4, \"shot by\":\"anna k\".\n" +
            "- None of this changes the file itself; it's kept in Prinotor."),

        new Topic("Movies", new[] { "movie", "movies", "film", "films", "movie details", "actor", "actors", "starring", "director", "wikipedia", "plot", "genre", "genres", "tv", "tv show", "series", "episode", "collection", "collections", "resume", "continue watching", "scene", "scenes", "skip", "player" },
            "Your films and TV shows.\n" +
            "- Movies, Music, Downloads and your own libraries have a sort box next to Filters: Recently added (the default: what came into Prinotor last; in Albums, Artists and Genres the ones with the newest arrivals first; an open album keeps its track order unless you pick a sort), Name A–Z, Newest first, Largest first. Documents also sort by Recently added by default.\n" +
            "- Tabs: \"All movies\" and \"Collections\".\n" +
            "- All movies: \"Add\" (copy video files in), \"Play all\", search (names, notes, field:value), \"Filters\" (folder, tags, show missing files), List / Thumbnails view. Click a title to play. Row icons: ⓘ info, \"Open in system player\", \"Show in Explorer\".\n" +
            "- Select with the checkboxes: \"Play\", \"Tag…\", \"Add to collection…\", \"Delete\", \"Clear\".\n" +
            "- Collections (TV shows, film series): \"New collection\" → name → \"TV show\" or \"Film series\" → \"Create\", then pick the videos. Inside: \"Play all\", \"Continue: <episode>\", \"Add videos\", rename, delete (the videos stay). Episodes order themselves from their names (S01E02…); edit a label by clicking it, reorder with Move up / Move down.\n" +
            "- Videos resume where you stopped (\"Resumed from…\" with \"Start over\").\n" +
            "- \"Scenes\" (in the expanded player): mark parts to skip or be warned about (Violence, Nudity, Strong language, Scary…), and choose \"Warn me\", \"Skip it\" or \"Do nothing\".\n" +
            "- \"Look up movie details\" (owner): finds each movie on Wikipedia and Wikidata by its title (from the file name) and keeps its genres, year, director, main cast and a few lines about it. It asks first, because it goes online; only the titles are sent, nothing about you or your other files. No AI is involved. New movies are then looked up by themselves (turn it off in Settings › AI models › Background helper). The info panel (ⓘ) shows the details with \"Read more\" and \"Look up again\" (for the wrong film: rename the file first). Then search and Ask Prinotor find \"horror movies\", \"films with Tom Hanks\" or \"movies from the 90s\"."),

        new Topic("Music and playlists", new[] { "music", "song", "songs", "track", "tracks", "album art", "playlist", "playlists", "queue", "shuffle", "play all", "up next", "play next", "add to queue", "reorder", "music video", "music videos", "musicbrainz", "missing artist", "missing album", "song details", "unknown artist" },
            "\"Look up details\" (Music, and your own music libraries; owner): for songs and music videos whose files don't say their artist, album, year or genre, Prinotor fills them in from MusicBrainz (the open music encyclopedia) and Wikidata. It asks first, because it goes online; only each song's title and artist (from the file or a name like \"Artist - Title (Official Video)\") are sent. What the file says and what you set yourself are never changed; songs that already have everything aren't looked up. MusicBrainz allows one question a second, so a big library carries on in the background (Settings › AI models › Background helper). A song's info panel says \"Filled in from MusicBrainz\" with \"See it\" and \"Look up again\".\n" +
            "Music: your songs. \"Add\" (copy music files in), \"Play all\", search, \"Filters\", List / Thumbnails. Click a song to play the list from there. The + on a song (or \"Add to playlist\" with songs ticked) adds it to a playlist or \"Create & add\" a new one.\n" +
            "The player bar at the bottom has Previous / Next and \"Queue\": click to jump, the arrows to move a song up or down, ✕ to remove, \"Save as playlist\", \"Clear\".\n" +
            "\"Play next\": while something plays, the play-next button on any song or video row (Music, Movies, your own libraries) puts it right after the one playing. Tick several and press \"Play next\" or \"Add to queue\" (to the end). With nothing playing they start straight away.\n" +
            "\"Repeat\" (the player bar, next to Next): click once to repeat the whole queue (after the last song comes the first), twice to repeat the song playing (a small 1 shows), three times for off. Remembered for each profile.\n" +
            "Music › Playlists tab: \"Made by Prinotor\" at the top has two playlists that keep themselves up to date: \"Most played\" (the songs you've played most, from History, up to 50) and \"Recently added\" (the 50 newest songs). \"Play\", \"Shuffle\", or \"Save as a playlist\" to keep them as they are now. Below, \"Yours\": type a name and press + to make one. Open a playlist to \"Play\", \"Shuffle\" or \"Add songs\" (search, then \"Add\"). Drag the grip to reorder, ✕ to remove, click the title to rename, trash to delete (the songs stay)."),

        new Topic("Documents", new[] { "document", "documents", "pdf", "pdfs", "word", "excel", "powerpoint", "text", "doc", "invoice", "receipt", "policy", "search inside", "full text" },
            "PDFs, Word, Excel, PowerPoint, text and e-books from all your libraries, searchable by the words inside them.\n" +
            "- Header: \"Add\" (copy documents in) and \"Select\". A \"Reading x / y…\" pill shows while Prinotor reads the text inside new documents.\n" +
            "- Search: every word must match; \"quoted words\" match an exact phrase; field:value searches a field. Results sort by \"Best match\" and highlight the words.\n" +
            "- Tabs \"All\" and \"Folders\" (groupings: \"New folder\", rename, delete; the files don't move). \"Filters\": Favorites, Type (PDF, Word, Excel, PowerPoint, Text, Web & e-books, Other), Library, Tags.\n" +
            "- Click a document: PDFs and text open in a browser tab, Office files in their Windows app. Row icons: ⓘ (info, text preview, notes), \"Open in its app\", \"Show in Explorer\".\n" +
            "- Select: \"Add to folder…\", \"Tag…\", \"Delete\", \"Clear\"."),

        new Topic("Your own libraries", new[] { "my library", "own library", "custom library", "kids", "concerts", "new library", "create library" },
            "Libraries you make yourself (e.g. Kids' videos, Concerts) get their own sidebar page.\n" +
            "- Make one in Libraries (sidebar, under Add files): \"Add library\" → name → what it's for (Videos, Music, Photos, Documents, Anything) → \"Create library\", then pick its folder.\n" +
            "- Its page works like Movies/Music: \"Add\", \"Play all\", search, filters, views. The \"Folders\" button goes to Libraries to change its folders."),

        new Topic("People", new[] { "people", "person", "face", "faces", "relation", "relationship", "who is this to you", "this is me", "my kids", "my children", "my wife", "my husband", "partner", "spouse", "who is this", "name a face", "recognise", "recognize", "face recognition" },
            "Recognise people in your photos, on this PC (face data never leaves it).\n" +
            "- First: \"Download face models\" (one time; Prinotor Setup can also install them, as the \"Face recognition\" add-on).\n" +
            "- \"Add a person\": a name and 2–5 clear face photos (\"Choose photos…\"), then \"Add person\".\n" +
            "- \"Scan your photos for faces\": \"Scan n photo(s)\".\n" +
            "- Open a person: confirm suggestions under \"Is this <name>?\" with \"Yes\" / \"No\"; \"Not <name>\" fixes a wrong photo; \"Add photos\", \"Rename\", \"Delete\" (only the face references go). Every \"Yes\" and \"No\" teaches it: each confirmed face becomes a reference, and a face you said \"No\" to keeps lookalikes of it from being suggested again. With 3+ confirmed faces, a match must look like several of them; a face that looks like two people is only asked about, never named on its own; one person is matched once per photo.\n" +
            "- \"Who is this?\" lists unknown faces: pick a person in the \"Name…\" box or \"+ New person…\". Pets aren't asked about: once AI on this PC has analysed your photos, dog and cat faces are left out.\n" +
            "- Named people show on photos, in search and in the People filter on Photos & videos.\n" +
            "- \"Who is this to you?\" (the menu next to Rename, owner): this is me, my partner, my child, my parent, my brother or sister, my grandparent, my grandchild, other family, or a friend. Only one person can be \"me\"; the card then shows \"Me\", \"Child\"…\n" +
            "- It makes album ideas personal: each child's year (\"Mia in 2025\"), you and your partner (\"Sam & Alex\"), \"All of us\" (three or more of your family together), grandchildren with a grandparent, a child's party, and days out with your family. Ask Prinotor understands \"photos of me and my family\", \"my kids\", \"my wife\"."),

        new Topic("Tags and AI", new[] { "tag", "tags", "ai tags", "find with ai", "clip", "analyse", "analyze", "ai model", "smart search", "rename tag", "merge tags", "hide tag" },
            "Tags page: \"Create tag\" (e.g. Beach trip 2024); each tag shows its use count (click to see the files). Icons: ✨ \"Find more photos for this tag with AI\", pencil rename (renaming onto an existing tag offers to merge), trash delete (files untouched).\n" +
            "AI tags are added automatically to analysed photos; \"Hide\" hides one everywhere.\n" +
            "Settings › AI models › \"Photo search & AI tags\": download a model (\"Accurate (recommended)\" or \"Fast\", one time; Prinotor Setup can install Accurate as the \"Smart search and tags\" add-on), then \"Analyse n new photo(s) & video(s)\". This powers AI tags, \"Find with AI\", Prinotor's photo search, Organize's \"Might belong in…\" and the \"Similar photos\" in Tools › Duplicates. Videos need FFmpeg.\n" +
            "\"Find with AI\" (Photos & videos or Tags): type what to look for (\"red car, birthday cake\") and a tag name, \"Find\", adjust the \"More results ↔ More certain\" slider, untick wrong ones, then \"Tag n as …\"."),

        new Topic("Duplicates", new[] { "duplicate", "duplicates", "copies", "same photo", "similar", "burst", "retake", "wasted space", "export", "pdf", "print", "list" },
            "Find files you have twice. It's a part of the Tools page (sidebar › Tools, the \"Duplicates\" tab).\n" +
            "- \"Exact copies\": \"Find exact copies\" (identical bytes). \"Similar photos\": \"Find similar photos\" (bursts, retakes, resized copies; needs the AI from Tags), with a level: Nearly identical / Very similar / Similar.\n" +
            "- Each group suggests which to \"Keep\". \"Keep one, select the rest\" per group, or \"Select extras in all groups\", then \"Delete\" (to Recently deleted). It warns if you tick every copy in a group.\n" +
            "- \"Export list\" saves every group (the filters apply) as a PDF in your Downloads, with pictures: each group's files side by side with name, folder, size and date, the one to keep marked KEEP. A big list takes a little while (it gathers every thumbnail).\n" +
            "- A big library (a terabyte or more) takes a while the first time: Prinotor reads every file that shares its size with another. It runs at low priority, so the PC stays usable, and it's quick afterwards (fingerprints are remembered).\n" +
            "- Covers Photos & videos libraries; nothing changes until you press Delete."),

        new Topic("Tools", new[] { "tool", "tools", "storage", "disk", "drive", "full", "clean up", "blurry", "screenshot", "screenshots", "shrink", "shrinking", "compress", "reduce size", "smaller", "videos smaller", "photos smaller", "smaller videos", "space", "disk space", "free up", "save space", "convert", "hevc", "h.265", "h265", "x265", "format", "biggest", "large files", "lossless", "png", "bmp" },
            "Tools (sidebar) frees up space without losing quality. Its tools are tabs along the top: Shrink videos, Shrink photos, Duplicates, Clean up, Collage, Storage. A tab with a job running shows a pulsing dot.\n" +
            "- \"Shrink videos\": \"Find videos to shrink\" checks videos over 30 MB; older formats (H.264, MPEG, AVI, WMV…) are listed with the space each would save. Tick the ones you want and press \"Shrink n video(s)\". They're re-encoded to HEVC (H.265) at visually lossless quality, usually about half the size. \"Use the graphics card\" is much faster on an NVIDIA card; it only shows when the card's driver is new enough for FFmpeg (otherwise the processor is used: slower, same quality). If a file fails, the reason is listed under the result. Already-efficient (HEVC, AV1, VP9) and HDR videos are left alone.\n" +
            "- \"Shrink photos, losslessly\": BMPs become PNGs and big PNGs are packed tighter; every pixel is checked to be identical. JPEGs are never re-saved (that would lose quality).\n" +
            "- Every result is checked (same video length, identical pixels) and kept only if it saves at least 10%. The original goes to Recently deleted (so it can be restored; the space frees up when it leaves there, or empty it in Settings › Recently deleted); the new file keeps the same name, dates, tags, notes and albums.\n" +
            "- \"Biggest files\" (at the bottom of Storage): the files taking the most space, with \"Show in Explorer\" and delete.\n" +
            "- Every list in Tools (Shrink videos, Shrink photos, RAW, Duplicates, Clean up, Biggest files in Storage) has a search box and a \"Filters\" button (library, type, year, size, favorites, people, tags), and every one of them switches between \"List\" and \"Thumbnails\". Shrink, convert and delete only take ticked files the filters show.\n" +
            "- \"New files go to\" (at the top of Tools, on the Shrink videos, Shrink photos and Collage tabs; remembered): one \"Made with Prinotor\" folder, in the library and place you choose (type it, or \"Browse…\"; \"Open\" shows it in File Explorer). Inside it Prinotor makes \"Collages\", \"Shrunk Videos\" and \"Shrunk Photos\" (RAW-to-JPEG goes there too). New files go straight into those folders, not into copies of the originals' folders; same names get \" (2)\". \"Replace them\" sends each original to Recently deleted (tags, notes and albums move to the new file); \"Keep both\" keeps the originals.\n" +
            "- \"Collage\": pick photos (with the same filters) or press \"Pick for me\" and the AI chooses varied ones (no five of the same burst; favorites and photos with people first; screenshots and receipts left out). Layouts: Mosaic (follows each photo's shape), Grid, One big, Columns. Shapes: square, portrait 4:5, story 9:16, wide 16:9, print 3:2, A4. Spacing, corners, background colour, a title and a look (Vivid, Warm, B&W…). Faces are kept in view automatically; click a photo to zoom it, drag it inside its frame, move it, or \"Edit with AI\" (the photo editor opens; the copy you save takes its place). Drag one photo onto another to swap them, or a photo from below onto one to replace it. \"Save collage\" saves a big JPEG to \"Made with Prinotor\\Collages\" (see \"New files go to\"); \"Save & edit with AI\" then opens it in the photo editor (new background, add things, describe a change, text, frames).\n" +
            "- \"Duplicates\": exact copies and similar photos, in its own tab (see Duplicates).\n" +
            "- \"Clean up\": \"Find files to clean up\" lists leftovers from phones, Macs, cameras and Windows, empty files, blurry photos (out of focus or shaken; worked out once per photo, on this PC) and screenshots (by name, or a Screenshots folder). Leftovers and empty files are ticked; blurry photos and screenshots never are: switch to \"Thumbnails\" to see them, tick what you don't want, then \"Delete\" (to Recently deleted). Bursts and retakes are under Duplicates › Similar photos.\n" +
            "- \"Storage\": each drive's space (photos, videos, music, documents, other files, free), each library's size and what's new in it, \"Growing lately\" (by the files' own dates: last 30 days and 12 months) and the biggest folders. \"Refresh\" adds it up again. A nearly full drive gets a warning.\n" +
            "- Needs FFmpeg: tick it in Prinotor Setup (run Setup again to add it), or winget install Gyan.FFmpeg."),

        new Topic("Organize", new[] { "organize", "organise", "move", "folder", "folders", "occasion", "year", "years", "sort into folders", "might belong", "side by side", "undo move", "rename folder", "new folder" },
            "Sort photos into occasion folders by hand (e.g. 2026 › Birthday Party). Files really move on disk, inside the library; tags, notes and albums go with them. \"Undo\" puts the last move back.\n" +
            "- Left: the folder tree. \"New folder\" (you can type 2026/Birthday Party), click to open, drop photos on a folder to move them there, ⧉ opens it side by side.\n" +
            "- Panes: up to 5 \"Side by side\". Photos are grouped by day (\"Select day\"); click / Shift+click to select, drag to move, double-click to look closer. Pencil renames a folder; trash sends a folder to Recently deleted.\n" +
            "- \"Organize by years\": \"Split folders by year\" or \"Keep folders together\", preview, then \"Move n file(s)\".\n" +
            "- \"Might belong in <folder>\": AI suggests look-alike or same-day photos from elsewhere; tick them and \"Move n here\" (needs the AI from Tags).\n" +
            "- Needs the library's drive connected."),

        new Topic("Downloads", new[] { "download", "downloads", "link", "links", "url", "youtube", "vimeo", "stream", "m3u8", "yt-dlp" },
            "Save files and videos from links.\n" +
            "- First time: choose where downloads go (\"Browse…\", \"Use this folder\").\n" +
            "- \"Download\" tab: paste links (one per line), optionally \"Into folder\", then \"Download n link(s)\". Direct files, streams (.m3u8/.mpd, needs FFmpeg) and video pages like YouTube/Vimeo up to 1080p (needs yt-dlp: the \"Save videos from websites\" add-on in Prinotor Setup, or winget install yt-dlp.yt-dlp).\n" +
            "- Each item shows progress: \"Cancel\", \"Retry\", remove from the list. \"Cancel all\", \"Clear finished\".\n" +
            "- \"Downloaded\" tab: the saved files. Only save what you're allowed to keep; DRM-protected video is never downloaded."),

        new Topic("Phone import", new[] { "iphone", "ipad", "android", "samsung", "galaxy", "pixel", "phone", "import", "camera roll", "apple", "trust", "connect phone", "transfer photos", "file transfer", "usb", "cable", "mtp", "sd card", "whatsapp", "screenshots" },
            "Bring new photos and videos from an iPhone or Android phone into a library, with a cable (\"Phone import\" in the sidebar). Nothing on the phone is changed or deleted.\n" +
            "- Android: nothing to install (Windows knows Android phones). Plug the phone in and unlock it, then swipe down from the top, tap the \"USB\" notification (\"Charging this device via USB\") and choose \"File transfer\" (some phones say Transfer files or MTP); tap \"Allow\" if it asks about access to phone data. Without File transfer the PC only charges the phone and Prinotor can't see it.\n" +
            "- iPhone, once: install Apple's free \"Apple Devices\" app from the Microsoft Store (it brings the iPhone driver). On the iPhone, Settings > Photos > Transfer to Mac or PC > \"Keep Originals\" gives full-quality files. Then plug it in, unlock it and tap \"Trust\".\n" +
            "- A banner says the phone is connected (and a green dot shows next to \"Phone import\").\n" +
            "- \"Look for new photos & videos\" lists what's new; choose the library (\"Into\") and an optional folder, then \"Import n new\". They go into year folders by the date each was taken. Keep the phone unlocked until it's done.\n" +
            "- What it reads: the camera roll (DCIM), Pictures (screenshots and edited photos) and the photos and videos WhatsApp saved (not the ones you sent), on the phone and on an Android phone's SD card. Android's hidden thumbnails and its own recycle bin are left out.\n" +
            "- Next time only new ones come: Prinotor remembers what it imported. \"More\" > \"Forget what was imported\" brings everything in again.\n" +
            "- No cable handy? Any phone can send photos over home Wi-Fi: see Phones and tablets.\n" +
            "- WhatsApp on an iPhone: turn on WhatsApp > Settings > Chats > \"Save to Photos\" and its photos and videos come with the camera roll."),

        new Topic("Libraries", new[] { "library", "libraries", "find my media", "find media", "scan my pc", "where are my photos", "suggest", "add folder", "folder", "scan", "check for changes", "rescan", "moved drive", "drive letter", "never scan", "reserved", "veracrypt", "forget", "no longer found", "missing" },
            "Tell Prinotor where your files are. Nothing is moved or copied; folders are only read. New to Prinotor? Getting started walks you through it (it opens after the tour on a new install; empty pages open it with \"Bring in my …\").\n" +
            "- \"Find my media\" (top of the page): looks around this PC (your user folder and other drives you tick under \"Where to look\"; network drives are left out) for folders of photos, videos, music and documents, and lists them by library with counts, sizes and sample pictures. Tidy folders are ticked; \"mixed\" ones (often Desktop) are not. Your Downloads folder is always listed on its own row: add it to the Downloads library, or \"Watch for new files\" (if it holds a library folder already it can only be watched). Windows folders moved elsewhere (OneDrive, another drive) are looked at too. Change the library with the box on each row, then \"Add n folder(s) as libraries\". It skips system, program and game folders, folders already in Prinotor, the never-scan list, the private vault and backups. Only folder listings are read; nothing is changed.\n" +
            "- \"Check for changes\" scans every folder; \"Add library\" makes your own library.\n" +
            "- Each card (Photos & videos, Movies, Music, Documents, Downloads) has \"Add a folder\" / \"Add another folder\" and \"Open\". A library can use several folders on different drives.\n" +
            "- Per folder: green/red dot (connected or not), \"checked … ago\", refresh (check this folder), folder icon (\"Moved it? Point to its new location\", keeps tags and playlists), pencil rename, ✕ stop using it (files stay on disk).\n" +
            "- A drive that comes back with a new letter (an external drive that was E: is now F:) is reconnected by itself: Prinotor knows the drive, not just its letter, so the library comes back with everything (\"Library reconnected\" in the notifications). A copy of the folder on another drive is never picked; if Prinotor isn't sure, use \"Moved it?\".\n" +
            "- \"n no longer found\" with \"Forget them\" removes files deleted outside Prinotor from the app.\n" +
            "- \"Never scan\": places Prinotor must never look in (e.g. a VeraCrypt container and its drive)."),

        new Topic("Backup", new[] { "backup", "backups", "back up", "copy", "copies", "disk", "disks", "external drive", "restore", "check restore", "out of date", "incomplete", "versions", "wizard", "safe", "safety", "memory safety", "at risk", "only copy", "one copy", "lose", "losing", "drive fails", "drive dies" },
            "Keep copies of your libraries on other drives. Only new and changed files are copied; old versions are kept under versions\\, nothing in a backup is overwritten.\n" +
            "- \"Memory safety\" (top of Backup): how many of your photos and videos would survive one drive failing. Each file counts its up-to-date copies on separate physical drives: its library, every backup disk holding it as it is now, and exact copies in your other libraries (known after Duplicates has run). Levels: Safe (2+ drives), Backup out of date (the backup has an older version), Copies on one drive only, Only copy. It lists who's in the photos at risk (with People), the folders they're in (with \"Open\"), and what to do: set up a backup, add a library to one, plug in a disk, or \"Back up now\". Worked out from the catalog, so unplugged disks count; refresh with the round arrow. \"Your drives\" lists each drive with your libraries and each backup disk; \"Name it\" gives a drive a name you'll remember (\"Laptop drive (C:)\"), kept for that drive even if its letter changes.\n" +
            "- \"New backup\" (top right) opens a 3-step wizard: 1 What (name it, click the library cards and \"Prinotor app data\" to include them), 2 Disks (\"Add a disk\": a folder on another drive, a name, \"Check\", \"Add this disk\"; \"Create folder\" if needed; add several disks if one is too small; the backup is spread over them folder by folder), 3 Run (\"Run backup\", \"Check restore\", \"Done\").\n" +
            "- Each backup is a card: what it backs up, files and size, last run, its disks (connected or not, free space). \"Edit\" reopens the wizard; trash deletes the backup and its files on the disks (type its name to confirm).\n" +
            "- \"Out of date\" (new, changed or deleted files since the last run) shows a \"Back up now\" button; the sidebar's Backup shows a number when any backup is behind.\n" +
            "- \"Check restore\" restores a sample, compares it with the originals and checks every file has a copy.\n" +
            "- \"Check every file\" (on demand, next to Check restore) reads every copy on the connected disks and compares it with its original, byte for byte. It takes a while (about as long as reading everything twice) and can be cancelled. A damaged copy is set aside under versions (never deleted) and copied again by the next backup; a copy that can't be read at all may mean the disk is failing. It also lists files that have no copy yet.\n" +
            "- Disks are recognised even with a new drive letter. Unplugged disks catch up next time; a removed disk's files are deleted when it's next plugged in (Prinotor asks). Taking a library out of a backup deletes its copies on the next run.\n" +
            "- Make a second backup for a second copy on other drives."),

        new Topic("Private vault", new[] { "vault", "private", "secret", "hidden", "passcode", "lock", "veracrypt" },
            "An optional private vault: a VeraCrypt volume that normal Prinotor never scans, searches, tags or backs up file by file. It's off by default and has no sidebar link.\n" +
            "- Turning it on needs a Windows administrator: install VeraCrypt (the \"Private vault\" add-on in Prinotor Setup, which asks for administrator approval), make a VeraCrypt volume, run tools\\Set-PrivateVault.ps1 -Enable -VaultPath V:\\ -AllowUser <user> as administrator (it sets a vault passcode), then restart Prinotor.\n" +
            "- Open it: mount the volume in VeraCrypt, type \"/\" then \"p\" anywhere, enter the passcode, then \"Open private Prinotor\". That's the whole app (photos, videos, documents, tags, people, organize, Ask Prinotor) in its own tab, with a violet \"Private\" banner, for what's on the vault. Everything it keeps (catalog, tags, faces, notes, chats, logs) is in a hidden .prinotor folder on the vault, so it's encrypted too.\n" +
            "- It locks with \"Lock\" (in either tab), when the vault is dismounted, when Prinotor quits, or after 10 minutes without use.\n" +
            "- Backup: normal Prinotor can back up the vault's VeraCrypt file as it is (still encrypted): edit a backup, turn on \"Private vault\" and give the file's path. It's copied while the vault is dismounted."),

        new Topic("Profiles (Owner, Family and Kids)", new[] { "profile", "profiles", "kids", "kid", "child", "children", "parental", "parent", "pin", "owner", "switch", "who's using", "block", "restrict", "family", "spouse", "partner", "wife", "husband", "avatar", "icon", "emoji", "profile picture" },
            "Profiles share Prinotor at home. Sidebar: Settings › Profiles (owner only).\n" +
            "- \"You (owner)\" at the top: change your name (shown on \"Who's using Prinotor?\" and in the sidebar; empty goes back to \"Owner\") with \"Save name\", and your picture with \"Picture\".\n" +
            "- First set the \"Owner PIN\" (4 to 8 digits). Then type a name and \"Add Family profile\" or \"Add Kids profile\". The Family/Kids switch on each profile changes it later.\n" +
            "- Family: everything except deleting, hiding, Libraries, Tools, Backup and Profiles. Optional own PIN (\"Set PIN\" on the profile).\n" +
            "- Profile pictures: tap a profile's round picture or \"Picture\" in Settings › Profiles to pick an emoji (or the first letter) and a colour. Everyone, Kids too, can change their own by tapping their picture at the bottom of the sidebar.\n" +
            "- Every profile keeps its own favorites, Watch later, \"continue watching\" and page settings.\n" +
            "- For each profile: tick \"Libraries they can see\", add \"Folders to block\" (pick a library, type or pick a folder, \"Block\"), and click tags under \"Tags to block\". \"Save\".\n" +
            "- Once a Kids profile exists, Prinotor opens on \"Who's using Prinotor?\": Owner needs the PIN (asked again after Prinotor restarts), a Family profile its PIN if it has one, a Kids profile opens straight away. \"Switch\" at the bottom of the sidebar goes back to that screen. There is no Open button: the PIN is checked as soon as all its digits are typed (dots show how many). A PIN set before this opens with Enter once, then works on its own.\n" +
            "- A Kids profile only sees Photos & videos, Movies, Music (with its Playlists tab) and Watch later, filtered to what you allowed. It can watch, play, run slideshows and favorite, but can't delete, move, hide, tag, edit, download or change playlists. Marked scenes are always skipped for it.\n" +
            "- With no other profile, Prinotor works as before, with no PIN screen.\n" +
            "- PINs: the owner PIN is set on Settings › Profiles (\"Remove PIN\" takes it off; with other profiles that means anyone, Kids too, can open the owner's side, so Prinotor asks first). A Family profile's PIN is set or removed by the owner on Profiles, or by that person: tap your picture at the bottom of the sidebar, then \"My PIN\" (the current PIN is needed to change or remove it). Kids profiles have no PIN."),

        new Topic("Cloud AI: Claude or OpenAI (optional)", new[] { "claude", "anthropic", "cloud", "api key", "openai", "chatgpt", "gpt", "caption", "describe", "online ai", "better tags" },
            "Optional: Claude (Anthropic) or OpenAI describes photos and videos with your own API key. Settings › AI models, card \"Cloud AI\" (owner only); pick Claude or OpenAI at the top of it.\n" +
            "- Add an API key from console.anthropic.com or platform.openai.com (each provider keeps its own key, stored encrypted for your Windows account), choose a model, tick the libraries Claude may see, then \"Describe\".\n" +
            "- Prinotor shows the estimated cost first; Anthropic or OpenAI bills your account directly. Per 1,000 photos, roughly: Claude Opus 5.5 $9, Sonnet 5.5 $4.60, Haiku 5.5 25 cents; GPT-6.1 Sol $4.60, GPT-6.1 Terra $2.30, GPT-6 Luna 25 cents.\n" +
            "- Only a small copy goes out (photo at 512 px, 4 small frames per video), never the original. Hidden files, unticked libraries and Private Prinotor never leave the PC.\n" +
            "- Results: a caption and any text it read show in the file's info panel; its tags join the AI tags; Find with AI matches the captions too.\n" +
            "- \"Forget descriptions\" removes them all; removing the key stops it.\n" +
            "- Ask Prinotor can use Claude or OpenAI too: once a key is saved, its models appear in Settings › AI models › \"Chat model\" (marked \"cloud\"). Your questions and file details (names, tags, dates) are sent, not the photos; about a cent or two a question, added to the same running total. Family profiles may use it only if the owner ticks \"Family profiles may use the cloud AI too\". Faces always stay on this PC.\n" +
            "- Pictures can use OpenAI too (Claude can't draw): with an OpenAI key saved, pick \"OpenAI GPT-Image 2.6 · cloud\" as the Picture model in Settings › AI models. New pictures from Ask Prinotor and \"Describe a change\" in the editor then go to OpenAI (about 4 to 8 cents a picture; when editing, that photo is sent). Background removal, blur and painting a spot stay on this PC.\n" +
            "- The sliders button in Ask Prinotor and in the photo editor opens the Chat and Pictures menus (cloud models appear once their key is saved); \"Advanced settings\" there opens Settings › AI models for downloads and keys."),

        new Topic("Home Wi-Fi (phones)", new[] { "wifi", "wi-fi", "phone", "mobile", "tablet", "network", "other device", "another computer", "pair", "qr", "tailscale", "remote", "firewall" },
            "Home Wi-Fi mode opens Prinotor on phones and other computers at home. Sidebar: Settings › Home Wi-Fi (owner only).\n" +
            "- Switch it \"On\", then \"Restart now\" (Prinotor restarts to start listening on the network). \"Off\" + restart stops it.\n" +
            "- \"Pair a phone\" shows a QR code: scan it with the phone's camera (or type the link). Each code works once, for 10 minutes. The phone is then remembered; add it to its home screen.\n" +
            "- Phones show \"Who's using Prinotor?\" and ask for the owner PIN (set one on Profiles). Family and Kids profiles see only what they're allowed. Unpaired devices only see a \"not paired\" page.\n" +
            "- \"Paired devices\": rename or remove one (a lost phone is locked out at once).\n" +
            "- View only (Premium): paired phones and tablets open in \"View only\": watch, listen, browse, slideshows and cast work, but nothing can be deleted, moved, edited or tagged by accident (pages like Organize, Tools and Settings are hidden). Switch with \"Edit\" in the phone's menu (the green \"View only\" box under the profile; a \"View only\" tag shows in the top bar); \"View only\" switches back. In \"Paired devices\" the owner can tick \"Keep in View only\" so a device can't switch. Free: every device can make changes.\n" +
            "- Windows Firewall: once Home Wi-Fi is on, the page shows whether the firewall lets phones in (\"Allowed\" or \"Not set up yet\"). If not, press \"Allow phones on my home Wi-Fi\": Windows asks \"Do you want to allow this app to make changes?\" on this PC; click Yes and Prinotor checks it worked. It opens Prinotor to your home (Private) network only, never public Wi-Fi. If it doesn't work (you clicked No, or this Windows account isn't allowed to change the firewall, common on work PCs), Prinotor says why and opens \"Do it by hand instead\": the command to run in PowerShell as administrator, with \"Copy command\", then \"Check again\". Also make sure Windows treats the Wi-Fi as Private (Settings › Network & internet › Wi-Fi › your network › Private).\n" +
            "- On the phone: see Phones and tablets (the layout, swiping, and uploading with \"Add\" › \"Your phone\").\n" +
            "- This PC must be on with Prinotor running. Away from home, Tailscale (free) gives the PC a fixed private address that works the same way."),

        new Topic("Cast to TV", new[] { "cast", "casting", "tv", "television", "smart tv", "chromecast", "google tv", "nest", "samsung", "lg", "sony", "dlna", "upnp", "airplay", "apple tv", "big screen", "stream to tv" },
            "Play a song, video or photo on a TV: the cast button (a screen with waves) next to ⓘ in the video window, in the player bar for music, and at the top of the photo viewer.\n" +
            "- The menu shows \"Searching for TVs…\", then each TV (Samsung, LG, Sony and other DLNA TVs) and Chromecast / Google TV on your network. \"Refresh\" looks again. Pick one and it carries on there from where it was.\n" +
            "- Photos: in the photo viewer, the next or previous photo goes straight to the TV. Flick through quickly and only the photo you stop on is sent.\n" +
            "- While casting, the player bar shows \"Casting to …\" with play / pause, a position slider, the TV's volume (when it allows it) and \"Stop casting\", which carries on here at the same spot. Next and Previous play the next item on the TV. In the photo viewer, moving to another photo shows it on the TV.\n" +
            "- Files a TV can't play (and a Chromecast can't: e.g. AVI, WMV, MKV) are converted on the fly when FFmpeg is installed; seeking then restarts the conversion from that point.\n" +
            "- Apple TV: open Prinotor in Safari on an iPhone, iPad or Mac (Home Wi-Fi mode) and use \"This browser's cast / AirPlay\" in the menu, or the AirPlay button on the video. Fire TV and Roku aren't supported.\n" +
            "- No TVs found? The TV must be on and on the same Wi-Fi as this PC, Windows must treat the Wi-Fi as a Private network, and the firewall must let casting through: see Settings › Home Wi-Fi › Cast to TV (it shows whether it is allowed; press \"Allow my TVs\" once and click Yes when Windows asks; if that fails, \"Do it by hand instead\" has the command).\n" +
            "- Safety: the TV gets a one-off address for that one file only (it can't see anything else), served on its own port (5281) only while casting. Kids profiles may cast what they may watch."),

        new Topic("Subtitles", new[] { "subtitle", "subtitles", "captions", "cc", "srt", "vtt", "language", "out of sync", "timing", "foreign film" },
            "Subtitles: while a video plays, the subtitles button in its top bar (next to Info) lists the tracks found: .srt or .vtt files next to the video (\"Film.srt\", \"Film.en.srt\", \"Film.French.forced.srt\", or a \"Subs\" folder beside it) and, with FFmpeg installed, text subtitles stored inside MKV/MP4 files. Pick one, or \"Off\".\n" +
            "\"Timing\": \"Earlier\" / \"Later\" move them by half a second when they show too late or too early; \"Reset\" puts them back. The language you pick is remembered and chosen again for the next video. The button is greyed out when a video has no subtitles. Picture subtitles (Blu-ray/DVD) can't be shown."),

        new Topic("Places", new[] { "place", "places", "map", "location", "where", "gps", "country", "countries", "city", "town", "trip", "travel", "holiday", "vacation" },
            "Photos & videos › \"Places\" groups photos and videos by where they were taken: countries, then towns, then the photos. Phones and many cameras save a GPS position; Prinotor reads it in the background and names the nearest town from a list of about 64,000 towns that ships with Prinotor (GeoNames). Nothing is looked up online.\n" +
            "The info panel shows the place (\"Lyon, France\", click it to open that place) and the coordinates under \"More details\". Photos without GPS don't appear in Places. Search, filters and the slideshow work there too."),

        new Topic("More details in the info panel", new[] { "metadata", "exif", "camera", "lens", "aperture", "shutter", "iso", "resolution", "codec", "bitrate", "frame rate", "4k", "dimensions", "author", "pages" },
            "The info panel (ⓘ) has \"More details\", folded away until you click it: for photos the camera, lens, focal length, aperture, shutter, ISO, flash, when it was taken, picture size and GPS; for videos the length, size (with 4K/1080p), frame rate, bitrates, container, video and audio codecs, audio tracks and subtitles inside; for songs bitrate, sample rate, channels, album artist, composer; for documents title, author, pages and words. Read from the file itself (and FFmpeg for codecs); nothing is changed."),

        new Topic("Watched folders", new[] { "watch", "watched", "watch folder", "new files", "import", "notify", "notification", "downloads folder", "sync folder", "scanner", "auto import", "inbox" },
            "Watched folders (Libraries (sidebar, under Add files), under Find my media): folders new files keep landing in, like Downloads, a phone's sync folder or a scanner's output. \"Watch a folder\" (or \"Watch Downloads\") picks one.\n" +
            "- Prinotor looks every half minute, and straight away when Windows reports a change. A file counts once it has finished arriving (its size stops changing).\n" +
            "- When new photos, videos, music or documents arrive, a banner at the top says \"New in <folder>: 3 photos, 1 song\" with \"Review & import\" and \"Not now\" (it comes back when something else arrives).\n" +
            "- Review & import: tick what to bring in, choose the library folder for each kind (Photos & videos, Music, Documents), a subfolder (default \"From <folder>\"), and optionally \"Then move the originals to Recently deleted\". Copies are checked before anything else happens; files already there are skipped. \"Ignore these\" stops offering them; \"Later\" keeps them waiting.\n" +
            "- Only files that arrive after you start watching are offered; \"Include older files\" offers the ones already there. Folders that are already in a library can't be watched (their new files show up by themselves). ✕ stops watching; nothing in the folder changes."),

        new Topic("History", new[] { "history", "watched", "recently played", "what did i watch", "listened", "played" },
            "\"History\" (sidebar, under Watch later) lists what was watched and listened to, newest first, grouped by day: the time, how long it played (or \"to the end\") and how far it got. Something counts after 10 seconds of playing; skipping around doesn't add time.\n" +
            "Click a picture to play it again (videos carry on where they were). ✕ removes one entry; \"Clear history\" clears the list (the files stay). Each profile has its own history; the owner can switch between \"Mine\" and \"Everyone\" (each entry then shows whose it was). Kept on this PC only."),

        new Topic("Notifications", new[] { "notification", "notifications", "bell", "alerts", "suggestions", "what's running", "running", "working on", "progress", "finished", "done", "no thanks", "not now", "task panel", "tasks" },
            "The bell (top of the sidebar; on a phone, top right) opens Notifications. A number on it means something needs you; a green dot means something is working.\n" +
            "- \"Needs you\": suggestions, each with a button and \"No thanks\" / \"Not now\": album ideas from your photos, a backup that's out of date, filling in missing song details or looking up movies online (only titles are sent; it explains what before you turn it on), face recognition worth setting up, and phones that can't connect because of the firewall. Nothing happens until you press a button. \"No thanks\" means never again; \"Not now\" hides it until there's something new (new album ideas, another backup behind).\n" +
            "- \"Working on\": the job running now (a scan, a backup, a look-up) with \"Stop\", and the background helper with \"Stop for an hour\" (then \"Carry on now\").\n" +
            "- \"Done\": what finished in the last week (and what went wrong, in red), with \"Clear\".\n" +
            "- Family profiles see album ideas and their own jobs; Kids profiles don't have the bell."),

        new Topic("Report a problem and share a log", new[] { "report", "problem", "bug", "crash", "log", "logs", "diagnose", "diagnostics", "support", "slow", "not working", "broken", "error", "share log", "send log" },
            "About (bottom of the sidebar) has \"Report a problem or suggest an idea\" (opens the Prinotor website's support page) and, for the owner, \"Save a log to share\".\n" +
            "- \"Save a log to share\": saves one plain text file (\"Prinotor log <date>.txt\") to Downloads. Attach it to your support message: it shows what Prinotor did and when, how long things took, errors, how busy it kept the PC (processor and memory every minute while busy), and this PC's hardware, Windows version and library sizes.\n" +
            "- Cleaned before it's saved: folders and file names (only the drive and the kind of file stay, like \"D:\\…\\.jpg\"), names of people, profiles, libraries, albums, playlists and tags, your Windows user name and PC name, licence and API keys, email and network addresses. Open it to read it before you send it.\n" +
            "- It covers the last 7 days. Prinotor keeps its full log on this PC only (in its data folder, \"logs\"); nothing is ever sent by itself."),

        new Topic("Background helper and album ideas", new[] { "background", "background helper", "idle", "automatic", "automatically", "by itself", "album ideas", "suggest albums", "suggested albums", "album suggestions", "group photos", "best photos", "best shots", "frame-worthy", "battery", "slow", "hammers", "heavy", "cpu", "fan", "games", "gaming" },
            "The background helper gets to know new photos and videos by itself (Settings › AI models › \"Background helper\", on unless you turn it off).\n" +
            "- What it does: reads when each photo was taken and how sharp it is; with the add-ons, analyses what's in it (smart search and AI tags) and finds faces (People); looks up movie and song details if you turned that on; then works out \"Album ideas\".\n" +
            "- When: a few new files (up to about 150) straight away; a big pile waits until nobody has used Prinotor or the PC for 2 minutes (no typing or mouse anywhere, and no full-screen game, movie or presentation), stops within seconds when someone does (it carries on from there later), waits for a job you started, and never runs while a laptop is on battery.\n" +
            "- \"Album ideas\" (Photos & videos › Albums): trips (away from home, a few days at the same place), occasions (a wedding, a party, a beach day) and busy days, each with its best photos as the cover. \"Make album\" or \"Not now\". Groups that are already mostly an album aren't suggested.\n" +
            "- \"Best\" photos (Ask Prinotor: \"frame-worthy photos of the family\"; album covers): sharp, looking like a good photo to the on-PC AI, faces clearly in them, favorites first; screenshots and paperwork never.\n" +
            "- Nothing leaves this PC (except movie titles, and song titles and artists, if you turned on looking them up)."),

        new Topic("Ask Prinotor", new[] { "prinotor", "assistant", "chat", "ask", "ollama", "model", "qwen", "llama", "history", "past chats", "new chat" },
            "Ask Prinotor (the button on every page, or the \"Ask Prinotor\" page in the sidebar) finds, tags and edits your files, makes albums and playlists, creates pictures, and answers questions about the app.\n" +
            "- It knows which page you're on and what you've selected, so \"tag these as Favourites\" works.\n" +
            "- The panel has \"New chat\", ↗ (open the full page with past chats) and close. The page lists past chats (delete one or \"Delete all chats\").\n" +
            "- It runs on this PC through Ollama (free). Easiest: tick \"Ask Prinotor, the assistant\" in Prinotor Setup, which installs Ollama and the model together and says whether this PC's graphics card and memory make it worthwhile. Otherwise: install Ollama, \"Start it\", then \"Download\" the model. Settings › AI models picks the Chat model (qwen2.5:3b fast, qwen2.5:7b smarter) and the Pictures model, and downloads them.\n" +
            "- It's fast with an NVIDIA graphics card (a second or two per answer); on the processor alone answers take 5 to 30 seconds. On a slower PC, a Claude or OpenAI key (Settings › AI models) answers quickly instead.\n" +
            "- It understands time and places: \"photos of Sam taken recently\", \"beach photos from last summer\", \"all photos of our New York trip last year\" (places come from the photos' GPS, or a folder named after the place).\n" +
            "- \"Best\" photos: \"find some frame-worthy photos of the family\" picks sharp, good-looking shots with faces clearly in them (favorites count extra), all different.\n" +
            "- Documents: \"find the documents of my graduation\" also looks for diploma, degree, transcript and other words such papers contain.\n" +
            "- \"How much space do my photos and videos take?\" gives counts and sizes for every library.\n" +
            "- Movies by genre, actor, director or year (\"find me some horror movies\", \"films with Tom Hanks\"), once movie details are looked up; songs by artist, album or genre.\n" +
            "- Examples: \"show me beach photos\", \"make an album called Golden hour from sunset photos\", \"which movies haven't I finished?\", \"find my home insurance policy\", \"remove the background of this\", \"draw a beagle in a raincoat\".\n" +
            "- It also knows this PC's Prinotor and answers straight away (even without an AI model): \"is my backup up to date?\", \"how much space is left?\", \"what's offline?\", \"is anything running?\", \"my TV doesn't show up\", \"my phone can't connect\", \"AI tags aren't showing\", \"my photos disappeared\", \"why can't the kids see the Wedding folder?\", \"what should I do next?\", \"is face recognition free?\", \"can I get a refund?\", \"what's new?\"."),

        EditionTopic(),
    };

    /// <summary>The section for the page the user is on, or null when there is none.</summary>
    /// <param name="section">The page or panel the user is on, e.g. <c>Photos</c> or <c>Music</c>.</param>
    public static Topic ForSection(string section)
    {
        // Translates page names that differ from a section title into that title. A Playlists page
        // shares the music section, a user-made library shares the own-libraries section, and Tags
        // maps to "Tags and AI". Any other name falls through to Find unchanged, so it must equal
        // a section title apart from letter case. For example, "Backup" finds the Backup section,
        // while "Photos" finds nothing because that section is titled "Photos & videos", and the
        // method then returns null.
        return section switch
        {
            "Playlists" or "Music" => Find("Music and playlists"),   // a Playlists page lives in Music's tab bar
            "a library you made" => Find("Your own libraries"),
            "Tags" => Find("Tags and AI"),
            "Ask Prinotor" => Find("Ask Prinotor"),
            _ => Find(section),
        };
    }

    /// <summary>
    /// Compares titles with OrdinalIgnoreCase, so "music and playlists" and "Music and Playlists"
    /// both match. It scans Topics in array order and returns the first equal title. FirstOrDefault
    /// yields null when no title matches, and callers such as For check for that.
    /// </summary>
    private static Topic Find(string section)
        => Topics.FirstOrDefault(t => t.Section.Equals(section, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>The sections that best match a question, best first (at most
    /// <paramref name="count"/>; none when nothing matches).</summary>
    public static IReadOnlyList<Topic> Search(string question, int count = 2)
    {
        // Padded with spaces so keywords match whole words and phrases.
        string q = " " + Regex.Replace(question.ToLowerInvariant(), @"[^\p{L}\p{N}&.+ ]", " ") + " ";

        return Topics
            .Select(t => (Topic: t, Score: t.Keywords.Sum(k =>
                q.Contains(" " + k + " ") || q.Contains(" " + k + "s ") ? (k.Contains(' ') ? 3 : 2) : 0)
                + (q.Contains(" " + t.Section.ToLowerInvariant() + " ") ? 3 : 0)))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .Take(count)
            .Select(x => x.Topic)
            .ToList();
    }

    /// <summary>Does the user want to do something in Prinotor («how do I», «where do I find…»)?</summary>
    public static bool IsHowTo(string question)
        => HowTo().IsMatch(" " + question.ToLowerInvariant() + " ");

    [GeneratedRegex(@"\b(how (do|can|could|should|would) (i|we|you)|how to|how does|is there a way|is it possible|can prinotor|what does|what do the|what is the [\w\s]{0,30}(page|button|tab|section|for)\b|what('s| is) (a |an |the )?(tools?|backups?|vault|organi[sz]e|duplicates|libraries|people|tags?) (page|section|for)\b|where (is|are|can i find|do i find) the [\w\s]{0,30}(page|button|tab|section|setting|settings|option|menu)\b|where do i (find|change|set|turn|switch)|explain|tutorial|help me (with|use|understand)|teach me|what can (i|you|prinotor) do|which button|what happens (if|when)|will (shrinking|it|this|backup|deleting) )")]
    private static partial Regex HowTo();

    /// <summary>The help text for a question asked on a page: the page's own section,
    /// the best matching sections (at most three in all), then the list of sections.</summary>
    public static string For(string question, string section)
    {
        // Sections are collected in priority order: the page's own section, then question matches,
        // then the general section as filler. This list decides both which texts appear and the
        // order they are printed in.
        var topics = new List<Topic>();
        // This is null when the page name maps to no section. The reply then rests on the question
        // matches, plus the general section if too few are found.
        Topic page = ForSection(section);
        // Adding the page section first guarantees it survives the Take(3) below, even when the
        // question's matches score higher than the page itself.
        if (page != null)
            topics.Add(page);

        foreach (Topic found in Search(question, 2))
        {
            // Topic is a record, so Contains uses value equality over Section, the Keywords array
            // reference and Text. Search returns the same instances stored in Topics, so a match
            // equal to the page section counts as already present and is not printed twice.
            if (!topics.Contains(found))
                topics.Add(found);
        }
        // Filler rule: when fewer than two sections are gathered, the first entry of Topics (the
        // app-wide general section) is appended. That happens when there is no page section and at
        // most one match, or a page section and no new match. A question matching nothing on an
        // unknown page therefore still gets the general section.
        if (topics.Count < 2)
            topics.Add(Topics[0]);

        // The help block is markdown: one level-two heading per section, followed by the list of
        // titles.
        var sb = new StringBuilder();
        // Each section becomes a "## Title" line, then its text with the surrounding whitespace
        // trimmed, then an empty line as a separator. Take(3) caps the output at three sections.
        foreach (Topic topic in topics.Take(3))
            sb.Append("## ").AppendLine(topic.Section).AppendLine(topic.Text.Trim()).AppendLine();

        // Lists every title except the first (the general section) in Topics order,
        // comma-separated and ending with a full stop. EditionTopic's "Free and Premium" is the
        // last array element, so it closes the list. A section added to Topics appears here
        // without any other change.
        sb.Append("Sections in the sidebar: ")
          .Append(string.Join(", ", Topics.Skip(1).Select(t => t.Section)))
          .Append('.');
        // The block ends with the titles sentence and no trailing newline, since the last step
        // uses Append rather than AppendLine.
        return sb.ToString();
    }

    /// <summary>The fact sheet for a question about editions, trimmed to what the user
    /// asked about (a question about one Free feature gets Free's sheet, not all of it),
    /// or null when it isn't about editions at all.</summary>
    /// <param name="question">What the user asked, as typed, in plain words.</param>
    /// <param name="isPremium">Whether this PC has Premium, so the reader is spoken to as an owner
    /// («you have Premium») or shown the way to it.</param>
    public static string? EditionAnswer(string question, bool isPremium)
    {
        // Normalises the question before any pattern runs. Lowercasing with the invariant culture
        // matches the all-lowercase patterns. The typographic apostrophe ’ becomes ' so that forms
        // like "what’s" meet patterns written with '. The space on each side lets \b anchors and
        // space-delimited words match at the very start and end.
        string q = " " + question.ToLowerInvariant().Replace('’', '\'') + " ";
        if (!AboutEditions().IsMatch(q))
            return null;

        // The ownership sentence is chosen once and appended to the Ask Prinotor and
        // Premium-feature replies. Free-feature replies use their own shorter pointer instead. For
        // a Free user it ends by pointing to WhereToGetPremium.
        string where = isPremium
            ? "You have **Prinotor Premium**, so it's all yours."
            : $"You're on **Prinotor Free**. Premium is one payment, yours for life: {WhereToGetPremium}.";

        // Asking about Ask Prinotor itself: Free has its help with the app; using it on
        // your files is Premium.
        if (Regex.IsMatch(q, @"ask prinotor|assistant|\bchat(bot)?\b"))
        {
            // This check comes before the feature loop, so a question about the assistant gets the
            // split answer: app help is Free and working on files is Premium. Because of the \b
            // anchors, "chatgpt" does not count as "chat", so "is chatgpt premium" skips this
            // branch and reaches the Cloud AI entry of PremiumWords. The pitch comes from
            // Edition.Pitch for the AskPrinotor feature.
            return "**Ask Prinotor** helps with the app in **Prinotor Free**: ask how to do anything. Finding, tagging and editing your files through the chat is **Premium**: "
                + $"{Edition.Pitch(Feature.AskPrinotor)}\n\n{where}";
        }

        // The first Premium feature named decides the answer; where Free has something
        // close to it, the answer says so.
        foreach ((Feature feature, string words) in PremiumWords)
        {
            // Entries are tried in PremiumWords order and the first pattern found anywhere in q
            // decides the whole answer. For example, "is face recognition premium" fails the
            // earlier entries and hits People through \bfaces?\b. Patterns are case-sensitive and
            // written in lowercase, matching the lowercased q. Static Regex.IsMatch caches
            // compiled patterns, so repeated calls do not rebuild them.
            if (Regex.IsMatch(q, words))
            {
                // Only four features have a close Free counterpart worth naming: backups, exact
                // copies, the non-AI editor tools and Wi-Fi uploads. Each note starts with a space
                // so it reads straight on from the pitch sentence. Every other feature gets an
                // empty string and adds nothing.
                string free = feature switch
                {
                    Feature.MoreBackups => " Prinotor Free has 1 backup, to as many drives as you like.",
                    Feature.SimilarPhotos => " Finding exact copies is free.",
                    Feature.AiEditing => " The photo editor's looks, text and frames are free.",
                    Feature.PhoneImport => " Sending photos from the phone over Home Wi-Fi is free (1 phone).",
                    _ => "",
                };
                // Reply shape: the feature name in bold from Edition.Name, the Premium statement,
                // Edition.Pitch, the optional Free note, then a blank line and the ownership
                // sentence. For People this is the name, the pitch and then the ownership
                // sentence, since People has no Free note.
                return $"**{Edition.Name(feature)}** is part of **Prinotor Premium**: {Edition.Pitch(feature)}{free}\n\n{where}";
            }
        }

        foreach ((string words, int i) in FreeWords)
        {
            // Same case-sensitive match against the normalised q; the first matching FreeWords
            // entry wins, in array order.
            if (Regex.IsMatch(q, words))
            {
                // FreeFeatures is a property that builds a new array on every read, so indexing it
                // here costs one small allocation and nothing is shared between calls. The index
                // comes from FreeWords and must point at the matching entry.
                var (name, pitch) = FreeFeatures[i];
                // Premium owners get a short note that they also have Premium. Free users get no
                // extra line here, because the feature is already theirs.
                string pointer = isPremium ? "\n\nYou have **Prinotor Premium** too." : "";
                // An empty pitch leaves out the colon. Example: "is search free" matches no
                // Premium pattern and reaches index 1, giving "**Search by name and tags** is in
                // **Prinotor Free**." with nothing after the title. An entry with a pitch reads
                // "**Home Wi-Fi** is in **Prinotor Free**: 1 phone or tablet uploads and browses
                // (Premium: up to 10)." followed by the full stop.
                return $"**{name}** is in **Prinotor Free**{(pitch.Length > 0 ? ": " + pitch : "")}.{pointer}";
            }
        }

        // Fallback for edition questions that name no particular feature. "How much is premium?"
        // passes the gate but matches no feature list, so it receives the whole Free-and-Premium
        // summary.
        return Overview(isPremium);
    }

    /// <summary>The whole picture: everything Free covers and what Premium adds,
    /// in plain words, for when the question isn't about one thing in particular.</summary>
    public static string Overview(bool isPremium)
    {
        // Builds the markdown summary in three blocks: the Free list, the Premium list and a
        // closing ownership line. EditionTopic reuses it with isPremium false when the type is
        // initialised.
        var sb = new StringBuilder();
        // The heading line for the Free block, in bold markdown.
        sb.AppendLine("**Prinotor Free** is a complete media library:");
        // One bullet per FreeFeatures entry, in array order. An empty pitch gives a bullet with
        // the name only, as with "Search by name and tags".
        foreach ((string name, string pitch) in FreeFeatures)
            sb.AppendLine($"- {name}{(pitch.Length > 0 ? ": " + pitch : "")}");

        // The empty line ends the Free list so markdown starts a new paragraph for the Premium
        // heading.
        sb.AppendLine()
          .AppendLine("**Prinotor Premium** adds, for one payment (yours for life, every 1.x update):");
        // Enum.GetValues returns every value of Feature, ordered by underlying value. A newly
        // added Feature appears here automatically, as long as Edition can name and pitch it.
        foreach (Feature f in System.Enum.GetValues<Feature>())
            sb.AppendLine($"- {Edition.Name(f)}: {Edition.Pitch(f)}");
        // This bullet is not backed by a Feature value. It repeats the device limit stated in the
        // Home Wi-Fi entry of FreeFeatures, so the two must change together.
        sb.AppendLine("- Up to 10 phones and tablets on Home Wi-Fi");

        // EditionTopic removes the Free ending by an exact string Replace of "You're on **Prinotor
        // Free**. To get Premium: …". Any wording change here must be made there too, or the help
        // section keeps the personal ending. The Premium sentence is never removed, because the
        // help section always calls this with false.
        sb.AppendLine()
          .Append(isPremium
              ? "You have **Prinotor Premium**: all of it is yours."
              : $"You're on **Prinotor Free**. To get Premium: {WhereToGetPremium}.");
        // The result has no trailing newline after the ownership sentence, since it is added with
        // Append. Callers append their own separators.
        return sb.ToString();
    }

    /// <summary>The help section about Free and Premium: the overview, plus how a key unlocks Premium.</summary>
    private static Topic EditionTopic()
        => new("Free and Premium",
            new[] { "free", "premium", "paid", "pay", "price", "cost", "buy", "licence", "license", "key", "upgrade", "unlock", "locked", "lock", "subscription", "edition", "trial" },
            Overview(false).Replace($"You're on **Prinotor Free**. To get Premium: {WhereToGetPremium}.", "") +
            "\n- A locked feature shows a card with \"See Premium\". Premium is unlocked with a licence key: " + WhereToGetPremium + ", paste the key. The key works offline, on up to 2 PCs in the home.\n" +
            "- Nothing you made is ever hidden or lost in Free: only the Premium feature itself waits.");

    /// <summary>What Prinotor offers free, one sentence each (so they can be listed,
    /// counted and named one at a time). <see cref="FreeWords"/> points into it by index.</summary>
    public static (string Name, string Pitch)[] FreeFeatures => new (string, string)[]
    {
        ("Photos & videos, Movies, Music and Documents", "the four libraries, with the viewer, player and slideshows"),
        ("Search by name and tags", ""),
        ("Albums, playlists and your own tags", ""),
        ("Getting started and Find my media", "Prinotor finds your photos, music and movies on this PC"),
        ("Home Wi-Fi", "1 phone or tablet uploads and browses (Premium: up to 10)"),
        ("Recently deleted", "bring back what you deleted, for 6 months"),
        ("Backup with a restore check", "1 backup, to as many drives as you like (Premium: more backups)"),
        ("Exact duplicates", "find copies that waste space"),
        ("Photo editor", "looks, text and frames (Premium adds AI editing)"),
        ("Ask Prinotor for help with the app", "how to do anything in Prinotor (Premium: finding, tagging and editing your files)"),
    };

    /// <summary>A fixed answer for a common question: what's new in this version, or one of
    /// <see cref="FactAnswers"/>; null when none fits.</summary>
    public static string? FactAnswer(string question, string version)
    {
        // Uses the same normalisation as EditionAnswer: invariant lowercase, ’ turned into ', and
        // a space on each side, so the lowercase patterns and their apostrophe forms match.
        string q = " " + question.ToLowerInvariant().Replace('’', '\'') + " ";
        // The what's-new check runs before the FactAnswers patterns. A question that both asks
        // what's new and mentions, say, a refund gets the release list.
        if (WhatsNew().IsMatch(q))
        {
            // The heading uses the version argument supplied by the caller, not the Version
            // property. The caller decides whether the text carries the build suffix produced by
            // ReadVersion.
            var sb = new StringBuilder("**What's in Prinotor " + version + ":**\n");
            // Only the first ReleaseNotes block is listed, which is the newest by the stated
            // ordering; older blocks never appear here. Each item becomes one "- " bullet line.
            // The array must hold at least one block for this index to exist.
            foreach (string item in ReleaseNotes[0].Items)
                sb.AppendLine($"- {item}");
            // TrimEnd drops the newline left by the last AppendLine, so the reply ends on the
            // final item.
            return sb.ToString().TrimEnd();
        }

        foreach ((string pattern, string answer) in FactAnswers)
        {
            // These patterns are case-sensitive and written in lowercase to match the normalised
            // q. Static Regex.IsMatch keeps compiled patterns in its cache, so looping over the
            // table on every question does not rebuild them.
            if (Regex.IsMatch(q, pattern))
                return answer;
        }
        // Null means neither what's new nor any fixed question applies, and the caller has to
        // answer another way.
        return null;
    }

    /// <summary>Does the question ask what's new?</summary>
    [GeneratedRegex(@"what'?s new|what is new|what (has )?changed|what changes|release notes|changelog|change log|latest (update|version)|new (in|with) (this|the) (update|version)|new features")]
    private static partial Regex WhatsNew();
}
