using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Prinotor.Tests.Web;

/// <summary>The program as Program.cs joins it, in the Testing environment, with its data in a temp folder.</summary>
[Collection("Setup")] // it sets environment variables, like the setup tests
public sealed class StartTests
{
    [Fact]
    public async Task TheProgramStartsAndAnswersItsPages()
    {
        using var dir = new TempFolder();
        Environment.SetEnvironmentVariable("Prinotor__DataFolder", dir.Path);
        try
        {
            await using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseEnvironment("Testing"));
            using var client = factory.CreateClient();
            var home = await client.GetStringAsync("/");
            Assert.Contains("<title>Prinotor</title>", home);
            Assert.Contains("_framework/blazor.web.js", home);
            Assert.Contains("<title>Prinotor</title>", await client.GetStringAsync("/music"));
            Assert.True(File.Exists(Path.Combine(dir.Path, "catalog.db")));
        }
        finally { Environment.SetEnvironmentVariable("Prinotor__DataFolder", null); }
    }

    [Fact]
    public void ExportHelpWritesTheTopicsAndExits()
    {
        using var dir = new TempFolder();
        var file = Path.Combine(dir.Path, "help.md");
        typeof(Program).Assembly.EntryPoint!.Invoke(null, [new[] { "--export-help", file }]);
        var text = File.ReadAllText(file);
        Assert.Contains("## Prinotor in general", text);
        Assert.Contains("## Duplicates", text);
    }
}
