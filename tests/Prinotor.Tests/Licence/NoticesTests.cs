/*
 * Runs the whole test program with one scanned library and checks how its services feed the notice
 * bell and the shareable diagnostics log. WithProgramAsync builds the program, adds the library,
 * hands the services and root to each test's work, and disposes of the program afterwards.
 */
using Microsoft.Extensions.DependencyInjection;
using Prinotor.Core.Backup;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Licence;

/// <summary>The bell and About's shared log, as the program joins them.</summary>
[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class NoticesTests
{
    private static async Task WithProgramAsync(Func<IServiceProvider, LibraryRoot, Task> work)
    {
        await using var app = new TestProgram();
        app.Dir.File("lib/Rose birthday/cake.jpg", "a photo");
        await work(app.Services, app.AddRoot(LibraryKind.PersonalMedia, "lib", "Family photos", scan: true));
    }

    [Fact]
    public Task AFinishedJobAndAnOutOfDateBackupShowInTheBellAndDoneItemsClear() => WithProgramAsync(async (services, root) =>
    {
        var notices = services.GetRequiredService<Notices>();
        var catalog = services.GetRequiredService<CatalogDb>();
        Assert.DoesNotContain(notices.For(ProfileRole.Owner), n => n.Key == "backup.outdated");

        // A disk added to a backup that never ran: the bell sees it at once, not a minute later.
        var set = catalog.GetBackupSet(catalog.AddBackupSet("Backup 1"))!;
        // The disk folder sits beside the library, not inside it, and adding it raises the
        // out-of-date notice straight away.
        services.GetRequiredService<MultiDiskBackup>().AddDisk(set, Directory.CreateDirectory(Path.Combine(root.Path, "..", "usb")).FullName, "USB");
        var behind = Assert.Single(notices.For(ProfileRole.Owner), n => n.Key == "backup.outdated");
        Assert.Equal("“Backup 1” is out of date", behind.Title);
        // Only the owner role sees backup notices; the Kids role gets none.
        Assert.Empty(notices.For(ProfileRole.Kids));

        var jobs = services.GetRequiredService<JobService>();
        Assert.True(jobs.TryStart("Checking photos", _ => { jobs.Report("Checked 1 photo.", done: true); return Task.CompletedTask; }));
        // A finished job reaches Done asynchronously, so this polls for up to five seconds, 100
        // times 50 ms.
        for (var i = 0; i < 100 && notices.Done(ProfileRole.Owner, 0).Count == 0; i++) await Task.Delay(50);
        var done = Assert.Single(notices.Done(ProfileRole.Owner, 0));
        Assert.Equal(("Checking photos", "Checked 1 photo.", false), (done.Title, done.Text, done.Failed));
        Assert.Empty(notices.Done(ProfileRole.Kids, 0));

        notices.ClearDone();
        Assert.Empty(notices.Done(ProfileRole.Owner, 0));
        // Clearing is saved: the notices.done setting becomes an empty JSON array.
        Assert.Equal("[]", catalog.GetSetting("notices.done"));
    });

    [Fact]
    public Task TheLogSavedFromAboutSaysWhatRunsWithoutPrivateNamesOrPaths() => WithProgramAsync((services, root) =>
    {
        services.GetRequiredService<FileLog>().Info("Scanned " + Path.Combine(root.Path, "Rose birthday", "cake.jpg"));
        var diagnostics = services.GetRequiredService<Diagnostics>();
        var log = diagnostics.BuildShareableLog(7);

        // With no licence, the header names the version and the Free edition.
        Assert.Contains("Prinotor " + AppGuide.Version + " · Free", log);
        Assert.Equal(OperatingSystem.IsWindows(), diagnostics.Summary()[1].StartsWith("Windows ", StringComparison.Ordinal));
        Assert.Contains("[Library 1]", log);
        // The library's path, its folder and file names and its label must all be scrubbed from
        // the logged line.
        foreach (var secret in new[] { root.Path, "Rose", "cake", "Family photos" })
            Assert.DoesNotContain(secret, log);
        return Task.CompletedTask;
    });
}
