/*
 * Builds the shrink tools page by hand as a render tree. When Tab is "videos" it shows the video
 * section; otherwise it shows the lossless-photo and RAW-to-JPEG sections. Every list, pick set,
 * filter, keep choice and last report lives in the injected ShrinkState, so each render reads it
 * from there. A Find button fills a candidate list with every item picked, ShrinkList narrows the
 * picks, and a Run button hands the chosen items to ShrinkService.ShrinkAsync inside a JobService
 * job. When the job ends, the list is cleared and the report is stored, so the section returns to
 * its starting view with the result shown.
 */
using Prinotor.Core.Catalog;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Premium.Tools;

public class ShrinkTool : ComponentBase, IDisposable
{
    // Videos and photos are different jobs, but one workspace fits the page: the sidebar picks which.
    [Parameter] public string Tab { get; set; } = "videos";
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private CatalogDb Catalog { get; set; } = null!;
    [Inject] private RootRegistry Roots { get; set; } = null!;
    [Inject] private JobService Jobs { get; set; } = null!;
    /// <summary>
    /// Only its Output setting is read here. It is passed to the RAW search and to every
    /// conversion, and it is turned into the "root › folder" labels.
    /// </summary>
    [Inject] private ToolsState S { get; set; } = null!;
    [Inject] private ShrinkState Z { get; set; } = null!;
    [Inject] private ShrinkService Shrink { get; set; } = null!;

    /// <summary>
    /// These titles match the job names given to Jobs.TryStart further down, so a rename has to be
    /// made in both places to keep JobProgress and the jobs paired.
    /// </summary>
    private static readonly string[] VideoJobs = ["Looking for videos to shrink", "Shrinking videos"];
    private static readonly string[] PhotoJobs = ["Shrinking photos"];
    private static readonly string[] RawJobs = ["Converting RAW photos"];

    // Converting on the graphics card can fail on an old driver even when the card is otherwise fine,
    // so check once: if it can't work, this falls back to the CPU silently.
    private bool _gpuWorks;
    /// <summary>
    /// Not checking yet and a failed check both leave _gpuWorks false. This flag tells them apart,
    /// so the old-driver notice appears only after a real failed check.
    /// </summary>
    private bool _gpuChecked;

