/*
 * Checks the path rules that keep libraries apart and keep file access inside a root. It covers
 * nesting tested by path segment rather than by text prefix, validation of a new root against
 * existing roots and the data folder, resolving relative paths while refusing ones that escape
 * their root, and classifying files by extension for each library kind.
 */
using Prinotor.Core.Model;
using Prinotor.Core.Policy;

namespace Prinotor.Tests.Core;

public sealed class PolicyTests
{
    [Fact]
    public void RootPolicyKeepsLibrariesApart()
    {
        using var dir = new TempFolder();
        var a = Directory.CreateDirectory(Path.Combine(dir.Path, "a")).FullName;
        var inner = Directory.CreateDirectory(Path.Combine(a, "inner")).FullName;
        var ab = Directory.CreateDirectory(Path.Combine(dir.Path, "ab")).FullName;
        var data = Directory.CreateDirectory(Path.Combine(dir.Path, "data")).FullName;
        // A trailing separator on the inner path doesn't change its being within a.
        Assert.True(RootPolicy.IsWithin(a, inner + Path.DirectorySeparatorChar));
        // "ab" starts with the text "a" but is a sibling folder, not inside it.
        Assert.False(RootPolicy.IsWithin(a, ab));
        Assert.True(RootPolicy.Overlaps(inner, a));

        var guarded = new[] { new LibraryRoot(1, LibraryKind.PersonalMedia, a, "Photos", DateTime.UtcNow, null) };
        // Validate returns a message that names the library the path overlaps, or null when the
        // path is allowed.
        Assert.Contains("Photos", RootPolicy.Validate(inner, guarded, data));
        // When the root being checked is the one with id 1, that root is left out, so a root can
        // be revalidated against the others.
        Assert.Null(RootPolicy.Validate(inner, guarded, data, exceptRootId: 1));
        Assert.Null(RootPolicy.Validate(ab, guarded, data));
        // A path inside the data folder is refused even when it doesn't need to exist.
        Assert.NotNull(RootPolicy.Validate(Path.Combine(data, "x"), guarded, data, requireExists: false));
        Assert.NotNull(RootPolicy.Validate(Path.Combine(dir.Path, "nope"), guarded, data));
        // A missing folder is refused only while requireExists is true.
        Assert.Null(RootPolicy.Validate(Path.Combine(dir.Path, "nope"), guarded, data, requireExists: false));
    }

    [Fact]
    public void PathGuardRefusesPathsThatLeaveTheirRoot()
    {
        using var dir = new TempFolder();
        dir.File("lib/x.jpg", "x");
        var root = Path.Combine(dir.Path, "lib");
        Assert.Equal(Path.Combine(root, "x.jpg"), PathGuard.Resolve(root, "x.jpg"));
        Assert.Throws<PathGuardException>(() => PathGuard.Resolve(root, "../outside.jpg"));
        // An absolute path into the sibling "lib2" is refused, even though its text starts with
        // the root's.
        Assert.Throws<PathGuardException>(() => PathGuard.Resolve(root, Path.Combine(dir.Path, "lib2", "y.jpg")));
        using var s = PathGuard.OpenRead(root, "x.jpg");
        Assert.Equal(1, s.Length);
        // SafeSegment replaces the separator, so "a/b" becomes a single name.
        Assert.Equal("a_b", PathGuard.SafeSegment("a/b"));
    }

    [Fact]
    public void MediaTypesClassifyAndLibrariesAccept()
    {
        // Classify ignores case and accepts the extension with or without its dot.
        Assert.Equal(MediaKind.Photo, MediaTypes.Classify(".JPG"));
        Assert.Equal(MediaKind.Audio, MediaTypes.Classify("mp3"));
        Assert.Null(MediaTypes.Classify(".exe"));
        Assert.True(MediaTypes.LibraryAccepts(LibraryKind.PersonalMedia, MediaKind.Video));
        Assert.False(MediaTypes.LibraryAccepts(LibraryKind.Music, MediaKind.Photo));
        Assert.False(MediaTypes.IsScannable(LibraryKind.Reserved));
        Assert.True(MediaTypes.IsMacMetadata("._a.jpg"));
    }
}
