using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Scanning;
using Prinotor.Web.Services;

namespace Prinotor.Tests;

/// <summary>The program as Program.cs joins it, started in the Testing environment with its data in a scratch folder's "data"
/// and the other Prinotor settings given. Settings are process-wide environment variables, cleared on disposal: a test class
/// using it stays in [Collection("Setup")].</summary>
public sealed class TestProgram : IAsyncDisposable
{
    private readonly string[] _names;
    public TempFolder Dir { get; } = new();
    public WebApplicationFactory<Program> Factory { get; }
    public HttpClient Client { get; }
    public IServiceProvider Services => Factory.Services;

    public TestProgram(params (string Name, string? Value)[] settings)
    {
        // DataFolder comes first. A caller's setting with the same name is written later and wins.
        settings = [("DataFolder", Path.Combine(Dir.Path, "data")), .. settings];
        // The full names are kept so Clear unsets exactly what was set.
        _names = settings.Select(s => "Prinotor__" + s.Name).ToArray();
        // With the "__" separator, .NET configuration reads these as the Prinotor section's Name
        // keys.
        foreach (var (name, value) in settings) Environment.SetEnvironmentVariable("Prinotor__" + name, value);
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseEnvironment("Testing"));
        // If the program fails to start, no DisposeAsync follows, so the variables are cleared
        // here before the error goes on.
        try { Client = Factory.CreateClient(); }
        catch { Clear(); throw; }
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>The scratch folder's <paramref name="folder"/> (made if missing) as a library, scanned when asked, known to the program.</summary>
    public LibraryRoot AddRoot(LibraryKind kind, string folder, string label, bool scan = false)
    {
        var root = Get<CatalogDb>().AddRoot(kind, Directory.CreateDirectory(Path.Combine(Dir.Path, folder)).FullName, label);
        // Scans with a new LibraryScanner over the program's own catalog. The Reload then lets
        // RootRegistry see the new root.
        if (scan) new LibraryScanner(Get<CatalogDb>()).Scan(root);
        Get<RootRegistry>().Reload();
        return root;
    }

    private void Clear() => Array.ForEach(_names, name => Environment.SetEnvironmentVariable(name, null));

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        // The host is stopped before its settings are cleared and its folder is deleted, so
        // nothing still holds files there.
        await Factory.DisposeAsync();
        Clear();
        Dir.Dispose();
    }
}
