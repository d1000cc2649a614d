using System.IO;
using Prinotor.Web.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Premium.Watch;

/// <summary>
/// "Watch for new files": tells Prinotor to keep an eye on this folder and offer any new photos, videos, music or documents for import. The
/// sensible thing for Downloads, a phone's sync folder, a scanner's output — anywhere things keep landing.
/// </summary>
public class WatchFolderButton : ComponentBase
{
    [Inject] FolderWatchService Watch { get; set; } = null!;

    [Parameter] public string Path { get; set; } = "";
    [Parameter] public Action<string, bool>? Report { get; set; }

    static readonly char Sep = System.IO.Path.DirectorySeparatorChar;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Renders nothing at all while the watch service is unavailable.
        if (Watch.Available)
        {
            var watched = IsWatched();
            __builder.OpenElement(0, "button");
            __builder.AddAttribute(1, "class", "btn small " + (watched ? "" : "primary"));
            // Disabled once watched, so this button cannot add the same folder twice.
            __builder.AddAttribute(2, "disabled", watched);
            __builder.AddAttribute(3, "title", "Tell me when new files land here, and import them");
            __builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, WatchIt));
            __builder.OpenComponent<Icon>(5);
            __builder.AddComponentParameter(6, "Name", watched ? "check" : "clock");
            __builder.AddComponentParameter(7, "Size", 13);
            __builder.CloseComponent();
            __builder.AddContent(8, " ");
            __builder.AddContent(9, watched ? "Watching" : "Watch for new files");
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Trailing separators and case are ignored, so "C:\Downloads\" and "c:\downloads" count as one
    /// watch.
    /// </summary>
    bool IsWatched() => Watch.Watches.Any(w => string.Equals(w.Path.TrimEnd(Sep), Path.TrimEnd(Sep), StringComparison.OrdinalIgnoreCase));

    void WatchIt()
    {
        // Add gives null on success or a message on failure. The bool passed to Report is true
        // only for a failure. includeExisting: false leaves files already in the folder out.
        var err = Watch.Add(Path, includeExisting: false);
        Report?.Invoke(err ?? $"Watching {System.IO.Path.GetFileName(Path.TrimEnd(Sep))}. When new photos, videos, music or documents land there, Prinotor tells you and offers to import them.", err != null);
    }
}
