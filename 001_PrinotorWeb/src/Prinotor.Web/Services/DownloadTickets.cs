using System.Collections.Concurrent;
using System.IO.Compression;
using Prinotor.Core.Policy;

namespace Prinotor.Web.Services;

/// <summary>What one download link hands out: a zip of catalog files, or bytes Prinotor prepared itself.</summary>
public sealed record DownloadTicket(string Name, IReadOnlyList<long>? MediaIds, byte[]? Bytes, string? ContentType, DateTime ExpiresUtc);

/// <summary>
/// Short-lived links for downloads the browser fetches from <c>/media/download/{token}</c>: the page decides what
/// goes in, the link carries only a random token. A ticket lasts a few minutes and can be fetched while it lasts.
/// </summary>
public sealed class DownloadTickets
{
    /// <summary>How long a link stays good after it is made.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    private readonly ConcurrentDictionary<string, DownloadTicket> _tickets = new();

    /// <summary>A link to a zip of these files, saved as <paramref name="zipName"/>.</summary>
    public string ForFiles(IEnumerable<long> mediaIds, string zipName) =>
        Add(new DownloadTicket(zipName, mediaIds.Distinct().ToList(), null, null, DateTime.UtcNow + Lifetime));

    /// <summary>A link to bytes Prinotor made (a PDF, a screenshot), saved as <paramref name="fileName"/>.</summary>
    public string ForBytes(byte[] bytes, string fileName, string contentType) =>
        Add(new DownloadTicket(fileName, null, bytes, contentType, DateTime.UtcNow + Lifetime));

    /// <summary>The ticket behind a token, or null when there is none or it has run out.</summary>
    public DownloadTicket? Get(string token)
    {
        foreach (var old in _tickets.Where(t => t.Value.ExpiresUtc < DateTime.UtcNow).Select(t => t.Key).ToList())
            _tickets.TryRemove(old, out _);
        return _tickets.GetValueOrDefault(token);
    }

    /// <summary>A name safe to save a download under.</summary>
    public static string SafeName(string name) => PathGuard.SafeSegment(name);

    /// <summary>Writes the files into a zip on <paramref name="output"/>, each under its own name; a name met again
    /// gets " (2)", " (3)" … so no file overwrites another. A file that can't be read is left out.</summary>
    public static async Task WriteZipAsync(Stream output, IEnumerable<(string FileName, Func<Stream> Open)> files, CancellationToken ct = default)
    {
        await using var zip = await ZipArchive.CreateAsync(output, ZipArchiveMode.Create, leaveOpen: true, entryNameEncoding: null, ct);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (fileName, open) in files)
        {
            Stream source;
            try { source = open(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            await using (source)
            {
                var name = fileName;
                for (var n = 2; !used.Add(name); n++)
                    name = $"{Path.GetFileNameWithoutExtension(fileName)} ({n}){Path.GetExtension(fileName)}";
                // Photos and videos are compressed already: storing them is as small and much faster.
                await using var entry = await zip.CreateEntry(name, CompressionLevel.NoCompression).OpenAsync(ct);
                await source.CopyToAsync(entry, ct);
            }
        }
    }

    private string Add(DownloadTicket ticket)
    {
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _tickets[token] = ticket;
        return token;
    }
}
