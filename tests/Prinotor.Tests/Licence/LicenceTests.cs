/*
 * Tests the licence service's refusal of keys that don't verify, its online calls against a local
 * licensing server, the Premium gate's card, the background helper's pause and resume, and the log
 * scrubber. Each test builds its own catalog in a temporary folder and creates only the services
 * it needs, without the whole program. The licence tests run as the owner through ViewerScope.
 */
using System.Text;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Prinotor.Core.Catalog;
using Prinotor.Core.Licensing;
using Prinotor.Core.Profiles;
using Prinotor.Stubs;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Modules;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Licence;

public sealed class LicenceTests
{
    /// <summary>
    /// Base64url without padding: '+' and '/' become '-' and '_', and trailing '=' is dropped, so
    /// two bytes give three characters instead of four.
    /// </summary>
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Has the shape of a key, but its signature is 64 zero bytes: signed by nobody.</summary>
    private static readonly string Unsigned = LicenseKey.Prefix
        + B64(Encoding.UTF8.GetBytes("""{"id":"L-1","major":1,"name":"Ann","email":"ann@example.com","pcs":10}"""))
        + "." + B64(new byte[64]);

    [Fact]
    public void KeysNotSignedByTheBuiltInKeyAreRefused()
    {
        using var dir = new TempFolder();
        using var db = new CatalogDb(Path.Combine(dir.Path, "catalog.db"));
        var license = new LicenseService(db, new FileLog(Path.Combine(dir.Path, "logs")));
        using var owner = ViewerScope.AsOwner();

        // Text without the key prefix is refused for its shape, with a different message from the
        // one a bad signature gets.
        Assert.StartsWith("That isn't a Prinotor key.", license.Activate("my key from the email"));
        // The prefix alone is not enough: a payload that isn't base64url gets the same shape
        // refusal.
        Assert.StartsWith("That isn't a Prinotor key.", license.Activate("PRINOTOR1.not base64!.x"));
        // A well-formed key whose signature fails against the built-in public key is refused, and
        // nothing is saved, as the next line checks.
        Assert.StartsWith("This key isn't valid.", license.Activate(Unsigned));
        Assert.True(string.IsNullOrEmpty(db.GetSetting(LicenseService.Setting)));

        // One saved by hand is no better: no licence, no Premium, no activation.
        db.SetSetting(LicenseService.Setting, Unsigned);
        // A key saved straight into the setting still yields no Current licence, so the stored
        // text must pass the same check when it is read.
        Assert.Null(license.Current);
        Assert.False(license.IsPremium || license.Has(Feature.People) || license.IsActivated);
        // Without a licence, the device limit falls to 1.
        Assert.Equal(1, license.DeviceLimit);
        using var pub = LicenseKey.PublicKey(LicenseService.PublicKeyPem);
        // The $$ raw string makes {{...}} the interpolation, so the JSON's single braces stay
        // literal; a token that names this machine and the key's id still does not verify.
        var activation = LicenseKey.ActivationPrefix + B64(Encoding.UTF8.GetBytes($$"""{"id":"L-1","machine":"{{license.Machine}}"}""")) + "." + B64(new byte[64]);
        Assert.False(LicenseKey.VerifyActivation(activation, pub, "L-1", license.Machine));
    }

    [Fact]
    public async Task TheLicensingServerStandInRefusesActivationAndTheFreeLink()
    {
        using var dir = new TempFolder();
        using var db = new CatalogDb(Path.Combine(dir.Path, "catalog.db"));
        // The local server records each request as a method and path in Calls, and ApiBase sends
        // the service's requests to it.
        using var server = new LicensingServer();
        var license = new LicenseService(db, new FileLog(Path.Combine(dir.Path, "logs"))) { ApiBase = server.Api };
        using var owner = ViewerScope.AsOwner();

        // Off Windows the machine id comes from the id saved in the catalog.
        Assert.Matches("^[0-9a-f]{32}$", license.Machine);
        // Reading Machine has saved the generated id in the catalog under license.machine.
        Assert.False(string.IsNullOrEmpty(db.GetSetting("license.machine")));

        db.SetSetting(LicenseService.Setting, Unsigned);
        // The server is asked, as Calls shows below, but it refuses, so no activation is stored
        // and IsActivated stays false.
        Assert.False(await license.ActivateOnlineAsync(CancellationToken.None));
        Assert.True(string.IsNullOrEmpty(db.GetSetting("license.activation")));
        Assert.False(license.IsActivated);

        db.SetSetting("license.refused_key", Unsigned);
        // A key recorded as refused is what makes the free PCs link available.
        Assert.True(license.CanFreePcs);
        Assert.EndsWith("so no email was sent.", await license.EmailFreeLinkAsync());
        // Exactly two requests reach the server, in this order: activation, then the free link.
        Assert.Equal(new[] { "POST /api/activate", "POST /api/send-free-link" }, server.Calls);

        // Remove clears the refused key along with the key itself, so the free link is no longer
        // offered.
        license.Remove();
        Assert.False(license.CanFreePcs);
        Assert.True(string.IsNullOrEmpty(db.GetSetting(LicenseService.Setting)));
    }

