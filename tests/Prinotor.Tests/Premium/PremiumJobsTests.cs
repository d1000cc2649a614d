/*
 * Calls the Premium jobs' rules directly on hand-built inputs or a scratch folder: phone import
 * planning, the watched-folder waiting list, subtitle conversion, note reading, nearest-place
 * lookup and album ideas. Each expected value is a worked example of its rule.
 */
using System.Text;
using Prinotor.Premium.Ideas;
using Prinotor.Premium.Notes;
using Prinotor.Premium.Phones;
using Prinotor.Premium.Places;
using Prinotor.Premium.Subtitles;
using Prinotor.Premium.Watch;

namespace Prinotor.Tests.Premium;

/// <summary>The rules the Premium jobs rest on, called directly (behind the licence gate, which is not passed).</summary>
public sealed class PremiumJobsTests
{
    [Fact]
    public void PhoneImportPlansNewPhotosAndVideosByYear()
    {
        var when = new DateTime(2024, 4, 12, 16, 30, 0);
        PhoneItem Item(string name, long size, DateTime taken) => new(name, "DCIM", name, size, taken);
        var done = Item("IMG_0001.JPG", 100, when);
        // The inputs include an item whose key is already in the imported set, a repeated
        // IMG_0002, a zero-byte file, a text file and one with no real date (DateTime.MinValue).
        var plan = PhoneImport.Plan(
            [done, Item("IMG_0002.JPG", 200, when), Item("IMG_0002.JPG", 200, when), Item("VID_0003.MOV", 300, when.AddHours(1)),
             Item("empty.jpg", 0, when), Item("notes.txt", 10, when), Item("old.jpg", 50, DateTime.MinValue)],
            new HashSet<string> { done.Key }, "Phone");

        // The imported item is dropped by its key and the repeat appears once. The empty and text
        // files are left out, and the undated item leads the plan.
        Assert.Equal(["old.jpg", "IMG_0002.JPG", "VID_0003.MOV"], plan.Select(p => p.Item.Name));
        // Undated items go to Phone/Undated, and the rest go to a folder for the year they were
        // taken.
        Assert.Equal([Path.Combine("Phone", "Undated"), Path.Combine("Phone", "2024"), Path.Combine("Phone", "2024")], plan.Select(p => p.Folder));
        Assert.Equal(new DateTime(2024, 4, 12, 16, 30, 0), PhoneImport.NameDate("PXL_20240412_163000.heic"));
        Assert.Null(PhoneImport.NameDate("holiday.jpg"));
    }

    [Fact]
    public void WaitingListsNewMediaOverTheMinimumSizeOutsideTheSkippedPlaces()
    {
        using var dir = new TempFolder();
        var skipped = Directory.CreateDirectory(Path.Combine(dir.Path, "Library")).FullName;
        File.WriteAllBytes(Path.Combine(dir.Path, "big.jpg"), new byte[3000]);
        File.WriteAllBytes(Path.Combine(dir.Path, "tiny.jpg"), new byte[10]);
        File.WriteAllBytes(Path.Combine(dir.Path, "setup.exe"), new byte[3000]);
        File.WriteAllBytes(Path.Combine(skipped, "inside.jpg"), new byte[3000]);
        var watch = new WatchedFolder("w1", dir.Path, DateTime.UtcNow.AddHours(-1));

        // Only big.jpg passes: tiny.jpg is under 2000 bytes, setup.exe is not media, and
        // inside.jpg sits in the skipped folder.
        Assert.Equal(["big.jpg"], FolderWatch.Waiting(watch, [skipped], minSize: 2000).Select(w => w.Name));
        Assert.Contains("tiny.jpg", FolderWatch.Waiting(watch, [skipped]).Select(w => w.Name));
        // A SinceUtc an hour ahead, set through the record's with, makes every file older than the
        // watch, so nothing waits.
        Assert.Empty(FolderWatch.Waiting(watch with { SinceUtc = DateTime.UtcNow.AddHours(1) }, [skipped]));
    }

    [Fact]
    public void SrtBecomesWebVttShiftedAndCuesBeforeTheStartAreDropped()
    {
        var srt = "1\r\n00:00:01,000 --> 00:00:02,500\r\nToo early\r\n\r\n2\r\n00:01:05,200 --> 00:01:07,000\r\n{\\i1}Hello{\\i0} there\r\n\r\n";
        // Shifted by −3 s, the first cue would start at −2.000, so it is dropped. The second moves
        // from 1:05.200–1:07.000 to 1:02.200–1:04.000 and loses its number and {\i1} style tags.
        // Line ends become LF, and the comma before the milliseconds becomes a dot.
        Assert.Equal("WEBVTT\n\n00:01:02.200 --> 00:01:04.000\nHello there\n\n", SubtitleService.ToWebVtt(srt, -3));
    }

