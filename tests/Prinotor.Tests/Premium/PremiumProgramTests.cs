/*
 * Starts the whole program through TestProgram with the Premium module loaded, then drives its
 * services as the program wires them. The tests cover phone import over a scratch phone folder,
 * watched folders, subtitles served over HTTP, GPS places, online movie and song details, and the
 * module's Blazor views rendered with bUnit. AddMedia registers files in the catalog and reuses
 * one library per folder. Online lookups are rerouted by ToLoopback to the local Encyclopedia
 * server.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Premium.Details;
using Prinotor.Premium.History;
using Prinotor.Premium.Libraries;
using Prinotor.Premium.Notes;
using Prinotor.Premium.Phones;
using Prinotor.Premium.Places;
using Prinotor.Premium.Subtitles;
using Prinotor.Premium.Watch;
using Prinotor.Premium.WatchLater;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Premium;

/// <summary>The program loads the Premium module; its jobs run as it wires them (phone import over the test phone folder,
/// watched folders, subtitles, places, online details), called directly behind the licence gate.</summary>
[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class PremiumProgramTests
{
    [Fact]
    public async Task TheTestPhoneIsImportedOnceAndForgettingImportsItAgain()
    {
        using var phoneDir = new TempFolder();
        var phone = Directory.CreateDirectory(Path.Combine(phoneDir.Path, "DCIM", "100APPLE")).FullName;
        File.WriteAllBytes(Path.Combine(phone, "IMG_0001.JPG"), new byte[500]);
        File.WriteAllBytes(Path.Combine(phone, "IMG_0002.MOV"), new byte[700]);
        // The TestPhoneFolder setting points the phone service at the scratch folder, whose DCIM
        // tree holds the two files to import.
        await using var app = new TestProgram(("TestPhoneFolder", phoneDir.Path));
        Assert.Contains(Directory.GetFiles(Path.Combine(app.Dir.Path, "data"), "*.log", SearchOption.AllDirectories),
            f => File.ReadAllText(f).Contains("Module: Prinotor Premium"));
        var service = app.Get<PhoneImportService>();
        var root = app.AddRoot(LibraryKind.PersonalMedia, "lib", "Photos");

        // One device is found and ScanAsync lists both files as new. ImportAsync then copies them
        // under lib/Phone, and the count searches its subfolders too.
        var device = Assert.Single(await service.RefreshAsync());
        Assert.Equal("iPhone", device.Noun);
        var scan = await service.ScanAsync(device);
        Assert.Equal(2, scan!.New.Count);
        var report = await service.ImportAsync(device, scan.New, root, "Phone");
        Assert.Equal(2, report.Imported);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(app.Dir.Path, "lib", "Phone"), "IMG_*", SearchOption.AllDirectories).Length);

        // A second scan finds nothing new because imported files are remembered. ForgetImported
        // clears that memory, so both files count as new again.
        Assert.Empty((await service.ScanAsync(device))!.New);
        service.ForgetImported(device);
        Assert.Equal(2, (await service.ScanAsync(device))!.New.Count);
    }

    [Fact]
    public async Task AWatchedFolderShowsWhatArrivesOnceItHasSettledAndImportsItSkippingNamesTheLibraryHas()
    {
        await using var app = new TestProgram();
        var downloads = Directory.CreateDirectory(Path.Combine(app.Dir.Path, "Downloads")).FullName;
        var photos = Directory.CreateDirectory(Path.Combine(app.Dir.Path, "Photos")).FullName;
        // A photo.jpg already sits in the library folder, so the arriving file of that name has to
        // be skipped on import.
        File.WriteAllBytes(Path.Combine(photos, "photo.jpg"), new byte[10]); // another photo of that name
        var watch = app.Get<FolderWatchService>();

        // Add returns a message for a missing folder and null on success.
        Assert.Equal("That folder doesn't exist, or its drive isn't connected.", watch.Add(Path.Combine(app.Dir.Path, "nowhere")));
        Assert.Null(watch.Add(downloads));
        void Arrive(string name)
        {
            File.WriteAllBytes(Path.Combine(downloads, name), new byte[3000]);
            // The disk stamps a new file by a clock that can lag a tick (ms) behind DateTime.UtcNow, which the watch began at.
            File.SetLastWriteTimeUtc(Path.Combine(downloads, name), DateTime.UtcNow);
        }
        Arrive("photo.jpg");
        watch.Check();
        Assert.Empty(watch.WaitingIn(watch.Watches[0].Id)); // its size is seen once: it may still be arriving
        // The second check sees the same 3000 bytes, so the file now counts as settled and waits
        // for import.
        watch.Check();
        Assert.Equal("photo.jpg", Assert.Single(watch.WaitingIn(watch.Watches[0].Id)).Name);

        Arrive("new.jpg");
        watch.Check();
        watch.Check();
        // photo.jpg becomes a catalogued file of the Photos library, and the import checks names
        // against it.
        var root = AddMedia(app, LibraryKind.PersonalMedia, photos, "photo.jpg", MediaKind.Photo).RootId;
        var library = app.Get<RootRegistry>().Get(root)!;
        // Each waiting file is picked for that library. Import returns true and the copying runs
        // as a job, so the loop below waits for JobService to go idle before the folder is read.
        Assert.True(watch.Import(watch.Watches[0], watch.WaitingIn(watch.Watches[0].Id).Select(f => new ImportPick(f, library)).ToList(), null, false));
        for (var jobs = app.Get<JobService>(); jobs.IsBusy;) await Task.Delay(50);
        // Only new.jpg is added, and the folder ends with just these two names because the waiting
        // photo.jpg was skipped.
        Assert.Equal(["new.jpg", "photo.jpg"], Directory.GetFiles(photos).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task AMoviesSideSubtitlesAreListedAndServedAsWebVttWithTheShiftAsked()
    {
        await using var app = new TestProgram();
        var movies = Directory.CreateDirectory(Path.Combine(app.Dir.Path, "Movies")).FullName;
        File.WriteAllBytes(Path.Combine(movies, "Film.mp4"), new byte[100]);
        File.WriteAllText(Path.Combine(movies, "Film.srt"), "1\n00:00:10,000 --> 00:00:12,000\nHello\n\n");
        var film = AddMedia(app, LibraryKind.Movies, movies, "Film.mp4", MediaKind.Video);
        // The side file Film.srt, named after the film, is offered as track f0.
        Assert.Equal("f0", Assert.Single(await app.Get<SubtitleService>().TracksAsync(film)).Id);

        var client = app.Client;
        await client.GetAsync("/");   // the page hands out the cookie /media asks for
        // shift=2.5 moves the 10.000–12.000 cue to 12.500–14.500 in WebVTT, and an unknown track
        // id answers 404.
        Assert.Equal("WEBVTT\n\n00:00:12.500 --> 00:00:14.500\nHello\n\n", await client.GetStringAsync($"/media/{film.Id}/subtitles/f0.vtt?shift=2.5"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/media/{film.Id}/subtitles/f1.vtt")).StatusCode);
    }

    [Fact]
    public async Task AVideosGpsTagPlacesItInTheBundledTownNearby()
    {
        await using var app = new TestProgram();
        var photos = Directory.CreateDirectory(Path.Combine(app.Dir.Path, "Photos")).FullName;
        // ffmpeg writes a 0.2-second 32×32 red clip that carries a location tag. The test waits
        // for ffmpeg to exit before cataloguing the clip.
        using (var make = Process.Start("ffmpeg", ["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "color=c=red:s=32x32:d=0.2",
            "-metadata", "location=+38.7223-009.1393/", "-y", Path.Combine(photos, "clip.mp4")]))
            await make.WaitForExitAsync();
        var clip = AddMedia(app, LibraryKind.PersonalMedia, photos, "clip.mp4", MediaKind.Video);

        var places = app.Get<PlaceService>(); // the program starts it; Testing leaves that to the test
        await places.StartAsync(CancellationToken.None);
        // Polls up to 300 times at 100 ms, about 30 seconds, until the service has placed the
        // clip. It then stops the service before reading the result through IPlaces.
        for (var i = 0; i < 300 && places.Of(clip.Id) is null; i++) await Task.Delay(100);
        await places.StopAsync(CancellationToken.None);
        var place = Assert.IsType<MediaPlace>(app.Get<IPlaces>().Of(clip.Id));
        Assert.Equal(("Lisbon", "PT"), (place.City, place.Country));
    }

    [Fact]
    public async Task MovieAndSongDetailsAreFoundOnlineThroughTheHandedInClient()
    {
        await using var app = new TestProgram();
        var movies = Directory.CreateDirectory(Path.Combine(app.Dir.Path, "Movies")).FullName;
        var music = Directory.CreateDirectory(Path.Combine(app.Dir.Path, "Music")).FullName;
        await using var server = await Encyclopedia();
        // Every request sent by this client is rerouted to the local server.
        var http = new HttpClient(new ToLoopback(server.Urls.First()));
        var heat = AddMedia(app, LibraryKind.Movies, movies, "Heat.1995.1080p.BluRay.mkv", MediaKind.Video);
        var unknown = AddMedia(app, LibraryKind.Movies, movies, "Nobody Knows This (2001).mkv", MediaKind.Video);
        var song = AddMedia(app, LibraryKind.Music, music, "Moby - Porcelain (Official Video).mp3", MediaKind.Audio);
        // Gives the song a file-info row with every tag field null.
        app.Get<CatalogDb>().SaveFileInfo(song.Id, song.Size, song.ModifiedUtc, null, null, null, null, null, null);
        ((MovieFinder)app.Get<IMovieFinder>()).Http = http;
        ((SongFinder)app.Get<ISongFinder>()).Http = http;

        var movieLookup = app.Get<MovieLookup>();
        // Two movies are pending and 1 is returned, which matches the one movie found.
        Assert.Equal(1, await movieLookup.LookUpPendingAsync(null, CancellationToken.None));
        var found = movieLookup.Of(heat.Id)!;
        // Both articles start with "Heat", and the one chosen is the film from the year in the
        // file name. Its genre, director and cast come from the claims and labels the local server
        // holds.
        Assert.Equal(("Heat (1995 film)", 1995, "https://en.wikipedia.org/wiki/Heat_%281995_film%29"), (found.Title, found.Year, found.Link));
        Assert.Equal("Crime / Michael Mann / Al Pacino, Robert De Niro", $"{found.Genres[0]} / {found.Directors[0]} / {string.Join(", ", found.Cast)}");
        Assert.False(movieLookup.All()[unknown.Id].Found); // asked, not found: not asked again for a month
        // Pending falls to 0 once both movies have been asked about, whether found or not.
        Assert.Equal(0, movieLookup.Pending());

        var songs = app.Get<MusicLookup>();
        // The server echoes the asked title back, so the title and artist show the file name was
        // read without its "(Official Video)" suffix. The album and year come from the server's
        // single release.
        Assert.Equal(1, await songs.LookUpPendingAsync(null, CancellationToken.None));
        Assert.Equal(("Porcelain", "Moby", "Play", 1999), (songs.Of(song.Id)!.Title, songs.Of(song.Id)!.Artist, songs.Of(song.Id)!.Album, songs.Of(song.Id)!.Year));
    }

    [Fact]
    public async Task HistoryWatchLaterAndACustomLibraryShowInTheModulesViews()
    {
        await using var app = new TestProgram();
        var movies = Directory.CreateDirectory(Path.Combine(app.Dir.Path, "Movies")).FullName;
        // bUnit falls back to a scope of the program's own services, so the rendered components
        // use the same catalog the test writes to. Loose JS interop lets unmocked script calls
        // return defaults instead of throwing.
        using var scope = app.Services.CreateScope();
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        var played = AddMedia(app, LibraryKind.Movies, movies, "Played film.mp4", MediaKind.Video);
        var later = AddMedia(app, LibraryKind.Movies, movies, "Later film.mp4", MediaKind.Video);
        app.Get<HistoryService>().Start(played.Id, 600, 600, 600);
        app.Get<WatchLaterService>().Add([later]);

        Assert.Contains("Played film", ctx.Render<HistoryView>().Markup);
        Assert.Contains("Later film", ctx.Render<WatchLaterView>().Markup);

        long? created = null;
        // Done hands back the new library's id, and the view is opened with that id. Its heading
        // shows the typed name.
        var form = ctx.Render<CustomLibraryForm>(p => p.Add(x => x.Done, id => created = id));
        form.Find("input#prinotor-lib-name").Input("Concerts");
        form.Find("form").Submit();
        Assert.Equal("Concerts", ctx.Render<CustomLibraryView>(p => p.Add(x => x.Id, created!.Value)).Find("h1").TextContent);
    }

    [Fact]
    public async Task ANotesPicksAreOfferedToThePhotosOfTheSameMomentAndWrittenOntoThem()
    {
        await using var app = new TestProgram();
        var photos = Directory.CreateDirectory(Path.Combine(app.Dir.Path, "Photos")).FullName;
        var catalog = app.Get<CatalogDb>();
        // Registers a photo and saves its coordinates, town and country. cake.jpg and candles.jpg
        // lie about 14 m apart in Lisbon, while three more photos share Porto.
        MediaFile Photo(string name, string town, double lat, double lon)
        {
            var f = AddMedia(app, LibraryKind.PersonalMedia, photos, name, MediaKind.Photo);
            catalog.SaveGeo(f.Id, f.Size, f.ModifiedUtc, lat, lon, town, null, "PT");
            return f;
        }
        var source = Photo("cake.jpg", "Lisbon", 38.7223, -9.1393);
        var sameMoment = Photo("candles.jpg", "Lisbon", 38.7224, -9.1394);
        foreach (var name in new[] { "home1.jpg", "home2.jpg", "home3.jpg" }) Photo(name, "Porto", 41.1496, -8.6110); // home

        // The note is typed and saved in the info panel's slot; the offer card beside it reads it and its picks are taken.
        using var scope = app.Services.CreateScope();
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        // Renders a named module slot with source as its File parameter.
        IRenderedComponent<ModuleSlot> Slot(string name) => ctx.Render<ModuleSlot>(p => p.Add(x => x.Name, name)
            .Add(x => x.Parameters, new Dictionary<string, object> { ["File"] = source }));
        var editor = Slot("info.notes");
        editor.Find("textarea#prinotor-note").Input("Sam's birthday in Lisbon #family_time");
        editor.Find("button.btn.primary").Click();
        Assert.Equal("Sam's birthday in Lisbon #family_time", app.Get<AnnotationService>().Get(source.Id).Note);
        var card = Slot("info.similar");
        Assert.Contains("Prinotor read your note", card.Markup);
        // Taking the picks stores the offer in SimilarOfferState. It is read back from the same
        // scope the components fall back to, so it is the same instance.
        card.Find("button.btn.small.primary").Click();
        var offer = scope.ServiceProvider.GetRequiredService<SimilarOfferState>().Offer!;

        var moments = app.Get<SimilarMomentsService>();
        // Only candles.jpg matches, because it is in the same place; the Porto photos do not.
        var match = Assert.Single(moments.Find(offer));
        Assert.Equal((sameMoment.Id, "same place"), (match.File.Id, match.Match.Why[0]));

        // Apply writes the picks onto one file: the Birthday tag, the note and the Lisbon place
        // field.
        Assert.Equal(1, moments.Apply(offer, [match.File], withNote: true));
        Assert.True(app.Get<TagService>().All()[sameMoment.Id].Has("Birthday"));
        var written = app.Get<AnnotationService>().Get(sameMoment.Id);
        Assert.Equal(("Sam's birthday in Lisbon #family_time", "Lisbon"), (written.Note, Assert.Single(written.Fields).Value));
        Assert.Empty(moments.Find(offer)); // it wears every pick now
    }

    /// <summary>A loopback stand-in for Wikipedia's search, Wikidata's entities and MusicBrainz's recording search,
    /// answering from a few articles and items by what each question asks.</summary>
    private static async Task<WebApplication> Encyclopedia()
    {
        // Two articles start with "Heat", so a search on that word returns both and the finder has
        // to choose between them.
        var articles = new[] { ("Heat", "Q44432", "Heat is energy in transfer."), ("Heat (1995 film)", "Q47703", "Heat is a 1995 American crime film.") };
        var claims = new Dictionary<string, string>
        {
            ["Q44432"] = "{}",
            ["Q47703"] = """{"P57":[{"mainsnak":{"datavalue":{"value":{"id":"Q1"}}}}],"P161":[{"mainsnak":{"datavalue":{"value":{"id":"Q2"}}}},{"mainsnak":{"datavalue":{"value":{"id":"Q3"}}}}],"P136":[{"mainsnak":{"datavalue":{"value":{"id":"Q4"}}}}],"P577":[{"mainsnak":{"datavalue":{"value":{"time":"+1995-12-15T00:00:00Z"}}}}]}""",
        };
        var labels = new Dictionary<string, string> { ["Q1"] = "Michael Mann", ["Q2"] = "Al Pacino", ["Q3"] = "Robert De Niro", ["Q4"] = "crime film" };
        // Port 0 takes a free port, and the real address is read later from server.Urls.
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var server = builder.Build();
        // Search answers with the articles whose titles start with the first word of gsrsearch, in
        // list order, each with a 1-based index, an extract and its Wikidata item.
        server.MapGet("/en.wikipedia.org/w/api.php", (string gsrsearch) => Results.Text("""{"query":{"pages":[""" + string.Join(",", articles
            .Where(a => a.Item1.StartsWith(gsrsearch.Split(' ')[0], StringComparison.OrdinalIgnoreCase))
            .Select((a, i) => JsonSerializer.Serialize(new { index = i + 1, title = a.Item1, extract = a.Item3, pageprops = new { wikibase_item = a.Item2 } }))) + "]}}", "application/json"));
        // ids arrive separated by "|". props=claims returns each id's claims, or {} for an unknown
        // id, and any other props returns the id's English label.
        server.MapGet("/www.wikidata.org/w/api.php", (string ids, string props) => Results.Text("""{"entities":{""" + string.Join(",", ids.Split('|')
            .Select(id => $"\"{id}\":" + (props == "claims" ? $"{{\"claims\":{claims.GetValueOrDefault(id, "{}")}}}"
                : $"{{\"labels\":{{\"en\":{{\"value\":\"{labels.GetValueOrDefault(id)}\"}}}}}}"))) + "}}", "application/json"));
        server.MapGet("/musicbrainz.org/ws/2/recording", (string query) =>
        {
            var asked = Regex.Matches(query, "\"([^\"]*)\"").Select(m => m.Groups[1].Value).ToList(); // recording, artist
            // Echoes the asked title and artist back in one top-scored recording with one official
            // album release.
            return Results.Text($$$"""{"recordings":[{"id":"r1","score":100,"title":"{{{asked[0]}}}","first-release-date":"1999-05-17","artist-credit":[{"name":"{{{asked[1]}}}"}],"releases":[{"title":"Play","status":"Official","date":"1999-05-17","release-group":{"primary-type":"Album"}}]}]}""", "application/json");
        });
        await server.StartAsync();
        return server;
    }

    /// <summary>Sends what is asked of any host to the stand-in, the host as the first part of the path.</summary>
    private sealed class ToLoopback(string server) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new Uri($"{server}/{request.RequestUri!.Host}{request.RequestUri.PathAndQuery}");
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>One file of a new library, in the program's catalog.</summary>
    private static MediaFile AddMedia(TestProgram app, LibraryKind kind, string folder, string name, MediaKind media)
    {
        var catalog = app.Get<CatalogDb>();
        // Reuses the library already at this folder, so all files added to one folder share a
        // root. Reload makes RootRegistry see a newly added root.
        var root = catalog.GetRoots().FirstOrDefault(r => r.Path == folder) ?? catalog.AddRoot(kind, folder, Path.GetFileName(folder));
        app.Get<RootRegistry>().Reload();
        var file = new FileInfo(Path.Combine(folder, name));
        // Size and modified time come from the file if it exists; otherwise they are 100 bytes and
        // now, so a file that was never written can still be catalogued.
        return catalog.AddMedia(root.Id, name, media, file.Exists ? file.Length : 100, file.Exists ? file.LastWriteTimeUtc : DateTime.UtcNow);
    }
}
