using System.Linq;
using Prinotor.Core.Catalog;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Prinotor.Premium.History;

/// <summary>
/// What has been played, newest first, grouped by day: every film and song
/// that played long enough to count, and for how long.
///
/// Whose: the signed-in profile's own, until the owner asks to see them all.
/// With no profiles there is nothing to switch, and it's simply yours.
/// </summary>
public partial class HistoryView : RootAwarePage
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ProfileService Profiles { get; set; } = null!;
    [Inject] private ProfileSession Who { get; set; } = null!;
    [Inject] private InfoPanelState Info { get; set; } = null!;
    [Inject] private PlayerState Player { get; set; } = null!;
    [Inject] private HistoryService History { get; set; } = null!;

    private bool _everyone;
    private IReadOnlyList<PlayRecord> _items = [];

    protected override void OnInitialized()
    {
        base.OnInitialized();
        History.Changed += OnChanged;
        Player.Changed += OnPlayer;
        Load();
    }

    private void Load() => _items = History.List(_everyone);

    private void SetEveryone(bool on) { _everyone = on; Load(); }

    /// <summary>
    /// History can raise Changed from outside the renderer's context, so the reload and re-render
    /// are marshalled back through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(() => { Load(); StateHasChanged(); });
    private void OnPlayer() => InvokeAsync(StateHasChanged);
    protected override Task OnRootsChangedAsync() { Load(); return Task.CompletedTask; }

    private void Play(PlayRecord h) => Player.Play(h.Media);

    private async Task ClearAsync()
    {
        var what = _everyone ? "everyone's history" : "your history";

        if (!await JS.InvokeAsync<bool>("confirm",
                $"Clear {what}?\n\nOnly the list goes; nothing else changes."))
            return;

        History.Clear(_everyone);
    }

    /// <summary>Who a record was played by: the owner is profile 0, and a
    /// profile someone no longer has is called that.</summary>
    private string NameOf(long profileId)
        => profileId == 0 ? Profiles.OwnerName
            : Profiles.Profiles.FirstOrDefault(p => p.Id == profileId)?.Name ?? "Removed profile";

    /// <summary>"Today", "Yesterday", a weekday for this week, then the day.</summary>
    private static string DayName(DateTime day)
    {
        // These equality checks only match when the day carries no time of day.
        if (day == DateTime.Today) return "Today";
        if (day == DateTime.Today.AddDays(-1)) return "Yesterday";
        // Only the six days before yesterday get a weekday name; seven days back already shows the
        // full date.
        if (day > DateTime.Today.AddDays(-7)) return day.ToString("dddd");
        return day.ToString("d MMMM yyyy");
    }

    /// <summary>How long it was played for, and whether it ran to the end.</summary>
    private static string Played(PlayRecord h)
    {
        var s = h.Seconds >= 3600 ? $"played {h.Seconds / 3600:0.#} h"
              : h.Seconds >= 60   ? $"played {Math.Round(h.Seconds / 60):0} min"
                                  : $"played {h.Seconds:0} s";

        // Stopping within the last 5% counts as finished, e.g. position 95 of 100 seconds; a zero
        // or unknown duration never does.
        return s + (h.Duration > 0 && h.Position >= h.Duration * 0.95 ? ", to the end" : "");
    }

    /// <summary>
    /// The result always lies between 2% and 100%, e.g. 30 of 3000 seconds shows as 2%. The
    /// invariant culture keeps the decimal point a dot in every locale.
    /// </summary>
    private static string Pct(PlayRecord h)
        => (Math.Clamp(h.Position / h.Duration * 100, 2, 100))
            .ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Unsubscribing stops the services from calling back into a disposed page.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        History.Changed -= OnChanged;
        Player.Changed -= OnPlayer;
    }
}
