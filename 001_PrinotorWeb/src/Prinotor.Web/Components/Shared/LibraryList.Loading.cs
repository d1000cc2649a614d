using System.Collections.Concurrent;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Core.Scanning;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MultiSelect = Prinotor.Web.Components.Shared.MultiSelect;

namespace Prinotor.Web.Components.Shared;

public partial class LibraryList : RootAwarePage
{
    /// <summary>
    /// _search updates at once. Each keystroke cancels the previous 250 ms wait, so only the last
    /// one reloads.
    /// </summary>
    private async Task OnSearch(ChangeEventArgs e)
    {
        _search = e.Value?.ToString() ?? "";
        _debounce?.Cancel();
        var cts = _debounce = new CancellationTokenSource();
        try
        {
            await Task.Delay(250, cts.Token);
            await ReloadAsync();
        }
        catch (OperationCanceledException) { }
    }

    private async Task ReloadAsync()
    {
        var q = new CatalogDb.MediaQuery { Library = Library, IncludeMissing = !HideMissing };
        var parsed = AnnotationSearch.Parse(_search);
        // All five reads run inside one ViewerScope.Run call.
        var (items, notes, tags, userTags, progress) = await ViewerScope.Run(() =>
            (Db.Catalog.QueryMedia(q), Notes.All(), Db.Catalog.GetAllMediaTags(),
             Tags.Mine(), Progress.All()));
        _progress = progress;
        // Narrowed to the roots picked, if any
        if (_rootSel.Count > 0) items = items.Where(f => _rootSel.Contains(f.RootId)).ToList();
        // Continue watching narrows to files with a saved position; it's filtered here,
        // against the viewer's own progress, so it's per person
        if (_watching) items = items.Where(f => progress.ContainsKey(f.Id)).ToList();
        // Watch later narrows to flagged items - it's the viewer's own list, per person;
        // like Continue watching it's filtered here, not at query time.
        _later = Later.All();
        if (_laterOnly) items = items.Where(f => _later.Contains(f.Id)).ToList();
        // A custom library shows only its own folders and the kinds it takes.
        if (Custom is { } lib)
        {
            var mine = MyFolders.Select(r => r.Id).ToHashSet();
            items = [.. items.Where(m => mine.Contains(m.RootId) && lib.Shows(m.Kind))];
        }
        _notes = notes; _fileTags = tags;
        _details = Details.All();
        // Only tags with something in this library - a tag used elsewhere would
        // otherwise be a filter that can never match
        _userTags = [.. userTags.Where(t => t.Counts.GetValueOrDefault(Library) > 0)];
        _tagOptions = [.. _userTags.Select(t =>
            new MultiSelect.Option(t.Id, t.Name, t.Counts[Library].ToString()))];
        // A link can ask for a tag by name - resolved once the tags exist, unknown one ignored
        if (TagParam is { Length: > 0 } wanted
            && _userTags.FirstOrDefault(t => t.Name.Equals(wanted, StringComparison.OrdinalIgnoreCase)) is { } hit)
        {
            _tagSel.Add(hit.Id);
            // Cleared once applied, so a later reload doesn't re-add a tag the viewer removed.
            TagParam = null;
        }
        // A tag that's gone is dropped from the selection, not left filtering on nothing
        _tagSel.RemoveWhere(id => _userTags.All(t => t.Id != id));
        var wantedTags = _userTags.Where(t => _tagSel.Contains(t.Id)).Select(t => t.Name).ToList();
        _items = [.. items.Where(f =>
        {
            var a = notes.GetValueOrDefault(f.Id);
            var th = tags.GetValueOrDefault(f.Id);
            // Tags are OR between themselves and AND with everything else, same as
            // the annotation filters - picking two doesn't collapse to zero matches
            if (wantedTags.Count > 0
                && (th is null || !th.Any(t => wantedTags.Contains(t, StringComparer.OrdinalIgnoreCase))))
                return false;
            if (!AnnotationService.PassesFields(parsed, a)) return false;
            // The text must match the path, a tag, the details or the annotation text; any one is
            // enough.
            if (parsed.Text.Length > 0
                && !f.RelativePath.Contains(parsed.Text, StringComparison.OrdinalIgnoreCase)
                && (th is null || !th.Any(t => t.Contains(parsed.Text, StringComparison.OrdinalIgnoreCase)))
                && !DetailsMatch(f, parsed.Text)
                && !AnnotationSearch.MatchesText(a, parsed.Text))
                return false;
            return true;
        })];
        _items = Sorted(_items);
        // A filter removing a selected row mustn't leave it counted in the bar
        var ids = _items.Select(i => i.Id).ToHashSet();
        _selected.RemoveWhere(id => !ids.Contains(id));
        int offline = _items.Count(f => Roots.AvailabilityOf(f) == Availability.Offline);
        // Runs on every reload, so any filter change that reloads is remembered.
        SaveFilters();
        // One item drops a trailing 's': an ItemWord of "videos" gives "1 video".
        _summary = $"{_items.Count:N0} {(_items.Count == 1 ? ItemWord.TrimEnd('s') : ItemWord)}"
                 + $" · {Format.Size(_items.Sum(f => f.Size))}"
                 + (offline > 0 ? $" · {offline:N0} offline" : "");
        // In music, how many files have no genre
        _noGenre = Library == LibraryKind.Music
            ? _items.Count(f => DetailsOf(f)?.Genre is null) : 0;
        // Outside the flat view the tree is re-anchored on the new items
        if (View != "all") Browse();
        _loadedOnce = true;
    }

