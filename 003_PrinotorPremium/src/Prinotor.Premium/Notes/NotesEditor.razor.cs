/*
 * Edits one media file's note, its name/value fields and its tags, and on save reports what
 * changed. OnParametersSet loads the stored annotation and tags once per file id and snapshots the
 * starting note and fields. Save commits and stores everything, then diffs against that snapshot.
 * When a photo or video gains tags, fields or a changed note, Save publishes a SimilarOffer
 * through the shared SimilarOfferState and then raises OnSaved.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Premium;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Premium.Notes;

public partial class NotesEditor : ComponentBase
{
    [Inject] private SimilarMomentsService Moments { get; set; } = default!;
    [Inject] private SimilarOfferState Similar { get; set; } = default!;
    [Inject] private TagService Tags { get; set; } = default!;
    [Inject] private AnnotationService Notes { get; set; } = default!;

    [Parameter, EditorRequired] public MediaFile File { get; set; } = default!;
    [Parameter] public EventCallback OnSaved { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    private string _note = "";
    private List<Row> _rows = new();
    private IReadOnlyList<(string Name, int Count)> _names = Array.Empty<(string, int)>();
    private readonly Dictionary<string, IReadOnlyList<string>> _values = new(StringComparer.OrdinalIgnoreCase);
    private long? _loadedFor;
    private string? _error;
    private TagDraft _tags = new();
    private List<MediaField> _beforeFields = new();
    private string _beforeNote = "";
    private ElementReference _noteBox;
    private bool _focus;

    protected override void OnParametersSet()
    {
        // Parent re-renders re-set parameters, so reloading only on a new file id keeps unsaved
        // edits.
        if (_loadedFor == File.Id) return;
        _loadedFor = File.Id;

        var a = Notes.Get(File.Id);
        _note = a.Note;
        _rows = a.Fields.Select(f => new Row(f.Name, f.Value)).ToList();
        // This snapshot is what Save compares against to decide which fields are new.
        _beforeFields = a.Fields.ToList();
        _beforeNote = a.Note;
        _names = Notes.FieldNames();
        _values.Clear();
        _error = null;
        // This flag makes the next render move focus into the note box once.
        _focus = true;
        _tags = TagDraft.For(Tags, File.Id);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_focus) return;
        _focus = false;
        // Focus failures are ignored, so they never break the editor.
        try { await _noteBox.FocusAsync(); } catch { }
    }

    private IReadOnlyList<string> ValuesFor(string name)
    {
        name = name.Trim();
        // Suggestions come only for known field names, and each lookup is cached
        // case-insensitively until the next load.
        if (name.Length == 0 || !_names.Any(n => n.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return Array.Empty<string>();
        return _values.TryGetValue(name, out var v) ? v : _values[name] = Notes.Values(name);
    }

    private void AddRow(string? name) => _rows.Add(new Row(name ?? "", ""));

    private async Task Save()
    {
        try
        {
            // When Commit returns false, nothing is stored and OnSaved is not raised.
            if (!_tags.Commit()) return;
            var fields = _rows.Select(r => new MediaField(r.Name.Trim(), r.Value.Trim())).ToList();
            Notes.Save(File.Id, _note, _rows.Select(r => new MediaField(r.Name, r.Value)));
            _tags.Save(Tags, File.Id);
            var newTags = _tags.NewTags;
            // A field is new only if both parts are non-empty and no starting pair matches both,
            // ignoring case; with Place=Rome before, Place=rome is not new but Place=Paris is.
            var newFields = fields.Where(f => f.Name.Length > 0 && f.Value.Length > 0
                && !_beforeFields.Any(b => b.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase)
                                        && b.Value.Equals(f.Value, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            var note = (_note ?? "").Trim();
            // The comparison is ordinal, so a case-only change still counts as a fresh note.
            var freshNote = note.Length > 0 && !note.Equals(_beforeNote.Trim(), StringComparison.Ordinal);

            var nameMatches = new List<string>();
            var noteFieldMatches = new List<MediaField>();
            if (freshNote)
                (nameMatches, noteFieldMatches) = Moments.ReadNote(note, [.. _tags.Mine, .. _tags.Ai], fields);

            // Any change at all makes an offer, but only for photos and videos.
            if ((newTags.Count > 0 || newFields.Count > 0 || freshNote)
                && File.Kind is MediaKind.Photo or MediaKind.Video)
                Similar.Set(new SimilarOffer(File, newTags, newFields, freshNote ? note : null, nameMatches, noteFieldMatches));
        }
        catch (ArgumentException e)
        {
            // The message stays in _error and the editor keeps its current state.
            _error = e.Message;
            return;
        }

        // Clearing this forces a reload from storage even if the same file is shown again.
        _loadedFor = null;
        await OnSaved.InvokeAsync();
    }

    private async Task OnKey(KeyboardEventArgs e)
    {
        // Ctrl+Enter saves the same way as the save action.
        if (e.Key == "Enter" && e.CtrlKey) await Save();
    }

    /// <summary>
    /// Mutable properties let the inputs edit the rows in place.
    /// </summary>
    private sealed class Row(string name, string value)
    {
        public string Name { get; set; } = name;
        public string Value { get; set; } = value;
    }
}
