using System.IO;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Pages;

/// <summary>Browse: a flat photo grid, browsed folder by folder, or grouped by album.</summary>
public partial class Photos : RootAwarePage
{
    /// <summary>
    /// Documents are never part of this page. If any step fails, only the file list is reloaded;
    /// tags, people and notes keep their earlier values.
    /// </summary>
    private async Task ReloadAsync()
    {
        var q = new Prinotor.Core.Catalog.CatalogDb.MediaQuery { Library = LibraryKind.PersonalMedia, IncludeMissing = false };
        try
        {
            // One scope for everything — the photos and the (personal) taken-dates of them.
            var (all, taken) = await ViewerScope.Run(() =>
            (
                Db.Catalog.QueryMedia(q).Where(f => f.Kind != MediaKind.Document).ToList(),
                Ai.TakenDates()));
            _all = all; _taken = taken;   // the photos, their dates
            await LoadTagsAsync();        // their tags
            _people = Db.Catalog.GetPeople();
            _favs = Favs.All();           // marked ones
            _later = Later.All();         // saved as next
            _notes = Notes.All();         // their notes & titles
            // People tags — matched at a strict threshold, so "Show photos of her" is mostly right.
            var pairs = Faces.IsInstalled
                ? await ViewerScope.Run(Faces.SureMatches)
                : Array.Empty<(long media, long person)>();
            var nameOf = _people.ToDictionary(p => p.Id, p => p.Name);
            // Built from every match, including people not in the catalogue; _names below keeps
            // only known people.
            _personMedia = pairs.GroupBy(m => m.PersonId).ToDictionary(g => g.Key, g => g.Select(m => m.MediaId).ToHashSet());
            // Distinct, so a person matched more than once in one file is named once.
            _names = pairs.Where(m => nameOf.ContainsKey(m.PersonId)).GroupBy(m => m.MediaId).ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(m => nameOf[m.PersonId]).Distinct().ToList());
            // Selected people who no longer exist are dropped from the filter.
            _peopleSel.RemoveWhere(id => _people.All(p => p.Id != id));
        }
        catch (Exception ex) { Log.Error(ex, "Loading photos"); _all = await ViewerScope.Run(() => Db.Catalog.QueryMedia(q).Where(f => f.Kind != MediaKind.Document).ToList()); }
        // Set even after a failed load, so the page renders and SaveView starts persisting.
        _loaded = true;
        Regroup();
    }

    /// <summary>The date to show under a photo — its taken date, else the file's.</summary>
    private DateTime DateOf(MediaFile f)
        => _taken.TryGetValue(f.Id, out var d) ? d : f.ModifiedUtc.ToLocalTime();

    /// <summary>Something was moved to the bin or restored — reload and redraw.</summary>
    private void OnMoved(IReadOnlyCollection<long> ids) => InvokeAsync(async () => { await ReloadAsync(); StateHasChanged(); });

    /// <summary>One photo matches — the filter terms, then the query's words in its path, tags, people or notes.</summary>
    private bool Matches(MediaFile f)
    {
        var note = _notes.GetValueOrDefault(f.Id);
        // Every filter term must match. An empty query then passes everything.
        if (_fieldTerms.Count > 0 && !_fieldTerms.All(t => t.Matches(note))) return false;
        if (_query.IsEmpty) return true;
        if (!AnnotationService.PassesFields(_query, note)) return false;
        var term = _query.Text;
        // Empty text passes when the query holds only field parts; otherwise any one of path,
        // tags, people or note text is enough.
        return term.Length == 0
               || f.RelativePath.Contains(term, StringComparison.OrdinalIgnoreCase)
               || (_tags.GetValueOrDefault(f.Id)?.Any(t => t.Contains(term, StringComparison.OrdinalIgnoreCase)) ?? false)
               || (_names.GetValueOrDefault(f.Id)?.Any(n => n.Contains(term, StringComparison.OrdinalIgnoreCase)) ?? false)
               || AnnotationSearch.MatchesText(note, term);
    }

    /// <summary>Add a filter term, dropping an equal one first.</summary>
    private void AddFieldTerm(FieldTerm t) { _fieldTerms.RemoveAll(x => x == t); _fieldTerms.Add(t); Regroup(); }

    private void OnNotesChanged(long id) => InvokeAsync(() => { _notes = Notes.All(); Regroup(); StateHasChanged(); });

    /// <summary>Re-establish the saved view, if it still makes sense. Runs once, before the
    /// first load, so the photos shown are the ones wanted.</summary>
    private void RestoreView()
    {
        // Roots that no longer exist are dropped. A vanished folder root becomes null, so
        // FolderView picks the first root. People and tags are checked after loading.
        var d = Prefs.Load<SavedView>(PrefsKey);
        if (d is null) return;
        _restoring = true;
        _view = d.View;
        _fRoot = d.FolderRoot is { } id && Roots.Get(id) is not null ? id : null;
        _fPath = d.Folder;
        _album = d.Album;
        _search = d.Search ?? "";
        _fieldTerms.Clear(); _fieldTerms.AddRange(d.Fields ?? []);
        _kinds.Clear(); _kinds.UnionWith(d.Kinds ?? []);
        _roots.Clear(); _roots.UnionWith((d.Roots ?? []).Where(id => Roots.Get(id) is not null));
        _peopleSel.Clear(); _peopleSel.UnionWith(d.People ?? []);
        _tagSel.Clear(); _tagSel.UnionWith(d.Tags ?? []);
        _favOnly = d.FavOnly;
        _watching = d.Watching;
        _sort = d.Sort;
        _restoring = false;
    }

    /// <summary>Remember how the view is set up now, for the next visit to this page.</summary>
    private void SaveView()
    {
        // Skipped before the first load, so state set during start-up never overwrites the saved
        // view.
        if (_restoring || !_loaded) return;
        Prefs.Save(PrefsKey, new SavedView(_view, _fRoot, _fPath, _album, _search, _fieldTerms.ToList(), _kinds.ToList(),
            _roots.ToList(), _peopleSel.ToList(), _tagSel.ToList(), _favOnly, _sort, _watching, _sort != SortOrder.Added));
    }

    /// <summary>Recompute what's shown from the current view.</summary>
    private void Regroup()
    {
        // Saves first, so every change that regroups is persisted.
        SaveView();
        _query = AnnotationSearch.Parse(_search);
        var filtered = _all.Where(Matches).Where(PassesFilters);
        filtered = _sort switch
        {
            SortOrder.Oldest => filtered.OrderBy(DateOf),
            SortOrder.NameAsc => filtered.OrderBy(f => f.FileName, StringComparer.CurrentCultureIgnoreCase),
            SortOrder.NameDesc => filtered.OrderByDescending(f => f.FileName, StringComparer.CurrentCultureIgnoreCase),
            SortOrder.Largest => filtered.OrderByDescending(f => f.Size),
            SortOrder.Added => filtered.OrderByDescending(f => f.Id),
            _ => filtered.OrderByDescending(DateOf), // Newest
        };
        var bag = filtered.ToList();
        _filtered = bag;
        _folders = [];
        _shown = [];
        switch (_view)
        {
            case ViewMode.All:
                _shown = bag;
                break;

            case ViewMode.Folders:
                FolderView(bag);
                break;

            case ViewMode.Albums:
                if (_album is null)
                {
                    // The albums themselves. The cover is looked up in a dictionary rather than rescanned per
                    // album.
                    var byId = bag.ToDictionary(f => f.Id);
                    // A cover hidden by the filters is still looked up in _all, so it keeps its
                    // picture.
                    _folders = _albums.Select(a => new Folder($"a{a.Id}", a.Name, a.ItemCount,
                            a.CoverMediaId is { } c ? byId.GetValueOrDefault(c) ?? _all.FirstOrDefault(f => f.Id == c) : null,
                            "Album", Album: a.Id))
                        .ToList();
                }
                else
                {
                    // One album — in its own order, and hiding what the filters hide.
                    var visible = bag.ToDictionary(f => f.Id);
                    // Files the filters hide drop out, and the rest keep the album's order.
                    _shown = _albumOrder.Select(id => visible.GetValueOrDefault(id)).OfType<MediaFile>().ToList();
                    // Added here means the album's own order, which stays put — the other orders re-sort it.
                    if (_sort != SortOrder.Added) _shown = bag.Where(f => _albumOrder.Contains(f.Id)).ToList();
                }
                break;

            case ViewMode.Places:
                PlacesView(bag);
                break;
        }
        // Must follow setting _shown; it rebuilds rows and the index and marks the scrubber stale.
        Chunk();
        ShareWithPrinotor();
        var items = _shown.Count(f => f.Kind == MediaKind.Photo);
        // Counted shows 1 as "1 photo" and 1234 as "1,234 photos", with grouping that depends on
        // the culture.
        _summary = (_view, _folders.Count) switch
        {
            (ViewMode.Places, > 0) =>
                $"{_folders.Count} {(_placeCountry is null ? (_folders.Count == 1 ? "country" : "countries") : (_folders.Count == 1 ? "town" : "towns"))} · {_folders.Sum(f => f.Count):N0} with a place",
            (ViewMode.Albums, _) when _album is null
                => _folders.Count == 0 ? "No albums yet" : Counted(_folders.Count, "album"),
            (_, 0) => $"{Counted(items, "photo")} · {Counted(_shown.Count(f => f.Kind == MediaKind.Video), "video")}" +
                 (_shown.Any(f => f.Kind == MediaKind.Document) ? $" · {Counted(_shown.Count(f => f.Kind == MediaKind.Document), "document")}" : ""),
            _ => $"{Counted(_folders.Count, "folder")} · {Counted(bag.Count, "item")}",
        };
    }

    /// <summary>"1 photo" / "2 photos".</summary>
    private static string Counted(int n, string noun) => $"{n:N0} {noun}{(n == 1 ? "" : "s")}";

    /// <summary>Library roots beyond the first — where a "which library" filter is worth showing.</summary>
    private bool ManyRoots => Roots.OfKind(LibraryKind.PersonalMedia).Skip(1).Any();

    /// <summary>What's on screen now, put in words for whatever is opened with it.</summary>
    private void ShareWithPrinotor()
    {
        List<string> words = [];
        if (_view == ViewMode.Folders && !string.IsNullOrEmpty(_fPath)) words.Add("the folder " + _fPath.Replace(Path.DirectorySeparatorChar.ToString(), " › "));
        if (_view == ViewMode.Albums && _album is { } a) words.Add("the album " + AlbumName(a));
        if (_view == ViewMode.Places && _placeCountry is { } c)
            words.Add("photos taken in " + (string.IsNullOrEmpty(_placeCity) ? "" : _placeCity + ", ") + PlaceText.CountryName(c));
        if (!string.IsNullOrWhiteSpace(_search)) words.Add("search “" + _search.Trim() + "”");
        // "?" stands in for a selected tag id with no name.
        foreach (var t in _tagSel) words.Add("tag " + _tagNames.GetValueOrDefault(t, "?"));
        foreach (var p in _peopleSel) words.Add("person " + _people.FirstOrDefault(x => x.Id == p)?.Name);
        if (_favOnly) words.Add("favorites only");
        if (_watching) words.Add("videos in progress");
        // Overviews show folders, not files, so the slideshow's pool is handed over instead.
        var shown = _shown.Count > 0 ? _shown : SlidePool();
        Ask.Set("Photos & videos",
            words.Count == 0 ? null : string.Join(", ", words),
            () => shown,
            () => _all.Where(f => _selected.Contains(f.Id)).ToList());
    }

    /// <summary>The slideshow settings form for what's on screen.</summary>
    private void OpenSlideshowSetup()
    {
        // Same key that StartSlideshow saves to, so the form reopens with the last settings used.
        _slideOpts = Prefs.Load<SlideOptions>("slideshow.v2", new(SlideOrder.Shuffle, 5, true));
        _slideSetup = true;
    }

    /// <summary>What a slideshow shows — what you're filtering, or a folder and
    /// everything below it, so a folder of folders plays through them all.</summary>
    private List<MediaFile> SlidePool() => _view switch
    {
        ViewMode.Folders when _fRoot is { } root =>
            _filtered.Where(f => f.RootId == root && f.RelativePath.StartsWith(string.IsNullOrEmpty(_fPath) ? "" : _fPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).ToList(),
        ViewMode.Albums when _album is null =>
            _filtered.Where(f => _albums.SelectMany(a => Collections.Items(a.Id).Select(i => i.Media.Id)).ToHashSet().Contains(f.Id)).ToList(),
        ViewMode.Albums => [.. _shown],
        ViewMode.Places => _filtered.Where(f => Places.All().GetValueOrDefault(f.Id) is { } g
            && (_placeCountry is null || (g.Country == _placeCountry && (_placeCity is null || string.Equals(g.City ?? "(no city)", _placeCity, StringComparison.OrdinalIgnoreCase))))).ToList(),
        _ => _filtered.ToList(),
    };

    /// <summary>The words for whatever "Start slideshow" will play — matching SlidePool.</summary>
    private string SlideSourceText() => _view switch
    {
        ViewMode.Folders when !string.IsNullOrEmpty(_fPath) => "the folder “" + System.IO.Path.GetFileName(_fPath) + "” and the folders in it",
        ViewMode.Albums when _album is { } a => "the album “" + AlbumName(a) + "”",
        ViewMode.Albums => "all your albums",
        ViewMode.Places when _placeCountry is { } c =>
            "the photos from " + (string.IsNullOrEmpty(_placeCity) ? "" : _placeCity + ", ") + PlaceText.CountryName(c),
        ViewMode.Places => "every photo with a place",
        _ => FiltersActive ? "what your filters show" : "all your photos & videos",
    };
}
