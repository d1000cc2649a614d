using Prinotor.Core.Model;
using Microsoft.AspNetCore.Components;

namespace Prinotor.Premium.Watch;

public partial class ImportNewDialog: IDisposable
{
    private string? _id;
    private List<WaitingFile> _files = [];
    private readonly HashSet<string> _picked = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Kinds, long> _dest = [];
    private string _sub = "";
    private bool _move;
    private string? _error;
    private int _stamp;

    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>The folder the user asked about. Null means "show me what's new".</summary>
    [Parameter]
    public string? WatchId { get; set; }

    /// <summary>Folders that have something to show, in the order they appear under Watch.</summary>
    private List<WatchedFolder> WithFiles =>
        [.. Watch.Watches.Where(w => Watch.WaitingIn(w.Id).Count > 0)];

    private WatchedFolder? Current => Watch.Watches.FirstOrDefault(w => w.Id == _id);

    protected override void OnInitialized()
    {
        Watch.Changed += OnChanged;
        // Open the requested folder only if it has files waiting. Otherwise open the first folder
        // that does, and fall back to WatchId (possibly null) when none has any.
        Open(WatchId is { } id && Watch.WaitingIn(id).Count > 0 ? id : WithFiles.FirstOrDefault()?.Id ?? WatchId);
    }

    /// <summary>
    /// A new batch of files arrived while the dialog is open (the user dropped a few more into
    /// the watched folder). Offer those too, without dropping what the user has already ticked.
    /// </summary>
    private void OnChanged() => InvokeAsync(() =>
    {
        if (_id is null)
        {
            return;
        }

        var current = Watch.WaitingIn(_id).ToList();
        // Newcomers are matched by Path against the list being replaced. _picked is not cleared,
        // so earlier ticks and unticks survive the refresh.
        foreach (var f in current.Where(f => _files.All(x => x.Path != f.Path)))
        {
            _picked.Add(f.Path);       // the newcomers are there because they're new: offer them up front
        }

        _files = current;
        _stamp++;
        StateHasChanged();
    });

    private void Open(string? id)
    {
        _id = id;
        _files = id is null ? [] : Watch.WaitingIn(id).ToList();
        _picked.Clear();
        _error = null;
        _stamp++;
        // With no matching folder, the previous subfolder and move settings are kept.
        if (Current is { } w)
        {
            _sub = w.Subfolder;
            _move = w.MoveOriginals;
        }
        // Pre-pick the newest library of each kind that has something waiting.
        _dest.Clear();
        foreach (var k in Enum.GetValues<Kinds>())
        {
            if (Destinations(k).FirstOrDefault() is { } r)
            {
                _dest[k] = r.Id;
            }
        }
        // Only files whose group has a destination library start ticked. The rest stay unticked
        // because there is nowhere to put them.
        foreach (var f in _files.Where(f => _dest.ContainsKey(Group(f.Kind))))
        {
            _picked.Add(f.Path);                                // new files start checked
        }
    }

    // ---- Grouping: one library per KIND, not per thing -------------------

    /// <summary>The kinds that matter to the user. We don't ask about type or resolution or codec.</summary>
    private enum Kinds { Photos = 0, Music = 1, Documents = 2 }

    private static Kinds Group(MediaKind k) => k switch
    {
        MediaKind.Audio => Kinds.Music,
        MediaKind.Document => Kinds.Documents,
        _ => Kinds.Photos,                       // Image and Video both go in the photo library
    };

    private static string GroupName(Kinds k) => k switch
    {
        Kinds.Music => "Music",
        Kinds.Documents => "Documents",
        _ => "Photos & videos",
    };

    private static string KindIcon(MediaKind k) => k switch { MediaKind.Audio => "music", MediaKind.Document => "file",
                                                               MediaKind.Video => "film",  _ => "image" };

    /// <summary>Libraries that group this kind lives in, the most relevant first.</summary>
    private List<Prinotor.Core.Model.LibraryRoot> Destinations(Kinds k)
    {
        var (best, kind) = k switch
        {
            Kinds.Music => (LibraryKind.Music, MediaKind.Audio),
            Kinds.Documents => (LibraryKind.Documents, MediaKind.Document),
            _ => (LibraryKind.PersonalMedia, MediaKind.Photo),
        };
        // Reserved libraries are excluded, and so are offline ones or those that don't accept the
        // kind. Libraries of the preferred kind come first, then the rest by label.
        return [.. Roots.Roots.Values
            .Where(r => r.Kind is not LibraryKind.Reserved
                        && MediaTypes.LibraryAccepts(r.Kind, kind) && Roots.IsOnline(r.Id))
            .OrderBy(r => r.Kind == best ? 0 : 1).ThenBy(r => r.Label, StringComparer.CurrentCultureIgnoreCase)];
    }

    private void Pick(WaitingFile f, bool on) { if (on) _picked.Add(f.Path); else _picked.Remove(f.Path); }

    private void PickAll(IEnumerable<WaitingFile> files, bool on)
    {
        foreach (var f in files)
        {
            Pick(f, on);
        }
    }

    /// <summary>
    /// Ticked files are dropped here if their group has no destination, or if that library no
    /// longer resolves through Roots.Get.
    /// </summary>
    private List<ImportPick> Picks() =>
        [.. _files.Where(f => _picked.Contains(f.Path))
            .Where(f => _dest.TryGetValue(Group(f.Kind), out var id) && Roots.Get(id) is not null)
            .Select(f => new ImportPick(f, Roots.Get(_dest[Group(f.Kind)])!))];

    private async Task ImportAsync(WatchedFolder w)
    {
        _error = null;
        // False means another job holds the importer. The dialog stays open with the error so the
        // user can retry.
        if (!Watch.Import(w, Picks(), _sub, _move))
        {
            _error = "Another job is running. Try again when it's done.";
            return;
        }
        await OnClose.InvokeAsync();                         // the bar shows it from here
    }

    /// <summary>
    /// Forget these without importing them. Nothing is moved, copied or deleted: whatever isn't
    /// there next time the folder changes will show up again, because it's a different file now.
    /// </summary>
    private async Task IgnoreAsync(WatchedFolder w)
    {
        // Everything up to the newest arrival shown counts as handled. DefaultIfEmpty falls back
        // to the folder's SinceUtc so Max never runs on an empty list.
        Watch.MarkHandled(w.Id, _files.Select(f => f.ArrivedUtc).DefaultIfEmpty(w.SinceUtc).Max());
        if (WithFiles.FirstOrDefault() is { } next)
        {
            Open(next.Id);
        }
        else
        {
            await OnClose.InvokeAsync();
        }
    }

    private static string Ago(DateTime utc)
    {
        var d = DateTime.UtcNow - utc;
        // Values are truncated, so 90 minutes reads "1 h ago". Past a day it shows the local date.
        return d < TimeSpan.FromMinutes(1) ? "just now"
             : d < TimeSpan.FromHours(1) ? $"{(int)d.TotalMinutes} min ago"
             : d < TimeSpan.FromDays(1) ? $"{(int)d.TotalHours} h ago"
             : utc.ToLocalTime().ToString("d MMM");
    }

    /// <summary>
    /// Unsubscribe so the watch service stops calling back into a disposed dialog.
    /// </summary>
    public void Dispose() => Watch.Changed -= OnChanged;
}
