using Prinotor.Web.Components.Shared;
using Prinotor.Core.Catalog;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;

namespace Prinotor.Premium.People;

public partial class PeopleView : RootAwarePage
{
    private string _newName = "";
    private List<(string Name, byte[] Bytes)> _pending = [];
    // Per-photo outcome of the last upload.
    private IReadOnlyList<UploadResult> _uploadResults = [];
    // Remembered between visits: how the unknown faces are sorted.
    private const string FaceSortPref = "people.faces.sort";
    private FaceSort _faceSort = FaceSort.Biggest;
    private enum FaceSort { Biggest, Recent, Newest, Oldest }

    private static readonly (FaceSort Value, string Label)[] FaceSortLabels =
    [
        (FaceSort.Biggest, "Biggest first"),
        (FaceSort.Recent, "Recently found"),
        (FaceSort.Newest, "Newest photos first"),
        (FaceSort.Oldest, "Oldest photos first"),
    ];

    // Faces that were skipped, for the "bring back" link.
    private int _skippedCount;

    // Where a shift-click range starts.
    private long? _pickAnchor;

    private IReadOnlyList<Person> _people = [];
    // You can add more photos to someone who's already here.
    private Person? _addTo;
    // An upload is in flight (the add button is disabled meanwhile).
    private bool _busy;
    // Photos waiting to be looked at for faces.
    private int _scanPending;
    private IReadOnlyList<PersonReference> _refs = [];
    private IReadOnlyList<FaceMatch> _matches = [];
    private IReadOnlyList<MediaFace> _unknownAll = [];

