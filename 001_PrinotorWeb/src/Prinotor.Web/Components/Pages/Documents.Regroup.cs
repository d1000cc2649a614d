using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;

namespace Prinotor.Web.Components.Pages;

public partial class Documents
{
    /// <summary>Recompute what's shown from the loaded documents: the open folder (in its own order), the filters,
    /// the search (names, tags, notes and fields, and the text read from inside, with its excerpt), then the sort.
    /// Ticks on documents no longer shown are dropped, and the view is remembered.</summary>
    private void Regroup()
    {
        // Runs on every regroup; SaveView itself does nothing while a view is being restored or
        // before the first load.
        SaveView();
        var query = AnnotationSearch.Parse(_search);
        var text = query.Text;
        var inFolder = _folderView && _folder is not null;
        IEnumerable<MediaFile> docs = _all;
        if (inFolder)
        {
            // Each id's position in the open folder. ToDictionary needs every id once. Folder
            // items missing from _all (not loaded, or not documents) drop out.
            var order = _folderOrder.Select((id, i) => (id, i)).ToDictionary(p => p.id, p => p.i);
            docs = docs.Where(f => order.ContainsKey(f.Id)).OrderBy(f => order[f.Id]);
        }

        var rows = new List<Row>();
        foreach (var f in docs.Where(PassesFilters))
        {
            var note = _notes.GetValueOrDefault(f.Id);
            if (!AnnotationService.PassesFields(query, note)) continue;
            var hit = _hits.GetValueOrDefault(f.Id);
            double rank = 0;
            if (text.Length > 0)
            {
                // A match in the name ranks above one in the tags, which ranks above one only inside.
                var inName = f.RelativePath.Contains(text, StringComparison.OrdinalIgnoreCase);
                var inTags = _tags.GetValueOrDefault(f.Id)?.Any(t => t.Contains(text, StringComparison.OrdinalIgnoreCase)) == true;
                if (!inName && !inTags && hit is null && !AnnotationSearch.MatchesText(note, text)) continue;
                // The weights never overlap: a name match alone (4) outranks tags plus inside text
                // (3). A match only in notes passes with rank 0.
                rank = (inName ? 4 : 0) + (inTags ? 2 : 0) + (hit is not null ? 1 : 0);
            }
            rows.Add(new Row(f, hit?.Snippet, rank));
        }

        _shown = _sort switch
        {
            DocSort.Newest => [.. rows.OrderByDescending(r => r.File.ModifiedUtc)],
            DocSort.Oldest => [.. rows.OrderBy(r => r.File.ModifiedUtc)],
            DocSort.NameAsc => [.. rows.OrderBy(r => r.File.FileName, StringComparer.CurrentCultureIgnoreCase)],
            DocSort.Largest => [.. rows.OrderByDescending(r => r.File.Size)],
            DocSort.BestMatch => [.. rows.OrderByDescending(r => r.Rank).ThenByDescending(r => r.File.ModifiedUtc)],
            _ => inFolder ? rows : [.. rows.OrderByDescending(r => r.File.Id)],   // Added; a folder keeps its own order
        };

        var ids = _shown.Select(r => r.File.Id).ToHashSet();
        // Ticks on documents no longer shown are dropped, so the selection actions only reach
        // visible rows.
        _selected.RemoveWhere(id => !ids.Contains(id));
        SetSummary();
    }
}
