using System.Text.RegularExpressions;
using Prinotor.Core.Model;

namespace Prinotor.Core.Catalog;

/// <summary>
/// A label you choose, pinned on any item. "Watch tonight", "Forms",
/// "Birthday 2019", whatever the library is actually about.
/// </summary>
public sealed record UserTag(long Id, string Name, IReadOnlyDictionary<LibraryKind, int> Counts)
{
    public int Total => Counts.Values.Sum();
}

public static partial class TagRules
{
    public const int MaxLength = 40;

    /// <summary>Trim, collapse spaces. Rejects empty or overlong names.</summary>
    public static string Clean(string name)
    {
        // Null is treated as empty, so it throws ArgumentException. Runs of any whitespace
        // collapse before the length check, so "a   b" counts as three characters.
        var value = Spaces().Replace(name ?? "", " ").Trim();
        if (value.Length == 0) throw new ArgumentException("Type a tag name.");
        if (value.Length > MaxLength) throw new ArgumentException($"Tags can be at most {MaxLength} characters.");
        return value;
    }

    [GeneratedRegex(@"\s+")] private static partial Regex Spaces();
}
