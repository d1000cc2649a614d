using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;

namespace Prinotor.Core.Ai;

/// <summary>
/// The AI engine our scanners rely on: onnxruntime, the native library used to run a neural
/// network on the PC. We load the library ourselves, on first use and before anything else calls into
/// it, so a missing, broken or mismatched library is reported by name instead of failing in the middle
/// of a scan.
/// </summary>
public static class AiRuntime
{
    /// <summary>The handle of the loaded onnxruntime library.</summary>
    private static IntPtr _handle;

    /// <summary>
    /// Why the engine can't be used, or null when it can: the file is missing, it didn't load (usually the
    /// Visual C++ runtime is missing), it's the wrong version, or it isn't usable.
    /// </summary>
    public static string? Problem => Check.Value;

    /// <summary>Whether the engine loaded, so AI features can be offered rather than failing when asked.</summary>
    public static bool IsReady => Problem is null;

    /// <summary>Fails with the reason, for the AI features that can't run without it.</summary>
    public static void EnsureReady()
    {
        // The first call runs Load; every later call returns the same cached problem, so the
        // engine is never retried while the app keeps running.
        if (Problem is { } problem) throw new InvalidOperationException(problem);
    }

    /// <summary>Finds and loads the library, checks its version and points the managed wrapper at it. Returns the problem, or null.</summary>
    private static string? Load()
    {
        // This is the managed wrapper's assembly. Its version supplies the API version to check,
        // and the import resolver is installed on it.
        Assembly native = typeof(SessionOptions).Assembly;

        // Candidates are taken in order: the app folder before the wrapper's folder, and the flat
        // file before the runtimes subfolder. The first one that exists wins.
        string? library = Candidates().FirstOrDefault(File.Exists);
        if (library is null) return "The AI engine (onnxruntime.dll) is missing from Prinotor's folder. Reinstall Prinotor.";
        if (!NativeLibrary.TryLoad(library, out _handle))
            return "The AI engine couldn't start on this PC because the Microsoft Visual C++ runtime is missing or too old. Install it from https://aka.ms/vs/17/release/vc_redist.x64.exe (free, from Microsoft), then restart Prinotor.";

        // Is it the build this app was written against? The engine is asked whether it supports the API
        // version of the managed wrapper, rather than guessing from the file name.
        try
        {
            // The minor part of the wrapper's version is the API version asked for. For example, a
            // wrapper at 1.17 asks for 17. A version of 0 or no version skips the check.
            int minor = native.GetName().Version?.Minor ?? 0;
            // A library without this export throws EntryPointNotFoundException, which the catch
            // below reports as unusable.
            var getApiBase = Marshal.GetDelegateForFunctionPointer<GetApiBaseFn>(NativeLibrary.GetExport(_handle, "OrtGetApiBase"));
            // The first pointer in the struct that OrtGetApiBase returns is taken as the GetApi
            // function.
            IntPtr api = Marshal.ReadIntPtr(getApiBase());
            // GetApi returns a null pointer for an API version the engine doesn't support.
            if (minor > 0 && Marshal.GetDelegateForFunctionPointer<GetApiFn>(api)((uint)minor) == IntPtr.Zero)
                return $"The AI engine in Prinotor's folder is the wrong version (Prinotor needs 1.{minor}). Reinstall Prinotor.";
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or MarshalDirectiveException or ArgumentException)
        {
            return "The AI engine in Prinotor's folder isn't usable. Reinstall Prinotor.";
        }

        // The wrapper loads this library by name itself; the resolver points it at the one already in
        // memory. The providers library is left unresolved, so it isn't loaded.
        try
        {
            // An assembly can have only one resolver, and a second call throws
            // InvalidOperationException. That is swallowed, leaving the earlier resolver in place.
            // Returning IntPtr.Zero hands the name back to the default search.
            NativeLibrary.SetDllImportResolver(native, (name, _, _) =>
                name.StartsWith("onnxruntime", StringComparison.OrdinalIgnoreCase) && !name.Contains("providers", StringComparison.OrdinalIgnoreCase)
                    ? _handle
                    : IntPtr.Zero);
        }
        catch (InvalidOperationException) { }
        return null;
    }

    private static IEnumerable<string> Candidates()
    {
        // Distinct stops the same paths being yielded twice when both folders are the same. An
        // empty Location gives "" here, which is skipped below.
        foreach (string dir in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(typeof(SessionOptions).Assembly.Location) ?? "" }.Distinct())
        {
            if (dir.Length is 0) continue;
            if (!OperatingSystem.IsWindows())
            {
                // Off Windows the NuGet package's native library sits under runtimes/linux-*/native or osx-*/native
                // (the win-* copies sit there too, and don't load).
                string arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
                yield return Path.Combine(dir, "libonnxruntime.so");
                yield return Path.Combine(dir, "runtimes", "linux-" + arch, "native", "libonnxruntime.so");
                yield return Path.Combine(dir, "libonnxruntime.dylib");
                yield return Path.Combine(dir, "runtimes", "osx-" + arch, "native", "libonnxruntime.dylib");
                continue;
            }
            yield return Path.Combine(dir, "onnxruntime.dll");
            yield return Path.Combine(dir, "runtimes", RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64", "native", "onnxruntime.dll");
        }
    }

    /// <param name="version">The OrtApi version the engine must support.</param>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate nint GetApiFn(uint version);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate nint GetApiBaseFn();

    /// <summary>
    /// ExecutionAndPublication makes Load run at most once, even when several threads ask at the
    /// same moment.
    /// </summary>
    private static readonly Lazy<string?> Check = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);

    internal const string VcRuntimeLink = "https://aka.ms/vs/17/release/vc_redist.x64.exe";
}
