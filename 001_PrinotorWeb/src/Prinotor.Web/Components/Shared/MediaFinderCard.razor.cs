using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Core.Scanning;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// "Find my media": Prinotor looks through the places people keep their stuff for
/// folders that are clearly photos, music, videos, films or documents, and lets
/// them tick the ones to add. Adds nothing without them asking.
/// </summary>
public partial class MediaFinderCard : ComponentBase, IDisposable
{
    [Parameter] public EventCallback<IReadOnlyList<LibraryRoot>> OnAdded { get; set; }

    /// <summary>
    /// Start looking the first time this card is shown.
    /// </summary>
    [Parameter] public bool AutoStart { get; set; }

    /// <summary>The current libraries, to check a new folder against.</summary>
    [Parameter, EditorRequired] public Func<List<LibraryRoot>> Guarded { get; set; } = null!;

    [Inject] private AppDataPaths Paths { get; set; } = null!;
    [Inject] private CatalogDbAccessor Db { get; set; } = null!;
    [Inject] private RootRegistry Roots { get; set; } = null!;
    [Inject] private JobService Jobs { get; set; } = null!;
    [Inject] private MediaFinderService Finder { get; set; } = null!;

    // The titles of the jobs whose bar this card shows.
    private static readonly string[] FinderJobs = ["Finding your media"];

    // The places to look that are ticked.
    private readonly HashSet<string> _places = new(StringComparer.OrdinalIgnoreCase);
    // A folder somebody pointed us at with "Another place".
    private readonly List<FindPlace> _extra = [];

    // The found folders that are ticked, and any kind somebody changed.
    private readonly HashSet<string> _picked = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FoundKind> _kinds = new(StringComparer.OrdinalIgnoreCase);
    private bool _picking;

    // The scan result the ticks were last set from.
    private IReadOnlyList<FoundFolder>? _seen;

    private string? _message;
    private bool _bad;
    private bool _autoStarted;

    // Every place to look: what the scanner knows, then whatever somebody pointed us at.
    private IEnumerable<FindPlace> AllPlaces => Finder.Places().Concat(_extra);