    // The unknown faces are shown a page at a time.
    private const int UnknownPage = 48;
    private int _unknownShown = UnknownPage;
    /// <summary>
    /// Shows the first `_unknownShown` faces, e.g. 48 of 100; a new list is built on every read.
    /// </summary>
    private IReadOnlyList<MediaFace> Unknown =>
        _unknownAll.Count > _unknownShown ? _unknownAll.Take(_unknownShown).ToList() : _unknownAll;
    private long? _selected;
    private string _find = "";
    // Whether a job was running at the last change, so the page reloads when it ends.
    private bool _wasBusy;
    // Faces in the catalog at the last reload, so the spinner can show how many are new.
    private int _facesShown;
    // Ticked unknown faces, to name or skip many at once.
    private readonly HashSet<long> _picked = [];
    // Throttles redraws from the helper's frequent updates.
    private bool _helperWasScanning;
    private DateTime _helperDrawn;
    // Add-a-person form is hidden until asked for.
    private bool _showAdd;
    [Inject] private BackgroundHelper Helper { get; set; } = default!;
    [Inject] private UiPrefs Prefs { get; set; } = default!;
    [Inject] private ProfileSession Who { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ViewerState Viewer { get; set; } = default!;
    [Inject] private FaceService Faces { get; set; } = default!;
    [Inject] private Downloader Dl { get; set; } = default!;

    /// <summary>Tick the unknown faces: name them or skip them.</summary>
    private void PickClick(List<long> order, long id, Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
    {
        // Worked out before anything changes, so a whole range follows the clicked face rather
        // than each face being flipped on its own.
        var on = !_picked.Contains(id);
        // Shift-click sets every face between the anchor and the clicked one, both ends included,
        // to the clicked face's new state; e.g. anchor at index 5 and click at index 2 sets
        // indices 2 to 5. If either face is no longer in `order`, only the clicked face changes.
        if (e.ShiftKey && _pickAnchor is { } anchor && order.IndexOf(anchor) is var a and >= 0 && order.IndexOf(id) is var b and >= 0)
        {
            for (var i = Math.Min(a, b); i <= Math.Max(a, b); i++) Pick(order[i], on);
        }
        else Pick(id, on);
        // The anchor moves on every click, shift-clicks included, so the next range starts from
        // here.
        _pickAnchor = id;
    }

    private void PickIds(IEnumerable<long> ids, bool on)
    {
        foreach (var id in ids) Pick(id, on);
    }

    /// <summary>Don't ask about these faces again.</summary>
    private async Task SkipAsync(IEnumerable<long> faceIds)
    {
        // Listed once so that the faces skipped and the faces unticked are the same set.
        var ids = faceIds.ToList();
        await ViewerScope.Run(() => Faces.Skip(ids));
        _picked.ExceptWith(ids);
        await ReloadAsync();
    }

    private async Task UnskipAllAsync()
    {
        await ViewerScope.Run(() => Faces.UnskipAll());
        await ReloadAsync();
    }

    /// <summary>Name many unknown faces as one person (reuses an existing or creates a new one).</summary>
    private async Task NameManyAsync(List<MediaFace> faces, string? value)
    {
        long personId;
        // "new" asks for a name; any other value must be a person id, and anything else does
        // nothing.
        if (value == "new")
        {
            var name = await JS.InvokeAsync<string?>("prompt", "Name:", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            personId = Db.Catalog.AddPerson(name).Id;
        }
        else if (!long.TryParse(value, out personId))
        {
            return;
        }

        await ViewerScope.Run(() => { foreach (var f in faces) Faces.Confirm(f.Id, personId); });
        _picked.ExceptWith(faces.Select(f => f.Id));
        _selected = personId;
        await ReloadAsync();
    }

    private IEnumerable<Person> Found() => _people
        .Where(p => _find.Trim().Length == 0 ||
                    p.Name.Contains(_find.Trim(), StringComparison.CurrentCultureIgnoreCase) ||
                    (Relations.Label(p.Relation)?.Contains(_find.Trim(), StringComparison.CurrentCultureIgnoreCase) ?? false))
        // The owner's own entry always leads, so it's easy to spot.
        .OrderBy(p => p.Relation == "Me" ? 0 : 1)
        .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase);

    private void OnFaceSort(ChangeEventArgs e)
    {
        // A value that is not a known sort is ignored and the current order stays.
        if (!Enum.TryParse<FaceSort>(e.Value?.ToString(), out var sort)) return;
        _faceSort = sort;
        Prefs.Save(FaceSortPref, sort);
        _unknownAll = SortFaces(_unknownAll);
        // A new order starts again from the first page.
        _unknownShown = UnknownPage;
    }

    private IReadOnlyList<MediaFace> SortFaces(IReadOnlyList<MediaFace> faces)
    {
        // Sorted by area; a 90×90 face (8,100) comes before a 100×80 one (8,000).
        if (_faceSort == FaceSort.Biggest) return faces.OrderByDescending(f => f.W * f.H).ToList();
        if (_faceSort == FaceSort.Recent) return faces.OrderByDescending(f => f.Id).ToList();
        // Dates come from the photos; faces whose photo is not found count as undated.
        var dates = Db.Catalog.GetMediaByIds([.. faces.Select(f => f.MediaId).Distinct()])
            .ToDictionary(f => f.Id, f => f.ModifiedUtc);
        // MinValue puts undated faces last under Newest and first under Oldest.
        DateTime Date(MediaFace f) => dates.TryGetValue(f.MediaId, out var d) ? d : DateTime.MinValue;
        return _faceSort == FaceSort.Newest
            ? faces.OrderByDescending(Date).ToList()
            : faces.OrderBy(Date).ToList();
    }

    protected override async Task OnInitializedAsync()
    {
        Jobs.Changed += OnJobChanged;
        Helper.Changed += OnHelperChanged;
        // Loaded before the first reload so that the first sort already uses it.
        _faceSort = Prefs.Load(FaceSortPref, FaceSort.Biggest);
        await ReloadAsync();
    }


    /// <summary>
    /// Job events can arrive off the render thread, so the work is passed through InvokeAsync.
    /// </summary>
    private void OnJobChanged() => InvokeAsync(async () =>
    {
        // Refresh when a scan or matching run finishes, so it shows the new people and faces.
        if (_wasBusy && !Jobs.IsBusy) await ReloadAsync();
        // Taken after the reload, so the next change can tell that the job has just ended.
        _wasBusy = Jobs.IsBusy;
        StateHasChanged();
    });

    protected override Task OnRootsChangedAsync() => ReloadAsync();

    /// <summary>
    /// These texts must stay in step with the job title in Scan() and the helper's status text; if
    /// either changes, scans are no longer noticed and the page stops reloading when one ends.
    /// </summary>
    private bool FaceScanning =>
        (Jobs.IsBusy && Jobs.Title == "Scanning for faces") ||
        (Helper.Busy && Helper.Status.StartsWith("Looking for faces", StringComparison.Ordinal));

    /// <summary>Redraws the moment the face scan starts or finishes; other updates redraw
    /// at most once a second.</summary>
    private void OnHelperChanged() => InvokeAsync(async () =>
    {
        var scanning = FaceScanning;
        // Nothing happens unless scanning started or stopped, or a second has passed; e.g. updates
        // every 0.2s give about one redraw a second.
        if (scanning == _helperWasScanning && DateTime.UtcNow - _helperDrawn < TimeSpan.FromSeconds(1)) return;
        if (_helperWasScanning && !scanning) await ReloadAsync();
        _helperWasScanning = scanning;
        _helperDrawn = DateTime.UtcNow;
        StateHasChanged();
    });

    private async Task ReloadAsync()
    {
        _facesShown = Db.Catalog.CountFaces();
        _people = Db.Catalog.GetPeople();
        _refs = Db.Catalog.GetPersonReferences();
        // Without face models the face lists keep their last values, which start empty.
        if (!Faces.IsInstalled) return;
        // Face data belongs to whoever is looking.
        var (matches, unknown, pending, skipped) = await ViewerScope.Run(() =>
            (Faces.Matches(), Faces.UnknownFaces(), Faces.PendingScanCount(), Faces.SkippedCount()));
        (_matches, _unknownAll, _scanPending, _skippedCount) = (matches, unknown, pending, skipped);
        // The service's order is not the chosen one, so every reload sorts again.
        _unknownAll = SortFaces(_unknownAll);
        // If the person in view has just been deleted, clear the stale selection.
        if (_selected is { } s && _people.All(p => p.Id != s)) _selected = null;
    }

    private void Download() => Jobs.TryStart("Downloading face models", async ct =>
    {
        await Faces.DownloadAsync((d, t) => Jobs.Report($"Downloading face models: {Format.Size(d)} of {Format.Size(t)}", d / (double)t), ct);
        Jobs.Report("Face models installed.", null, true);
    });

    private void Scan() => Jobs.TryStart("Scanning for faces", async ct =>
    {
        // With no photos to scan the progress is left open (null) rather than dividing by zero.
        await Faces.ScanAsync((i, n, name) => Jobs.Report($"Looking for faces {i:N0} of {n:N0}: {name}", n == 0 ? null : i / (double)n), ct);
        Jobs.Report("Face scan finished.", null, true);
    });

    private async Task OnFilesChosen(InputFileChangeEventArgs e)
    {
        _pending = [];
        _uploadResults = [];
        // Takes at most 20 files; each new choice replaces the earlier one rather than adding to
        // it.
        foreach (var f in e.GetMultipleFiles(20))
        {
            using var ms = new MemoryStream();
            // Each file may be up to 40 MiB (41,943,040 bytes); reading past that fails.
            await f.OpenReadStream(40L * 1024 * 1024).CopyToAsync(ms);
            _pending.Add((f.Name, ms.ToArray()));
        }
    }

    private async Task AddPersonAsync()
    {
        _busy = true;
        try
        {
            // Adds to the person chosen with "add more"; otherwise to someone whose name matches,
            // ignoring case and surrounding spaces; only if neither exists is a new person made.
            var person = _addTo
                ?? Db.Catalog.GetPeople().FirstOrDefault(p => string.Equals(p.Name, _newName.Trim(), StringComparison.CurrentCultureIgnoreCase))
                ?? Db.Catalog.AddPerson(_newName);
            _uploadResults = await Faces.AddReferencesAsync(person.Id, _pending);
            // A name nobody was recognised as shouldn't linger as an empty entry. Only brand-new
            // people; adding more photos to someone already here is never undone.
            if (!_uploadResults.Any(r => r.Ok) && _addTo is null && Db.Catalog.GetPersonReferences(person.Id).Count == 0)
                Db.Catalog.DeletePerson(person.Id);
            else _selected = person.Id;
            _pending = [];
            _newName = "";
            _addTo = null;
            await ReloadAsync();
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// The form stays open while photos are being added to someone or results are shown.
    /// </summary>
    private bool AddOpen => _showAdd || _addTo is not null || _uploadResults.Count > 0;

    private void ToggleAdd()
    {
        if (AddOpen) { CloseAdd(); return; }
        _showAdd = true;
    }

    private void CloseAdd()
    {
        _showAdd = false;
        _addTo = null;
        _newName = "";
        _pending = [];
        _uploadResults = [];
    }

    private async Task AddMoreTo(Person p)
    {
        _addTo = p;
        _newName = p.Name;
        _uploadResults = [];
        StateHasChanged();
        // The form sits high on the page; point the user to it.
        await Task.Yield();
        await JS.InvokeVoidAsync("prinotor.showNotice", "add-person");
    }

    private void Select(long id)
    {
        // Clicking the selected person again deselects them; ticks are cleared because they belong
        // to the previous view.
        _selected = _selected == id ? null : id;
        _picked.Clear();
    }

    private void Pick(long faceId, bool on)
    {
        if (on) _picked.Add(faceId);
        else _picked.Remove(faceId);
    }

    private void PickAll(IEnumerable<FaceMatch> page, bool on)
    {
        foreach (var f in page) Pick(f.FaceId, on);
    }

    private async Task ConfirmPicked(List<FaceMatch> picked)
    {
        await ViewerScope.Run(() => { foreach (var m in picked) Faces.Confirm(m.FaceId, m.PersonId); });
        _picked.Clear();
        await ReloadAsync();
    }

    private async Task RejectPicked(List<FaceMatch> picked)
    {
        await ViewerScope.Run(() => { foreach (var m in picked) Faces.Reject(m.FaceId, m.PersonId); });
        _picked.Clear();
        await ReloadAsync();
    }

    private async Task Confirm(FaceMatch m)
    {
        _picked.Remove(m.FaceId);
        Faces.Confirm(m.FaceId, m.PersonId);
        await ReloadAsync();
    }

    private async Task Reject(FaceMatch m)
    {
        _picked.Remove(m.FaceId);
        Faces.Reject(m.FaceId, m.PersonId);
        await ReloadAsync();
    }

    private async Task NameFaceAsync(MediaFace f, string? value)
    {
        // "skip" and "new" are fixed option values; any other value must parse as a person id.
        if (value == "skip")
        {
            await SkipAsync([f.Id]);
            return;
        }
        long personId;
        if (value == "new")
        {
            var name = await JS.InvokeAsync<string?>("prompt", "Name:", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            personId = Db.Catalog.AddPerson(name).Id;
        }
        else if (!long.TryParse(value, out personId)) return;

        Faces.Confirm(f.Id, personId);
        _selected = personId;
        await ReloadAsync();
    }

    private async Task SetRelationAsync(Person p, string? value)
    {
        // An empty choice clears the relation (stored as null).
        Db.Catalog.SetRelation(p.Id, string.IsNullOrEmpty(value) ? null : value);
        await ReloadAsync();
    }

    private async Task RenameAsync(Person p)
    {
        var name = await JS.InvokeAsync<string?>("prompt", "Name:", p.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        Db.Catalog.RenamePerson(p.Id, name);
        await ReloadAsync();
    }

    private async Task DeleteAsync(Person p)
    {
        if (!await JS.InvokeAsync<bool>("confirm", $"Forget {p.Name}? Their face references are deleted. No photos are touched.")) return;
        Db.Catalog.DeletePerson(p.Id);
        _selected = null;
        await ReloadAsync();
    }

    private void OpenPhoto(long mediaId)
    {
        var f = Db.Catalog.GetMedia(mediaId);
        // A photo that is no longer in the catalog is ignored.
        if (f is not null) Viewer.Open([f], f);
    }

    // Every photo the person is in, as one zip, oldest first. `found` holds the sure matches.
    private Task DownloadPhotosOf(Person person, IReadOnlyList<FaceMatch> found) =>
        Dl.QuietAsync(
            Db.Catalog.GetMediaByIds([.. found.Select(m => m.MediaId).Distinct()])
                .Where(f => !f.IsHidden) // never bundle photos the user has hidden
                .OrderBy(f => f.ModifiedUtc),
            person.Name);

    /// <summary>
    /// Both handlers are removed so that the services stop calling into a page that is gone.
    /// </summary>
    public override void Dispose() { base.Dispose(); Jobs.Changed -= OnJobChanged; Helper.Changed -= OnHelperChanged; }
}
