namespace Prinotor.Web.Services;

using System.Collections.Concurrent;
using Prinotor.Core.Catalog;
using Prinotor.Core.Editing;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;

/// <summary>
/// The photo editor's engine: opens a photo into an <see cref="EditSession"/>, makes the changes the editor offers,
/// renders the session's preview and saves the result as a new file next to the original (which isn't changed).
/// Sessions live here until the editor closes them.
/// </summary>
public sealed class PhotoEditor(ImageService images, RootRegistry roots, CatalogDb catalog, FileLog log)
{
    /// <summary>The longest side a photo is edited (and saved) at.</summary>
    public const int EditSide = 4096;

    private readonly ConcurrentDictionary<Guid, EditSession> _sessions = new();
    private readonly ConcurrentDictionary<Guid, (int Version, byte[] Bytes, string Type)> _previews = new();

    /// <summary>A new picture was saved into a library (an edit, a collage, an AI picture).</summary>
    public event Action<MediaFile>? Saved;

    /// <summary>Tells those watching for new pictures that <paramref name="file"/> was saved.</summary>
    public void NotifySaved(MediaFile file) => Saved?.Invoke(file);

    /// <summary>How a look is named on its button.</summary>
    public static string Label(PhotoFilter filter) => filter == PhotoFilter.Bw ? "B&W" : filter.ToString();

    /// <summary>Opens <paramref name="file"/> for editing; throws with a readable message when it can't be read.</summary>
    public async Task<EditSession> OpenAsync(MediaFile file)
    {
        var path = roots.TryResolve(file, out var reason) ?? throw new InvalidOperationException(reason);
        var image = await images.DecodeRgbaAsync(() => File.OpenRead(path), EditSide)
            ?? throw new InvalidOperationException("This picture can't be opened for editing.");
        var s = new EditSession(file, image);
        _sessions[s.Id] = s;
        return s;
    }

    /// <summary>Forgets a session and its preview; its unsaved changes are dropped.</summary>
    public void Close(EditSession s)
    {
        _sessions.TryRemove(s.Id, out _);
        _previews.TryRemove(s.Id, out _);
    }

    /// <summary>
    /// Brightness and contrast, each from -0.5 to 0.5 (0 leaves it): brightness shifts every colour by that share of
    /// full white, contrast pulls colours away from (or towards) the middle grey.
    /// </summary>
    public async Task AdjustAsync(EditSession s, float brightness, float contrast)
    {
        var img = s.Current;
        var output = await Task.Run(() =>
        {
            var o = new RgbaImage(img.Width, img.Height);
            float k = 1 + contrast, shift = brightness * 255;
            for (var i = 0; i < img.Px.Length; i += 4)
            {
                for (var c = 0; c < 3; c++)
                    o.Px[i + c] = (byte)Math.Clamp(MathF.Round((img.Px[i + c] - 127.5f) * k + 127.5f + shift), 0, 255);
                o.Px[i + 3] = img.Px[i + 3];
            }
            return o;
        });
        var parts = new List<string>();
        if (brightness != 0) parts.Add($"Brightness {brightness * 100:+0;-0}");
        if (contrast != 0) parts.Add($"Contrast {contrast * 100:+0;-0}");
        s.Push(output, string.Join(", ", parts));
    }

    public async Task ApplyFilterAsync(EditSession s, PhotoFilter filter)
    {
        var img = s.Current;
        s.Push(await Task.Run(() => PhotoOps.Apply(img, filter)), "Look: " + Label(filter));
    }

    public async Task AddTextAsync(EditSession s, string text, TextPlacement place, Rgb color)
    {
        text = text.Trim();
        s.Push(await images.DrawTextAsync(s.Current, text, place, color), $"Text “{text}”");
    }

    /// <summary>A white border around the picture, its width a share of the shorter side by style.</summary>
    public async Task FrameAsync(EditSession s, FrameStyle style)
    {
        var img = s.Current;
        var share = style switch { FrameStyle.Thin => 0.02f, FrameStyle.Medium => 0.045f, _ => 0.08f };
        var b = Math.Max(1, (int)MathF.Round(Math.Min(img.Width, img.Height) * share));
        var output = await Task.Run(() =>
        {
            var o = RgbaImage.Solid(img.Width + 2 * b, img.Height + 2 * b, new Rgb(255, 255, 255));
            for (var y = 0; y < img.Height; y++)
                Array.Copy(img.Px, y * img.Width * 4, o.Px, ((y + b) * o.Width + b) * 4, img.Width * 4);
            return o;
        });
        s.Push(output, $"{style} frame");
    }

    public void Undo(EditSession s) => s.Undo();

    public void Reset(EditSession s) => s.Reset();

    /// <summary>
    /// The session's picture as it stands, for the editor's preview: a JPEG, or a PNG when parts are see-through.
    /// Null once the session is closed.
    /// </summary>
    public async Task<(byte[] Bytes, string ContentType)?> PreviewAsync(Guid session)
    {
        if (!_sessions.TryGetValue(session, out var s)) return null;
        var version = s.Version;
        if (_previews.TryGetValue(session, out var cached) && cached.Version == version) return (cached.Bytes, cached.Type);
        var png = s.Current.HasTransparency();
        var bytes = await images.EncodeAsync(s.Current, png, 88);
        var type = png ? "image/png" : "image/jpeg";
        if (_sessions.ContainsKey(session)) _previews[session] = (version, bytes, type);
        return (bytes, type);
    }

    /// <summary>
    /// Saves the picture as a new file next to the original, "name (edited).jpg" (a PNG when parts are see-through),
    /// and adds it to the catalog. The original isn't changed.
    /// </summary>
    public async Task<MediaFile> SaveAsync(EditSession s)
    {
        var f = s.File;
        var root = roots.Get(f.RootId) is { } r && roots.IsOnline(r.Id) ? r
            : throw new InvalidOperationException("The photo's library isn't available, so there's nowhere to save it.");
        var image = s.Current;
        var png = image.HasTransparency();
        var stem = Path.GetFileNameWithoutExtension(f.FileName);
        string rel = "", full = "";
        for (var n = 1; n < 1000; n++)
        {
            rel = Path.Combine(f.RelativeFolder, $"{stem} (edited{(n > 1 ? $" {n}" : "")}){(png ? ".png" : ".jpg")}");
            full = PathGuard.ResolveDestination(root.Path, rel);
            if (!File.Exists(full)) break;
        }
        var bytes = await images.EncodeAsync(image, png, 93);
        var tmp = full + ".saving";
        await File.WriteAllBytesAsync(tmp, bytes);
        File.Move(tmp, full);

        var info = new FileInfo(full);
        var media = catalog.AddMedia(root.Id, rel, MediaKind.Photo, info.Length, info.LastWriteTimeUtc);
        log.Info($"Saved an edit of media #{f.Id} as media #{media.Id}.");
        roots.Reload();   // the pages showing the library draw the new copy
        NotifySaved(media);
        return media;
    }
}
