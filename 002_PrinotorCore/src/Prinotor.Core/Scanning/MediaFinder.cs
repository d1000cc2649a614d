using Prinotor.Core.Policy;
using Prinotor.Core.Model;

namespace Prinotor.Core.Scanning;

/// <summary>
/// Finds folders that are mostly one kind of media and proposes them for managing.
/// </summary>
public static class MediaFinder
{
    public const long MovieBytes = 300L * 1024 * 1024;

    // A folder is proposal-able in three ways, in order of confidence:
    //   1. Not a start and not holding skipped or known folders: 75% one kind, with enough of it.
    //   2. Already known: proposed as it is now, and marked mixed when it is no longer pure.
    //   3. A parent whose own files are enough of one kind takes over its children's proposals.
    //
    // Inbox folders are always proposed as Downloads.
    private const int MinPhotos    = 20;
    private const int MinSongs     = 15;
    private const int MinMovies    = 2;
    private const int MinDocuments = 15;
    private const int MinInbox     = 5;

    // Share of the weighted count that one kind must reach.
    private const double Purity = 0.75;


    /// <summary>
    /// A file with any of these flags is still counted, but it is never taken as a sample.
    /// </summary>
    private const FileAttributes NotLocal = FileAttributes.Offline | (FileAttributes)0x400000 | (FileAttributes)0x40000; // RecallOnDataAccess, RecallOnOpen

