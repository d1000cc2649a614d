namespace Prinotor.Core.Model;

public sealed record BackupSet(long Id, string Key, string Name, int Sort, IReadOnlyDictionary<string, string> Roots, IReadOnlyList<BackupDisk> Disks, DateTime CreatedUtc, IReadOnlySet<string> Contents)
{
    // The reserved members every set can carry besides root:<id> selections.
    public const string AppData = nameof(AppData);
    public const string Vault = nameof(Vault);
    public static readonly string[] DefaultContents = [nameof(LibraryKind.PersonalMedia), AppData];

    // Whether a library counts as selected, either by its own root token or by its kind. A Reserved folder is never offered.
    public bool Includes(LibraryRoot root) =>
        root.Kind != LibraryKind.Reserved && (Contents.Contains(RootToken(root.Id)) || Contents.Contains(root.Kind.ToString()));

    public static string RootToken(long rootId) => "root:" + rootId;

    // Flips one library on or off. Every library selected so far becomes an explicit root token, and the
    // AppData and Vault members carry over.
    public IReadOnlyList<string> Toggle(LibraryRoot root, IEnumerable<LibraryRoot> allLibraries)
    {
        // Kind entries are expanded to root tokens and dropped, so only libraries in allLibraries
        // stay selected.
        var tokens = allLibraries.Where(Includes).Select(r => RootToken(r.Id)).ToHashSet();
        // Remove fails when the token is absent, meaning the library was off; then it is added.
        if (!tokens.Remove(RootToken(root.Id))) tokens.Add(RootToken(root.Id));
        // Root tokens alone would lose these members.
        if (Contents.Contains(AppData)) tokens.Add(AppData);
        if (Contents.Contains(Vault)) tokens.Add(Vault);
        return tokens.ToList();
    }
}
