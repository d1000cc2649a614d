using System.Text;
using System.Text.RegularExpressions;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;

namespace Prinotor.Web.Services;

/// <summary>Questions about what is in the libraries ("how many photos do I have?", "how much space do my
/// videos take?"), answered straight from the catalog: counts and sizes for every library, no AI needed.</summary>
public sealed partial class DirectAnswers(CatalogDb catalog)
{
    /// <summary>The counts and sizes asked about, or null when the question isn't about them. Only the owner
    /// gets them: a profile may not see every library.</summary>
    public string? Answer(string question)
    {
        var q = " " + question.ToLowerInvariant().Replace('’', '\'') + " ";
        var asked = HowMany().Match(q);
        if (!asked.Success || ViewerScope.Current is not null) return null;

        // The kind named in the question, or every kind.
        var word = asked.Groups["what"].Value;
        MediaKind[] kinds = word switch
        {
            "photos" or "pictures" or "pics" => [MediaKind.Photo],
            "videos" or "movies" or "films" => [MediaKind.Video],
            "songs" or "tracks" or "music" => [MediaKind.Audio],
            "documents" => [MediaKind.Document],
            _ => [MediaKind.Photo, MediaKind.Video, MediaKind.Audio, MediaKind.Document, MediaKind.Other],
        };

        var counts = catalog.GetRootKindCounts();
        var sizes = catalog.GetRootKindBytes();
        var libraries = catalog.GetRoots()
            .Select(r => (Root: r, Counts: counts.GetValueOrDefault(r.Id), Bytes: kinds.Sum(k => sizes.GetValueOrDefault((r.Id, k)))))
            .Where(l => l.Counts is not null && kinds.Any(k => l.Counts.GetValueOrDefault(k) > 0))
            .ToList();
        if (libraries.Count == 0)
            return kinds.Length == 1
                ? $"You don't have any {Name(kinds[0], 2)} in Prinotor yet. Add the folders they are in under **Libraries** (or **Find my media**)."
                : "Your libraries are empty so far. Add your folders under **Libraries** (or **Find my media**): Prinotor reads them where they are.";

        var totals = kinds.Select(k => (Kind: k, Count: libraries.Sum(l => l.Counts!.GetValueOrDefault(k))))
            .Where(t => t.Count > 0).ToList();
        var sb = new StringBuilder("You have ")
            .Append(string.Join(", ", totals.Select(t => $"**{t.Count:N0} {Name(t.Kind, t.Count)}**")))
            .Append($" (in {libraries.Count} librar{(libraries.Count == 1 ? "y" : "ies")}, {Format.Size(libraries.Sum(l => l.Bytes))} in all):\n");
        foreach (var (root, rootCounts, bytes) in libraries)
            sb.AppendLine($"- **{root.Label ?? Path.GetFileName(root.Path)}**: " +
                          string.Join(", ", kinds.Where(k => rootCounts!.GetValueOrDefault(k) > 0)
                              .Select(k => $"{rootCounts![k]:N0} {Name(k, rootCounts[k])}")) +
                          $" · {Format.Size(bytes)}");
        return sb.ToString().TrimEnd();
    }

    private static string Name(MediaKind kind, int count) => (kind switch
    {
        MediaKind.Photo => "photo",
        MediaKind.Video => "video",
        MediaKind.Audio => "song",
        MediaKind.Document => "document",
        _ => "other file",
    }) + (count == 1 ? "" : "s");

    [GeneratedRegex(@"how many (of )?(my |the )?(?<what>photos|pictures|pics|videos|songs|tracks|movies|films|documents|files)|how (much (space|room|storage)|big|large) (do|does|are|is) (all )?(my|the) (?<what>photos|pictures|videos|songs|music|movies|films|documents|files|librar)|what'?s in my librar")]
    private static partial Regex HowMany();
}