    // Folder names that are never descended into.
    private static readonly HashSet<string> SkipNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Program Files", "Program Files (x86)", "ProgramData", "AppData",
        "$Recycle.Bin", ".prinotor-deleted", "System Volume Information", "$WINDOWS.~BT",
        "$WinREAgent", "Recovery", "PerfLogs", "MSOCache", "Intel", "AMD", "NVIDIA",
        "Drivers", "WindowsApps", "node_modules", ".git", ".svn", ".vs", ".vscode",
        ".idea", ".nuget", ".gradle", ".cache", "__pycache__", "site-packages",
        // gaming platforms -- game files, never something to move
        "steamapps", "SteamLibrary", "Steam", "Epic Games", "Origin Games",
        "XboxGames", "Riot Games", "GOG Games", "Battle.net",
        // build, package and temp directories
        "Temp", "tmp", "Cache", "Caches", "obj", "packages", "Android",
        "Application Data", "Local Settings",
    };

    // "Real documents" -- only these count as documents.
    private static readonly HashSet<string> RealDocuments = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx",
        ".odt", ".ods", ".odp", ".rtf", ".epub", ".pages", ".numbers", ".key",
    };

    // Folder names of a program's own parts: an application folder under one of these
    // makes its parent an application too.
    private static readonly HashSet<string> ProgramParts = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "bin64", "lib", "lib64", "libs", "plugins", "runtime", "runtimes", "x64", "x86", "jre", "Binaries", "dlls", "platforms",
    };

    // Anything with an executable in it is the workspace's, not ours.
    private static readonly HashSet<string> AppFiles = new(StringComparer.OrdinalIgnoreCase)
    { ".exe", ".dll", ".pak", ".asar", ".so", ".dylib" };

    /// <summary>
    /// A folder's counts: its own files, with its non-empty children added in.
    /// </summary>
    private sealed class Node
    {
        public readonly string Path;
        public readonly List<Node> Children = new();

        public int Photos, Videos, Movies, Songs, Documents;
        public long Bytes;
        public DateTime? Newest;

        /// <summary>Something under here is a skipped path.</summary>
        public bool ContainsSkip;

        /// <summary>Something under here is a known or inbox folder.</summary>
        public bool ContainsKnown;
        public bool IsApp;

        /// <summary>Up to four previewable photos from this folder and below.</summary>
        public readonly List<string> Samples = new();

        /// <summary>The counts of this folder's own files, before the children are added.</summary>
        public (int Photos, int Videos, int Movies, int Songs, int Documents, long Bytes) Direct;

        public Node(string path) { Path = path; }

        public void Add(Node c)
        {
            Photos += c.Photos; Videos += c.Videos; Movies += c.Movies; Songs += c.Songs; Documents += c.Documents;
            Bytes  += c.Bytes;
            // A child with no Newest never replaces a set value, because a comparison with null is
            // false.
            if (Newest is null || c.Newest > Newest) Newest = c.Newest;
            ContainsSkip  |= c.ContainsSkip;
            ContainsKnown |= c.ContainsKnown;

            // At most four samples per folder.
            foreach (var s in c.Samples)
            {
                // Returning here is harmless only because copying samples is the last step.
                // Anything added after the loop would be skipped once four samples are held.
                if (Samples.Count >= 4) return;
                Samples.Add(s);
            }
        }

        /// <summary>
        /// Movies are left out because every movie is also counted in Videos. A node with only a
        /// skipped path below is kept, so that its ContainsSkip reaches the parent.
        /// </summary>
        public bool Empty => Photos + Videos + Songs + Documents == 0 && !ContainsSkip;
    }

    private sealed class Walk
    {
        private readonly List<string>          _skips;
        private readonly IProgress<FinderProgress>? _progress;
        private readonly CancellationToken     _ct;
        private readonly int                   _maxFolders;
        private readonly long                  _movieBytes;
        private readonly HashSet<string>       _special;
        private int _folders, _files;

        public Walk(List<string> skips, IProgress<FinderProgress>? progress, CancellationToken ct,
                    int maxFolders, long movieBytes, HashSet<string> special)
        {
            _skips = skips; _progress = progress; _ct = ct; _maxFolders = maxFolders;
            _movieBytes = movieBytes; _special = special;
        }

        /// <summary>
        /// A junction, or a symlink to a directory. These count as directories and enumerate,
        /// and a walk that follows them can list the same files twice and proposes from what it
        /// found: a cycle can run until the cap.
        /// </summary>
        private static bool IsRealFolder(DirectoryInfo d)
        {
            if (!d.Attributes.HasFlag(FileAttributes.ReparsePoint)) return true;
            // A reparse point with no link target is still walked. When the target cannot be read,
            // the folder is not followed.
            try { return d.LinkTarget is null; } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        }

        private static readonly EnumerationOptions Listing = new()
        {
            IgnoreInaccessible = true, RecurseSubdirectories = false, ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary,
        };

        public Node? Visit(string path, bool isStart = false)
        {
            _ct.ThrowIfCancellationRequested();
            // The counter is shared by every start. Once it hits the cap, each further Visit
            // returns null and the rest of the tree is left out.
            if (_folders >= _maxFolders) return null;
            _folders++;

            if (_folders % 250 == 0)
                _progress?.Report(new FinderProgress(_folders, _files, path));

            var node = new Node(path);
            List<FileInfo> files;
            List<DirectoryInfo> dirs;
            try
            {
                var dir = new DirectoryInfo(path);
                files = dir.EnumerateFiles("*", Listing).ToList();
                dirs  = dir.EnumerateDirectories("*", Listing).ToList();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }

            // Three or more libraries, or an .exe together with a library, make the folder an
            // application -- unless it is a start or a known/inbox folder.
            var exes = files.Count(f => AppFiles.Contains(f.Extension) && !f.Extension.Equals(".exe", StringComparison.OrdinalIgnoreCase));
            var owns = files.Count(f => f.Extension.Equals(".exe", StringComparison.OrdinalIgnoreCase));

            var special = _special.Contains(SafeNormalize(path) ?? "");
            // A fresh node is returned, so an application folder contributes no counts.
            if (!isStart && !special && (exes >= 3 || owns >= 1 && exes >= 1)) return new Node(path) { IsApp = true };

            foreach (var f in files)
            {
                if (MediaTypes.IsMacMetadata(f.Name)) continue;
                var kind = MediaTypes.Classify(f);
                if (kind is null) continue;

                long bytes;
                // Length throws if the file was deleted after it was listed.
                try { bytes = f.Length; } catch (IOException) { continue; }   // racing a delete

                switch (kind)
                {
                    case MediaKind.Photo:
                        // Photos under 30 KiB (30,720 bytes) are not counted.
                        if (bytes < 30720) continue;       // a thumbnail, not a photo
                        node.Photos++;
                        if (node.Samples.Count < 4
                            && (f.Attributes & NotLocal) == 0
                            && IsPreviewable(f.Extension))
                            node.Samples.Add(f.FullName);
                        break;
                    case MediaKind.Video:
                        // A movie, or home video -- decided by size.
                        if (bytes >= _movieBytes)                 
                        { node.Movies++; node.Videos++; }
                        else if (bytes >= 512_000) node.Videos++;
                        else continue;
                        break;
                    // Audio under 200 KiB (204,800 bytes) is ignored.
                    case MediaKind.Audio:       if (bytes < 204_800) continue; node.Songs++;     break;
                    case MediaKind.Document:
                        // Documents under 1 KiB are ignored.
                        if (!RealDocuments.Contains(f.Extension) || bytes < 1024) continue;  // only the genuine formats;
                        node.Documents++;  break;
                    default: continue;
                }

                // Only files that were counted add to Bytes and Newest.
                node.Bytes += bytes;
                _files++;
                var w = f.LastWriteTimeUtc;
                if (node.Newest is null || w > node.Newest) node.Newest = w;
            }

            foreach (var d in dirs)
                if (!SkipNames.Contains(d.Name) && !d.Name.StartsWith('.') && IsRealFolder(d))
                {
                    var full = d.FullName;
                    // A skipped path below marks this node and, through Add, every ancestor. That
                    // rules them all out of proposals (1) to (3).
                    if (_skips.Any(s => RootPolicy.IsWithin(s, full))) { node.ContainsSkip = true; continue; }

                    var child = Visit(full);
                    if (child is null) continue;

                    if (child.IsApp)
                    {
                        // An application under one of the program part names makes this folder
                        // the application, unless it is a start or a known/inbox folder.
                        if (!isStart && !special && ProgramParts.Contains(d.Name))
                            return new Node(path) { IsApp = true };
                        continue;   // a nested app's folder is not something we hoist up
                    }

                    // A known or inbox folder below marks this one.
                    if (_special.Contains(SafeNormalize(full) ?? "")) node.ContainsKnown = true;

                    if (!child.Empty) node.Children.Add(child);
                }
            // This snapshot must come before the children are added. Rule (3) judges a folder by
            // its own files only.
            node.Direct = (node.Photos, node.Videos, node.Movies, node.Songs, node.Documents, node.Bytes);
            foreach (var c in node.Children) node.Add(c);
            return node;
        }

        // What is worth showing on a card: things you can tell apart at thumbnail size, and that
        // are unambiguous about what they are. RAW is not among them -- the JPEG preview is there,
        // but a .cr2 as the sample would give every sidecar a wrong-looking first file.
        private static bool IsPreviewable(string ext) => ext.ToLowerInvariant() is
            ".jpg" or ".jpe" or ".png" or ".gif" or ".bmp" or ".tif" or ".jpeg" or ".jfif" or ".heic" or ".webp" or ".tiff";
    }

    /// <summary>
    /// Weighted counts per kind: photos and home videos together, movies times 20,
    /// songs as they are, documents at half.
    /// </summary>
    private static (double Photos, double Movies, double Songs, double Documents) Weights(
        int photos, int videos, int movies, int songs, int documents)
        => (photos + (videos - movies), movies * 20, songs * 1, documents * 0.5);

    /// <summary>The kind with the largest weight, and its share of the total.</summary>
    private static (FoundKind Kind, double Purity) Dominant(int photos, int videos, int movies, int songs, int documents)
    {
        // Example: 30 photos and 10 videos, of which 2 are movies, plus 10 documents. The weights
        // are photos 38, movies 40 and documents 5, so Movies wins at 40/83 ≈ 0.48.
        var (p, m, s, d) = Weights(photos, videos, movies, songs, documents);
        var total = p + m + s + d;
        // No media gives a share of 0, which never reaches Purity.
        if (total <= 0) return (FoundKind.Photos, 0);

        // MaxBy keeps the first of equal counts, so ties go in this order: Photos, Movies, Music,
        // Documents.
        var best = new[]
        {
            (Kind: FoundKind.Photos,    Count: p),
            (Kind: FoundKind.Movies,    Count: m),
            (Kind: FoundKind.Music,     Count: s),
            (Kind: FoundKind.Documents, Count: d),
        }.MaxBy(x => x.Count);

        return (best.Kind, best.Count / total);
    }

    /// <summary>
    /// Every kind other than these three is judged by its document count.
    /// </summary>
    private static bool Enough(FoundKind kind, int photos, int videos, int movies, int songs, int documents) => kind switch
    {
        FoundKind.Photos    => photos + (videos - movies) >= MinPhotos,
        FoundKind.Movies    => movies >= MinMovies,
        FoundKind.Music     => songs >= MinSongs,
        _                   => documents >= MinDocuments,
    };

    public static IReadOnlyList<FoundFolder> Find(
        IEnumerable<string> starts,
        IReadOnlyCollection<string> skip,
        IProgress<FinderProgress>? progress = null,
        CancellationToken ct = default,
        int maxFolders = 400_000,
        long movieBytes = MovieBytes,
        IReadOnlyCollection<string>? inboxes = null,
        IReadOnlyCollection<string>? known = null)
    {
        // Paths that fail to normalize are dropped.
        var inbox   = (inboxes ?? Array.Empty<string>()).Select(SafeNormalize).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);

        var skipping = skip.Where(s => !string.IsNullOrWhiteSpace(s)).Select(SafeNormalize).OfType<string>().ToList();

        // Known folders that are not inboxes.
        var mine   = (known ?? Array.Empty<string>()).Select(SafeNormalize).OfType<string>().Where(k => !inbox.Contains(k)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var special = new HashSet<string>(inbox);
        foreach (var p in mine) special.Add(p);
        // One Walk serves every start, so the folder cap covers the whole run.
        var run = new Walk(skipping, progress, ct, maxFolders, movieBytes, special);

        var found = new List<FoundFolder>();
        // When one start lies inside another, it is walked twice. The GroupBy below keeps the
        // first proposal for each path.
        foreach (var start in starts.Select(SafeNormalize).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            if (skipping.Any(s => RootPolicy.IsWithin(s, start))) continue;
            if (!Directory.Exists(start)) continue;
            var node = run.Visit(start, isStart: true);
            if (node is not null) Pick(node, isStart: true, found, inbox, mine);
        }

        // The result is ordered by the enum order of Kind, then largest first.
        return found
            .GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(f => f.Kind)
            .ThenByDescending(f => f.Bytes)
            .ToList();
    }

    /// <summary>Walk down. Propose at the first pure folder; absorb children into it.</summary>
    private static void Pick(Node node, bool isStart, List<FoundFolder> found,
        HashSet<string> inbox, HashSet<string> mine)
    {
        // An inbox is proposed as Downloads once it holds enough media.
        if (inbox.Contains(SafeNormalize(node.Path) ?? ""))
        {
            // Movies are already inside Videos. Children of an inbox are never proposed on their
            // own.
            if (node.Photos + node.Videos + node.Songs + node.Documents >= MinInbox)
                found.Add(ToFound(node, FoundKind.Downloads, mixed: true) with { Blocked = node.ContainsSkip });
            return;
        }

        var (kind, pure) = Dominant(node.Photos, node.Videos, node.Movies, node.Songs, node.Documents);

        // (2) A known folder with enough media, marked mixed when it is no longer pure.
        if (!isStart && !node.ContainsSkip)
        {
            // Any mix of at least five counted files qualifies, whatever its purity. The children
            // are not visited.
            if (mine.Contains(SafeNormalize(node.Path) ?? "")
                && node.Photos + node.Videos + node.Songs + node.Documents >= 5)
            {
                found.Add(ToFound(node, kind, mixed: pure < Purity));
                return;
            }
        }

        // (1) The current state qualifies outright.
        if (!isStart && !node.ContainsSkip && !node.ContainsKnown
            && pure >= Purity
            && Enough(kind, node.Photos, node.Videos, node.Movies, node.Songs, node.Documents))
        {
            found.Add(ToFound(node, kind, mixed: false));
            return;
        }

        // Remember what the children propose, so a parent that *also* qualifies can
        // replace it with itself.
        var mark = found.Count;
        foreach (var c in node.Children) Pick(c, isStart: false, found, inbox, mine);

        // (3) A parent whose own files are enough of their dominant kind replaces its
        //     children's proposals with itself, as a mixed folder.
        if (!isStart && !node.ContainsSkip && !node.ContainsKnown)
        {
            var own = node.Direct;
            // Only the amount of the node's own files is checked here, not their purity.
            if (Enough(Dominant(own.Photos, own.Videos, own.Movies, own.Songs, own.Documents).Kind,
                       own.Photos, own.Videos, own.Movies, own.Songs, own.Documents))
            {
                found.RemoveRange(mark, found.Count - mark);
                found.Add(ToFound(node, kind, mixed: true));
            }
        }
    }

    private static FoundFolder ToFound(Node n, FoundKind kind, bool mixed)
        => new(n.Path, kind, n.Photos, n.Videos - n.Movies, n.Movies, n.Songs, n.Documents, n.Bytes, n.Newest, mixed, n.Samples.ToList(), false);

    private static string? SafeNormalize(string path)
    {
        // Normalization failure gives null, and callers treat that as no match or drop the path.
        try { return RootPolicy.Normalize(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }
}
