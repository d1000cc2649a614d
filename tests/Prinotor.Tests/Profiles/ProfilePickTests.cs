/*
 * Picks profiles through the running program's HTTP endpoints, then checks the picked session
 * directly. The owner PIN must exist before other profiles can be added, and wrong PINs lock out
 * after five tries. A kids profile sees only its allowed files and no owner pages, and leaving the
 * profile ends its access.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Profiles;

/// <summary>Picking a profile through the program's /profile/pick cookie, as the picker does.</summary>
[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class ProfilePickTests
{
    [Fact]
    public async Task APickedKidsProfileSeesOnlyItsFilesAndNoOwnerPagesUntilItLeaves()
    {
        await using var app = new TestProgram();
        app.Dir.File("lib/beach.jpg", "a photo");
        app.Dir.File("lib/grown-ups/party.jpg", "another photo");
        var catalog = app.Get<CatalogDb>();
        var profiles = app.Get<ProfileService>();
        // scan: true catalogues both files, which are then looked up by file name.
        var root = app.AddRoot(LibraryKind.PersonalMedia, "lib", "Photos", scan: true);
        var ids = catalog.QueryMedia(new CatalogDb.MediaQuery { RootId = root.Id }).ToDictionary(f => f.FileName, f => f.Id);
        Assert.Throws<ArgumentException>(() => profiles.Add("Mia", ProfileRole.Kids, ProfileRules.Empty)); // the owner PIN comes first
        profiles.SetOwnerPin("1234");
        var kid = profiles.Add("Mia", ProfileRole.Kids, new ProfileRules([root.Id], [], []));
        // The update hides the root's grown-ups folder from the kids profile, so party.jpg is
        // refused later.
        profiles.Update(kid, "Mia", ProfileRole.Kids, new ProfileRules([root.Id], [new ProfileFolder(root.Id, "grown-ups")], []));

        // The first page sets the session cookie; a wrong owner PIN is refused with the picker's message.
        await app.Client.GetStringAsync("/");
        var wrong = await app.Client.PostAsJsonAsync("/profile/pick", new { profile = "owner", pin = "0000" });
        Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);
        Assert.Contains("That PIN isn't right.", await wrong.Content.ReadAsStringAsync());
        // Four more wrong tries make five, after which even the right PIN is refused.
        for (var i = 0; i < 4; i++) await app.Client.PostAsJsonAsync("/profile/pick", new { profile = "owner", pin = "0000" });
        var locked = await app.Client.PostAsJsonAsync("/profile/pick", new { profile = "owner", pin = "1234" }); // five wrong: a minute's rest
        Assert.Contains("Too many wrong PINs.", await locked.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await app.Client.GetAsync($"/media/{ids["beach.jpg"]}/file")).StatusCode); // nobody picked yet

        // A kids profile is picked without any PIN.
        var picked = await app.Client.PostAsJsonAsync("/profile/pick", new { profile = kid.ToString() });
        picked.EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.OK, (await app.Client.GetAsync($"/media/{ids["beach.jpg"]}/file")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await app.Client.GetAsync($"/media/{ids["party.jpg"]}/file")).StatusCode);

        // The pages a request with this cookie may open, as the layout asks.
        var cookie = picked.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith(ProfileService.CookieName + "="));
        // Builds a bare request carrying only the name=value part of the cookie, so ProfileSession
        // resolves the kids profile from it alone.
        var request = new DefaultHttpContext { RequestServices = app.Services };
        request.Request.Headers.Cookie = cookie.Split(';')[0];
        var who = new ProfileSession(profiles, new HttpContextAccessor { HttpContext = request });
        Assert.True(who.IsKids);
        // While the kids viewer is in scope, owner settings such as the PIN throw.
        using (ViewerScope.Use(profiles.ContextOf(who.Viewer)))
            Assert.Throws<KidsProfileException>(() => profiles.SetOwnerPin("9999"));
        Assert.True(who.MayOpen("movies"));
        // The owner pages are closed to the kids profile, while movies stays open.
        Assert.False(who.MayOpen("settings/profiles") || who.MayOpen("libraries") || who.MayOpen("backup"));

        (await app.Client.PostAsync("/profile/leave", null)).EnsureSuccessStatusCode();
        // Leaving the profile withdraws file access again.
        Assert.Equal(HttpStatusCode.NotFound, (await app.Client.GetAsync($"/media/{ids["beach.jpg"]}/file")).StatusCode);
    }
}
