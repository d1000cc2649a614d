using System.Reflection;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Web;

/// <summary>The program as Program.cs joins it, in the Testing environment, with its data in a temp folder.</summary>
[Collection("Setup")] // it sets environment variables, like the setup tests
public sealed class StartTests
{
    [Fact]
    public async Task TheProgramStartsAndAnswersItsPages()
    {
        await using var app = new TestProgram();
        var home = await app.Client.GetStringAsync("/");
        Assert.Contains("<title>Prinotor</title>", home);
        Assert.Contains("_framework/blazor.web.js", home);
        Assert.Contains("<title>Prinotor</title>", await app.Client.GetStringAsync("/music"));
        Assert.True(File.Exists(Path.Combine(app.Dir.Path, "data", "catalog.db")));
    }

    [Fact]
    public void ExportHelpWritesTheTopicsAndExits()
    {
        using var dir = new TempFolder();
        var file = Path.Combine(dir.Path, "help.md");
        typeof(Program).Assembly.EntryPoint!.Invoke(null, [new[] { "--export-help", file }]);
        var text = File.ReadAllText(file);
        Assert.StartsWith("# Prinotor help\n", text);
        Assert.All(AppGuide.Topics, t => Assert.Contains("\n## " + t.Section + "\n\n" + t.Text, text));
    }
}
