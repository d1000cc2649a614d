using Prinotor.Core.Catalog;
using Prinotor.Core.Model;

namespace Prinotor.Tests;

/// <summary>A scratch folder for one test, deleted afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Every instance gets a new, uniquely named folder under the system temp folder.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("prinotor-test-").FullName;

    public string File(string relative, string content)
    {
        var full = System.IO.Path.Combine(Path, relative);
        // Parent folders are made first, so nested relative paths work.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, content);
        return full;
    }

    /// <summary>A catalog in this folder with one library of <paramref name="kind"/> over its "lib" folder.</summary>
    public CatalogDb Catalog(LibraryKind kind, out LibraryRoot root)
    {
        var db = new CatalogDb(System.IO.Path.Combine(Path, "catalog.db"));
        root = db.AddRoot(kind, Directory.CreateDirectory(System.IO.Path.Combine(Path, "lib")).FullName, "Lib");
        return db;
    }

    public void Dispose()
    {
        // Pooled SQLite connections keep catalog.db open, so the pools are cleared before the
        // delete. If a file is still locked, the folder is left behind instead of failing the
        // test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
