/*
 * Builds a slideshow from the online photos in the current pool, and optionally videos, in the
 * order saved in the slideshow options. It also derives a one-level folder view for a chosen root
 * and path, lays the shown files out in rows for the scrubber, opens documents, and loads tag
 * filter options and applies tags to the selected files. These methods share page fields:
 * FolderView writes _folders and _shown, Chunk rebuilds _rows and _indexOf from _shown, and
 * LoadTagsAsync refills _tags, _tagOptions and _tagNames before pruning _tagSel.
 */
using System.Collections.Concurrent;
using Prinotor.Core.Ai;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Core.Scanning;
using Prinotor.Web.Components.Shared;
using static Prinotor.Web.Components.Shared.Slideshow;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Pages;

public partial class Photos : RootAwarePage
{
    #region Slideshow

    private void StartSlideshow()
    {
        // The options are saved before the slides are built, so they persist even when no slide
        // results.
        Prefs.Save("slideshow.v2", _slideOpts);
        // Only files on online roots are kept, so every slide points at a file that can be loaded.
        var pool = SlidePool().Where(f => f.Kind == MediaKind.Photo || (_slideOpts.Videos && f.Kind == MediaKind.Video))
            .Where(f => Roots.AvailabilityOf(f) == Availability.Online).ToList();
        var slides = new List<Slide>();
        switch (_slideOpts.Order)
        {
            case SlideOrder.ByYear:
                // For example, three 2019 files and one 2021 file give a "2019" header slide
                // reading "3 photo(s)", those three files in date order, then the "2021" header
                // and its file.
                foreach (var year in pool.GroupBy(f => DateOf(f).Year).OrderBy(g => g.Key))
                {
                    slides.Add(new Slide(null, year.Key.ToString(), $"{year.Count():N0} photo(s)"));
                    slides.AddRange(year.OrderBy(DateOf).Select(f => new Slide(f, null, null, SlideCaption(f))));
                }

                break;

            case SlideOrder.ByOccasion:
                // The key pairs the root id with the lowercased folder, so "Trip" and "trip" in
                // one root share a section. Sections are ordered by their earliest date.
                foreach (var occ in pool.GroupBy(f => (f.RootId, f.RelativeFolder.ToLowerInvariant()))
                             .OrderBy(g => g.Min(DateOf)))
                {
                    var f0 = occ.First();
                    // The header uses the last folder segment. Files at the root level fall back
                    // to the root's label, or "Photos" if the root is unknown.
                    var name = f0.RelativeFolder.Length > 0
                        ? Path.GetFileName(f0.RelativeFolder)
                        : Roots.Get(f0.RootId)?.Label ?? "Photos";
                    var from = occ.Min(DateOf);
                    var until = occ.Max(DateOf);
                    // A single day gives "3 March 2020". 3 to 9 March 2020 gives "3 Mar – 9 Mar
                    // 2020". December 2019 to January 2020 gives "Dec 2019 – Jan 2020".
                    var range = from.Date == until.Date ? from.ToString("d MMMM yyyy")
                        : from.Year == until.Year ? $"{from:d MMM} – {until:d MMM yyyy}"
                        : $"{from:MMM yyyy} – {until:MMM yyyy}";
                    slides.Add(new Slide(null, name, $"{range} · {occ.Count():N0} photo(s)"));
                    slides.AddRange(occ.OrderBy(DateOf).Select(f => new Slide(f, null, null, SlideCaption(f))));
                }

                break;

            default:
                // The default branch handles the date and Id orders. Any other order value sorts
                // by a random key, which shuffles the pool.
                IEnumerable<MediaFile> seq = _slideOpts.Order switch
                {
                    SlideOrder.OldestTaken => pool.OrderBy(DateOf),
                    SlideOrder.NewestTaken => pool.OrderByDescending(DateOf),
                    SlideOrder.RecentlyAdded => pool.OrderByDescending(f => f.Id),
                    SlideOrder.OldestAdded => pool.OrderBy(f => f.Id),
                    _ => pool.OrderBy(_ => Random.Shared.Next())
                };
                slides.AddRange(seq.Select(f => new Slide(f, null, null, SlideCaption(f))));
                break;
        }

        _slideSetup = false;
        // An empty result is stored as null rather than as an empty list.
        _slides = slides.Count > 0 ? slides : null;
    }

    // ── Folder timeline ─────────────────────────────────────────────────────────

