namespace Prinotor.Web.Services;

using System.Collections.Concurrent;
using System.Security.Cryptography;
using Prinotor.Core;
using Prinotor.Core.IO;
using Prinotor.Core.Profiles;

/// <summary>
/// The browser's upload area: each «Add folder» / «Add photos» pick uploads into an unlisted,
/// random-named folder here, and opening that ticket as an import source sends the gallery's
/// normal preview and classification through it—the same path as a drive walk, only the
/// files began in a browser.
/// </summary>
public sealed class UploadInbox
{
    private readonly AppDataPaths _paths;
    private readonly FileLog _log;
    /// <summary>
    /// Ticket to open time, in memory only. After a restart, older folders are unknown to FolderOf
    /// and are aged by Sweep from their write time.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _tickets = new();

    public UploadInbox(AppDataPaths paths, FileLog log)
    {
        _paths = paths;
        _log = log;
    }

    private string Root => Path.Combine(_paths.DataFolder, "uploads");

    /// <summary>Start an upload batch; the returned ticket is the source's identity.</summary>
    public string Open()
    {
        ViewerScope.DenyKids("add photos");
        // Sweeping on each Open keeps the folder from growing without a timer.
        Sweep();
        // 24 random bytes give 48 hex characters. They must be lowercase because FolderOf and
        // Close accept only lowercase hex.
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        Directory.CreateDirectory(Path.Combine(Root, ticket));
        // Sweep ages the batch from this time.
        _tickets[ticket] = DateTime.UtcNow;
        return ticket;
    }

    /// <summary>The ticket's folder, or null when it isn't one of ours (or is malformed).</summary>
    public string? FolderOf(string ticket)
        => _tickets.ContainsKey(ticket) && ticket.All(char.IsAsciiHexDigitLower)
            ? Path.Combine(Root, ticket) : null;

    /// <summary>Every uploaded file, one per subfolder (the browser's relative path is the id).</summary>
    public List<ImportItem> Items(string ticket)
    {
        var folder = FolderOf(ticket);
        if (folder is null || !Directory.Exists(folder)) return [];
        // Ordinal order sorts "10" before "2", so items follow the subfolder names as strings, not
        // as numbers.
        return Directory.EnumerateDirectories(folder).Order(StringComparer.Ordinal)
            .SelectMany(d => Directory.EnumerateFiles(d).Take(1)) // only the upload code writes here
            .Select(f => new System.IO.FileInfo(f))
            .Select(f => new ImportItem(f.Name, f.Length, f.LastWriteTimeUtc,
                _ => Task.FromResult<Stream>(new FileStream(f.FullName, FileMode.Open,
                    FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))))
            .ToList();
    }

    public void Close(string ticket)
    {
        // The ticket is forgotten first, so further uploads to it get 404 even if the delete
        // fails.
        _tickets.TryRemove(ticket, out _);
        // All-hex in: Path.Combine can't be walked out with a ticket like "..".
        if (!ticket.All(char.IsAsciiHexDigitLower)) return;
        try { Directory.Delete(Path.Combine(Root, ticket), true); }
        catch (DirectoryNotFoundException) { }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { _log.Error(e, "Removing an upload folder"); }
    }

    /// <summary>Drop batches that were never turned into an import (a closed tab), so uploads don't accumulate.</summary>
    private void Sweep()
    {
        // An error while listing ends this sweep, but Open still goes ahead.
        try
        {
            if (!Directory.Exists(Root)) return;
            foreach (var folder in Directory.EnumerateDirectories(Root))
            {
                var ticket = Path.GetFileName(folder);
                // Folders whose ticket isn't in memory, such as those left by an earlier run, are
                // aged by the folder's write time.
                var stamp = _tickets.TryGetValue(ticket, out var opened) ? opened
                    : Directory.GetLastWriteTimeUtc(folder);
                // Close skips names that aren't lowercase hex, so only ticket-shaped folders are
                // deleted.
                if (DateTime.UtcNow - stamp > TimeSpan.FromDays(1))
                    Close(ticket);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { _log.Error(e, "Tidying upload folders"); }
    }
}
