/*
 * Partial code-behind for a library page that lists media files and runs bulk actions on the
 * ticked ones. Each action (add to collection, tag, hide, delete, download) takes the files in
 * _items whose Id is in _selected, calls a service and reports back through _flash; all but
 * download then clear the selection. Browse rebuilds the cards and file list for the current View:
 * folder view walks one level of a root's relative paths, and album, artist and genre views build
 * groups and show one when _open matches its key. Handlers for changes made elsewhere go through
 * InvokeAsync so that state updates and StateHasChanged run on the component's dispatcher.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

using System.Collections;
using System.Globalization;

namespace Prinotor.Web.Components.Shared;
/// <summary>Library view that can browse by <b>Folders</b>, <b>Albums</b>, <b>Artists</b>, <b>Genres</b> or as a plain <b>List</b>. The folder tree is just one of a few ways to get around.</summary>
public partial class LibraryList : RootAwarePage
{
    /// <summary>
    /// Every library kind except Downloads offers the add actions.
    /// </summary>
    bool CanAdd => Library != LibraryKind.Downloads;
    [Parameter, EditorRequired] public LibraryKind Library { get; set; }
    [Parameter] public RenderFragment? Above { get; set; }
    bool IsMusic => Library == LibraryKind.Music;
    string? _flash;
    string? _flashLink;

    /// <summary>
    /// The dropdown value is either "new" or a collection id. Any ArgumentException thrown inside
    /// the try is shown in a browser alert instead of escaping the handler.
    /// </summary>
    private async Task AddToCollectionAsync(ChangeEventArgs e)
    {
        var pick = e.Value?.ToString();
        // Only videos go into a collection; ticked files of other kinds are ignored here, yet the
        // whole selection is still cleared after a successful add.
        var files = _items.Where(f => _selected.Contains(f.Id) && f.Kind == MediaKind.Video).ToList();
        if (files.Count == 0 || string.IsNullOrEmpty(pick)) return;
        try
        {
            string name;
            long id;
            if (pick == "new")
            {
                var typed = await JS.InvokeAsync<string?>("prompt", "Name the collection (e.g. Friends, The Lord of the Rings):", "");
                // A cancelled prompt returns null and a blank name is whitespace, so both stop
                // here and leave the selection as it was.
                if (string.IsNullOrWhiteSpace(typed)) return;
                id = Collections.Create(typed, CollectionService.Guess(files));
                // Create receives the name as typed; only the message uses the trimmed form.
                name = typed.Trim();
            }
            else
            {
                // Any value other than "new" is read as a collection id, using the invariant
                // culture so the server locale cannot change how the digits are parsed.
                id = long.Parse(pick, CultureInfo.InvariantCulture);
                // If the id is not among the movie collections, the message says "the collection"
                // instead.
                name = Collections.Movies().FirstOrDefault(c => c.Id == id)?.Name ?? "the collection";
            }
            var added = Collections.Add(id, files);
            _selected.Clear();
            _flash = $"Added {added} to “{name}”";
            // The flash link opens the movies page filtered to the collection that was just
            // filled.
            _flashLink = $"movies?collection={id}";
        }
        catch (ArgumentException ex) { await JS.InvokeVoidAsync("alert", ex.Message); }
    }

    /// <summary>Another tab changed collections; redraw the row markers.</summary>
    void OnCollectionsChanged() => _ = InvokeAsync(() => { _collections = Collections.NamesByMedia(); StateHasChanged(); });

    /// <summary>
    /// Downloads every ticked file of any kind, and the archive name ends with the page title. The
    /// selection is kept, and whatever ManyAsync returns becomes the flash message.
    /// </summary>
    private async Task DownloadSelectedAsync() => _flash = await Dl.ManyAsync(_items.Where(f => _selected.Contains(f.Id)), "Prinotor " + Title);

    private async Task HideSelectedAsync()
    {
        var files = _items.Where(f => _selected.Contains(f.Id)).ToList();
        if (files.Count == 0) return;
        // One file is named in quotes; several are given only as a count, e.g. "these 3 files".
        var what = files.Count == 1 ? "“" + files[0].FileName + "”" : $"these {files.Count} files";
        if (!await JS.InvokeAsync<bool>("confirm",
            "Hide " + what + "?\n\n" +
            "They disappear from everywhere in Prinotor and are never shown or played. " +
            "They're listed (by name only) in Settings › Hidden, where you can unhide them.\n\n" +
            "The files stay where they are on disk, and backups still include them.")) return;
        // The message reports the count that Hide returns, which need not equal files.Count.
        var did = Hidden.Hide(files);
        _selected.Clear();
        _flash = $"Hid {did} file(s). They're in Settings › Hidden.";
    }

    private async Task DeleteSelectedAsync()
    {
        var files = _items.Where(f => _selected.Contains(f.Id)).ToList();
        if (files.Count == 0) return;
        var what = files.Count == 1 ? "“" + files[0].FileName + "”" : $"these {files.Count} files";
        if (!await JS.InvokeAsync<bool>("confirm",
            "Delete " + what + "?\n\nThey go to Recently deleted (in Settings), so you can restore them. Their notes, tags, playlist entries and other details in Prinotor are removed."))
            return;
        // Wording of the result is left to the deleter; its Summary is shown as it is.
        var outcome = Deleter.Delete(files);
        _selected.Clear();
        _flash = outcome.Summary;
    }

    /// <summary>Another tab deleted movies, so redraw from scratch.</summary>
    void OnDeleted(IReadOnlyCollection<long> ids) => _ = InvokeAsync(async () =>
    {
        // The deleted ids are not used; the whole list is reloaded, which also drops those files
        // from view.
        await ReloadAsync();
        StateHasChanged();
    });

    /// <summary>Another tab, or another view, changed tags; redraw the row markers.</summary>
    void OnTagsChanged() => _ = InvokeAsync(async () => { await ReloadAsync(); StateHasChanged(); });

    private async Task TagSelectedAsync(ChangeEventArgs e)
    {
        var value = e.Value?.ToString();
        // "new" asks for a tag name; any other value is compared with each tag Id as a string, and
        // an unknown id leaves name null.
        string? name = value == "new"
            ? await JS.InvokeAsync<string?>("prompt", "New tag (e.g. Classics, Road trip, Workout):", "")
            : Tags.Mine().FirstOrDefault(t => t.Id.ToString() == value)?.Name;
        // The prompt is shown before this check, so with nothing ticked a typed name is discarded.
        if (string.IsNullOrWhiteSpace(name) || _selected.Count == 0) return;
        try
        {
            // The count is taken before Clear, because the message needs it afterwards.
            var n = _selected.Count;
            Tags.AddToMany(_selected, name);
            _selected.Clear();
            _flash = $"Tagged {n} file(s) “{name.Trim()}”";
        }
        catch (ArgumentException ex) { await JS.InvokeVoidAsync("alert", ex.Message); }
    }

    bool Grouped => View is "albums" or "artists" or "genres";
    [SupplyParameterFromQuery(Name = "tag")] public string? TagParam { get; set; }
    [Parameter] public CustomLibrary? Custom { get; set; }
    /// <summary>
    /// With a custom library, only the roots whose LibraryId matches it belong to this page.
    /// </summary>
    IEnumerable<LibraryRoot> MyFolders => Roots.OfKind(Library).Where(r => Custom is null || r.LibraryId == Custom.Id);

    string Title => Custom?.Name ?? (Library == LibraryKind.Music ? "Music" : Library == LibraryKind.Downloads ? "Downloaded" : "Movies");
    /// <summary>
    /// A custom library's content type decides the noun; with no custom library it follows the
    /// library kind, and any other content value gives "files".
    /// </summary>
    string ItemWord => Custom?.Content switch
    {
        LibraryContent.Videos => "videos",
        LibraryContent.Music => "tracks",
        LibraryContent.Photos => "photos & videos",
        LibraryContent.PhotosOnly => "photos",
        LibraryContent.Documents => "documents",
        null => Library == LibraryKind.Music ? "tracks" : Library == LibraryKind.Downloads ? "files" : "videos",
        _ => "files",
    };

    // ---- folders ----

    void BrowseHome() { _fRoot = null; _fPath = ""; _open = null; Browse(); }
    /// <summary>
    /// Changing the root or path always rebuilds the view straight away through Browse.
    /// </summary>
    void OpenFolder(long root, string path) { _fRoot = root; _fPath = path; Browse(); }
    void OpenGroup(string key) { _open = key; Browse(); }

    /// <summary>"Videos\Sci-Fi" becomes [("Videos", "Videos"), ("Sci-Fi", @"Videos\Sci-Fi")].</summary>
    IEnumerable<(string Label, string Path)> FolderCrumbs()
    {
        // At the top of a root the path is empty, so there are no crumbs.
        if (_fPath.Length == 0) yield break;
        var upTo = "";
        foreach (var part in _fPath.Split('\\'))
        {
            // Each crumb's path adds one more segment, so clicking one opens that exact folder.
            upTo = upTo.Length == 0 ? part : upTo + @"\" + part;
            yield return (part, upTo);
        }
    }

    /// <summary>
    /// Photos and documents are never used as covers; null is returned when a set has no video or
    /// audio.
    /// </summary>
    static MediaFile? CoverOf(IEnumerable<MediaFile> files) => files.FirstOrDefault(f => f.Kind is MediaKind.Video or MediaKind.Audio);

    /// <summary>
    /// In the "all" view neither branch runs, leaving _shown empty; Shown then reads _items
    /// directly.
    /// </summary>
    void Browse()
    {
        _cards = [];
        _shown = [];
        if (View == "folders") BrowseFolders();
        else if (Grouped) BrowseGroups();
        // Narrowing the search can clear away a file that was ticked on a page that's now hidden.
        var ids = Shown.Select(i => i.Id).ToHashSet();
        _selected.RemoveWhere(id => !ids.Contains(id));
    }

    private void BrowseFolders()
    {
        // A selected root that has been removed resets the view to the root list, and a lone root
        // is opened at once.
        var roots = MyFolders.OrderBy(r => r.Label, StringComparer.CurrentCultureIgnoreCase).ToList();
        // A folder you're in may since have been taken out; don't strand empty space.
        if (_fRoot is { } gone && roots.All(r => r.Id != gone)) { _fRoot = null; _fPath = ""; }
        // With one root, don't make them click it just to see what's in it.
        if (_fRoot is null && roots.Count == 1) _fRoot = roots[0].Id;

        // With no root chosen, each root becomes a card keyed "r" plus its Id, showing its file
        // count and a "not connected" hint when it is offline.
        if (_fRoot is not { } root)
        {
            foreach (var r in roots)
            {
                var files = _items.Where(i => i.RootId == r.Id).ToList();
                _cards.Add(new($"r{r.Id}", r.Label, files.Count, CoverOf(files),
                    Roots.IsOnline(r.Id) ? null : "not connected", () => OpenFolder(r.Id, "")));
            }
            return;
        }

        // One level down: the subfolders of the current folder (as cards) and the files that sit directly in it.
        var inRoot = _items.Where(i => i.RootId == root).ToList();
        // The trailing backslash makes "Vid" match only folders under "Vid\", never "Videos". It
        // also keeps files that sit directly in the current folder out of the subfolder cards.
        var prefix = _fPath.Length == 0 ? "" : _fPath + @"\";
        var here = inRoot.Where(i => i.RelativeFolder.Equals(_fPath, StringComparison.OrdinalIgnoreCase)).ToList();

        // Files are grouped by the first segment after the prefix. With path "Videos", a file in
        // "Videos\Sci-Fi\Old" counts toward the "Sci-Fi" card, so a card's count includes nested
        // files.
        foreach (var g in inRoot.Where(i => i.RelativeFolder.Length > 0 && i.RelativeFolder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                                .GroupBy(i => i.RelativeFolder[prefix.Length..].Split('\\')[0], StringComparer.OrdinalIgnoreCase)
                                .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            var path = prefix + g.Key;
            _cards.Add(new($"f{root}|{path}", g.Key, g.Count(), CoverOf(g), null, () => OpenFolder(root, path)));
        }
        // Files already ordered by name still go through Sorted, which can apply the chosen sort.
        _shown = Sorted(here.OrderBy(i => i.FileName, StringComparer.CurrentCultureIgnoreCase));
    }

    private void BrowseGroups()
    {
        // Any grouped view other than albums or artists is treated as genres.
        var groups = View switch { "albums" => AlbumGroups(), "artists" => ArtistGroups(), _ => GenreGroups() };

        // An open group lists its own file order, such as track order, unless the user has picked
        // a sort.
        if (_open is { } open && groups.FirstOrDefault(g => g.Key == open) is { } found)
        {
            _openTitle = found.Title;
            _shown = _sortPicked ? Sorted(found.Files) : found.Files;
            return;
        }
        // A key that no longer matches any group is dropped, so the group cards show instead.
        if (_open is not null) _open = null;

        // The Added sort puts first the groups holding the largest file Id; empty groups rank as
        // 0.
        if (_sort == ListSort.Added)
            groups = [.. groups.OrderByDescending(g => g.Files.Count == 0 ? 0 : g.Files.Max(f => f.Id))];
        foreach (var g in groups)
        {
            var key = g.Key;
            _cards.Add(new(key, g.Title, g.Files.Count, CoverOf(g.Files), g.Hint, () => OpenGroup(key)));
        }
    }

    /// <summary>What the file's tags say about its album, artist, year and track number, when they say anything.</summary>
    MediaInfo? DetailsOf(MediaFile f) => _details.GetValueOrDefault(f.Id);

    /// <summary>Tag order when there is one; file name otherwise.</summary>
    private List<MediaFile> TrackOrder(IEnumerable<MediaFile> files) =>
        [.. files.OrderBy(f => DetailsOf(f)?.Track ?? int.MaxValue).ThenBy(f => f.FileName, StringComparer.CurrentCultureIgnoreCase)];

    private List<Group> AlbumGroups()
    {
        var groups = new List<Group>();
        // Albums are split by root and folder as well as tag, all in lower case: the same album
        // tag in two folders makes two groups, and two album tags in one folder make two groups.
        foreach (var g in _items.GroupBy(f => { var a = DetailsOf(f)?.Album; return a is null ? $"f|{f.RootId}|{f.RelativeFolder}".ToLowerInvariant() : $"t|{f.RootId}|{f.RelativeFolder}|{a}".ToLowerInvariant(); }))
        {
            var first = g.First();
            var tagAlbum = DetailsOf(first)?.Album;
            var byArtist = g.Select(f => DetailsOf(f)?.Artist).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            string title, by;
            if (tagAlbum is not null)
            {
                title = tagAlbum;
                by = byArtist.Count switch { 0 => "", 1 => byArtist[0], _ => "Various artists" };
            }
            else
            {
                // Untagged albums take the folder name, or the root label at the top of a root.
                // For "Artist\Album" the title is "Album" and the byline is "Artist", unless the
                // tags give exactly one artist.
                title = first.RelativeFolder.Length > 0 ? Path.GetFileName(first.RelativeFolder) : Roots.Get(first.RootId)?.Label ?? "Album";
                by = byArtist.Count == 1 ? byArtist[0] : (first.RelativeFolder is { Length: > 0 } p && Path.GetDirectoryName(p) is { Length: > 0 } parent ? Path.GetFileName(parent) : "");
            }
            // Only the first file's year is used, e.g. "Artist · 1999".
            if (DetailsOf(first)?.Year is { } y) by = by.Length > 0 ? $"{by} · {y}" : y.ToString(CultureInfo.InvariantCulture);
            groups.Add(new(g.Key, title, by.Length > 0 ? by : null, TrackOrder(g)));
        }
        return [.. groups.OrderBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase)];
    }

    private List<Group> ArtistGroups() => [.. _items
        .GroupBy(f => DetailsOf(f)?.Artist?.ToLowerInvariant() ?? "?")
        .Select(g =>
        {
            // The shown name keeps the case of the first file in the group.
            var name = g.Key == "?" ? "Unknown artist" : DetailsOf(g.First())!.Artist!;
            var albums = g.Select(f => DetailsOf(f)?.Album).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).Count();
            return new Group("a|" + g.Key, name, albums > 0 ? $"{albums} album{(albums == 1 ? "" : "s")}" : null,
                [.. g.OrderBy(f => DetailsOf(f)?.Album ?? "\uffff", StringComparer.CurrentCultureIgnoreCase).ThenBy(f => DetailsOf(f)?.Track ?? int.MaxValue).ThenBy(f => f.FileName, StringComparer.CurrentCultureIgnoreCase)]);
        })
        .OrderBy(g => g.Key == "a|?" ? 1 : 0)
        .ThenBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase)];

    /// <summary>
    /// Null means the list of roots is shown, not the inside of one.
    /// </summary>
    long? _fRoot;
    string? _open;                                  // the group that's open
    List<MediaFile> Shown => View == "all" ? _items! : _shown!;
    /// <summary>
    /// _cols orders the shown files, reading each column's value from ColumnValue.
    /// </summary>
    List<MediaFile> Rows => _cols.Apply(Shown, ColumnValue);

    /// <summary>
    /// An unknown column gives null, so it offers no value to sort on.
    /// </summary>
    IComparable? ColumnValue(MediaFile f, string column) => column switch
    {
        "name" => Path.GetFileNameWithoutExtension(f.FileName),
        "path" => Roots.FolderPath(f),
        "type" => f.Extension.TrimStart('.'),
        "size" => f.Size,
        "date" => f.ModifiedUtc,
        _ => null,
    };

    string ViewName => View switch { "albums" => "Albums", "artists" => "Artists", "genres" => "Genres", _ => "Folders" };
    string CardIcon => View switch
    {
        "albums" => IsMusic ? "music" : "playlist",
        "artists" => "user",
        "genres" => "tag",
        _ => "folder",
    };
}
