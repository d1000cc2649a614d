/*
 * Shows a callout when FolderWatchService has files waiting, naming the watched folders that hold
 * them and counting the files by kind, and opens ImportNewDialog on request. Each render reads the
 * service directly. The component keeps only two things itself: whether the dialog is open and
 * which WaitingStamp was dismissed. It re-renders when the service raises Changed, until Dispose
 * unsubscribes.
 */
using Prinotor.Core.Model;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Premium.Watch;

/// <summary>The gentle "new files waiting" banner.</summary>
public class WatchBanner : ComponentBase, IDisposable
{
    [Inject] PrivateMode Private { get; set; } = null!;
    [Inject] ProfileSession Who { get; set; } = null!;
    [Inject] FolderWatchService Watch { get; set; } = null!;

    bool _importOpen;
    /// <summary>
    /// Holds the WaitingStamp that was current when "Not now" was clicked. While the service still
    /// reports that same stamp the banner stays hidden, and it comes back once the stamp differs.
    /// Null means nothing has been dismissed.
    /// </summary>
    string? _watchDismissed;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // All five conditions must hold. _importOpen is included so the banner disappears while
        // its own dialog is showing and returns after OnClose if files are still waiting.
        if (Who.IsOwner && !Private.IsOn && Watch.WaitingCount > 0 && Watch.WaitingStamp != _watchDismissed && !_importOpen)
        {
            // What's waiting, named by folder and by kind. "4 photos arrived in Personal and Downloads" is the whole point.
            var groups = Watch.Watches.Select(w => (Watch: w, Files: Watch.WaitingIn(w.Id)))
                .Where(x => x.Files.Count > 0).ToList();
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "callout import-banner");
            __builder.AddAttribute(2, "role", "status");
            __builder.OpenComponent<Icon>(3);
            __builder.AddComponentParameter(4, "Name", "download");
            __builder.AddComponentParameter(5, "Size", 16);
            __builder.CloseComponent();
            __builder.AddMarkupContent(6, "\n        ");
            __builder.OpenElement(7, "span");
            __builder.OpenElement(8, "strong");
            __builder.AddContent(9, "New in ");
            // Only watches with at least one waiting file reach here, so three such folders read
            // "A and B and C".
            __builder.AddContent(10, string.Join(" and ", groups.Select(g => g.Watch.Name)));
            __builder.AddContent(11, ":");
            __builder.CloseElement();
            __builder.AddContent(12, " ");
            __builder.AddContent(13, WaitingSummary(groups.SelectMany(x => x.Files)));
            __builder.CloseElement();
            __builder.AddMarkupContent(14, "\n        ");
            __builder.OpenElement(15, "button");
            __builder.AddAttribute(16, "class", "btn small primary");
            __builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _importOpen = true));
            __builder.AddContent(18, "Review & import");
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\n        ");
            __builder.OpenElement(20, "button");
            __builder.AddAttribute(21, "class", "link-btn small");
            __builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _watchDismissed = Watch.WaitingStamp));
            __builder.AddContent(23, "Not now");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        if (_importOpen)
        {
            __builder.OpenComponent<ImportNewDialog>(24);
            __builder.AddComponentParameter(25, "OnClose", EventCallback.Factory.Create(this, () => _importOpen = false));
            __builder.CloseComponent();
        }
    }

    protected override void OnInitialized() => Watch.Changed += OnWatchChanged;
    /// <summary>
    /// Changed may be raised off the renderer's thread, so StateHasChanged goes through
    /// InvokeAsync.
    /// </summary>
    void OnWatchChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Counts the four kinds separately and lists only the non-zero ones, in fixed order: 3 photos,
    /// 1 video and 2 documents give "3 photos, 1 video, 2 documents.". Files of any other kind are
    /// not counted, and if none match, the result is just ".".
    /// </summary>
    static string WaitingSummary(IEnumerable<WaitingFile> files)
    {
        var all = files.ToList();
        var parts = new List<string>();
        void Add(int n, string one, string many) { if (n > 0) parts.Add($"{n:N0} {(n == 1 ? one : many)}"); }
        Add(all.Count(f => f.Kind == MediaKind.Photo), "photo", "photos");
        Add(all.Count(f => f.Kind == MediaKind.Video), "video", "videos");
        Add(all.Count(f => f.Kind == MediaKind.Audio), "song", "songs");
        Add(all.Count(f => f.Kind == MediaKind.Document), "document", "documents");
        return string.Join(", ", parts) + ".";
    }

    public void Dispose() => Watch.Changed -= OnWatchChanged;
}
