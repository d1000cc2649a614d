/*
 * Drives the help panel end to end over one temporary catalog: page-aware guide answers, fixed
 * answers, chat markup, library counts answered straight from the catalog, chat history carried
 * across new sessions, and the tour filtered by profile role. Each test gets a fresh catalog from
 * the constructor, and Dispose removes it.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Core.Scanning;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Help;

public sealed class HelpTests : IDisposable
{
    private readonly TempFolder _dir = new();
    private readonly CatalogDb _db;
    private readonly ChatHistory _history;
    private readonly GuideHelp _guide;

    public HelpTests()
    {
        _db = new CatalogDb(Path.Combine(_dir.Path, "catalog.db"));
        _history = new ChatHistory(_db);
        // The guide and DirectAnswers share the catalog the tests scan into, so answers reflect
        // files added in the same test.
        _guide = new GuideHelp(new LicenseService(_db, new FileLog(Path.Combine(_dir.Path, "logs"))), new DirectAnswers(_db));
    }

    /// <summary>
    /// The catalog is disposed before the folder that holds its database file is deleted.
    /// </summary>
    public void Dispose() { _db.Dispose(); _dir.Dispose(); }

    [Fact]
    public async Task AHelpQuestionIsAnsweredFromTheGuideForThePageItIsAskedOn()
    {
        var session = new PrinotorSession(_guide, _history);
        var context = new AskContext();
        // The address's path picks the section, and the query string does not change it.
        context.FromAddress("backup?tab=disks");
        Assert.Equal("Backup", context.Section);

        Assert.False(await session.AskAsync("how do I do this?", context));
        Assert.Equal(["user", "assistant"], session.Turns.Select(t => t.Role));
        Assert.StartsWith("## Backup", session.Turns[1].Text);

        // Fixed answers and Free or Premium come before the help.
        await session.AskAsync("can I get a refund?", context);
        Assert.Contains("**14 days**", session.Turns[^1].Text);
        await session.AskAsync("is face recognition free?", context);
        Assert.Contains("part of **Prinotor Premium**", session.Turns[^1].Text);

        // Answers are drawn as markup, and nothing in them becomes markup by itself.
        Assert.Equal("<p>Yes: <strong>14 days</strong> &lt;b&gt;</p><ul><li>one</li><li><code>two</code></li></ul>",
            ChatMarkup.Render("Yes: **14 days** <b>\n- one\n- `two`").Value);
    }

    [Fact]
    public async Task HowManyPhotosIsAnsweredFromTheCatalog()
    {
        _dir.File("lib/a.jpg", "a");
        // Two one-byte photos give 2 photos and 2 bytes; clip.mp4 is seven bytes, the 1 video in
        // the answers below.
        _dir.File("lib/trip/b.jpg", "b");
        _dir.File("lib/clip.mp4", "a video");
        var root = _db.AddRoot(LibraryKind.PersonalMedia, Path.Combine(_dir.Path, "lib"), "Family photos");
        new LibraryScanner(_db).Scan(root);

        var session = new PrinotorSession(_guide, _history);
        await session.AskAsync("How many photos do I have?", new AskContext());
        Assert.StartsWith("You have **2 photos** (in 1 library, 2 bytes in all)", session.Turns[^1].Text);
        Assert.Contains("- **Family photos**: 2 photos · 2 bytes", session.Turns[^1].Text);
        // "how much space do my videos" selects only the Video kind, so the library line ends with
        // its single video and its size.
        Assert.EndsWith("1 video · 7 bytes", new DirectAnswers(_db).Answer("how much space do my videos take?"));
        // "what's in my library" names no kind, so every kind is counted and the video shows up
        // beside the photos.
        Assert.Contains("**1 video**", new DirectAnswers(_db).Answer("what's in my library?"));

        // A profile may not see every library: it gets the help instead.
        using (ViewerScope.Use(new ViewerContext(2, ProfileRole.Family, new ViewerFilter([root.Id], [], []))))
            Assert.Null(new DirectAnswers(_db).Answer("How many photos do I have?"));
    }

    [Fact]
    public async Task TheConversationIsKeptAcrossANewPanel()
    {
        var first = new PrinotorSession(_guide, _history);
        // The surrounding spaces are trimmed, so the stored title is the bare question.
        await first.AskAsync("  what's new?  ", new AskContext());

        // Another circuit (a reload, another tab) carries on with the same chat, from the catalog.
        var again = new PrinotorSession(_guide, _history);
        Assert.Equal(first.ChatId, again.ChatId);
        Assert.Equal(first.Turns.Select(t => t.Text), again.Turns.Select(t => t.Text));
        Assert.Equal("what's new?", Assert.Single(_history.List()).Title);

        // A new chat starts empty and stays so in the next panel; the old one is kept.
        again.NewChat();
        // A session opened after NewChat starts with no turns, while the earlier chat stays in the
        // history.
        Assert.Empty(new PrinotorSession(_guide, _history).Turns);
        again.Open(first.ChatId!.Value);
        Assert.Equal(2, again.Turns.Count);

        // Deleting the chat shown forgets it.
        _history.Delete(first.ChatId.Value);
        // Forget clears the chat being shown once it has been deleted from the history.
        again.Forget(first.ChatId.Value);
        Assert.Null(again.ChatId);
        Assert.Empty(_history.List());
    }

    [Fact]
    public void TheTourShowsEachProfileItsOwnStops()
    {
        var owner = TourState.For(ProfileRole.Owner);
        var family = TourState.For(ProfileRole.Family);
        var kids = TourState.For(ProfileRole.Kids);

        Assert.Equal(TourState.Stops.Length, owner.Count);
        Assert.Contains(family, s => s.Title == "Documents");
        Assert.DoesNotContain(family, s => s.Title == "Backup");
        // Kids see only the stops marked for everyone, and the count check below shows they see
        // all of them.
        Assert.All(kids, s => Assert.Equal(TourFor.Everyone, s.For));
        Assert.Equal(TourState.Stops.Count(s => s.For == TourFor.Everyone), kids.Count);
        Assert.Equal("Welcome to Prinotor", kids[0].Title);
    }
}
