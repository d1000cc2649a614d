using Prinotor.Core.Catalog;
using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>Photo notes and their fields; `field:value` query terms filter on
/// the fields of a photo's note.</summary>
public sealed class AnnotationService
{
    public event Action<long>? Changed; // mediaId — a note/field changed

    private readonly CatalogDb _catalog;
    public AnnotationService(CatalogDb catalog) => _catalog = catalog;

    public Dictionary<long, MediaAnnotation> All() => _catalog.GetAllAnnotations();
    public MediaAnnotation? Get(long mediaId) => _catalog.GetAnnotation(mediaId);

    public IReadOnlyList<(string Name, int Uses)> FieldNames() => _catalog.GetFieldNames();
    /// <summary>
    /// Blank or whitespace field names return an empty list without touching the catalog. Other
    /// names return at most 50 values.
    /// </summary>
    public IReadOnlyList<string> Values(string field) =>
        string.IsNullOrWhiteSpace(field) ? [] : _catalog.GetFieldValues(field, 50);

    /// <summary>Notes are editing — kids' sessions may not change them.</summary>
    public void Save(long mediaId, string? note, IEnumerable<MediaField> fields)
    {
        // The kids check comes before the write, so a denied session leaves the note unchanged and
        // raises no Changed event.
        ViewerScope.DenyKids("change notes");
        _catalog.SetAnnotation(mediaId, note, fields);
        Changed?.Invoke(mediaId);
    }

    /// <summary>Every field term in the query must match the media's fields.</summary>
    public static bool PassesFields(ParsedQuery q, MediaAnnotation? a) =>
        q.Fields.All(t => t.Matches(a));
}
