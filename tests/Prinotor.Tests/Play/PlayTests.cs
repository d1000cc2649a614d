using System.Diagnostics;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Play;

public sealed class PlayTests
{
    /// <summary>Makes a one-second song with ffmpeg, with the given tags.</summary>
    internal static string Song(string path, params string[] tags)
    {
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var a in new[] { "-v", "error", "-y", "-f", "lavfi", "-i", "sine=frequency=440:duration=1" }) start.ArgumentList.Add(a);
        foreach (var t in tags) { start.ArgumentList.Add("-metadata"); start.ArgumentList.Add(t); }
        start.ArgumentList.Add(path);
        using var ffmpeg = Process.Start(start)!;
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }

    [Fact]
    public void ASongsTagsAreReadIntoAlbumAndArtist()
    {
        using var dir = new TempFolder();
        using var db = dir.Catalog(LibraryKind.Music, out var root);
        var path = Song(Path.Combine(dir.Path, "lib", "03.mp3"),
            "title=Blue Hour", "artist=The Quiet", "album=Night Songs", "genre=Jazz", "date=2019-05-01", "track=3/12");
        var song = db.AddMedia(root.Id, "03.mp3", MediaKind.Audio, new FileInfo(path).Length, DateTime.UtcNow);

        var t = FileDetails.Read(path)!;
        Assert.Equal(new MediaTags("Blue Hour", "The Quiet", "Night Songs", "Jazz", 2019, 3), t);
        Assert.Contains(new MetaLine("Music", "Album", "Night Songs"), FileDetails.ReadAll(path));
        // What MediaInfoService does with it: the catalog's details, which the Albums and Artists views group by.
        db.SaveFileInfo(song.Id, song.Size, song.ModifiedUtc, t.Title, t.Artist, t.Album, t.Genre, t.Year, t.Track);
        var info = db.GetMediaInfo()[song.Id];
        Assert.Equal(("Night Songs", "The Quiet", GenreSource.File), (info.Album, info.Artist, info.GenreFrom));

        // No tags, or not a media file at all: nothing to say, and no error.
        Assert.Null(FileDetails.Read(Song(Path.Combine(dir.Path, "bare.mp3"))));
        Assert.Null(FileDetails.Read(dir.File("notes.txt", "hello")));
        Assert.Null(FileDetails.ReadGps(dir.File("fake.jpg", "not a picture")));
    }

    [Fact]
    public void PlaysAreRecordedAndListedPerProfile()
    {
        using var dir = new TempFolder();
        using var db = dir.Catalog(LibraryKind.Music, out var root);
        var a = db.AddMedia(root.Id, "a.mp3", MediaKind.Audio, 1, DateTime.UtcNow);
        var b = db.AddMedia(root.Id, "b.mp3", MediaKind.Audio, 1, DateTime.UtcNow);
        var history = new HistoryService(db);
        var changes = 0;
        history.Changed += () => changes++;
        var mia = new ViewerContext(5, ProfileRole.Family, new ViewerFilter([root.Id], [], []));

        var row = history.Start(a.Id, 12, 12, 180);
        history.Update(row, 40, 40, 180);
        using (ViewerScope.Use(mia))
        {
            history.Start(b.Id, 15, 15, 200);
            Assert.Equal([b.Id], history.List(true).Select(p => p.Media.Id));   // only the owner sees everyone's
            history.Remove(row);                                                // nor removes another's
            history.Clear(true);
            Assert.Empty(history.List(false));
        }
        var mine = Assert.Single(history.List(false));
        Assert.Equal((a.Id, 0L, 40.0), (mine.Media.Id, mine.ProfileId, mine.Seconds));

        using (ViewerScope.Use(mia)) history.Start(b.Id, 15, 15, 200);
        Assert.Equal(2, history.List(true).Count);
        history.Remove(row);
        Assert.Equal([5L], history.List(true).Select(p => p.ProfileId));
        history.Clear(true);
        Assert.Empty(history.List(true));
        Assert.Equal(7, changes);
    }

    [Fact]
    public void APlaylistIsMadeFilledRenamedReorderedAndTrimmed()
    {
        using var dir = new TempFolder();
        using var db = dir.Catalog(LibraryKind.Music, out var root);
        var songs = new[] { "a.mp3", "b.mp3", "c.mp3" }.Select(n => db.AddMedia(root.Id, n, MediaKind.Audio, 1, DateTime.UtcNow)).ToList();

        var list = db.CreatePlaylist("Road trip");
        db.AddToPlaylist(list.Id, songs.Select(s => s.Id));
        db.RenamePlaylist(list.Id, "Summer");
        var entries = db.GetPlaylistEntries(list.Id);
        db.ReorderPlaylist(list.Id, [entries[2].EntryId, entries[0].EntryId, entries[1].EntryId]);
        db.RemoveFromPlaylist(list.Id, [entries[0].EntryId]);

        Assert.Equal(["c.mp3", "b.mp3"], db.GetPlaylistEntries(list.Id).Select(e => e.Media.FileName));
        Assert.Equal(("Summer", 2), db.GetPlaylists().Select(p => (p.Name, p.ItemCount)).Single());
    }

    [Fact]
    public void ATvShowKeepsItsEpisodesInOrderAndKidsCantChangeIt()
    {
        using var dir = new TempFolder();
        using var db = dir.Catalog(LibraryKind.Movies, out var root);
        MediaFile Video(string name) => db.AddMedia(root.Id, name, MediaKind.Video, 1, DateTime.UtcNow);
        var episodes = new[] { Video("Show S01E02.mp4"), Video("Show 1x01.mkv"), Video("Show S02E01.mp4") };
        var collections = new CollectionService(db);

        Assert.Equal(CollectionKind.Season, CollectionService.Guess(episodes));
        Assert.Equal(CollectionKind.Playlist, CollectionService.Guess([Video("Film Pt. 2 (1999).mp4")]));
        var show = collections.Create("Show", CollectionService.Guess(episodes));
        Assert.Equal(3, collections.Add(show, episodes.Append(db.AddMedia(root.Id, "poster.jpg", MediaKind.Photo, 1, DateTime.UtcNow))));
        Assert.Equal(["S01E01", "S01E02", "S02E01"], collections.Items(show).Select(i => i.Label));
        Assert.True(string.CompareOrdinal(CollectionRules.SortKey("Show E99.mp4"), CollectionRules.SortKey("Show E100.mp4")) < 0);
        Assert.Equal((CollectionKind.Season, 3), collections.Movies().Select(c => (c.Kind, c.ItemCount)).Single());
        using (ViewerScope.Use(new ViewerContext(3, ProfileRole.Kids, new ViewerFilter([root.Id], [], []))))
            Assert.ThrowsAny<Exception>(() => collections.Remove(show, [episodes[0].Id]));
    }

    [Fact]
    public void ACustomLibraryShowsItsOwnFoldersKindsAndGoesWithThem()
    {
        using var dir = new TempFolder();
        using var db = dir.Catalog(LibraryKind.Movies, out _);
        var id = db.CreateCustomLibrary("Concerts", LibraryContent.Videos);
        Assert.Throws<ArgumentException>(() => db.CreateCustomLibrary("concerts", LibraryContent.Music));
        Assert.Throws<ArgumentException>(() => db.CreateCustomLibrary("Movies", LibraryContent.Music));
        var folder = db.AddRoot(LibraryKind.Custom, Directory.CreateDirectory(Path.Combine(dir.Path, "gigs")).FullName, "gigs", id);

        var concerts = Assert.Single(db.GetCustomLibraries());
        Assert.Equal(("Concerts", LibraryContent.Videos, id), (concerts.Name, concerts.Content, folder.LibraryId));
        Assert.True(concerts.Shows(MediaKind.Video) && !concerts.Shows(MediaKind.Audio) && !concerts.Shows(MediaKind.Photo));
        db.DeleteCustomLibrary(id);
        Assert.DoesNotContain(db.GetRoots(), r => r.Id == folder.Id);
    }

    [Fact]
    public void YourGenreWinsOverTheFilesAndTheAssistants()
    {
        using var dir = new TempFolder();
        using var db = dir.Catalog(LibraryKind.Movies, out var root);
        var film = db.AddMedia(root.Id, "film.mp4", MediaKind.Video, 1, DateTime.UtcNow);
        var other = db.AddMedia(root.Id, "other.mp4", MediaKind.Video, 1, DateTime.UtcNow);
        db.SaveFileInfo(film.Id, 1, film.ModifiedUtc, null, null, null, "Drama", null, null);
        Assert.Equal(1, db.SetGenre([film.Id, other.Id], "Comedy; comedy", GenreSource.Ai));   // only where there is none
        db.SetGenre([film.Id], "Comedy", GenreSource.You);                                     // GenreDialog's Save
        db.SaveFileInfo(film.Id, 2, film.ModifiedUtc, null, null, null, "Drama", null, null); // the file read again
        db.SetGenre([film.Id], "Horror", GenreSource.Ai);

        var info = db.GetMediaInfo();
        Assert.Equal(("Comedy", GenreSource.You), (info[film.Id].Genre, info[film.Id].GenreFrom));
        Assert.Equal(("Comedy", GenreSource.Ai), (info[other.Id].Genre, info[other.Id].GenreFrom));
        db.SetGenre([film.Id], null, GenreSource.You);                                         // GenreDialog's Clear
        Assert.Equal(GenreSource.None, db.GetMediaInfo()[film.Id].GenreFrom);
    }
}
