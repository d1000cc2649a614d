namespace Prinotor.Web.Services;

/// <summary>One fact about a file for the info panel: its group ("Camera", "Format" …, see
/// <see cref="FileMetaService.GroupOrder"/>), what it is, and its value as shown.</summary>
public sealed record MetaLine(string Group, string Label, string Value);