    /// <summary>
    /// Sequence numbers are fixed per call site, and each helper uses a block from its base:
    /// AddIcon three, OpenHead fourteen, AddKeepChoice eighteen. That is why the bases are spaced
    /// apart, and any new call needs an unused range.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The warning renders above either tab and the rest of the page still builds. Meanwhile
        // the video and photo Find buttons are disabled.
        if (!Shrink.Available)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "callout warn");
            __builder.AddAttribute(2, "style", "display:flex");
            AddIcon(__builder, 3, "alert", 15);
            __builder.AddContent(6, " FFmpeg isn't installed, so videos and photos can't be converted. Install it (e.g. ");
            __builder.AddMarkupContent(7, "<span class=\"mono\">winget install Gyan.FFmpeg</span>) and restart Prinotor.");
            __builder.CloseElement();
        }

        if (Tab == "videos")
        {
            OpenHead(__builder, 10, "shrink-videos", "#f59e0b", "film", "Shrink videos",
                "Older formats (H.264, MPEG, AVI, WMV…) to HEVC: about half the size, looks the same");
            // The Run button appears only once a non-empty list exists. chosenV is computed on
            // each render, and the click lambda captures that render's list, so a click runs
            // exactly what the label counted.
            if (Z.Videos is { Count: > 0 } all)
            {
                var chosenV = ShrinkState.Chosen(all, Z.PickedVideos, Z.VideoFilter);
                // Keeping both frees no space, so the saving is left out of the label. For
                // example, three chosen videos with estimated savings of 100, 200 and 300 MB show
                // their sum of 600 MB.
                AddRunButton(__builder, 30, Jobs.IsBusy || chosenV.Count == 0, () => Run(chosenV, videos: true),
                    $" Shrink {chosenV.Count} video(s)" + (Z.KeepVideos ? "" : " · save about " + Format.Size(chosenV.Sum(c => c.EstimatedSaving))));
            }
            // A null list means no search has run yet, which makes this the primary Find button.
            // After any search, even an empty one, it becomes "Look again".
            AddFindButton(__builder, 40, Z.Videos is null, !Shrink.Available || Jobs.IsBusy, FindVideos, "Find videos to shrink");
            OpenBody(__builder, 50, VideoJobs);
            AddResult(__builder, 55, Z.VideoReport, "Shrunk Videos");
            if (Z.Videos is null)
            {
                __builder.OpenElement(60, "p");
                __builder.AddAttribute(61, "class", "muted small");
                // 30L * 1024 * 1024 is 31,457,280 bytes, and it is used here only for the text
                // shown.
                __builder.AddContent(62, "Looks through videos over " + Format.Size(30L * 1024 * 1024)
                    + ". Ones already in an efficient format (HEVC, AV1, VP9) and HDR videos are left alone."
                    + " Converting takes a while: roughly the length of the video with a graphics card, longer without.");
                __builder.CloseElement();
            }
            else if (Z.Videos.Count == 0)
            {
                AddDone(__builder, 65, " Nothing to shrink: your videos are already efficient (or small).");
            }
            else
            {
                AddList(__builder, 72, Z.Videos, Z.PickedVideos, Z.VideoFilter);
                // _gpuWorks stays false until the check in OnInitializedAsync returns true, so the
                // checkbox appears only after a successful check.
                if (_gpuWorks)
                {
                    __builder.OpenElement(80, "label");
                    __builder.AddAttribute(81, "class", "check");
                    __builder.OpenElement(82, "input");
                    __builder.AddAttribute(83, "type", "checkbox");
                    // A null UseGpu means the user hasn't chosen yet. It shows as ticked, and Run
                    // also reads it as on.
                    __builder.AddAttribute(84, "checked", Z.UseGpu ?? true);
                    // Blazor gives a checkbox change event a bool Value, so the pattern test
                    // yields the new ticked state.
                    __builder.AddAttribute(85, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Z.UseGpu = e.Value is true));
                    __builder.CloseElement();
                    __builder.AddContent(86, " Use the graphics card (much faster; files come out a little bigger)");
                    __builder.CloseElement();
                }
                else if (ShrinkService.HasGpu && _gpuChecked)
                {
                    __builder.OpenElement(90, "p");
                    __builder.AddAttribute(91, "class", "muted small");
                    AddIcon(__builder, 92, "alert", 13);
                    __builder.AddContent(95, " Your graphics card's driver is too old for FFmpeg to use it,"
                        + " so videos are converted on the processor (slower, same quality). Updating the NVIDIA driver makes it faster.");
                    __builder.CloseElement();
                }
            }
            AddKeepChoice(__builder, 100, "vidkeep", Z.KeepVideos, v => Z.KeepVideos = v,
                " Replace them: each original goes to Recently deleted once its smaller copy is made (the space frees up when it leaves Recently deleted, or empty it there now; tags, notes and albums move to the new file)",
                " Keep both: the original stays, and the smaller copy is added");
            // The first close ends tool-body, which OpenBody left open, and the second ends the
            // section opened by OpenHead. The return keeps the photo sections off the video tab.
            __builder.CloseElement();
            __builder.CloseElement();
            return;
        }

        OpenHead(__builder, 200, "shrink-photos", "#ec4899", "image", "Shrink photos, losslessly",
            "BMPs become PNGs and big PNGs are packed tighter. Every pixel stays exactly the same.");
        if (Z.Photos is { Count: > 0 } photos)
        {
            var chosenP = ShrinkState.Chosen(photos, Z.PickedPhotos, Z.PhotoFilter);
            AddRunButton(__builder, 220, Jobs.IsBusy || chosenP.Count == 0, () => Run(chosenP, videos: false),
                $" Shrink {chosenP.Count} photo(s)" + (Z.KeepPhotos ? "" : " · save about " + Format.Size(chosenP.Sum(c => c.EstimatedSaving))));
        }
        AddFindButton(__builder, 230, Z.Photos is null, !Shrink.Available || Jobs.IsBusy, FindPhotos, "Find photos to shrink");
        OpenBody(__builder, 240, PhotoJobs);
        AddResult(__builder, 245, Z.PhotoReport, "Shrunk Photos");
        if (Z.Photos is null)
        {
            __builder.AddMarkupContent(250, "<p class=\"muted small\">JPEG photos aren't touched: saving a JPEG again always loses a little quality, and they're already compact.</p>");
        }
        else if (Z.Photos.Count == 0)
        {
            AddDone(__builder, 255, " Nothing to shrink: no BMPs or big PNGs.");
        }
        else
        {
            AddList(__builder, 262, Z.Photos, Z.PickedPhotos, Z.PhotoFilter);
        }
        AddKeepChoice(__builder, 270, "photokeep", Z.KeepPhotos, v => Z.KeepPhotos = v,
            " Replace them: each original goes to Recently deleted once its smaller copy is made (the space frees up when it leaves Recently deleted, or empty it there now; tags, notes and albums move to the new file)",
            " Keep both: the original stays, and the smaller copy is added");
        __builder.CloseElement();
        __builder.CloseElement();

        OpenHead(__builder, 300, "raw-photos", "#8b5cf6", "image", "Convert RAW photos to JPEG",
            "Camera RAW files (.NEF, .CR2, .CR3, .ARW, .DNG, .ORF, .RW2, .RAF…) to best-quality JPEGs, usually less than half the size");
        if (Z.Raws is { Count: > 0 } raws)
        {
            var chosenR = ShrinkState.Chosen(raws, Z.PickedRaws, Z.RawFilter);
            AddRunButton(__builder, 320, Jobs.IsBusy || chosenR.Count == 0, () => RunRaw(chosenR),
                $" Convert {chosenR.Count} photo(s)" + (Z.KeepRaw ? "" : " · save about " + Format.Size(chosenR.Sum(c => c.EstimatedSaving))));
        }
        // Unlike the other two Find buttons, this one isn't disabled when Shrink.Available is
        // false.
        AddFindButton(__builder, 330, Z.Raws is null, Jobs.IsBusy, FindRaws, "Find RAW photos");
        OpenBody(__builder, 340, RawJobs);
        AddResult(__builder, 345, Z.RawReport, "Shrunk Photos");
        if (Z.Raws is null)
        {
            __builder.AddMarkupContent(350, "<p class=\"muted small\">Each JPEG is full size, keeps the date taken, camera and which way is up,"
                + " and keeps the photo's tags, notes and albums. A JPEG looks the same but"
                + " can't be re-edited as freely as a RAW (exposure, white balance), so only"
                + " convert the ones you won't edit again.</p>");
        }
        else if (Z.Raws.Count == 0)
        {
            // With 4 RAWs skipped because they already have a JPEG, this reads "No RAW photos to
            // convert (4 already have a JPEG)."
            AddDone(__builder, 355, " No RAW photos to convert"
                + (Z.RawsWithJpeg > 0 ? $" ({Z.RawsWithJpeg:N0} already have a JPEG)" : "") + ".");
        }
        else
        {
            // RawsWithJpeg is the count that FindRawPhotos returned through its out parameter on
            // the last search.
            if (Z.RawsWithJpeg > 0)
            {
                __builder.OpenElement(365, "p");
                __builder.AddAttribute(366, "class", "muted small");
                __builder.AddContent(367, Z.RawsWithJpeg.ToString("N0"));
                __builder.AddContent(368, " RAW photo(s) already have a JPEG of the same name (next to them or in ");
                __builder.AddContent(369, WhereFor("Shrunk Photos"));
                __builder.AddContent(370, "), so they aren't listed.");
                __builder.CloseElement();
            }
            AddList(__builder, 375, Z.Raws, Z.PickedRaws, Z.RawFilter);
        }
        AddKeepChoice(__builder, 380, "rawkeep", Z.KeepRaw, v => Z.KeepRaw = v,
            " Replace them: each RAW goes to Recently deleted after its JPEG is made (the space frees up when it leaves Recently deleted, or empty it there now; tags, notes and albums move to the new file)",
            " Keep both: the RAW file stays, and a JPEG is added");
        __builder.CloseElement();
        __builder.CloseElement();
    }

    private static void AddIcon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    /// Opens the section and its head, leaving the action area open for the buttons.
    private static void OpenHead(RenderTreeBuilder b, int seq, string id, string color, string icon, string title, string subtitle)
    {
        // OpenHead leaves three elements open: the section, the lib-head div and the head-actions
        // div. OpenBody closes the last two, and the caller closes the section.
        b.OpenElement(seq, "section");
        b.AddAttribute(seq + 1, "class", "lib-card tool-sec");
        b.AddAttribute(seq + 2, "id", id);
        b.AddAttribute(seq + 3, "style", "--c:" + color);
        b.OpenElement(seq + 4, "div");
        b.AddAttribute(seq + 5, "class", "lib-head");
        b.OpenElement(seq + 6, "span");
        b.AddAttribute(seq + 7, "class", "lib-icon");
        AddIcon(b, seq + 8, icon, 22);
        b.CloseElement();
        b.AddMarkupContent(seq + 11, $"<div class=\"lib-title\"><h2>{title}</h2>\n<span class=\"muted small\">{subtitle}</span></div>");
        b.OpenElement(seq + 12, "div");
        b.AddAttribute(seq + 13, "class", "head-actions");
    }

    /// Closes the head, shows the job's progress and opens the section's body.
    private static void OpenBody(RenderTreeBuilder b, int seq, string[] jobs)
    {
        // These close head-actions and then lib-head, so buttons added between OpenHead and
        // OpenBody land in the head. The body div stays open for the caller.
        b.CloseElement();
        b.CloseElement();
        b.OpenComponent<JobProgress>(seq);
        b.AddComponentParameter(seq + 1, "Titles", jobs);
        b.CloseComponent();
        b.OpenElement(seq + 2, "div");
        b.AddAttribute(seq + 3, "class", "tool-body");
    }

    private void AddRunButton(RenderTreeBuilder b, int seq, bool disabled, Func<Task> run, string text)
    {
        b.OpenElement(seq, "button");
        b.AddAttribute(seq + 1, "class", "btn primary");
        b.AddAttribute(seq + 2, "disabled", disabled);
        // Because the EventCallback is tied to this component, Blazor re-renders it once the
        // click's task completes.
        b.AddAttribute(seq + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, run));
        AddIcon(b, seq + 4, "shrink", 14);
        b.AddContent(seq + 7, text);
        b.CloseElement();
    }

    private void AddFindButton(RenderTreeBuilder b, int seq, bool first, bool disabled, Action find, string label)
    {
        b.OpenElement(seq, "button");
        // When first is false the class is "btn " with a trailing space, which renders as a plain
        // button.
        b.AddAttribute(seq + 1, "class", "btn " + (first ? "primary" : ""));
        b.AddAttribute(seq + 2, "disabled", disabled);
        b.AddAttribute(seq + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, find));
        AddIcon(b, seq + 4, first ? "search" : "refresh", 14);
        b.AddContent(seq + 7, " " + (first ? label : "Look again"));
        b.CloseElement();
    }

    private void AddResult(RenderTreeBuilder b, int seq, ShrinkReport? report, string tool)
    {
        // If there is no report yet, or it was cleared by a new search or run, nothing is
        // rendered.
        if (report is null) return;
        b.OpenComponent<ShrinkResult>(seq);
        b.AddComponentParameter(seq + 1, "Report", report);
        b.AddComponentParameter(seq + 2, "Where", WhereFor(tool));
        b.CloseComponent();
    }

    private static void AddDone(RenderTreeBuilder b, int seq, string text)
    {
        b.OpenElement(seq, "p");
        b.AddAttribute(seq + 1, "class", "bk-in small");
        AddIcon(b, seq + 2, "check", 13);
        b.AddContent(seq + 5, text);
        b.CloseElement();
    }

    private void AddList(RenderTreeBuilder b, int seq, List<ShrinkCandidate> items, HashSet<long> picked, FileFilter filter)
    {
        b.OpenComponent<ShrinkList>(seq);
        b.AddComponentParameter(seq + 1, "Items", items);
        b.AddComponentParameter(seq + 2, "Picked", picked);
        b.AddComponentParameter(seq + 3, "Filter", filter);
        // Changed re-renders this component, which recomputes the chosen list and the Run label
        // from the same Picked set handed to ShrinkList.
        b.AddComponentParameter(seq + 4, "Changed", EventCallback.Factory.Create(this, (Action)StateHasChanged));
        b.CloseComponent();
    }

    private void AddKeepChoice(RenderTreeBuilder b, int seq, string name, bool keep, Action<bool> set, string replaceText, string keepText)
    {
        b.OpenElement(seq, "div");
        b.AddAttribute(seq + 1, "class", "raw-keep");
        // Both radios share one name, so the browser treats them as one group. "Replace" is
        // checked when keep is false.
        AddRadio(b, seq + 2, name, !keep, () => set(false), replaceText);
        AddRadio(b, seq + 10, name, keep, () => set(true), keepText);
        b.CloseElement();
    }

    private void AddRadio(RenderTreeBuilder b, int seq, string name, bool isChecked, Action pick, string text)
    {
        b.OpenElement(seq, "label");
        b.AddAttribute(seq + 1, "class", "check");
        b.OpenElement(seq + 2, "input");
        b.AddAttribute(seq + 3, "type", "radio");
        b.AddAttribute(seq + 4, "name", name);
        b.AddAttribute(seq + 5, "checked", isChecked);
        b.AddAttribute(seq + 6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, pick));
        b.CloseElement();
        b.AddContent(seq + 7, text);
        b.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The subscription is made before the GPU check is awaited, so job changes raised during
        // the check still trigger a re-render.
        Jobs.Changed += OnJob;
        // The check runs once per component instance, and its result decides between the checkbox
        // and the old-driver notice.
        _gpuWorks = await Shrink.GpuWorksAsync();
        _gpuChecked = true;
    }

    /// <summary>
    /// Changed may be raised off the renderer's thread, so StateHasChanged is dispatched through
    /// InvokeAsync.
    /// </summary>
    private void OnJob() => InvokeAsync(StateHasChanged);

    /// "Videos › Shrunk Videos", the path relative to whichever library root holds the output.
    private string? WhereFor(string tool)
    {
        // When no library root holds the output, Root returns null and so does this method, so no
        // location label is shown.
        var r = S.Output.Root(Roots, Catalog);
        return r is null ? null : r.Label + " › " + S.Output.RelativeFor(tool);
    }

    // === videos ===

    private void FindVideos()
    {
        // Clearing the old report keeps a previous run's result from showing beside the new
        // search.
        Z.VideoReport = null;
        Jobs.TryStart("Looking for videos to shrink", async ct =>
        {
            // With 250 of 1,000 checked, the fraction is 0.25. A total of zero or less passes null
            // instead of dividing by zero.
            var list = await Shrink.FindVideosAsync((n, total) =>
                Jobs.Report($"Checking videos: {n:N0} of {total:N0}", total <= 0 ? null : (double)n / total), ct);
            Z.Videos = list;
            // Every found video starts picked, and ShrinkList can then narrow the set.
            Z.PickedVideos = list.Select(c => c.File.Id).ToHashSet();
            Jobs.Report(list.Count == 0
                ? "No videos to shrink."
                : $"{list.Count:N0} video(s) could be smaller: about {Format.Size(list.Sum(c => c.EstimatedSaving))} to save.", done: true);
        });
    }

    /// <summary>
    /// Unlike the video search, this runs synchronously in the event handler, with no job and no
    /// progress.
    /// </summary>
    private void FindPhotos()
    {
        Z.PhotoReport = null;
        Z.Photos = Shrink.FindLosslessPhotos();
        Z.PickedPhotos = Z.Photos.Select(c => c.File.Id).ToHashSet();
    }

    private void FindRaws()
    {
        Z.RawReport = null;
        // already receives the number of RAWs left out because a JPEG of the same name exists.
        Z.Raws = Shrink.FindRawPhotos(out var already, S.Output);
        Z.RawsWithJpeg = already;
        Z.PickedRaws = Z.Raws.Select(c => c.File.Id).ToHashSet();
    }

    private async Task RunRaw(List<ShrinkCandidate> items)
    {
        if (items.Count == 0) return;
        // The keep choice and the output are copied before the confirm and the job, so changing
        // the radio while the job runs doesn't alter this run.
        var keep = Z.KeepRaw;
        var output = S.Output;
        var ask = keep
            ? $"Make a JPEG of {items.Count:N0} RAW photo(s)? The RAW files stay where they are."
            : $"Convert {items.Count:N0} RAW photo(s) to JPEG?\n\nEach RAW file goes to Recently deleted after its JPEG is made, so you can restore it from there. A JPEG can't be re-edited as freely as a RAW.";
        // A confirmation is asked even when keeping both. Cancelling leaves the list and report as
        // they were.
        if (!await JS.InvokeAsync<bool>("confirm", ask)) return;
        Z.RawReport = null;
        Jobs.TryStart("Converting RAW photos", async ct =>
        {
            // The per-file fraction is ignored here, so the bar only steps per file: with 5 files
            // it goes 0, 0.2, 0.4 and so on, and the label shows n + 1.
            void Note(int n, int total, string name, double? _) =>
                Jobs.Report(total == 0 ? "…" : $"{n + 1:N0} of {total:N0}: {name}", total <= 0 ? null : (double)n / total);

            // RAW conversion is always passed useGpu: false, regardless of the graphics-card
            // checkbox.
            var report = await Shrink.ShrinkAsync(items, useGpu: false, Note, ct, keep, output);
            Z.RawReport = report;
            // Clearing Raws returns the section to its Find state, so another run needs a new
            // search first.
            Z.Raws = null;
            Jobs.Report(keep
                ? $"Made {report.Shrunk:N0} JPEG(s); {report.Skipped:N0} left as they were."
                : $"Saved {Format.Size(report.Saved)}: {report.Shrunk:N0} RAW photo(s) now JPEG, {report.Skipped:N0} left as they were.", done: true);
        });
    }

    // === shrink ===

    private async Task Run(List<ShrinkCandidate> items, bool videos)
    {
        if (items.Count == 0) return;
        var keep = videos ? Z.KeepVideos : Z.KeepPhotos;
        var output = S.Output;
        // Keeping both only adds files, so the confirm is skipped. Replacing moves originals to
        // Recently deleted, so it asks first.
        if (!keep && !await JS.InvokeAsync<bool>("confirm", $"Shrink {items.Count:N0} {(videos ? "video(s)" : "photo(s)")}?\n\nEach original goes to Recently deleted once its smaller copy is made, so you can restore it from there."))
            return;

        // The graphics card is used only when the user hasn't turned it off and the check passed,
        // with a null choice counting as on. Photo runs pass the same flag.
        var gpu = (Z.UseGpu ?? true) && _gpuWorks;
        if (videos) Z.VideoReport = null; else Z.PhotoReport = null;
        Jobs.TryStart(videos ? "Shrinking videos" : "Shrinking photos", async ct =>
        {
            void Note(int n, int total, string name, double? frac)
            {
                // n is zero-based. With n=2, total=5 and frac=0.5, the label is "3 of 5: name ·
                // 50%" and the bar is (2 + 0.5) / 5 = 0.5. Without a fraction the bar sits at 0.4.
                var where = total == 0 ? "…" : $"{n + 1:N0} of {total:N0}: {name}" + (frac is { } f ? $" · {f:P0}" : "");
                Jobs.Report(where, total <= 0 ? null : (n + (frac ?? 0)) / total);
            }

            var report = await Shrink.ShrinkAsync(items, gpu, Note, ct, keep, output);
            // Clearing the list returns the section to its Find state, while the stored report
            // keeps the result on screen.
            if (videos) { Z.VideoReport = report; Z.Videos = null; }
            else { Z.PhotoReport = report; Z.Photos = null; }
            Jobs.Report(keep
                ? $"Made {report.Shrunk:N0} smaller cop(ies) in {output.RelativeFor(videos ? "Shrunk Videos" : "Shrunk Photos")}; {report.Skipped:N0} left as they were."
                : $"Saved {Format.Size(report.Saved)}: {report.Shrunk:N0} file(s) smaller, {report.Skipped:N0} left as they were.", done: true);
        });
    }

    /// <summary>
    /// Unsubscribing stops the job service from calling into a disposed component.
    /// </summary>
    public void Dispose() => Jobs.Changed -= OnJob;
}
