using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;

namespace Prinotor.Premium.Cast;

/// <summary>A grant to cast one file: an unguessable name and what that name is allowed to do.</summary>
public sealed record CastLink(string Token, long MediaId, string FileName, string ContentType, CastKind Target, bool Convert, double StartSeconds)
{
    /// <summary>The relative URL the <c>LOAD</c> is sent to.</summary>
    public string Path => $"/cast/{Token}/{Uri.EscapeDataString(FileName)}";
}

/// <summary>
/// Streaming links to the library. Every byte a link serves is a file already in
/// the catalog, resolved through the same root registry as everything else
/// (offline or unshared roots serve nothing).
/// </summary>
/// <remarks>
/// The names are the access control — a 48-hex token, never a numeric id or the
/// file's name, so nothing is walkable or guessable. They live in memory and
/// expire four hours after their last use. Surviving a program restart isn't
/// promised — the phone just re-casts.
/// </remarks>
public sealed class CastLinks
{
    /// <summary>
    /// This is a sliding lifetime: each successful Get pushes the deadline four hours forward.
    /// </summary>
    public static readonly TimeSpan Life = TimeSpan.FromHours(4);

    /// <summary>
    /// Despite its name, LastUsed holds the expiry deadline (Now() + Life), and an entry is live
    /// while that is not earlier than Now().
    /// </summary>
    private readonly ConcurrentDictionary<string, (CastLink Link, DateTime LastUsed)> _links = new(StringComparer.Ordinal);

    private CatalogDb catalog;
    private RootRegistry roots;
    private Ffmpeg ffmpeg;

    /// <summary>Tests substitute the clock the expiry is measured against.</summary>
    internal Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    public CastLinks(CatalogDb catalog, RootRegistry roots, Ffmpeg ffmpeg)
    {
        this.catalog = catalog;
        this.roots = roots;
        this.ffmpeg = ffmpeg;
    }

    /// <summary>
    /// A link for casting file <paramref name="mediaId"/> to a <paramref name="target"/>, or
    /// <c>null</c> when the file can't be served — missing, unresolvable or unplayable.
    /// <paramref name="forceConvert"/> re-encodes a file the device can already decode.
    /// </summary>
    public CastLink? Create(long mediaId, CastKind target, double startSeconds = 0, bool forceConvert = false)
    {
        var file = catalog.GetMedia(mediaId);
        // A file whose root doesn't resolve gets no link, so a link is never handed out for bytes
        // that can't be served.
        if (file is null || file.IsMissing || roots.TryResolve(file, out _) is null)
        {
            return null;
        }

        // Only playable media and images can be cast.
        if (!WebMedia.IsPlayable(file) && file.Kind != MediaKind.Photo)
        {
            return null;
        }

        var convert = forceConvert || !CastFormats.Plays(target, file.Extension);
        // Without ffmpeg, audio and video are served as they are, even when forced or undecodable.
        // Photos still convert, because their path uses the image preview.
        if (file.Kind != MediaKind.Photo && !ffmpeg.IsAvailable)
        {
            convert = false;  // we can at least hand over what it can read itself
        }

        string contentType;
        string extension;
        if (!convert)
        {
            contentType = WebMedia.ContentType(file.Extension);
            extension = file.Extension.ToLowerInvariant();
        }
        else if (file.Kind == MediaKind.Photo)
        {
            contentType = "image/jpeg";
            extension = ".jpg";
        }
        else if (file.Kind == MediaKind.Audio)
        {
            // Every device reads MP3.
            contentType = "audio/mpeg";
            extension = ".mp3";
        }
        else
        {
            var (_, mime, ext) = CastFormats.ConvertedVideo(target);
            contentType = mime;
            extension = ext;
        }

        // The URL carries the title, which some devices show.
        var name = SafeName(Path.GetFileNameWithoutExtension(file.FileName)) + extension;

        // Purging on every Create keeps the dictionary limited to live links plus whatever has
        // expired since the last call.
        Purge();
        // 24 random bytes give 48 lowercase hex characters.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        // StartSeconds is kept only for converted streams and is clamped at zero. Direct files
        // seek through Range instead.
        var link = new CastLink(token, file.Id, name, contentType, target, convert, convert ? Math.Max(0, startSeconds) : 0);
        _links[token] = (link, Now() + Life);
        return link;
    }

    /// <summary>The live link for <paramref name="token"/>, or <c>null</c> if there isn't one (or it expired).</summary>
    public CastLink? Get(string token)
    {
        if (string.IsNullOrEmpty(token) || !_links.TryGetValue(token, out var entry))
        {
            return null;
        }

        if (entry.LastUsed < Now())
        {
            // An expired entry is removed when it is read, so it never comes back to life.
            _links.TryRemove(token, out _);
            return null;
        }

        _links[token] = (entry.Link, Now() + Life);  // a session keeps its links alive
        return entry.Link;
    }

    /// <summary>Drops one link, so a TV can't resume it afterwards.</summary>
    public void Revoke(string token)
    {
        if (token != null)
        {
            _links.TryRemove(token, out _);
        }
    }

    /// <summary>Drops every link.</summary>
    public void RevokeAll() => _links.Clear();

    public int Count
    {
        // Purging first means StopIfIdleAsync counts only live links.
        get { Purge(); return _links.Count; }
    }

    private void Purge()
    {
        var now = Now();
        // A ConcurrentDictionary can be enumerated while entries are removed from it.
        foreach (var (token, entry) in _links)
        {
            if (entry.LastUsed < now)
            {
                _links.TryRemove(token, out _);
            }
        }
    }

    /// <summary>The title as a filename a device is happy with — ASCII letters, digits and dashes, at most 60 characters, never empty.</summary>
    internal static string SafeName(string name)
    {
        var sb = new StringBuilder();
        // FormD splits an accented letter into its base letter and a combining mark. For example,
        // "Été à Paris" becomes "Ete-a-Paris".
        foreach (var c in name.Normalize(NormalizationForm.FormD))
        {
            if (char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            {
                sb.Append(c);
            }
            else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && sb.Length > 0 && sb[^1] != '-')
            {
                sb.Append('-');  // accents are diacritics, dropped above — they don't get a dash each
            }

            // The cut can land on a dash; the Trim below removes it.
            if (sb.Length >= 60)
            {
                break;
            }
        }

        var safe = sb.ToString().Trim('-');
        // A title made only of non-Latin letters, such as "日本", yields nothing and falls back to
        // "media".
        return safe.Length == 0 ? "media" : safe;
    }
}
