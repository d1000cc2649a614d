/*
 * Records for a media file's annotation: a free-text note plus a list of name/value metadata
 * fields.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Prinotor.Core.Catalog;

public sealed record MediaField(string Name, string Value);

/// <summary>A file's user note plus its metadata fields.</summary>
public sealed record MediaAnnotation(string Note, IReadOnlyList<MediaField> Fields)
{
    public static readonly MediaAnnotation Empty = new("", Array.Empty<MediaField>());
    /// <summary>
    /// True only when the note is blank and there are no fields.
    /// </summary>
    public bool IsEmpty => Note.Length == 0 && Fields.Count == 0;
}
