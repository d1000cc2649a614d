namespace Prinotor.Core.Catalog;

/// <summary>What a marked scene is about. Stored by name (media_scenes.kind).</summary>
public enum SceneKind { Violence, Nudity, Sexual, Language, Scary, Other }

/// <summary>How a field term compares its value.</summary>
public enum FieldOp { Contains, Equals, Greater, GreaterOrEqual, Less, LessOrEqual }

/// <summary>A parsed search: the free text, and the field:value terms.</summary>
public sealed record ParsedQuery(string Text, IReadOnlyList<FieldTerm> Fields)
{
    public bool IsEmpty => Text.Length == 0 && Fields.Count == 0;
}

/// <summary>One field:value term of a search.</summary>
public sealed record FieldTerm(string Field, FieldOp Op, string Value)
{
    /// <summary>True when the annotation has this field with a value that compares as asked;
    /// an empty Contains term asks only that the field is there.</summary>
    public bool Matches(MediaAnnotation? a) =>
        a is not null && a.Fields.Any(f => f.Name.Equals(Field, StringComparison.OrdinalIgnoreCase)
            && (Op == FieldOp.Contains && Value.Length == 0 || AnnotationSearch.Compare(f.Value, Op, Value)));
}
