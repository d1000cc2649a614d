using Prinotor.Core.Catalog;
using Prinotor.Core.Model;

namespace Prinotor.Premium.Notes;

/// <summary>
/// What was picked on the photo the note was written from: a tag ("Beach")
/// and/or a key/value field (Mood = Ecstatic). Whole picture or one face.
/// The modal and the Find use the same object, so the preview is the edit.
///
/// NoteTags and NoteFields are the bit the note wrote by itself — ReadNote
/// fills them in from the text while the modal is open. They are not folded
/// into Tags until the picks are accepted.
///
/// Two tag lists, never one. Tags is what the source photo already has
/// ("shared 12 of their things") — the reader was told them, so whatever it
/// reads back is a mistake or an assumption. NoteTags is what the
/// sentence added, which is what the modal has to offer to write.
/// </summary>
public sealed record SimilarOffer(
    MediaFile File,
    IReadOnlyList<string> Tags,
    IReadOnlyList<MediaField> Fields,
    string? Note = null,
    IReadOnlyList<string>? NoteTags = null,
    IReadOnlyList<MediaField>? NoteFields = null)
{
    /// <summary>What the note added — the part the modal offers to write.</summary>
    public IReadOnlyList<string> SuggestedTags => NoteTags ?? [];
    /// <summary>
    /// A null NoteFields reads as nothing suggested, so callers always get a list and never check
    /// for null.
    /// </summary>
    public IReadOnlyList<MediaField> SuggestedFields => NoteFields ?? [];

    /// <summary>
    /// Only the note's additions count, so a photo with tags but nothing read from the note has no
    /// suggestions.
    /// </summary>
    public bool HasSuggestions => SuggestedTags.Count > 0 || SuggestedFields.Count > 0;

    /// <summary>
    /// This is the reverse: existing picks count and the note's additions don't. A whitespace-only
    /// note is nothing to share.
    /// </summary>
    public bool HasSomethingToShare =>
        Tags.Count > 0 || Fields.Count > 0 || !string.IsNullOrWhiteSpace(Note);

    /// <summary>The picks, however few. A picture of three things is still one.</summary>
    public string Describe(bool withNote = false) => string.Join(" and ",
        Tags.Select(t => $"“{t}”").Concat(Fields.Select(f => $"{f.Name} = {f.Value}"))
            .Concat(withNote && !string.IsNullOrWhiteSpace(Note) ? ["the note"] : (IEnumerable<string>)[]));
}
