using Microsoft.AspNetCore.DataProtection;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Core.Scanning;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Profiles;

public sealed class ProfilesTests
{
    [Fact]
    public void KidsProfileMissesItsBlockedFolderAndOwnerOnlyWork()
    {
        using var dir = new TempFolder();
        dir.File("lib/beach.jpg", "a photo");
        dir.File("lib/grown-ups/party.jpg", "another photo");
        using var db = new CatalogDb(Path.Combine(dir.Path, "catalog.db"));
        var photos = db.AddRoot(LibraryKind.PersonalMedia, Path.Combine(dir.Path, "lib"), "Photos");
        new LibraryScanner(db).Scan(photos);
        var paths = new AppDataPaths { DataFolder = dir.Path, SharedFolder = dir.Path };
        var options = new PrinotorOptions();
        var profiles = new ProfileService(db, new EphemeralDataProtectionProvider(), new SessionToken(options),
            new PrivateMode(options, paths), new ProfileLooks(db));

        // As the page does: the owner PIN first, then a Kids profile with a locked folder.
        Assert.Throws<ArgumentException>(() => profiles.Add("Mia", ProfileRole.Kids, ProfileRules.Empty));
        profiles.SetOwnerPin("1234");
        var id = profiles.Add("Mia", ProfileRole.Kids, new ProfileRules([photos.Id], [], []));
        profiles.Update(id, "Mia", ProfileRole.Kids, new ProfileRules([photos.Id], [new ProfileFolder(photos.Id, "grown-ups")], []));

        var kid = profiles.Profiles.Single(p => p.Id == id);
        using (ViewerScope.Use(profiles.ContextOf(new Viewer(kid.Role, kid))))
        {
            Assert.Equal(["beach.jpg"], db.QueryMedia(new CatalogDb.MediaQuery { RootId = photos.Id }).Select(f => f.FileName));
            Assert.Throws<KidsProfileException>(() => profiles.SetOwnerPin("9999"));
        }
        Assert.Equal(2, db.QueryMedia(new CatalogDb.MediaQuery { RootId = photos.Id }).Count);
        Assert.True(db.CheckOwnerPin("1234"));
    }
}
