using System.Text.Json;

namespace Prinotor.Premium.Ideas;

/// <summary>One library row, already reduced to what the sorter needs.</summary>
public sealed record IdeaPhoto(
	long Id,
	DateTime Taken,
	string? Place,
	IReadOnlyList<string> People,   // detected faces + recognised names
	IReadOnlyList<string> Tags,     // AI / descriptive tags
	double Best,                    // best pick score 0..100, 0 = unrated
	bool CameraDate = true);        // false = recovered date, never *the* year

/// <summary>An album idea: a group of photos the model believes belong together.</summary>
public sealed record AlbumIdea(
	string Key,                 // stable id for keep / dismiss memory
	string Name,                // a real album title
	DateTime From, DateTime To, // the span it covers
	IReadOnlyList<long> Ids,    // the photos in it, in order
	IReadOnlyList<long> Covers, // a few best shots to lead with
	string Why);                // one line on what ties them

/// <summary>A named theme (Christmas eves, beers with friends...) and its photos.</summary>
public sealed record ThemeMatch(
	string Key,
	string Name,          // the theme, as you would say it
	string What,          // one line - what is in it, or what it is missing
	IReadOnlyList<long> Ids);