    [Fact]
    public void WithoutALicenceEveryGateShowsThePremiumCardEvenWhereThePremiumPartIsThere()
    {
        using var dir = new TempFolder();
        using var db = new CatalogDb(Path.Combine(dir.Path, "catalog.db"));
        using var ctx = new BunitContext();
        var slots = new ModuleSlots();
        slots.Add(Feature.People, typeof(PremiumGate)); // stands for the module's own view, drawn under the feature's name
        var premium = new PremiumState();
        // The licence service has an empty catalog behind it, so no licence is active while the
        // gate reads the shared PremiumState and slots.
        ctx.Services.AddSingleton(slots).AddSingleton(premium).AddSingleton(new LicenseService(db, new FileLog(Path.Combine(dir.Path, "logs"))));

        foreach (var feature in Enum.GetValues<Feature>())
        {
            // The child content stands for the feature itself; without a licence it must not be
            // drawn.
            var gate = ctx.Render<PremiumGate>(p => p.Add(g => g.Feature, feature).AddChildContent("the feature itself"));
            Assert.Contains(Edition.Name(feature), gate.Find(".premium-card strong").TextContent);
            Assert.DoesNotContain("the feature itself", gate.Markup);
            gate.Find(".premium-card button").Click();
            // Clicking the card's button opens the shared Premium state, focused on that feature.
            Assert.Equal((true, feature), (premium.IsOpen, premium.Focus));
        }
    }

    /// <summary>
    /// Album ideas that count Refresh calls and always report 2; the Changed accessors do nothing,
    /// so subscriptions are dropped.
    /// </summary>
    private sealed class CountedIdeas : IAlbumIdeas
    {
        public int Refreshed;
        public event Action? Changed { add { } remove { } }
        public IReadOnlyList<AlbumIdeaName> All() => [];
        public IReadOnlyList<AlbumIdeaName> ForViewer() => [];
        public int Refresh() { Refreshed++; return 2; }
    }

    [Fact]
    public async Task HelperRestsWhenPausedAndWorksWhenResumed()
    {
        using var dir = new TempFolder();
        using var db = new CatalogDb(Path.Combine(dir.Path, "catalog.db"));
        var log = new FileLog(Path.Combine(dir.Path, "logs"));
        var ideas = new CountedIdeas();
        var helper = new BackgroundHelper(new ServiceCollection().BuildServiceProvider(), db, new JobService(log),
            new AppActivity(), ideas, log);
        var finished = new List<string>();
        helper.Finished += finished.Add;

        helper.Pause();
        // Pause rests the helper for about an hour; the range allows a minute either way for the
        // clock moving during the call.
        Assert.InRange(helper.PausedUntil!.Value, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
        await helper.RunAsync(CancellationToken.None);
        Assert.Equal(0, ideas.Refreshed);
        // While paused, a run does no work and reports when it will resume.
        Assert.StartsWith("Resting until", helper.Status);

        helper.Resume();
        Assert.Null(helper.PausedUntil);
        await helper.RunAsync(CancellationToken.None);
        // The second run finds nothing new since the first, so Refresh is called once in all.
        await helper.RunAsync(CancellationToken.None); // nothing new since: nothing to do
        Assert.Equal(1, ideas.Refreshed);
        // The message comes from Refresh's return value of 2, and Finished fires just once.
        Assert.Equal(["found 2 album ideas"], finished);
        Assert.StartsWith("found 2 album ideas", helper.LastDone);
        Assert.False(helper.Busy);

        helper.Enabled = false;
        // Turning the helper off is saved in the catalog as "off", and a later run only reports
        // Off.
        Assert.Equal("off", db.GetSetting(BackgroundHelper.Setting));
        await helper.RunAsync(CancellationToken.None);
        Assert.Equal("Off", helper.Status);
    }

    [Fact]
    public void SharedLogLeavesOutPrivatePaths()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var library = Path.Combine(home, "Pictures", "Family");
        // The scrubber is given library paths with their numbers, names to hide and the home
        // folder; a path inside a library becomes [Library n].
        var scrubber = new LogScrubber([(library, 1)], [Environment.UserName, "Grandma Rose"], home);
        var log = scrubber.ScrubAll([
            "Scanned " + Path.Combine(library, "Rose birthday", "cake.jpg"),
            "Couldn't read " + Path.Combine(home, "Documents", "taxes 2025.pdf"),
            @"Copy failed: D:\Backups\Smith family\holiday.mp4",
            "Licence: key PRINOTOR1.abcDEF.ghiJKL from grandma@example.com, sent by Grandma Rose",
            @"Copied %USERPROFILE%\AppData\Local\Prinotor\logs\today.log to %USERPROFILE%\Documents\letters.txt",
            @"Opened C:\Windows\Temp\x.log beside E:\Diaries\june.docx",
            "Place: -122.3321,  47.6062",
        ], 10_000);

        // Every private piece must be gone: the home folder, folder and file names, the key, the
        // email, the names and the coordinates.
        foreach (var secret in new[] { home + Path.DirectorySeparatorChar, "cake", "taxes", "Smith", "holiday", "PRINOTOR1.", "grandma@", "Rose", "letters", "Diaries", "122.3321" })
            Assert.DoesNotContain(secret, log);
        Assert.Contains("[Library 1]", log);
        // File extensions survive, so the log still shows what kinds of file were involved.
        Assert.Contains(".jpg", log);
        Assert.Contains(".pdf", log);
    }
}
