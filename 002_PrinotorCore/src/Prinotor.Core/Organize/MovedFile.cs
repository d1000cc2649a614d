namespace Prinotor.Core.Organize;

/// <summary>One file actually moved — what was and where it landed, everything needed to undo it.</summary>
public sealed record MovedFile(
    long MediaId,
    long RootId,
    string FromRel,
    string ToRel,
    IReadOnlyList<(string From, string To)> Sidecars,
    // Set for a cross-root move: the root the file left (RootId is where it arrived). Null for a
    // within-root move.
    long? FromRootId = null);

/// <summary>What a move or an undo did — files that moved, and the ones it wouldn't touch.</summary>
public sealed record MoveOutcome(
    IReadOnlyList<MovedFile> Moved,
    IReadOnlyList<string> Problems,
    int AlreadyThere = 0,
    IReadOnlyList<string>? Created = null)
{
    /// <summary>One short sentence for the batch log.</summary>
    public string Summary
    {
        get
        {
            // "N0" adds thousands separators in the current culture.
            var s = Moved.Count == 1 ? "Moved 1 file." : $"Moved {Moved.Count:N0} files.";
            if (AlreadyThere > 0) s += $" {AlreadyThere} already there.";
            // Only the first three problems are listed, and an ellipsis marks that more were left
            // out.
            if (Problems.Count > 0) s += $" {Problems.Count} not moved: {string.Join("; ", Problems.Take(3))}{(Problems.Count > 3 ? "…" : "")}";
            return s;
        }
    }
}
