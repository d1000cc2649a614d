/*
 * Lists a profile's saved-for-later media and, behind a switch kept in UI preferences, videos with
 * playback progress that aren't saved. OnInitialized subscribes to three service events, reads the
 * switch and calls Load to build both lists, and changes to saved items, progress or roots rebuild
 * them. Play, shuffle and download all take their files from Playable. Dispose removes the
 * subscriptions.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;

namespace Prinotor.Premium.WatchLater;

/// <summary>
/// Everything saved for later, from all libraries.
///
/// It can also show what's <b>partway through</b>, behind a switch that is remembered
/// between visits.
/// </summary>
public partial class WatchLaterView : RootAwarePage
{
    /// <summary>
    /// Preference key for the partway switch; OnInitialized reads it with false as the default.
    /// </summary>
    private const string PartwayPref = "watchlater.partway";

    [Inject] private UiPrefs Prefs { get; set; } = null!;
    [Inject] private ProfileSession Who { get; set; } = null!;
    [Inject] private InfoPanelState Info { get; set; } = null!;
    [Inject] private ProgressService Progress { get; set; } = null!;
    [Inject] private PlayerState Player { get; set; } = null!;
    [Inject] private WatchLaterService Later { get; set; } = null!;
    [Inject] private Downloader Dl { get; set; } = null!;

    private IReadOnlyList<(MediaFile File, DateTime SavedUtc)> _items = [];
    private Dictionary<long, PlaybackProgress> _progress = new();
    private IReadOnlyList<(MediaFile File, PlaybackProgress Progress)> _partway = [];
    private bool _showPartway;
    private int _partwayAll;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        Later.Changed += OnChanged;
        Player.Changed += OnPlayer;
        Progress.Changed += OnProgress;
        _showPartway = Prefs.Load(PartwayPref, false);
        Load();
    }

    private void Load()
    {
        _items = Later.Items();
        _progress = Progress.All();

        // Save wins over partway through, so anything already here is left out rather than
        // listed twice.
        var saved = _items.Select(i => i.File.Id).ToHashSet();
        // Example: progress for ids 1, 2 and 3 with id 2 saved leaves ids 1 and 3 to look up.
        var ids = _progress.Keys.Where(id => !saved.Contains(id)).ToList();

        // A file stays only if it is a video that still has a progress entry; the most recently
        // updated comes first.
        _partway = Db.Catalog.GetMediaByIds(ids)
            .Where(f => f.Kind == MediaKind.Video && _progress.ContainsKey(f.Id))
            .Select(f => (f, _progress[f.Id]))
            .OrderByDescending(x => x.Item2.UpdatedUtc)
            .ToList();
        _partwayAll = _partway.Count;
    }

    private void TogglePartway()
    {
        _showPartway = !_showPartway;
        Prefs.Save(PartwayPref, _showPartway);
    }

    /// <summary>
    /// Events may fire outside the renderer's context, so InvokeAsync marshals the reload and
    /// re-render; player changes only re-render because neither list depends on player state.
    /// </summary>
    private void OnProgress(long _) => InvokeAsync(() => { Load(); StateHasChanged(); });
    private void OnChanged() => InvokeAsync(() => { Load(); StateHasChanged(); });
    private void OnPlayer() => InvokeAsync(StateHasChanged);
    protected override Task OnRootsChangedAsync() { Load(); return Task.CompletedTask; }

    /// <summary>What plays from this page: what's saved, plus, when partway shows, what's
    /// partway through, in the order the two lists show them, leaving out whatever isn't
    /// online.</summary>
    private List<MediaFile> Playable()
    {
        IEnumerable<MediaFile> saved = _items.Select(i => i.File);
        IEnumerable<MediaFile> partway = _showPartway ? _partway.Select(p => p.File) : [];
        return saved.Concat(partway).Where(f => Roots.AvailabilityOf(f) == Availability.Online).ToList();
    }

    private async Task DownloadAll()
    {
        // Profiles that can't change anything get no download.
        if (!Who.CanChange) return;
        await Dl.QuietAsync(Playable(), "Watch later");
    }

    private void PlayAll() => Player.Play(Playable());
    /// <summary>
    /// Shuffles by sorting on a fresh random key per file.
    /// </summary>
    private void Shuffle() => Player.Play(Playable().OrderBy(_ => Random.Shared.Next()).ToList());

    private void PlayFrom(MediaFile f)
    {
        var list = Playable();
        // If f isn't playable, for instance offline or hidden with partway off, FindIndex gives -1
        // and Max makes it 0, so play starts at the top.
        Player.Play(list, Math.Max(0, list.FindIndex(x => x.Id == f.Id)));
    }

    public override void Dispose()
    {
        // Unsubscribing stops these services calling back into a disposed component.
        base.Dispose();
        Later.Changed -= OnChanged;
        Player.Changed -= OnPlayer;
        Progress.Changed -= OnProgress;
    }
}