    // Another place: a folder picked by hand joins the places to look, ticked.
    private void OnPickedPlace(string path)
    {
        _picking = false;
        // The picker is closed even when the path is empty or does not exist.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;
        // Picking a known place again, in any letter case, only ticks it.
        if (!AllPlaces.Any(p => string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase)))
            _extra.Add(new FindPlace(path, Name(path), ""));
        _places.Add(path);
    }

    // A stamp for the sample pictures: they come from an endpoint, not an asset, so
    // the browser's cache has to see a real change to ask it again.
    private int Stamp => RuntimeHelpers.GetHashCode(Finder.Found ?? Array.Empty<FoundFolder>());

    protected override void OnInitialized()
    {
        // The known places the scan looks at, ticked.
        foreach (var p in Finder.Places()) _places.Add(p.Path);

        Finder.Changed += OnFound;
        Jobs.Changed += OnJob;
        TakeDefaults();
    }

    // The scan can finish while this card is open: take its ticks and redraw.
    private void OnFound() => _ = InvokeAsync(() => { TakeDefaults(); StateHasChanged(); });

    // The bar belongs to the job, not to the button: redraw whenever a job changes.
    private void OnJob() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Pre-tick what the scan thinks is safe, once, for what it just found: a new
    /// scan's result, or one that brought folders not seen before. Otherwise the
    /// ticks stay as they are.
    /// </summary>
    private void TakeDefaults()
    {
        // The same result object means nothing new has come in, so the ticks someone set are left
        // alone.
        if (ReferenceEquals(_seen, Finder.Found)) return;

        // New folders count as found on the first look, when the count grows, or when any path was
        // not in the last result.
        var added = _seen is null || Finder.Found is null
            || Finder.Found.Count > _seen.Count
            || Finder.Found.Any(f => !_seen.Any(s => s.Path == f.Path));

        // Recorded before the early return, so a result with nothing new is not looked at again.
        _seen = Finder.Found;
        if (!added || Finder.Found is null) return;
        // A fresh set of defaults replaces earlier ticks and kind choices.
        _picked.Clear();
        _kinds.Clear();
        // Mixed folders are never pre-ticked; someone has to tick them by hand.
        foreach (var f in Finder.Found.Where(f => !f.Mixed)) _picked.Add(f.Path);
    }

    private void TogglePlace(string path)
    {
        if (!_places.Remove(path)) _places.Add(path);
    }

    // The places that are ticked become a scan.
    private void FindAsync()
    {
        _message = null;
        var chosen = AllPlaces.Select(p => p.Path).Where(_places.Contains).ToList();
        if (!Finder.Start(chosen))
        {
            _message = "Another job is running. Try again when it's done.";
            _bad = true;
        }
    }

    // A tick: remember it, or take it back.
    private void Pick(string path, bool on)
    {
        if (on) _picked.Add(path);
        else _picked.Remove(path);
    }

    // Somebody's call on what the scan chose instead.
    private void SetKind(string path, string? value)
    {
        // A value that does not parse leaves the earlier choice as it was.
        if (Enum.TryParse<FoundKind>(value, out var kind)) _kinds[path] = kind;
    }

    // The kind a folder goes in as: somebody's choice, else the scan's.
    private FoundKind KindOf(FoundFolder f) => _kinds.TryGetValue(f.Path, out var k) ? k : f.Kind;

    /// <summary>
    /// Blocked folders stay out even when they are ticked.
    /// </summary>
    private List<FoundFolder> Chosen => (Finder.Found ?? [])
        .Where(f => _picked.Contains(f.Path) && !f.Blocked).ToList();

    // A message from a module on the card, shown in the card's callout.
    private void Said(string message, bool bad)
    {
        _bad = bad;
        _message = message;
        _ = InvokeAsync(StateHasChanged);
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Runs at most once, on the first render, and only when there is no result yet and no
        // other job is busy.
        if (!firstRender || !AutoStart || _autoStarted || (Finder.Found is not null) || Jobs.IsBusy) return;
        _autoStarted = true;
        FindAsync();
        // FindAsync may have set a message, and a change made after rendering is not shown until
        // this call.
        StateHasChanged();
    }

    private void Clear()
    {
        Finder.Forget((Finder.Found ?? Array.Empty<FoundFolder>()).Select(f => f.Path));
        _message = null;
    }

    private async Task AddAsync()
    {
        var ok = new List<LibraryRoot>();
        var skipped = new List<string>();

        foreach (var folder in Chosen)
        {
            var rows = Guarded();
            // Folders already added in this batch count as libraries too, so the next folder in
            // the batch is checked against them as well.
            rows.AddRange(ok);

            // Private mode's objection first, then the usual rules for a library folder.
            var error = Roots.PrivateModeProblem(folder.Path)
                ?? RootPolicy.Validate(folder.Path, rows, Paths.DataFolder);
            // A refused folder keeps its reason for the message, and the rest of the batch goes
            // on.
            if (error is not null) { skipped.Add($"{Name(folder.Path)}: {error}"); continue; }

            // Any kind not listed here, photos and videos included, goes in as personal media.
            LibraryKind kind = KindOf(folder) switch
            {
                FoundKind.Movies => LibraryKind.Movies,
                FoundKind.Music => LibraryKind.Music,
                FoundKind.Documents => LibraryKind.Documents,
                FoundKind.Downloads => LibraryKind.Downloads,
                _ => LibraryKind.PersonalMedia,
            };
            ok.Add(Db.Catalog.AddRoot(kind, StoredPath(folder.Path), Name(folder.Path)));
        }

        if (ok.Count > 0)
        {
            // The registry is reloaded before the list is trimmed.
            Roots.Reload();
            // Folders just added are done: take them off the found list and the ticks.
            Finder.Forget(ok.Select(a => a.Path));
            foreach (var a in ok) _picked.Remove(a.Path);
        }

        // Any skipped folder marks the message as bad, even when others went in.
        _bad = skipped.Count > 0;
        _message = (ok.Count > 0
                ? $"Added {ok.Count} folder(s). Prinotor is reading them now; their files appear as it goes."
                : "Nothing was added.")
            + (skipped.Count > 0 ? " Not added: " + string.Join(" ", skipped) : "");

        // Callers hear about it only when at least one folder was added.
        if (ok.Count > 0) await OnAdded.InvokeAsync(ok);
    }

    private static string Name(string path)
    {
        // The trailing backslash goes first, so "C:\Photos\" gives "Photos". A drive root such as
        // "D:\" has no file name, so the whole path is used.
        var last = Path.GetFileName(path.TrimEnd('\\'));
        return string.IsNullOrEmpty(last) ? path : last;
    }

    // Trimming a drive root leaves "D:" with no backslash. Kept like that, every
    // file on the drive would read as a D:Users\... path, so the backslash goes back.
    private static string StoredPath(string path)
    {
        var full = System.IO.Path.GetFullPath(path.Trim()).TrimEnd('\\');
        // For example, "D:\" trims to "D:" and goes back to "D:\", while "D:\Music\" is stored as
        // "D:\Music".
        return full.Length == 2 && full[1] == ':' ? full + '\\' : full;
    }

    private static string Summary(FoundFolder f)
    {
        var bits = new List<string>();
        // 1234 reads as "1,234 photos" in an English culture, and exactly one reads "1 photo".
        if (f.Photos > 0) bits.Add($"{f.Photos:N0} photo{(f.Photos == 1 ? "" : "s")}");
        if (f.Videos > 0) bits.Add($"{f.Videos:N0} video{(f.Videos == 1 ? "" : "s")}");
        if (f.Movies > 0) bits.Add($"{f.Movies:N0} film{(f.Movies == 1 ? "" : "s")}");
        if (f.Songs > 0) bits.Add($"{f.Songs:N0} song{(f.Songs == 1 ? "" : "s")}");
        if (f.Documents > 0) bits.Add($"{f.Documents:N0} document{(f.Documents == 1 ? "" : "s")}");
        bits.Add(Format.Size(f.Bytes));
        if (f.Newest is { } newest) bits.Add($"newest {newest.ToLocalTime():MMM yyyy}");
        return string.Join(" · ", bits);
    }

    private static (string Label, string Icon, string Color) Looks(FoundKind k) => k switch
    {
        FoundKind.Movies => ("Movies", "film", "#f97316"),
        FoundKind.Music => ("Music", "music", "#10b981"),
        FoundKind.Documents => ("Documents", "file", "#3b82f6"),
        FoundKind.Downloads => ("Downloads", "download", "#14b8a6"),
        _ => ("Photos & videos", "image", "#ec4899"),
    };

    public void Dispose()
    {
        // Both handlers come off here, so a closed card is not redrawn by the finder or by the
        // jobs.
        Finder.Changed -= OnFound;
        Jobs.Changed -= OnJob;
    }
}
