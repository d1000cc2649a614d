/*
 * Renders the folders held by FolderWatchService, each with its waiting count, its import settings
 * and buttons to reveal it, stop watching it or review its new files. Three fields decide what
 * else appears: _picking shows the FolderPicker, _error shows the last message from Watch.Add, and
 * _importFor opens ImportNewDialog for one watch. Adding goes picker → OnPicked → AddWatch →
 * Watch.Add, or straight to AddWatch from the Downloads shortcut. The card re-renders when the
 * service raises Changed, which is subscribed in OnInitialized and removed in Dispose.
 */
using System.IO;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Premium.Watch;

/// <summary>The "Watched folders" card: the folders Prinotor keeps an eye on, how many new things are waiting in each, and how
/// to stop watching. A watched folder is never changed by anything here — it's only read and reported.</summary>
public class WatchedFoldersCard : ComponentBase, IDisposable
{
    [Inject] FolderWatchService Watch { get; set; } = null!;

    /// <summary>
    /// True while the FolderPicker is visible. The header button sets it, and OnPicked clears it
    /// whether or not a folder was chosen.
    /// </summary>
    bool _picking;
    /// <summary>
    /// Holds the message from the last Watch.Add call. When Add returns null, any earlier message
    /// is cleared.
    /// </summary>
    string? _error;
    /// <summary>
    /// Id of the watch whose ImportNewDialog is open, or null when none is.
    /// </summary>
    string? _importFor;

