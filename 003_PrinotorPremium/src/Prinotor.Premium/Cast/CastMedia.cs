using Prinotor.Core.Model;

namespace Prinotor.Premium.Cast;

/// What a TV loads into its player.
public sealed record CastMedia(string Url, string ContentType, string Title,
    MediaKind Kind, double StartSeconds, long? Size, bool Converted);
