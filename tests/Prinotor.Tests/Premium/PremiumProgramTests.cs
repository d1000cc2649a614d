using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Premium.Phones;
using Prinotor.Premium.Subtitles;
using Prinotor.Premium.Watch;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Premium;

/// <summary>The program loads the Premium module; its phone import (over the test phone folder) and watched folders run as it wires them.</summary>
[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class PremiumProgramTests
{
    [Fact]
    public async Task TheTestPhoneIsImportedOnceAndForgettingImportsItAgain()
    {
        using var dir = new TempFolder();
        var phone = Directory.CreateDirectory(Path.Combine(dir.Path, "phone", "DCIM", "100APPLE")).FullName;
        File.WriteAllBytes(Path.Combine(phone, "IMG_0001.JPG"), new byte[500]);
        File.WriteAllBytes(Path.Combine(phone, "IMG_0002.MOV"), new byte[700]);
        Environment.SetEnvironmentVariable("Prinotor__DataFolder", Path.Combine(dir.Path, "data"));
        Environment.SetEnvironmentVariable("Prinotor__TestPhoneFolder", Path.Combine(dir.Path, "phone"));
        try
        {
            await using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseEnvironment("Testing"));
            factory.CreateClient().Dispose();
            Assert.Contains(Directory.GetFiles(Path.Combine(dir.Path, "data"), "*.log", SearchOption.AllDirectories),
                f => File.ReadAllText(f).Contains("Module: Prinotor Premium"));
            var service = factory.Services.GetRequiredService<PhoneImportService>();
            var catalog = factory.Services.GetRequiredService<CatalogDb>();
            var root = catalog.AddRoot(LibraryKind.PersonalMedia, Directory.CreateDirectory(Path.Combine(dir.Path, "lib")).FullName, "Photos");
            factory.Services.GetRequiredService<RootRegistry>().Reload();

            var device = Assert.Single(await service.RefreshAsync());
            Assert.Equal("iPhone", device.Noun);
            var scan = await service.ScanAsync(device);
            Assert.Equal(2, scan!.New.Count);
            var report = await service.ImportAsync(device, scan.New, root, "Phone");
            Assert.Equal(2, report.Imported);
            Assert.Equal(2, Directory.GetFiles(Path.Combine(dir.Path, "lib", "Phone"), "IMG_*", SearchOption.AllDirectories).Length);

            Assert.Empty((await service.ScanAsync(device))!.New);
            service.ForgetImported(device);
            Assert.Equal(2, (await service.ScanAsync(device))!.New.Count);
        }
        finally
        {
            Environment.SetEnvironmentVariable("Prinotor__DataFolder", null);
            Environment.SetEnvironmentVariable("Prinotor__TestPhoneFolder", null);
        }
    }

    [Fact]
    public async Task AWatchedFolderShowsWhatArrivesInItOnceItHasSettled()
    {
        using var dir = new TempFolder();
        var downloads = Directory.CreateDirectory(Path.Combine(dir.Path, "Downloads")).FullName;
        Environment.SetEnvironmentVariable("Prinotor__DataFolder", Path.Combine(dir.Path, "data"));
        try
        {
            await using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseEnvironment("Testing"));
            factory.CreateClient().Dispose();
            var watch = factory.Services.GetRequiredService<FolderWatchService>();

            Assert.Equal("That folder doesn't exist, or its drive isn't connected.", watch.Add(Path.Combine(dir.Path, "nowhere")));
            Assert.Null(watch.Add(downloads));
            File.WriteAllBytes(Path.Combine(downloads, "photo.jpg"), new byte[3000]);
            watch.Check();
            Assert.Empty(watch.WaitingIn(watch.Watches[0].Id)); // its size is seen once: it may still be arriving
            watch.Check();
            Assert.Equal("photo.jpg", Assert.Single(watch.WaitingIn(watch.Watches[0].Id)).Name);
        }
        finally { Environment.SetEnvironmentVariable("Prinotor__DataFolder", null); }
    }

    [Fact]
    public async Task AMoviesSideSubtitlesAreListedAndReadAsWebVttWithTheShiftAsked()
    {
        using var dir = new TempFolder();
        var movies = Directory.CreateDirectory(Path.Combine(dir.Path, "Movies")).FullName;
        File.WriteAllBytes(Path.Combine(movies, "Film.mp4"), new byte[100]);
        File.WriteAllText(Path.Combine(movies, "Film.srt"), "1\n00:00:10,000 --> 00:00:12,000\nHello\n\n");
        Environment.SetEnvironmentVariable("Prinotor__DataFolder", Path.Combine(dir.Path, "data"));
        try
        {
            await using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseEnvironment("Testing"));
            using var client = factory.CreateClient();
            var catalog = factory.Services.GetRequiredService<CatalogDb>();
            var root = catalog.AddRoot(LibraryKind.Movies, movies, "Movies");
            factory.Services.GetRequiredService<RootRegistry>().Reload();
            var film = catalog.AddMedia(root.Id, "Film.mp4", MediaKind.Video, 100, DateTime.UtcNow);

            var subs = factory.Services.GetRequiredService<SubtitleService>();
            Assert.Equal("f0", Assert.Single(await subs.TracksAsync(film)).Id);
            Assert.Equal("WEBVTT\n\n00:00:12.500 --> 00:00:14.500\nHello\n\n", await subs.WebVttAsync(film.Id, "f0", 2.5));
            Assert.Null(await subs.WebVttAsync(film.Id, "f1", 0));
        }
        finally { Environment.SetEnvironmentVariable("Prinotor__DataFolder", null); }
    }
}
