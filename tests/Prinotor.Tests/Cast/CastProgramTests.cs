using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Premium.Cast;
using Prinotor.Stubs;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Cast;

/// <summary>Casting through the program's own CastState to the DLNA TV and Chromecast stand-ins on loopback.</summary>
[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class CastProgramTests
{
    [Fact]
    public async Task A_movie_a_song_and_a_photo_play_on_the_tv_and_the_chromecast_which_fetch_only_their_links()
    {
        // Binding to port 0 lets the operating system pick a free port. The listener is stopped at
        // once so that the program can bind that number, which is passed in as CastPort.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var castPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        await using var app = new TestProgram(("CastPort", castPort.ToString()));
        var catalog = app.Get<CatalogDb>();
        var root = app.AddRoot(LibraryKind.PersonalMedia, "Media", "Media");
        MediaFile Add(string name, MediaKind kind, int size)
        {
            File.WriteAllBytes(Path.Combine(root.Path, name), new byte[size]);
            return catalog.AddMedia(root.Id, name, kind, size, DateTime.UtcNow);
        }
        MediaFile[] files = [Add("Film.mp4", MediaKind.Video, 3000), Add("Song.mp3", MediaKind.Audio, 2000), Add("Beach.jpg", MediaKind.Photo, 1000)];
        // Other.jpg is in the catalog but is never cast. Further down, a request for it under the
        // live link's token must get a 404.
        Add("Other.jpg", MediaKind.Photo, 500);

        using var tv = new DlnaTv();
        using var receiver = new ChromecastReceiver();
        using var http = new HttpClient();
        var dmr = DlnaDevice.Parse(await http.GetStringAsync(tv.Description), tv.Description)!;
        CastDevice[] devices = [new(dmr.Udn, dmr.FriendlyName, CastKind.Dlna, tv.Description.Host, tv.Description.Port, null, dmr),
            new("chromecast-1", "Chromecast", CastKind.Chromecast, "127.0.0.1", receiver.Port)];

        await using var scope = app.Services.CreateAsyncScope();
        var cast = (CastState)scope.ServiceProvider.GetRequiredService<ICastSession>();
        foreach (var device in devices)
        {
            // Each device kind has its own fetch log. The last entry is the request made by the
            // cast that just ran.
            IReadOnlyList<(string Url, int Status, long Bytes)> Fetched() => device.Kind == CastKind.Dlna ? tv.Fetched : receiver.Fetched;
            foreach (var file in files)
            {
                Assert.True(await cast.CastAsync(device, file, 0), cast.Error);
                var (url, status, bytes) = Fetched()[^1];
                // The byte count must equal the catalog size (3000, 2000 or 1000), which shows the
                // device read the whole file and not part of it.
                Assert.Equal((200, file.Size), (status, bytes));
                Assert.StartsWith($"http://127.0.0.1:{castPort}/cast/", url);
            }
            await cast.TogglePauseAsync();
            await cast.SeekAsync(42);
            await cast.SetVolumeAsync(0.3);
            Assert.Null(cast.Error);
            // A seek to 42 shows on the TV as position 42, and a volume of 0.3 shows as 30 on its
            // 0 to 100 scale.
            if (device.Kind == CastKind.Dlna) Assert.Equal(("PAUSED_PLAYBACK", 42d, 30), (tv.State, tv.Position, tv.Volume));
            else Assert.Equal(["PAUSE", "SEEK", "SET_VOLUME"], receiver.Requests.Where(r => r is not ("LAUNCH" or "LOAD" or "GET_STATUS")));

            // Only the link being cast is served: not another name under its token, nor any other path.
            var link = Fetched()[^1].Url;
            // The link's last path segment is replaced by another file's name while its token
            // prefix is kept.
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(link[..link.LastIndexOf('/')] + "/Other.jpg")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{castPort}/api/media")).StatusCode);
            await cast.StopAsync();
            // After stopping, the old link either gets a 404 or fails to connect once the server
            // has closed its port. Both outcomes pass.
            try { Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(link)).StatusCode); } // stopping revokes it,
            catch (HttpRequestException) { } // and with no link left the port closes
        }
        Assert.Equal("STOPPED", tv.State);
        Assert.Equal("STOP", receiver.Requests.Last(r => r != "GET_STATUS"));
    }
}
