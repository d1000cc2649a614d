using System.Reflection;
using System.Runtime.Loader;
using Prinotor.Web.Services;

namespace Prinotor.Web.Modules;

/// <summary>
/// Finds and starts the optional modules: the files in the given folder that hold a Prinotor module. Without any of them the app works all the same.
/// </summary>
public static class ModuleLoader
{
    /// <summary>The files modules live in.</summary>
    public static readonly string[] Files = { "Prinotor.Premium.dll" };

    /// <summary>Loads them, logging what it does, and returns the ones that start.</summary>
    public static IReadOnlyList<IPrinotorModule> Load(string folder, FileLog log)
    {
        var modules = new List<IPrinotorModule>();
        foreach (var file in Files)
        {
            var path = Path.Combine(folder, file);
            // A missing file isn't an error; the app starts without that module.
            if (!File.Exists(path)) continue;
            try
            {
                // Only load failures are caught. Modules created from this file before a failure
                // are still kept, and exceptions thrown by a module's constructor propagate.
                foreach (var type in LoadOnce(path).GetTypes().Where(t => typeof(IPrinotorModule).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false }))
                    modules.Add((IPrinotorModule)Activator.CreateInstance(type)!);
            }
            catch (Exception ex) when (ex is BadImageFormatException or FileLoadException or ReflectionTypeLoadException or MissingMethodException or TypeLoadException)
            {
                log.Error(ex, $"Couldn't load {file}; starting without it");
            }
        }

        // Logged after every file is tried, so only modules that were created appear.
        foreach (var module in modules) log.Info($"Module: {module.Name}");
        return modules;
    }

    /// <summary>The same assembly if it's loaded already; otherwise load it, once.</summary>
    private static Assembly LoadOnce(string path)
    {
        // Reads the assembly's identity without loading it.
        var name = AssemblyName.GetAssemblyName(path);
        // Returns the copy already loaded instead of loading a second one.
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            if (AssemblyName.ReferenceMatchesDefinition(a.GetName(), name)) return a;

        // The default context shares the host's IPrinotorModule type, which the cast in Load
        // depends on.
        return AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
    }
}
