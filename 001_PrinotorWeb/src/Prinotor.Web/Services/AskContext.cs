using Prinotor.Core.Model;

namespace Prinotor.Web.Services;

/// <summary>Where the user is when they ask Prinotor: the page (its help section), what it shows,
/// what is selected, and whether the Ask Prinotor panel is open. One per circuit.</summary>
public sealed class AskContext
{
    public event Action? Changed;

    /// <summary>The page, by its help section's name (e.g. "Photos & videos", "Ask Prinotor").</summary>
    public string Section { get; private set; } = "Photos & videos";

    /// <summary>What the page is narrowed to (a folder, a search), or null.</summary>
    public string? Detail { get; private set; }

    /// <summary>The files the page shows, when it shares them.</summary>
    public Func<IReadOnlyList<MediaFile>>? Shown { get; private set; }

    /// <summary>The files selected on the page, when it shares them.</summary>
    public Func<IReadOnlyList<MediaFile>>? Selected { get; private set; }

    public bool IsOpen { get; private set; }

    /// <summary>The page and what it is narrowed to, in a few words.</summary>
    public string Label => Detail is null ? Section : Section + ": " + Detail;

    public void Open() { IsOpen = true; Changed?.Invoke(); }
    public void Close() { IsOpen = false; Changed?.Invoke(); }

    /// <summary>A page says what it is showing.</summary>
    public void Set(string section, string? detail, Func<IReadOnlyList<MediaFile>>? shown, Func<IReadOnlyList<MediaFile>>? selected)
    {
        Section = section;
        Detail = detail;
        Shown = shown;
        Selected = selected;
        Changed?.Invoke();
    }

    /// <summary>The section for an address (relative to the app, e.g. "music/playlists"). Moving to another
    /// section forgets what the last page shared; the same one keeps it, as its page may have set it already.</summary>
    public void FromAddress(string relative)
    {
        var path = relative.Split('?', '#')[0].Trim('/').ToLowerInvariant();
        var section = path switch
        {
            "music/playlists" or "playlists" => "Playlists",
            "settings/deleted" or "recently-deleted" => "Recently deleted",
            "settings/profiles" or "profiles" => "Profiles (Owner, Family and Kids)",
            "settings/home-wifi" or "home-wifi" => "Home Wi-Fi (phones)",
            "settings/libraries" or "libraries" => "Libraries",
            "settings/move" => "Move to a new PC",
            _ => path.Split('/')[0] switch
            {
                "" => "Photos & videos",
                "movies" => "Movies",
                "music" => "Music",
                "documents" => "Documents",
                "library" => "a library you made",
                "history" => "History",
                "people" => "People",
                "tags" => "Tags",
                "organize" => "Organize",
                "tools" => "Tools",
                "duplicates" => "Duplicates",
                "downloads" => "Downloads",
                "import-phone" => "Phone import",
                "welcome" => "Getting started",
                "backup" => "Backup",
                "hidden" => "Hidden",
                "private" => "Private vault",
                "prinotor" or "chester" or "assistant" => "Ask Prinotor",
                _ => "Prinotor in general",
            },
        };
        if (section == Section) return;
        Set(section, null, null, null);
    }
}