    [Fact]
    public void NoteReaderFindsHashtagsOccasionsKnownTagsAndThePlace()
    {
        var (tags, fields) = NoteReader.Read("Sam's birthday at the beach in Lisbon with Sam #family_time",
            knownTags: ["beach", "dogs"], knownPlaces: [], people: ["Sam"]);
        // The hashtag's underscore becomes a space, "birthday" gives the Birthday occasion, and
        // the known tag "beach" is capitalised. The name passed in people gives no tag.
        Assert.Equal(["family time", "Birthday", "Beach"], tags);
        Assert.Equal("Lisbon", Assert.Single(fields).Value);
        Assert.Empty(NoteReader.Read("  ", [], [], []).Tags);
    }

    [Fact]
    public void NearestNamesTheTownCloseByOnlyTheCountryFurtherOffAndNothingFarAway()
    {
        var towns = "Lisboa\tLisbon\tPT\t38.71667\t-9.13333\t517802\nSintra\tLisbon\tPT\t38.80097\t-9.37826\t30000\nPorto\tPorto\tPT\t41.14961\t-8.61099\t249633\n";
        var names = new PlaceNames(() => new MemoryStream(Encoding.UTF8.GetBytes(towns)));

        // From (38.75, −9.2), Lisboa is about 7 km away and Sintra about 16 km, so Lisboa is named
        // with its region and country.
        Assert.Equal(new PlaceName("Lisboa", "Lisbon", "PT"), names.Nearest(38.75, -9.2));
        // About 140 km from every listed town, only the country is kept.
        Assert.Equal(new PlaceName(null, null, "PT"), names.Nearest(40.0, -8.0));
        Assert.Null(names.Nearest(0, 0));
    }

    [Fact]
    public void AlbumIdeasFindTripsAwayAndAChildsPartyButNotHomeDaysAlbumsOrDismissedIdeas()
    {
        var photos = new List<IdeaPhoto>();
        void Day(DateTime start, int count, string place, string[]? people = null, string[]? tags = null, int hours = 1)
        {
            for (var i = 0; i < count; i++)
                photos.Add(new IdeaPhoto(photos.Count + 1, start.AddHours(i * hours), place, people ?? [], tags ?? [], i));
        }
        for (var d = 0; d < 10; d++) Day(new DateTime(2024, 3, 1 + d, 10, 0, 0), 4, "Lyon, France");    // home, a few a day
        Day(new DateTime(2024, 6, 3, 9, 0, 0), 8, "Lisbon, Portugal");                                  // two days away, a night between
        Day(new DateTime(2024, 6, 4, 9, 0, 0), 8, "Lisbon, Portugal");
        Day(new DateTime(2024, 8, 12, 15, 0, 0), 12, "Lyon, France", ["Mia"], ["cake"], hours: 0);       // a party at home
        Day(new DateTime(2024, 9, 1, 9, 0, 0), 12, "Porto, Portugal");                                   // already an album
        var album = photos.Where(p => p.Place == "Porto, Portugal").Select(p => p.Id).ToHashSet();
        Day(new DateTime(2024, 10, 5, 9, 0, 0), 12, "Sintra, Portugal");                                 // dismissed before

        // The album lookup puts every Porto photo in album 7, and the Sintra day's key is in the
        // dismissed set. The relations map marks the partygoer as a child.
        var ideas = AlbumIdeas.Find(photos, id => album.Contains(id) ? [7L] : [], new HashSet<string> { "2024-10-05|sintra" },
            relations: new Dictionary<string, string> { ["Mia"] = "Child" });

        // The home days of four photos each, the album day and the dismissed day give no idea. The
        // two Lisbon days form one trip, and the twelve photos taken at once at home become a
        // party named after the child.
        Assert.Equal(["Lisbon trip · June 2024", "Mia's party · 12 Aug 2024"], ideas.Select(i => i.Name));
        Assert.Equal(16, ideas[0].Ids.Count);
        // The party's ids run from 57 to 68, after 40 home photos and 16 Lisbon ones. The covers
        // are the four with the highest last field, 11 down to 8.
        Assert.Equal([68L, 67, 66, 65], ideas[1].Covers); // the best shots lead
    }
}
