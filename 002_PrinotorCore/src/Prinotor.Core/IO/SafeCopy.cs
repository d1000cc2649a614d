using System.Security.Cryptography;

namespace Prinotor.Core.IO;

/// <summary>Helpers for copying files without overwriting or losing any.</summary>
public static class SafeCopy
{
    /// <summary>The SHA-256 of a file, as lower-case hex.</summary>
    public static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>"name.ext" becomes "name (n).ext", for a copy that must not replace another.</summary>
    public static string WithSuffix(string fileName, int n) =>
        $"{Path.GetFileNameWithoutExtension(fileName)} ({n}){Path.GetExtension(fileName)}";
}

/// <summary>Lowers this thread's I/O priority while background work (scans, hashing) runs.</summary>
public static class BackgroundIo
{
    /// <summary>Starts background priority; disposing restores it. The thread's priority is the
    /// portable part; on Windows the OS also lowers its disk priority with it.</summary>
    public static IDisposable Begin()
    {
        var thread = Thread.CurrentThread;
        var before = thread.Priority;
        try { thread.Priority = ThreadPriority.BelowNormal; } catch (ThreadStateException) { }
        return new Restore(thread, before);
    }

    private sealed class Restore(Thread thread, ThreadPriority before) : IDisposable
    {
        public void Dispose()
        {
            try { if (thread == Thread.CurrentThread) thread.Priority = before; } catch (ThreadStateException) { }
        }
    }
}
