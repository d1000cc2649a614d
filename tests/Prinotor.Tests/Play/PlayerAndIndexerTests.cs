using Microsoft.Extensions.DependencyInjection;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Play;

/// <summary>The player's queue and the document index, through the program's own services over a real catalog and
/// library folder.</summary>
[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class PlayerAndIndexerTests
{
    [Fact]
    public async Task TheQueuePlaysInOrderTakesNextAndQueuedSongsAndSkipsMissingOnes()
    {
        await using var app = new TestProgram();
        var (db, root) = (app.Get<CatalogDb>(), app.AddRoot(LibraryKind.Music, "lib", "Lib"));
        using var tab = app.Services.CreateScope();
        var player = tab.ServiceProvider.GetRequiredService<PlayerState>();
        MediaFile Song(string name) => db.AddMedia(root.Id, name, MediaKind.Audio, 1, DateTime.UtcNow);
        var (a, b, c, d, e) = (Song("a.mp3"), Song("b.mp3"), Song("c.mp3"), Song("d.mp3"), Song("e.mp3"));
        string Queue() => string.Join("", player.Queue.Select(q => q.FileName[0]));

        player.Play([a, b, c], 1);
        Assert.Equal(b.Id, player.Current!.Id);
        Assert.StartsWith($"/media/{b.Id}/file?v=", player.Source);
        player.PlayNext([d, a]);
        player.AddToQueue([e with { IsMissing = true }]);
        Assert.Equal("abdace", Queue());
        player.Next();
        Assert.Equal(d.Id, player.Current!.Id);
        player.Next(); player.Next();
        Assert.Equal(c.Id, player.Current!.Id);
        player.Ended();                                  // the missing last one is skipped: the queue just ends
        Assert.Equal(c.Id, player.Current!.Id);

        // Shuffle (Music's button) hands the player the same songs in a random order.
        var shuffled = new[] { a, b, c, d }.OrderBy(_ => Random.Shared.Next()).ToList();
        player.Play(shuffled, 0);
        Assert.Equal(shuffled.Select(s => s.Id), player.Queue.Select(q => q.Id));
        Assert.Equal(shuffled[0].Id, player.Current!.Id);
        player.Move(0, 1);
        Assert.Equal((shuffled[0].Id, 1), (player.Current!.Id, player.CurrentIndex));
    }

    [Fact]
    public async Task AVideoTheBrowserCantPlayIsConvertedRecordedAndResumedWhereItStopped()
    {
        await using var app = new TestProgram();
        var (db, root) = (app.Get<CatalogDb>(), app.AddRoot(LibraryKind.Movies, "lib", "Lib"));
        var (progress, later, history) = (app.Get<ProgressService>(), app.Get<WatchLaterService>(), app.Get<HistoryService>());
        using var tab = app.Services.CreateScope();
        var player = tab.ServiceProvider.GetRequiredService<PlayerState>();
        var film = db.AddMedia(root.Id, "Old film.avi", MediaKind.Video, 1, DateTime.UtcNow);
        Assert.True(later.Toggle(film));                                // the clock button

        player.Play(film);
        Assert.StartsWith($"/media/{film.Id}/transcode?start=0&v=", player.Source);
        foreach (var at in new[] { 0.0, 5, 9, 30, 95 }) player.ReportPosition(at, 600); // the jump to 95 isn't listening
        var play = Assert.Single(history.List(false));
        Assert.Equal((film.Id, 30.0, 95.0), (play.Media.Id, play.Seconds, play.Position));
        Assert.Equal(95, progress.Get(film.Id)!.Position);

        player.Play(film);                                              // again: the stream starts a little before
        Assert.Equal((95.0, 92.0), (player.ResumedFrom, player.TranscodeStart));
        Assert.StartsWith($"/media/{film.Id}/transcode?start=92&v=", player.Source);
        player.ReportPosition(200, 600);
        player.Ended();
        Assert.Null(progress.Get(film.Id));
        Assert.False(later.Contains(film.Id));                          // watched: off the Watch later list
    }

    [Fact]
    public async Task MusicLookupDoesNothingWithoutSongFinders()
    {
        await using var app = new TestProgram();
        var (db, root) = (app.Get<CatalogDb>(), app.AddRoot(LibraryKind.Music, "lib", "Lib"));
        var song = db.AddMedia(root.Id, "a.mp3", MediaKind.Audio, 1, DateTime.UtcNow);
        db.SaveFileInfo(song.Id, song.Size, song.ModifiedUtc, "A", "Someone", null, null, null, null); // no album: to look up
        var lookup = new MusicLookup(db, app.Get<RootRegistry>(), []); // the free program's: Premium brings the finders
        Assert.Equal(1, lookup.Pending());
        Assert.Equal(0, await lookup.LookUpPendingAsync(null, CancellationToken.None));
        Assert.Empty(lookup.All());
    }

    [Fact]
    public async Task DocumentsAreFoundByAWordInside()
    {
        await using var app = new TestProgram();
        var (dir, db, root) = (app.Dir, app.Get<CatalogDb>(), app.AddRoot(LibraryKind.Documents, "lib", "Lib"));
        var pdf = new UglyToad.PdfPig.Writer.PdfDocumentBuilder();
        var font = pdf.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
        pdf.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText("Insurance policy for the boathouse", 12, new(50, 700), font);
        await File.WriteAllBytesAsync(Path.Combine(dir.Path, "lib", "policy.pdf"), pdf.Build());
        dir.File("lib/notes.txt", "Remember the boathouse key.");
        dir.File("lib/plan.docx", "not read");
        dir.File("lib/old.doc", "not read either");
        using (var docx = new System.IO.Compression.ZipArchive(File.Create(Path.Combine(dir.Path, "lib", "minutes.docx")), System.IO.Compression.ZipArchiveMode.Create))
        using (var xml = new StreamWriter(docx.CreateEntry("word/document.xml").Open()))
            xml.Write("""<w:document xmlns:w="w"><w:body><w:p><w:r><w:t>Paint the boat</w:t></w:r><w:r><w:t>house</w:t></w:r></w:p></w:body></w:document>""");
        foreach (var name in new[] { "policy.pdf", "notes.txt", "plan.docx", "old.doc", "minutes.docx" })
            db.AddMedia(root.Id, name, MediaKind.Document, new FileInfo(Path.Combine(dir.Path, "lib", name)).Length, DateTime.UtcNow);

        var indexer = app.Get<DocumentIndexer>(); // the program runs it, five seconds after it starts
        for (var i = 0; i < 600 && indexer.Status() is not { Read: 3, Failed: 2 }; i++) await Task.Delay(100);

        Assert.Equal(["minutes.docx", "notes.txt", "policy.pdf"],
            db.SearchDocumentText("boathouse").Select(h => db.GetMediaByIds([h.MediaId])[0].FileName).Order());
        Assert.Equal((5, 3, 2), (indexer.Status().Total, indexer.Status().Read, indexer.Status().Failed));
    }
}
