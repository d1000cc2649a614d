namespace Prinotor.Web.Services;

/// <summary>A discovered Smart Album Idea reduced to the two fields the UI uses:
/// <see cref="Key"/> and the display <see cref="Name"/>.</summary>
public sealed record AlbumIdeaName(string Key, string Name);
