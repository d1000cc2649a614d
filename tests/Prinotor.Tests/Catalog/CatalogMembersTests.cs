/*
 * Checks the catalog's profile and viewer features. It covers PIN rules for the owner and for
 * profiles, and shows that favourites and playback progress are stored per viewer, chosen by the
 * ViewerScope in effect. It also covers the on-this-day memory grouping from dated items. Finally
 * it moves files into a new nested folder and undoes the move when one original place has been
 * taken.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Organize;
using Prinotor.Core.Profiles;
using Prinotor.Core.Scanning;

namespace Prinotor.Tests.Catalog;

public sealed class CatalogMembersTests
{
    [Fact]
    public void ProfileStoreChecksPinsAndDeleteDropsTheProfilesRows()
    {
        // Valid PINs here are all digits with 4 to 8 of them. Three or nine digits, a letter, or
        // null are rejected.
        Assert.All(["1234", "12345678"], p => Assert.True(CatalogDb.IsValidPin(p)));
        Assert.All(["123", "123456789", "12a4", null], p => Assert.False(CatalogDb.IsValidPin(p)));

        using var dir = new TempFolder();
        using var db = dir.Catalog(LibraryKind.PersonalMedia, out var root);
        db.SetOwnerPin("4321");
        Assert.True(db.HasOwnerPin && db.CheckOwnerPin("4321"));
        Assert.False(db.CheckOwnerPin("1234"));
        // Setting a null PIN clears the owner PIN, after which no PIN checks.
        db.SetOwnerPin(null);
        Assert.False(db.HasOwnerPin || db.CheckOwnerPin("4321"));

        var rules = new ProfileRules([root.Id], [new ProfileFolder(root.Id, "Private")], ["work"]);
        // The name is stored trimmed: "  Mia " comes back as "Mia".
        var kid = db.AddProfile("  Mia ", ProfileRole.Kids, rules);
        // A profile can't be added with the Owner role.
        Assert.Throws<ArgumentException>(() => db.AddProfile("Boss", ProfileRole.Owner, ProfileRules.Empty));
        Assert.False(db.CheckProfilePin(kid, "5555"));
        db.SetProfilePin(kid, "5555");
        Assert.True(db.CheckProfilePin(kid, "5555"));
        Assert.False(db.CheckProfilePin(kid, "5556"));
        var mia = Assert.Single(db.GetProfiles());
        Assert.Equal(("Mia", ProfileRole.Kids, true), (mia.Name, mia.Role, mia.HasPin));
        Assert.Equal(rules.Folders, mia.Rules.Folders);

        var clip = db.AddMedia(root.Id, "clip.mp4", MediaKind.Video, 10, DateTime.UtcNow);
        var asMia = new ViewerContext(kid, ProfileRole.Kids, new ViewerFilter([root.Id], [], []));
        // Inside this scope the favourite and the progress are saved under Mia's profile.
        using (ViewerScope.Use(asMia))
        {
            db.SetFavorite(clip.Id, true);
            db.SaveProgress(clip.Id, 60, 600);
        }
        // Outside any scope the same favourite is saved again for the owner, as a separate row.
        db.SetFavorite(clip.Id, true);
        db.DeleteProfile(kid);
        Assert.Empty(db.GetProfiles());
        using (ViewerScope.Use(asMia))
            Assert.False(db.IsFavorite(clip.Id) || db.GetProgress(clip.Id) is not null);
        Assert.True(db.IsFavorite(clip.Id));
    }

    [Fact]
    public void ProgressIsKeptOnlyWhenWorthKeepingAndPerProfile()
    {
        using var dir = new TempFolder();
        using var db = dir.Catalog(LibraryKind.PersonalMedia, out var root);
        var clip = db.AddMedia(root.Id, "clip.mp4", MediaKind.Video, 10, DateTime.UtcNow);

        // Of a 600 s clip, 5 s is too early to keep and returns false, while 120 s is saved.
        Assert.False(db.SaveProgress(clip.Id, 5, 600));
        Assert.True(db.SaveProgress(clip.Id, 120, 600));
        Assert.Equal(120, db.GetAllProgress()[clip.Id].Position);
        using (ViewerScope.Use(new ViewerContext(7, ProfileRole.Family, new ViewerFilter([root.Id], [], []))))
            Assert.True(db.GetProgress(clip.Id) is null && db.GetAllProgress().Count == 0);
        // At 590 of 600 s the clip counts as finished. Nothing is saved, and the 120 s entry kept
        // earlier is gone.
        Assert.False(db.SaveProgress(clip.Id, 590, 600));
        Assert.Null(db.GetProgress(clip.Id));
    }

    [Fact]
    public void OnThisDayPicksTheSameDayOfEarlierYearsElseTheWeek()
    {
        var today = new DateTime(2025, 6, 12);
        // With today as 2025-06-12, items 1 and 3 (2023) and item 2 (2020) fall on the same day of
        // an earlier year. Item 4 is this year and is left out. Item 5 (2022-06-14) is ignored
        // because exact-day matches exist.
        var memories = OnThisDay.Find(
            [(1, new DateTime(2023, 6, 12, 9, 0, 0)), (2, new DateTime(2020, 6, 12)), (3, new DateTime(2023, 6, 12, 8, 0, 0)),
             (4, new DateTime(2025, 6, 12)), (5, new DateTime(2022, 6, 14))], today);
        // Groups come nearest year first: 2 years ago, then 5. Within a group the ids follow time
        // of day, so 3 (08:00) comes before 1 (09:00).
        Assert.Equal([(2, new DateTime(2023, 6, 12), false), (5, new DateTime(2020, 6, 12), false)],
            memories.Select(m => (m.YearsAgo, m.Day, m.ThisWeek)));
        Assert.Equal([3L, 1L], memories[0].Ids);

        // With no exact-day match, 2022-06-14 is taken as this week, being two days off.
        // 2022-06-20, eight days off, is not.
        var week = Assert.Single(OnThisDay.Find([(5, new DateTime(2022, 6, 14)), (6, new DateTime(2022, 6, 20))], today));
        Assert.Equal((3, true), (week.YearsAgo, week.ThisWeek));
        Assert.Equal([5L], week.Ids);
    }

    [Fact]
    public void FileMoverMovesIntoANewFolderAndUndoPutsBackWhatItCan()
    {
        using var dir = new TempFolder();
        dir.File("lib/a.jpg", "a");
        dir.File("lib/a.xmp", "sidecar");
        dir.File("lib/Trip/a.jpg", "another a");
        using var db = dir.Catalog(LibraryKind.PersonalMedia, out var root);
        new LibraryScanner(db).Scan(root);
        var files = db.QueryMedia(new CatalogDb.MediaQuery { RootId = root.Id });

        // Both a.jpg files go to "New\Sub". One is renamed "a (2).jpg", the a.xmp sidecar goes
        // along, and Created lists the outer folder before the inner one.
        var outcome = FileMover.Move(root, files, "New\\Sub", db, _ => false);

        Assert.Empty(outcome.Problems);
        Assert.Equal([Path.Combine("New", "Sub", "a (2).jpg"), Path.Combine("New", "Sub", "a.jpg")],
            db.QueryMedia(new CatalogDb.MediaQuery { RootId = root.Id }).Select(f => f.RelativePath).Order());
        Assert.Equal(["New", Path.Combine("New", "Sub")], outcome.Created);
        Assert.True(File.Exists(Path.Combine(dir.Path, "lib", "New", "Sub", "a.xmp")));
        // A second move to the same folder moves nothing and counts both files as already there.
        var again = FileMover.Move(root, db.QueryMedia(new CatalogDb.MediaQuery { RootId = root.Id }), "New\\Sub", db, _ => false);
        Assert.Equal((0, 2), (again.Moved.Count, again.AlreadyThere));

        // A new file now sits where Trip/a.jpg used to be, so that file can't be put back.
        dir.File("lib/Trip/a.jpg", "took its place");
        var problems = FileMover.Undo(root, outcome.Moved, db, outcome.Created ?? [], _ => root);

        // The undo reports one problem. The other a.jpg and its sidecar return to lib, and New/Sub
        // stays because it still holds the file that couldn't go back.
        Assert.Contains("taken its old place", Assert.Single(problems));
        Assert.Equal(["a.jpg", "a.xmp"], Directory.GetFiles(Path.Combine(dir.Path, "lib")).Select(Path.GetFileName).Order());
        Assert.Contains("a.jpg", db.QueryMedia(new CatalogDb.MediaQuery { RootId = root.Id }).Select(f => f.RelativePath));
        Assert.True(Directory.Exists(Path.Combine(dir.Path, "lib", "New", "Sub")));
    }
}
