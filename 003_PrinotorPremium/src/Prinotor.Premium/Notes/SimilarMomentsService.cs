using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;

namespace Prinotor.Premium.Notes;

/// <summary>
/// The groundwork behind "Find similar moments": turn a note into the
/// tags and fields the Find looks for, gather each photo's signals
/// (place, face, look), and hand them to SimilarMoments.Find.
///
/// Find only reads; Apply and AcceptFromNote write the picks onto photos.
/// </summary>
public sealed class SimilarMomentsService(
    CatalogDb catalog,
    RootRegistry roots,
    BestShots best,
    IPlaces places,
    IPeople faces,
    ISmartSearch ai,
    TagService tags,
    AnnotationService notes)
{
    /// <summary>Every photo that is like the offer, best match first.</summary>
    public List<(MediaFile File, MomentMatch Match)> Find(SimilarOffer offer)
    {
        // Only visible photos from picture libraries take part in Find —
        // a match is a photo, never a recording.
        var files = catalog.QueryMedia(new CatalogDb.MediaQuery { IncludeMissing = false })
            .Where(f => f.Kind is MediaKind.Photo
                     && !f.IsHidden
                     && roots.Get(f.RootId)?.Kind is LibraryKind.PersonalMedia)
            .ToList();

        var taken = best.TakenDates();
        var where = places.All();
        var names = faces.IsInstalled ? (IReadOnlyDictionary<long, IReadOnlyList<string>>)faces.NamesByMedia() : new Dictionary<long, IReadOnlyList<string>>();
        var looks = ai.LooksAlikeTo(offer.File.Id);

        // The home: the place most of the family's pictures are taken, so the
        // picture said to be "home" can actually be judged against something.
        string? home = where.Values.GroupBy(PlaceText.Label)
            .OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;

        var allTags = tags.All();
        var allNotes = notes.All();

        // A photo that already wears every pick of the offer is no match.
        bool Tagged(MediaFile f, string t) =>
            allTags.GetValueOrDefault(f.Id)?.Has(t) ?? false;

        // False when the offer has no tags or fields, so an offer with only a note excludes
        // nothing.
        bool AlreadyHas(MediaFile f) =>
            (offer.Tags.Count > 0 || offer.Fields.Count > 0) &&
            offer.Tags.All(t => Tagged(f, t)) &&
            offer.Fields.All(fd =>
                allNotes.GetValueOrDefault(f.Id) is { } n &&
                n.Fields.Any(x => x.Name.Equals(fd.Name, StringComparison.OrdinalIgnoreCase)
                               && x.Value.Equals(fd.Value, StringComparison.OrdinalIgnoreCase)));

        var byId = files.ToDictionary(f => f.Id);
        // Falls back to the offer's own file when the source is not in the pool, e.g. a hidden
        // photo.
        var source = byId.GetValueOrDefault(offer.File.Id) ?? offer.File;

        // The last value is true only when the place label equals the home label exactly. It is
        // false when there is no place or no home.
        MomentFacts Facts(MediaFile f) => new(f.Id, best.Taken(f, taken),
            taken.ContainsKey(f.Id), where.GetValueOrDefault(f.Id)?.Lat,
            where.GetValueOrDefault(f.Id)?.Lon,
            where.GetValueOrDefault(f.Id) is { } p ? PlaceText.Label(p) : null,
            names.GetValueOrDefault(f.Id) ?? [],
            looks.TryGetValue(f.Id, out var l) ? l : null, f.RelativeFolder,
            where.GetValueOrDefault(f.Id) is { } pl && PlaceText.Label(pl) is { } label && label == home);

        // The source itself and photos that already carry every pick are never candidates.
        var candidates = files
            .Where(f => f.Id != source.Id && !AlreadyHas(f))
            .Select(Facts).ToList();

        return SimilarMoments.Find(Facts(source), candidates, 80)
            .Select(m => (byId[m.Id], m)).ToList();
    }

    /// <summary>
    /// The whole note, read: the tags and fields it names, with the
    /// library's own tags, the known place names and the people's names
    /// to go by. Whatever the source photo already has is left out.
    /// </summary>
    public (List<string> Tags, List<MediaField> Fields) ReadNote(string note,
        IReadOnlyCollection<string> hasTags, IReadOnlyCollection<MediaField> hasFields)
    {
        var existingTags = tags.Mine().Select(t => t.Name);
        // Cities, regions and country names from places, plus every Location field value,
        // de-duplicated ignoring case.
        var knownPlaces = places.All().Values
            .SelectMany(p => new[] { p.City, p.Region, PlaceText.CountryName(p.Country) })
            .OfType<string>()
            .Concat(notes.Values("Location"))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var (noteTags, fields) = NoteReader.Read(note, existingTags, knownPlaces, catalog.GetPeople().Select(p => p.Name));

        // The source photo already carries what the reader was told about,
        // so reading it back is an echo, not a suggestion.
        return (

        [.. noteTags.Where(t => !hasTags.Contains(t, StringComparer.OrdinalIgnoreCase))],
        [.. fields.Where(f => !hasFields.Any(h =>
                h.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase)
                && h.Value.Equals(f.Value, StringComparison.OrdinalIgnoreCase)))]);
    }

    /// <summary>
    /// Take the picks ticked in the modal into the offer, next to the tags
    /// and fields it already had, and clear the note's suggestions. Only the
    /// ticked picks are written onto the source photo.
    /// </summary>
    public SimilarOffer AcceptFromNote(SimilarOffer offer,
        IReadOnlyCollection<string> keepTags,
        IReadOnlyCollection<MediaField> keepFields)
    {
        // The returned offer keeps its earlier picks plus the kept ones. The note suggestions are
        // cleared, so they are not offered twice.
        var accepted = offer with { Tags = [.. offer.Tags, .. keepTags], Fields = [.. offer.Fields, .. keepFields], NoteTags = [], NoteFields = [] };
        // Only the newly kept picks are written, onto the source photo alone, and without the
        // note.
        Apply(accepted with { Tags = [.. keepTags], Fields = [.. keepFields] }, [offer.File], false);
        return accepted;
    }

    /// <summary>
    /// Write the offer's tags and fields onto every given photo. A field of
    /// the same name is replaced by the offer's; the note is added only
    /// where it isn't there yet.
    /// </summary>
    public int Apply(SimilarOffer offer, IReadOnlyList<MediaFile> files, bool withNote = false)
    {
        // Checked before the empty-list return, so kids are refused even with no files.
        Prinotor.Core.Profiles.ViewerScope.DenyKids("change tags");
        if (files.Count == 0) return 0;

        foreach (var t in offer.Tags)
            tags.AddToMany(files.Select(f => f.Id), t);

        // The note is written only when withNote is set.
        var note = withNote ? offer.Note?.Trim() : null;
        if (offer.Fields.Count > 0 || !string.IsNullOrEmpty(note))
            foreach (var f in files)
            {
                var existing = notes.Get(f.Id);

                // Fields the offer names are replaced; the rest stay.
                var fields = existing.Fields
                    .Where(x => !offer.Fields.Any(o => o.Name.Equals(x.Name, StringComparison.OrdinalIgnoreCase)))
                    .Concat(offer.Fields).ToList();

                // The note is appended on a new line unless it is already contained, ignoring
                // case, e.g. "Beach day" with "Sunset" becomes "Beach day\nSunset".
                var text = string.IsNullOrEmpty(note) || existing.Note.Contains(note, StringComparison.OrdinalIgnoreCase)
                    ? existing.Note
                    : existing.Note.Length == 0 ? note : $"{existing.Note.TrimEnd()}\n{note}";

                notes.Save(f.Id, text, fields);
            }

        // The number of files given, whether or not each one changed.
        return files.Count;
    }
}