    private void FolderView(List<MediaFile> list)
    {
        // The first personal-media root is chosen only when no root has been picked yet.
        _fRoot ??= Roots.OfKind(LibraryKind.PersonalMedia).FirstOrDefault()?.Id;
        if (_fRoot is null)
        {
            // With no such root, each root in the list becomes one Folder. Its cover is the first
            // photo, or the first file if there is no photo. _shown is left unchanged.
            _folders = list.GroupBy(f => f.RootId).Select(g => new Folder($"r{g.Key}",
                Roots.Get(g.Key)?.Label ?? "Library", g.Count(),
                g.FirstOrDefault(x => x.Kind == MediaKind.Photo) ?? g.First(), "Library", g.Key, "", null)).ToList();
            return;
        }

        var root = _fRoot.Value;
        var path = _fPath ?? "";
        // The trailing separator stops the path "2020" from matching a folder named "2020-extra".
        var prefix = path.Length == 0 ? "" : path + Path.DirectorySeparatorChar;
        var here = list.Where(f => f.RootId == root).ToList();
        // Only files below the current path are kept, and they are grouped by the next segment,
        // ignoring case. At the top level, "Trips/Rome" counts toward "Trips". Under "Trips",
        // "Trips/Rome/Day1" counts toward "Rome". Files directly in the path fail the length test.
        _folders = here.Where(f => f.RelativeFolder.Length > prefix.Length &&
                                   f.RelativeFolder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .GroupBy(f => f.RelativeFolder[prefix.Length..].Split(Path.DirectorySeparatorChar)[0], StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new Folder($"f{root}:{prefix}{g.Key}", g.Key, g.Count(),
                g.FirstOrDefault(x => x.Kind == MediaKind.Photo) ?? g.First(), null, root, prefix + g.Key, null))
            .ToList();
        // The grid shows only files that sit directly in the current folder.
        _shown = here.Where(f => string.Equals(f.RelativeFolder, path, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private IEnumerable<(string Label, string Path)> FolderCrumbs()
    {
        if (string.IsNullOrEmpty(_fPath)) yield break;
        // "Trips/Rome" yields ("Trips", "Trips") and then ("Rome", "Trips/Rome").
        var parts = _fPath.Split(Path.DirectorySeparatorChar);
        for (var i = 0; i < parts.Length; i++)
            yield return (parts[i], string.Join(Path.DirectorySeparatorChar, parts[..(i + 1)]));
    }

    private void Chunk()
    {
        // Math.Max keeps the chunk size at least 1, because Chunk throws for a size below 1.
        _rows = _shown.Chunk(Math.Max(1, _cols)).ToList();
        _indexOf = new Dictionary<long, int>(_shown.Count);
        // TryAdd keeps the first position if an Id appears twice.
        for (var i = 0; i < _shown.Count; i++) _indexOf.TryAdd(_shown[i].Id, i);
        _scrubberDirty = true;
    }

    /// <summary>
    /// Each row is keyed by its first file: the name for name sorts, the size for Largest, and the
    /// date otherwise. The final argument is false only for the size sort.
    /// </summary>
    private (string[] Headings, object[][] Marks) Scrubber()
        => ScrubberFeed.For(_rows, r => _sort switch
        {
            SortOrder.NameAsc or SortOrder.NameDesc => r[0].FileName,
            SortOrder.Largest => r[0].Size,
            _ => DateOf(r[0]),
        }, _sort is not SortOrder.Largest);

    // ── Documents (PDF / TXT / …) ──────────────────────────────────────────────

    private static bool IsDocument(MediaFile f) => f.Kind == MediaKind.Document;

    /// <summary>
    /// Errors are logged here because an async void method returns no task for a caller to observe.
    /// </summary>
    private async void OpenDocument(MediaFile f)
    {
        // Files on roots that are not online are ignored.
        if (Roots.AvailabilityOf(f) != Availability.Online) return;
        try
        {
            // the browser renders PDF / TXT natively
            if (f.Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
                f.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase))
                await JS.InvokeVoidAsync("open", $"/media/{f.Id}/file", "_blank");
            else OpenExternally(f);
        }
        catch (Exception e) { Log.Error(e, "Opening document"); }
    }

    // ── Tags ────────────────────────────────────────────────────────────────────

    private IReadOnlyList<MultiSelect.Option> RootOptions
        => Roots.OfKind(LibraryKind.PersonalMedia).Select(r => new MultiSelect.Option(r.Id, r.Label, Roots.IsOnline(r.Id) ? null : "offline")).ToList();

    /// <summary>
    /// The hint is the person's media count, or "0" when the person has no entry.
    /// </summary>
    private IReadOnlyList<MultiSelect.Option> PeopleOptions
        => _people.Select(p => new MultiSelect.Option(p.Id, p.Name, _personMedia.GetValueOrDefault(p.Id)?.Count.ToString() ?? "0")).ToList();

    private async Task LoadTagsAsync()
    {
        var (tagsOut, usersOut) = await ViewerScope.Run(() => (Tags.All(), Tags.Mine()));
        _tags = tagsOut.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value.All.ToList());
        var users = usersOut;
        _userTags = users;
        // tag filter: my tags (+ how many files carry them) and the AI word list, most-used first
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Counts, ignoring case, how many loaded files carry each tag name.
        foreach (var f in _all)
        foreach (var t in _tags.GetValueOrDefault(f.Id) ?? Array.Empty<string>())
            counts[t] = counts.GetValueOrDefault(t) + 1;
        var all = new List<(MultiSelect.Option Option, int Uses)>();
        // User tags appear only when at least one file carries them.
        foreach (var t in users.Where(t => counts.ContainsKey(t.Name)))
            all.Add((new MultiSelect.Option(t.Id, t.Name, counts[t.Name].ToString()), counts[t.Name]));
        // AI words get negative ids: index 0 becomes -1. A word that matches a user tag name is
        // skipped, so that tag is listed only once.
        foreach (var (w, i) in AiTagWords.Tags.Select((w, i) => (w, i)))
            if (counts.TryGetValue(w, out var n) && !users.Any(t => t.Name.Equals(w, StringComparison.OrdinalIgnoreCase)))
                all.Add((new MultiSelect.Option(-(i + 1), w, $"{n} · AI"), n));
        // Positive ids (user tags) come first, then each group is sorted by use count, highest
        // first.
        _tagOptions = all.OrderByDescending(o => o.Option.Id > 0).ThenByDescending(o => o.Uses)
            .Select(o => o.Option).ToList();
        _tagNames = _tagOptions.ToDictionary(o => o.Id, o => o.Text);
        // the search handed us a tag (#Vacation): select the matching option and tidy the param up
        if (TagParam is { Length: > 0 } wanted &&
            _tagOptions.FirstOrDefault(o => o.Text.Equals(wanted, StringComparison.OrdinalIgnoreCase)) is { } hit)
        {
            // TagParam is cleared only when a match is found, so the tag is not applied again on
            // the next load.
            _tagSel.Add(hit.Id);
            TagParam = null;
        }
        _tagSel.RemoveWhere(id => !_tagNames.ContainsKey(id));   // a removed AI word can't stay selected forever
    }

    /// <summary>Tags changed: refresh what's on screen.</summary>
    private void OnTagsChanged() => _ = InvokeAsync(async () =>
    {
        // The page reloads tags, regroups and re-renders through InvokeAsync, so the work runs on
        // the component's render context.
        await LoadTagsAsync();
        Regroup();
        StateHasChanged();
    });

    private async Task TagSelectedAsync(ChangeEventArgs e)
    {
        var value = e.Value?.ToString();
        // "new" asks for a name with the browser prompt. Any other value is matched to a user tag
        // by its id text. A cancelled prompt, a blank name or an empty selection stops here.
        var name = value == "new"
            ? await JS.InvokeAsync<string?>("prompt", "New tag (e.g. Beach trip, Grandma, Funny):", "")
            : _userTags.FirstOrDefault(t => t.Id.ToString() == value)?.Name;
        if (string.IsNullOrWhiteSpace(name) || _selected.Count == 0) return;
        try
        {
            // The selection is cleared only on success. An ArgumentException is shown in an alert
            // and leaves the selection in place.
            Tags.AddToMany(_selected, name);
            _flash = $"Tagged {_selected.Count} file(s) “{name.Trim()}”";
            _selected.Clear();
        }
        catch (ArgumentException ex) { await JS.InvokeVoidAsync("alert", ex.Message); }
    }

    /// <summary>
    /// True as soon as any single filter or a non-blank search is set.
    /// </summary>
    private bool FiltersActive => _kinds.Count > 0 || _roots.Count > 0 || _peopleSel.Count > 0 ||
                                  _tagSel.Count > 0 || _favOnly || _watching || _laterOnly ||
                                  _fieldTerms.Count > 0 || !string.IsNullOrWhiteSpace(_search);

    #endregion
}
