namespace Prinotor.Web.Services;

/// <summary>The scripts shipped in Prinotor's <c>tools</c> folder, for pages that show how to run one by hand.</summary>
public static class ToolScripts
{
    /// <summary>tools/<paramref name="name"/>, in the program's folder or a folder above it (as <see cref="VaultAdmin.ScriptPath"/>
    /// looks); where none is found, where it belongs next to the program.</summary>
    public static string Find(string name)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "tools", name);
            if (File.Exists(candidate)) return candidate;
        }
        return Path.Combine(AppContext.BaseDirectory, "tools", name);
    }
}