    /// <summary>
    /// May be null, in which case the Downloads shortcut is left out and the picker gets a null
    /// StartPath.
    /// </summary>
    static string DownloadsPath => KnownFolders.Downloads;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "lib-card watch-card");
        __builder.AddAttribute(2, "id", "watched-folders");
        __builder.AddAttribute(3, "style", "--c:#14b8a6");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "lib-head");
        __builder.OpenElement(6, "span");
        __builder.AddAttribute(7, "class", "lib-icon");
        __builder.OpenComponent<Icon>(8);
        __builder.AddComponentParameter(9, "Name", "clock");
        __builder.AddComponentParameter(10, "Size", 22);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\n        ");
        __builder.AddMarkupContent(12, "<div class=\"lib-title\"><h2>Watched folders</h2>\n            <span class=\"muted small\">Folders new files keep landing in (Downloads, a phone's sync folder, a scanner's output). When something new arrives, Prinotor tells you and offers to import it.</span></div>\n        ");
        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "head-actions");
        __builder.OpenElement(15, "button");
        __builder.AddAttribute(16, "class", "btn");
        __builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _picking = true));
        __builder.OpenComponent<Icon>(18);
        __builder.AddComponentParameter(19, "Name", "plus");
        __builder.AddComponentParameter(20, "Size", 14);
        __builder.CloseComponent();
        __builder.AddContent(21, " Watch a folder");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        // Shown until Dismiss is clicked or the next AddWatch replaces it.
        if (_error != null)
        {
            __builder.OpenElement(22, "div");
            __builder.AddAttribute(23, "class", "callout warn small");
            __builder.OpenComponent<Icon>(24);
            __builder.AddComponentParameter(25, "Name", "alert");
            __builder.AddComponentParameter(26, "Size", 14);
            __builder.CloseComponent();
            __builder.AddContent(27, " ");
            __builder.AddContent(28, _error);
            __builder.AddContent(29, " ");
            __builder.OpenElement(30, "button");
            __builder.AddAttribute(31, "class", "link-btn small");
            __builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _error = null));
            __builder.AddContent(33, "Dismiss");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        if (Watch.Watches.Count == 0)
        {
            __builder.OpenElement(34, "p");
            __builder.AddAttribute(35, "class", "muted small");
            __builder.AddContent(36, "Nothing watched yet. Your ");
            __builder.AddMarkupContent(37, "<strong>Downloads</strong> folder is a good start.\n");
            // Copied to a local so the click handler adds the same path that was checked for null
            // here.
            var downloads = DownloadsPath;
            if (downloads != null)
            {
                __builder.OpenElement(38, "button");
                __builder.AddAttribute(39, "class", "link-btn small");
                __builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddWatch(downloads)));
                __builder.AddContent(41, "Watch Downloads");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(42, "ul");
            __builder.AddAttribute(43, "class", "lib-folders");
            // Each button lambda captures this iteration's watch, because a C# foreach variable is
            // fresh per iteration, so every click acts on its own row.
            foreach (var watch in Watch.Watches)
            {
                var waiting = Watch.WaitingIn(watch.Id).Count;
                // Checked with a file-system call on every render. A missing folder therefore
                // shows as "Not connected" while its row stays in the list.
                var connected = Directory.Exists(watch.Path);
                __builder.OpenElement(44, "li");
                __builder.AddAttribute(45, "class", "lib-folder");
                // Keying rows by watch Id lets the renderer match rows across renders when a watch
                // is added or removed, instead of reusing a neighbouring row.
                __builder.SetKey(watch.Id);
                __builder.OpenElement(46, "span");
                __builder.AddAttribute(47, "class", "dot " + (connected ? "on" : "off"));
                __builder.AddAttribute(48, "title", connected ? "Connected" : "Not connected");
                __builder.CloseElement();
                __builder.AddMarkupContent(49, "\n                    ");
                __builder.OpenElement(50, "div");
                __builder.AddAttribute(51, "class", "lib-folder-main");
                __builder.OpenElement(52, "div");
                __builder.AddAttribute(53, "class", "lib-folder-name");
                __builder.OpenElement(54, "strong");
                __builder.AddContent(55, watch.Name);
                __builder.CloseElement();
                if (waiting > 0)
                {
                    __builder.OpenElement(56, "button");
                    __builder.AddAttribute(57, "class", "pill ok watch-new");
                    // Opens ImportNewDialog for this watch only. The banner's dialog, by contrast,
                    // is opened without a WatchId.
                    __builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _importFor = watch.Id));
                    __builder.AddContent(59, waiting);
                    __builder.AddMarkupContent(60, " new · Review");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(61, "\n                        ");
                __builder.OpenElement(62, "div");
                __builder.AddAttribute(63, "class", "muted small ellipsis-inline");
                __builder.AddAttribute(64, "title", watch.Path);
                __builder.AddContent(65, watch.Path);
                __builder.CloseElement();
                __builder.AddMarkupContent(66, "\n                        ");
                __builder.OpenElement(67, "div");
                __builder.AddAttribute(68, "class", "muted small");
                // DateTime.MinValue marks a watch that offers every file. Any other value is shown
                // in local time as day, short month name, year and 24-hour time.
                __builder.AddContent(69, watch.SinceUtc == DateTime.MinValue
                    ? "Offers every file in it"
                    : $"New since {watch.SinceUtc.ToLocalTime():d MMM yyyy, HH:mm}");
                __builder.AddMarkupContent(70, "\n                            · into “");
                // A blank or whitespace Subfolder falls back to the text "the library folder".
                __builder.AddContent(71, string.IsNullOrWhiteSpace(watch.Subfolder) ? "the library folder" : watch.Subfolder);
                __builder.AddMarkupContent(72, "”\n");
                if (watch.MoveOriginals)
                {
                    __builder.AddMarkupContent(73, " · originals to Recently deleted");
                }
                // The "Include older files" link appears only when there is a cut-off to lift,
                // that is, when SinceUtc is not MinValue.
                if (watch.SinceUtc != DateTime.MinValue)
                {
                    __builder.AddMarkupContent(74, " · ");
                    __builder.OpenElement(75, "button");
                    __builder.AddAttribute(76, "class", "link-btn small");
                    __builder.AddAttribute(77, "title", "Also offer the files that were there before you started watching");
                    __builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Watch.IncludeExisting(watch.Id)));
                    __builder.AddContent(79, "Include older files");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(80, "\n                    ");
                __builder.OpenElement(81, "div");
                __builder.AddAttribute(82, "class", "lib-folder-actions");
                __builder.OpenElement(83, "button");
                __builder.AddAttribute(84, "class", "icon-btn small");
                __builder.AddAttribute(85, "title", "Show in File Explorer");
                __builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Shell.RevealInExplorer(watch.Path)));
                __builder.OpenComponent<Icon>(87);
                __builder.AddComponentParameter(88, "Name", "folder");
                __builder.AddComponentParameter(89, "Size", 15);
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(90, "\n                        ");
                __builder.OpenElement(91, "button");
                __builder.AddAttribute(92, "class", "icon-btn small danger-hover");
                __builder.AddAttribute(93, "title", "Stop watching (nothing in it changes)");
                // Remove is called on the service directly. The row disappears on a later render,
                // once Watch.Watches no longer holds this id.
                __builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Watch.Remove(watch.Id)));
                __builder.OpenComponent<Icon>(95);
                __builder.AddComponentParameter(96, "Name", "x");
                __builder.AddComponentParameter(97, "Size", 15);
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();

        __builder.AddMarkupContent(98, "\n\n");
        // The picker always stays in the tree and is shown or hidden through Visible. OnClose
        // passes back the chosen path, and OnPicked ignores it when it is blank.
        __builder.OpenComponent<FolderPicker>(99);
        __builder.AddComponentParameter(100, "Visible", _picking);
        __builder.AddComponentParameter(101, "Title", "Which folder should Prinotor watch?");
        __builder.AddComponentParameter(102, "StartPath", DownloadsPath);
        __builder.AddComponentParameter(103, "OnClose", EventCallback.Factory.Create<string>(this, OnPicked));
        __builder.CloseComponent();

        // Read into a local once, so the null check and the WatchId parameter use the same value.
        var importFor = _importFor;
        if (importFor != null)
        {
            __builder.OpenComponent<ImportNewDialog>(104);
            __builder.AddComponentParameter(105, "WatchId", importFor);
            __builder.AddComponentParameter(106, "OnClose", EventCallback.Factory.Create(this, () => _importFor = null));
            __builder.CloseComponent();
        }
    }

    protected override void OnInitialized() => Watch.Changed += OnChanged;
    /// <summary>
    /// Changed may arrive off the render thread, so the re-render goes through InvokeAsync.
    /// </summary>
    void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Hides the picker first, then adds only a non-blank path. A blank path, as on cancel, leaves
    /// _error as it was.
    /// </summary>
    void OnPicked(string path)
    {
        _picking = false;
        if (!string.IsNullOrWhiteSpace(path)) AddWatch(path);
    }

    void AddWatch(string path)
    {
        // Asks the service not to include existing files. The row's "Include older files" link can
        // request them later through IncludeExisting.
        _error = Watch.Add(path, includeExisting: false);
    }

    /// <summary>
    /// Unsubscribing stops the service from holding this component and re-rendering it after it is
    /// gone.
    /// </summary>
    public void Dispose() => Watch.Changed -= OnChanged;
}