    // === Selection, playback, things to play ===

    private void ToggleRow(MediaFile f, MouseEventArgs e)
    {
        // Shift+click selects the whole range since the last click
        if (e.ShiftKey && _anchor is long a)
        {
            // The range runs over whichever order is on screen. If either end isn't in it, this
            // falls back to a plain toggle.
            var list = _grid ? Shown : Rows;
            int i = list.FindIndex(x => x.Id == a);
            int j = list.FindIndex(x => x.Id == f.Id);
            if (i >= 0 && j >= 0)
            {
                for (int k = Math.Min(i, j); k <= Math.Max(i, j); k++) _selected.Add(list[k].Id);
                _anchor = f.Id;
                return;
            }
        }
        Toggle(f.Id);
        _anchor = f.Id;
    }

    private void Toggle(long id) { if (!_selected.Add(id)) _selected.Remove(id); }

    private void ToggleAll(ChangeEventArgs e)
    {
        if (e.Value is true) foreach (var f in Shown) _selected.Add(f.Id);
        else _selected.Clear();
    }

    private async Task PlayFrom(MediaFile f)
    {
        if (f.Kind == MediaKind.Photo)
        {
            // Next/Prev step through the rows already on screen, so paging steps through
            // what the viewer is looking at
            Viewer.Open(Shown, f, v => Player.Play(v));
            return;
        }
        if (f.Kind == MediaKind.Document)
        {
            // A document opens beside the library, not inside it - there's no player
            // here to hand it to; the PDF viewer streams it straight from the file
            if (f.Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                || f.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase))
                await JS.InvokeVoidAsync("open", $"/media/{f.Id}/file", "_blank");
            else OpenExternally(f);  // .epub/.doc - there's no in-app reader for these
            return;
        }
        // In the music library a song means the rest of what's shown, not just itself
        // - a drawer that played one track and stopped would be a dead end; anywhere
        // else the library *is* the videos, so there's no "rest" to offer.
        if (IsMusic)
        {
            var playable = Shown.Where(IsPlayable).ToList();
            Player.Play(playable, playable.FindIndex(i => i.Id == f.Id));
        }
        else Player.Play(f);
    }

    private void PlayNextOne(MediaFile f)
    {
        Player.PlayNext([f]);
        _flash = $"“{Path.GetFileNameWithoutExtension(f.FileName)}” plays next";
    }

    private void PlayNextSelected()
    {
        // Selected files that can't play are skipped; the count reports only the playable ones.
        var files = Shown.Where(i => _selected.Contains(i.Id) && IsPlayable(i)).ToList();
        Player.PlayNext(files);
        _selected.Clear();
        _flash = $"{files.Count} will play next";
    }

    private void QueueSelected()
    {
        var files = Shown.Where(i => _selected.Contains(i.Id) && IsPlayable(i)).ToList();
        Player.AddToQueue(files);
        _selected.Clear();
        _flash = $"Added {files.Count} to the queue";
    }

    private void PlaySelected() => Player.Play(
        Shown.Where(i => _selected.Contains(i.Id) && IsPlayable(i)).ToList(), 0);

    // The whole view as one playlist, from its first playable file - this view, any
    // folder the viewer has drilled into - so it's the folder, any sort, the search and
    // the filters all decide what gets played
    private void PlayAll() => Player.Play(AllToPlay(), 0);

    // Reads PlayableHere() directly when nothing is loaded, rather than through Shown -
    // otherwise every play button read as disabled until the viewer had scrolled.
    private List<MediaFile> AllToPlay() => (View != "all" && Shown.Count == 0
        ? PlayableHere() : Shown).Where(IsPlayable).ToList();

    // Shuffle lives where someone would actually decide it: a music library, or a
    // made-up one - not the video and document libraries, which are for watching/
    // reading in order - so the buttons simply don't exist there.
    private bool CanShuffle => Library switch
    {
        LibraryKind.Music => true,
        _ => Custom?.Content is LibraryContent.Music or LibraryContent.Everything,
    };

    private void ShuffleAll() => Player.Play(AllToPlay().OrderBy(_ => Random.Shared.Next()).ToList(), 0);

    private void ShuffleSelected() => Player.Play(
        [.. Shown.Where(i => _selected.Contains(i.Id) && IsPlayable(i)).OrderBy(_ => Random.Shared.Next())], 0);

    // In the folder view, only the open folder and what's below it
    private IEnumerable<MediaFile> PlayableHere()
    {
        // Backslash-separated: path "Music" matches "Music\Rock" but not "Musical".
        if (View == "folders" && _fRoot is long root)
            return _items.Where(f => f.RootId == root
                && (_fPath.Length == 0
                    || f.RelativeFolder.Equals(_fPath, StringComparison.OrdinalIgnoreCase)
                    || f.RelativeFolder.StartsWith(_fPath + "\\", StringComparison.OrdinalIgnoreCase)));
        return _items;
    }

    private static bool IsPlayable(MediaFile f) => f.Kind is MediaKind.Video or MediaKind.Audio;

    private void OpenAddOne(MediaFile f)
    { _dialogIds = [f.Id]; _dialogSubject = Path.GetFileNameWithoutExtension(f.FileName); _dialogOpen = true; }

    private void OpenAddSelected()
    {
        // Taken from _items, not Shown, so selected rows outside the current page are included.
        _dialogIds = _items.Where(i => _selected.Contains(i.Id)).Select(i => i.Id).ToList();
        _dialogSubject = $"{_dialogIds.Count} selected song(s)";
        _dialogOpen = true;
    }

    // A save for several rows clears the selection; a cancel leaves it as it was
    private void OnDialogClosed(string? message)
    {
        _dialogOpen = false;
        if (message is null) return;
        _flash = message;
        if (_dialogIds.Count > 1) _selected.Clear();
    }

    // === Screenshot grid: virtualized pages of cards ====================

    // One node per row, not per card: the grid is a stack of row-sized divs - see
    // prinotor.photoGrid.js.
    private bool GridShown => _grid && (View == "all" || Shown.Count > 0);

    private List<(int Start, MediaFile[] Row)> CardRows()
    {
        var all = Shown;
        // At least one column. For example, 10 files in 4 columns give 3 rows starting at 0, 4 and
        // 8; the last row holds 2.
        var cols = Math.Max(1, _gridCols);
        // capacity up front: this runs every grid render
        var rows = new List<(int, MediaFile[])>((all.Count + cols - 1) / cols);
        for (int start = 0; start < all.Count; start += cols)
            rows.Add((start, all.GetRange(start, Math.Min(cols, all.Count - start)).ToArray()));
        return rows;
    }

    // Called by prinotor.photoGrid.js the moment the grid's width is known. -1 means
    // the element isn't measurable (hidden) and carries no information, so it never
    // invalidates real numbers already in hand.
    [JSInvokable]
    public Task SetColumns(int cols, int rowHeight) => InvokeAsync(() =>
    {
        // Non-positive or unchanged values change nothing. A non-positive height keeps the
        // previous one.
        if (cols <= 0 || (cols == _gridCols && rowHeight == _cardRowHeight)) return;
        _gridCols = cols;
        if (rowHeight > 0) _cardRowHeight = rowHeight;
        _cardsSent = null;  // re-measure rows for the new column count
        StateHasChanged();
    });

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // When the grid is hidden the attached flag is reset, so it is attached again when shown.
        if (!GridShown) _cardsAttached = false;
        // The view isn't loaded (or has nothing in it) until the first turn over it
        // lands - nothing to scrub, and needn't be attempted either
        if (View != "all" && Shown.Count == 0) return;

        // The list view scrubs by the column sort (an unknown key means extension); the grid uses
        // the menu sort.
        string? prop = _grid ? null : _cols.Key;
        Func<MediaFile, object?> value = prop is not null ? f => prop switch
        {
            "size" => f.Size,
            "date" => f.ModifiedUtc,
            "name" => f.FileName,
            "path" => Roots.FolderPath(f),
            _ => f.Extension.TrimStart('.'),
        }
        : f => _sort switch
        {
            ListSort.Name => f.FileName,
            ListSort.Largest => f.Size,
            _ => (object)f.ModifiedUtc,
        };
        // No marks for size, or for the Added and Largest sorts.
        bool marks = prop is not null
            ? prop != "size"
            : _sort is ListSort.Name or ListSort.Newest;

        if (_grid) { await SendCardsAsync(value, marks); return; }

        var page = Rows;
        if (page.Count == 0) return;  // nothing visible to scrub
        string id = $"{View}:{_open}:{page.Count}:{prop}:{_cols.Desc}:{_sort}:{page[0].Id}:{page[^1].Id}";
        await _scrubber.SendAsync(JS, _tableEl, id, page, value, marks);
    }

    // Anchors, labels and the scrubber's value per page - sent once per page
    private async Task SendCardsAsync(Func<MediaFile, object?> value, bool marks)
    {
        // Nothing to attach to until the grid's element has been rendered
        if (_thumbEl.Context is null) return;
        try
        {
        if (!_cardsAttached)
        {
            _cardsAttached = true;
            _cardsSent = null;  // new element - resend labels even if unchanged
            // One reference is reused across re-attachments and disposed in Dispose.
            _gridRef ??= DotNetObjectReference.Create(this);
            // Audio cards carry no artwork (an album has none to show yet), so
            // they're sized as a tile, not a poster.
            await JS.InvokeVoidAsync("prinotor.photoGrid.attach", _thumbEl, _gridRef, 16,
                new DragZoomOptions([150, 190, 240, 300], 1, "prinotor.cardZoom", ".thumb-art",
                    "Drag to go through the list quickly", new(IsMusic ? 1.0 : 0.625, 70)));
        }
        var files = Shown;
        if (files.Count == 0) return;
        string id = $"{View}:{_open}:{files.Count}:{_sort}:{_gridCols}:{files[0].Id}:{files[^1].Id}";
        // Same view, sort, columns and ends as last sent: nothing new to send.
        if (id == _cardsSent) return;
        _cardsSent = id;
        var (anchors, rows) = ScrubberFeed.For(CardRows(), r => value(r.Row[0]), marks);
        await JS.InvokeVoidAsync("prinotor.photoGrid.labels", _thumbEl, anchors, rows, files.Count);
        }
        catch (Exception e) when (e is JSException or JSDisconnectedException
            or TaskCanceledException or InvalidOperationException) { _cardsSent = null; }
    }

    /// <summary>What prinotor.photoGrid is told about the card grid: the card widths to choose from, the one in use,
    /// where a pick is remembered, what a drag starts on, its tip, and the card's shape.</summary>
    private sealed record DragZoomOptions(int[] Widths, int At, string Key, string Handle, string Hint, CardShape Shape);

    /// <summary>A card's picture as width over height, and the caption under it in pixels.</summary>
    private sealed record CardShape(double Aspect, int Caption);

    private async Task DetachCardsAsync()
    {
        try { await JS.InvokeVoidAsync("prinotor.photoGrid.detach", _thumbEl); }
        catch (Exception e) when (e is JSException or JSDisconnectedException
            or TaskCanceledException or ObjectDisposedException or InvalidOperationException) { }
    }

    public override void Dispose()
    {
        base.Dispose();
        ScrubberFeed.DetachAsync(JS, _tableEl);
        // Only when the grid element was rendered. The detach is not awaited.
        if (_thumbEl.Context is not null) _ = DetachCardsAsync();
        _gridRef?.Dispose();
        Player.Changed -= OnPlayerChanged;
        Notes.Changed -= OnNotesChanged;
        Progress.Changed -= OnProgressChanged;
        Later.Changed -= OnLaterChanged;
        Info.Changed -= OnInfoChanged;
        Tags.Changed -= OnTagsChanged;
        Deleter.Deleted -= OnDeleted;
        Collections.Changed -= OnCollectionsChanged;
        Details.Changed -= OnDetailsChanged;
    }
}
