using System.Collections.Generic;
using System.Globalization;
using Prinotor.Core.Catalog;
using Prinotor.Core.Editing;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;

namespace Prinotor.Premium.Tools;

/// <summary>The custom collage builder's (&quot;design a photo wall with me&quot;) server side:
/// pick the photos, write text, and the collage comes out <em>the way you designed it</em> &mdash;
/// each photo's crop kept inside its tile with its own face-aware focus, a background, gaps and
/// corner rounding as set. Everything the <see cref="Collage"/> book-of-math gives the robot
/// version; this is the part you steer.</summary>
public sealed class CollageService(CatalogDb catalog, RootRegistry roots, Web.Services.ImageService images,
    Ai.AiService ai, Web.Services.FavoriteService favorites, Web.Services.PhotoEditor editor, Web.Services.FileLog log)
{
    /// <summary>Tiles beyond this print as dust on a phone; the builder stops adding.</summary>
    public const int MaxPhotos = 30;

    /// <summary>Saved next to other Prinotor works: &quot;Made with Prinotor\Collages\…&quot;.</summary>
    public const string Folder = @"Made with Prinotor\Collages";

    /// <summary>The longest edge of a saved collage: big enough to print a poster, not an eight-megapixel
    /// stitch nobody asked for.</summary>
    public const int SaveLongSide = 3600;

    /// <summary>The share of the height a title labels off at the foot, when there is one.</summary>
    public const float TitleBand = 0.12f;

    /// <summary>The photos plugged in and switched on, newest <em>taken</em> first; photos in transfer
    /// libraries or on drives that aren't connected stay out, and hidden photos stay out too.</summary>
    public List<MediaFile> Photos()
    {
        // Photos without a taken date sort by their file's modified time, in local time.
        var taken = ai.TakenDates();
        // a photo on a drive that isn't connected stays out
        return catalog.QueryMedia(new CatalogDb.MediaQuery { Kind = MediaKind.Photo, IncludeMissing = false })
            .Where(f => !f.IsHidden && roots.Get(f.RootId) is { Kind: not LibraryKind.Downloads } && roots.IsOnline(f.RootId))
            .OrderByDescending(f => taken.TryGetValue(f.Id, out var d) ? d : f.ModifiedUtc.ToLocalTime())
            .ToList();
    }

    /// <summary>The picked photos, measured and pre-centred &mdash; what the builder paints tiles of
    /// (so a collage shows, and focus can be dragged, without decoding anything again).</summary>
    public async Task<List<CollageItem>> PrepareAsync(IEnumerable<MediaFile> files, CancellationToken ct = default)
    {
        // The files are materialised once, because they are walked twice.
        var list = files.ToList();
        var ids = list.Select(f => f.Id).ToHashSet();
        // Faces are loaded once and grouped. A photo with none gets an empty group and the default
        // focus.
        var faces = catalog.GetFaces(false).Where(f => ids.Contains(f.MediaId)).ToLookup(f => f.MediaId);
        var result = new List<CollageItem>();
        foreach (var f in list)
        {
            ct.ThrowIfCancellationRequested();
            // The aspect stays 1.5 when there is no root or thumbnail, or the header has no
            // positive size. Only the listed exceptions are logged and swallowed; cancellation
            // still propagates.
            var aspect = 1.5f;
            var root = roots.Get(f.RootId);
            if (root is not null)
                try
                {
                    var bytes = await images.ThumbnailAsync(f, root, ct);
                    if (bytes is not null && Collage.ImageSize(bytes) is (var w, var h) && w > 0 && h > 0)
                        aspect = w / (float)h;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
                { log.Info($"Collage: no thumbnail for #{f.Id} ({e.Message})"); }
            var (x, y) = Focus(faces[f.Id].ToList());
            // AutoFocus keeps the computed focus so a dragged tile can be reset.
            result.Add(new CollageItem(f, aspect, x, y) { AutoFocus = (x, y) });
        }
        return result;
    }

    /// <summary>Where a tile's photo should sit, from the faces the cataloguer found in it: the
    /// largest few pinned together, a touch above centre. No faces, middle.</summary>
    public static (float X, float Y) Focus(IReadOnlyList<MediaFace> faces)
    {
        if (faces.Count == 0) return (0.5f, 0.45f);
        // Only the six largest faces by area count. The focus is the centre of their joint
        // bounding box: faces spanning x 0.2–0.4 and 0.6–0.8 give 0.5.
        var chosen = faces.OrderByDescending(f => f.W * f.H).Take(6).ToList();
        var left = chosen.Min(f => f.X);
        var top = chosen.Min(f => f.Y);
        var right = chosen.Max(f => f.X + f.W);
        var bottom = chosen.Max(f => f.Y + f.H);
        // Only Y is clamped; CropFor keeps the crop on the photo either way.
        return ((left + right) / 2, Math.Clamp((top + bottom) / 2, 0f, 1f));
    }

    /// <summary>&quot;Pick for me&quot;: a varied handful &mdash; favourites leading, faces
    /// welcomed, each photo from a different pocket (it rides on <see cref="Ai.AiService.PickVaried"/>,
    /// the same picker the slideshow uses), and what doesn't read on a wall &mdash;
    /// documents, receipts, handwriting, screenshots &mdash; left in the drawer when there are photos enough
    /// without them.</summary>
    public List<MediaFile> PickForMe(IReadOnlyList<MediaFile> from, int count)
    {
        var favs = favorites.All();
        var withFaces = catalog.GetFaces(false).Select(f => f.MediaId).ToHashSet();
        // Without a current model no tags exist, so nothing counts as paperwork.
        var tags = ai.IsInstalledCurrent ? ai.BuildTags() : new Dictionary<long, IReadOnlyList<string>>();
        var paperwork = from.Where(f => tags.GetValueOrDefault(f.Id) is { } t && t.Any(NotForCollage.Contains)).Select(f => f.Id).ToHashSet();
        // Paperwork is dropped only if enough other photos remain to reach count; otherwise it
        // stays in.
        if (from.Count - paperwork.Count >= count) from = [.. from.Where(f => !paperwork.Contains(f.Id))];

        // The weights are 0.6 for a favourite and 0.4 for faces, so both together make 1.0.
        var ids = ai.PickVaried(from, count, f => (favs.Contains(f.Id) ? 0.6f : 0f) + (withFaces.Contains(f.Id) ? 0.4f : 0f));
        // Ids in from must be distinct, or ToDictionary throws.
        var byId = from.ToDictionary(f => f.Id);
        return ids.Select(id => byId[id]).ToList();
    }

    /// <summary>Where each tile lands for this state: the title band (when there is one) comes off the
    /// bottom first, and the book's math lays the rest inside what's left.</summary>
    public static IReadOnlyList<CollageCell> Cells(CollageState s)
    {
        var band = string.IsNullOrWhiteSpace(s.Title) ? 0f : TitleBand;
        // The band comes off the height, so the area is laid out wider. A square with a title
        // becomes 1/0.88 ≈ 1.136 wide, and y and heights are then squeezed by 0.88 so every cell
        // sits above the band.
        var cells = Collage.Arrange(s.Layout, s.Items.Select(i => i.Aspect).ToList(), s.Aspect / (1f - band), s.Gap);
        return band == 0 ? cells : [.. cells.Select(c => c with { Y = c.Y * (1f - band), H = c.H * (1f - band) })];
    }

    /// <summary>The whole collage, drawn with the user's own choices: every photo cropped to its tile
    /// about its chosen focus, the background filled in, titled at the foot &mdash; the same rounding
    /// and refinement the book does for the robot's walls.</summary>
    /// <param name="longSide">The long edge in pixels: the preview asks for a few hundred, Save for
    /// <see cref="SaveLongSide"/>.</param>
    public async Task<RgbaImage> RenderAsync(CollageState s, int longSide = SaveLongSide, CancellationToken ct = default)
    {
        if (s.Items.Count == 0) throw new InvalidOperationException("Add some photos first.");
        var (w, h) = Collage.SizeFor(s.Aspect, longSide);
        var cells = Cells(s);
        // decode each photo generously for its own tile before anything else reads it
        var parts = new List<(CollageCell Cell, CollageCrop Crop, RgbaImage Image)>();
        for (var i = 0; i < s.Items.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var item = s.Items[i];
            var cell = cells[i];
            var f = item.File;
            var root = roots.Get(f.RootId) ?? throw new InvalidOperationException($"{f.FileName}: its library is gone.");
            if (!roots.IsOnline(root.Id))
                throw new InvalidOperationException($"{f.FileName}: its drive isn't connected.");
            // a zoomed tile shows a smaller window of the photo: more pixels per tile, or the crop turns soft
            var tileW = cell.W * w;
            var tileH = cell.H * h;
            var srcAspect = item.Aspect;
            var tileAspect = tileW / tileH;
            // These are the pixels the whole photo's width needs so the visible window fills the
            // tile. A 300 px tile showing half the photo's width at zoom 2 needs 300 × 2 / 0.5 =
            // 1200.
            var window = tileW * MathF.Max(1, item.Zoom) / (srcAspect > tileAspect ? tileAspect / srcAspect : 1f);
            // This is the larger of width and height plus 10%, kept within 400–4096, and it sets
            // the size asked of the decoder. 1200 wide at aspect 0.75 gives 1600 × 1.1 = 1760.
            var want = (int)Math.Clamp(MathF.Max(window, window / srcAspect) * 1.1f, 400, 4096);
            var decoded = await images.DecodeRgbAsync(
                () => PathGuard.OpenRead(root.Path, f.RelativePath, 1 << 16), want, f.Extension)
                ?? throw new InvalidOperationException($"{f.FileName}: couldn't open it.");
            var img = RgbaImage.FromRgb(decoded.Pixels, decoded.Width, decoded.Height, decoded.Stride);
            if (s.Look is { } look) img = PhotoOps.Apply(img, look);
            // The crop is measured on the decoded image's own size, not on the thumbnail-based
            // item.Aspect.
            var crop = Collage.CropFor(img.Width / (float)img.Height, cell.W * w / (cell.H * h)
                , item.FocusX, item.FocusY, item.Zoom);
            parts.Add((cell, crop, img));
        }
        var bg = ParseColor(s.Background, new Rgb(255, 255, 255));
        // Composition is CPU-bound, so it runs off the caller's thread.
        var image = await Task.Run(() => Collage.Compose(w, h, bg, parts, s.Radius), ct);
        if (!string.IsNullOrWhiteSpace(s.Title))
            image = await images.DrawTextAsync(image, s.Title.Trim(), TextPlacement.Bottom,
                ParseColor(s.TitleColor, new Rgb(31, 41, 55)), 0.0504f);
        return image;
    }

    /// <summary>Where a collage can be saved (the library picker).</summary>
    public IReadOnlyList<LibraryRoot> Destinations() => ToolsOutput.Destinations(roots, catalog);

    /// <summary>Save the collage: a JPEG into Made with Prinotor &gt; Collages in the
    /// chosen library, added to the catalogue so it shows up in Photos at once.</summary>
    public async Task<MediaFile> SaveAsync(CollageState s, CancellationToken ct = default)
    {
        // Kids are refused before any rendering or disk work.
        ViewerScope.DenyKids("save collages");
        var root = s.Output.Root(roots, catalog)
            ?? throw new InvalidOperationException("Add a photos & videos library first (Libraries), so there's somewhere to save it.");
        var folder = s.Output.RelativeFor("Collages");
        var jpg = await EncodeAsync(s, ct);
        var stem = FileStem(s);
        string rel = "", full = "";
        for (var n = 1; n < 1000; n++) // never overwrite: the builder is for keeps, not for replacing
        {
            rel = Path.Combine(folder, stem + (n > 1 ? $" ({n})" : "") + ".jpg");
            full = PathGuard.ResolveDestination(root.Path, rel);
            if (!File.Exists(full)) break;
        }
        if (roots.IsReservedPath(full)) throw new InvalidOperationException("That folder is reserved.");
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The file is written under a .saving name and then moved, so a partial file never has the
        // final name. File.Move throws if the target appeared in between.
        var tmp = full + ".saving";
        await File.WriteAllBytesAsync(tmp, jpg, ct);
        File.Move(tmp, full);
        var info = new FileInfo(full);
        // The file is catalogued with its size and time as read after the move.
        var story = catalog.AddMedia(root.Id, rel, MediaKind.Photo, info.Length, info.LastWriteTimeUtc);
        log.Info($"Saved a collage of {s.Items.Count} photo(s) as media #{story.Id}.");
        editor.NotifySaved(story);
        return story;
    }

    /// <summary>The bytes of the collage at save size &mdash; the button's download, and the file
    /// shelved into the chosen library.</summary>
    public async Task<byte[]> EncodeAsync(CollageState s, CancellationToken ct = default)
    {
        var image = await RenderAsync(s, SaveLongSide, ct);
        return await images.EncodeAsync(image, false, 93);
    }

    public static string FileStem(CollageState s)
    {
        // Untitled collages are named by local time with dots, since ':' isn't allowed in Windows
        // file names.
        var name = string.IsNullOrWhiteSpace(s.Title) ? $"Collage {DateTime.Now:yyyy-MM-dd HH.mm}" : PathGuard.SafeSegment(s.Title.Trim());
        // The name is capped at 60 characters, and the cut end is trimmed of spaces.
        return name.Length <= 60 ? name : name[..60].TrimEnd();
    }

    /// <summary>A &quot;#rrggbb&quot; into a color, with a fallback for anything else (including a
    /// form that somehow no longer posts a color at all).</summary>
    public static Rgb ParseColor(string? hex, Rgb fallback) =>
        hex is { Length: 7 } h && h[0] == '#'
        && int.TryParse(h.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
            ? new Rgb((byte)(v >> 16), (byte)(v >> 8), (byte)v) : fallback;

    /// <summary>The design looks as a CSS filter string: what the grid shows, so choosing a look is
    /// choosing. The saved version is the calibrated <see cref="PhotoOps"/> look itself (these are
    /// close neighbours, not the identical maths).</summary>
    public static string CssFilter(PhotoFilter? look) => look switch
    {
        PhotoFilter.Vivid => "saturate(1.4) contrast(1.06)",
        PhotoFilter.Warm => "sepia(.22) saturate(1.15) hue-rotate(-6deg)",
        PhotoFilter.Cool => "saturate(.95) hue-rotate(12deg) brightness(1.02)",
        PhotoFilter.Bw => "grayscale(1) contrast(1.08)",
        PhotoFilter.Vintage => "sepia(.45) contrast(.92) brightness(1.04)",
        PhotoFilter.Fade => "contrast(.82) brightness(1.08) saturate(.8)",
        _ => "none",
    };

    /// <summary>The shape choices.</summary>
    public static readonly (string Id, string Label, float Aspect)[] Shapes =
        [("square", "Square", 1f), ("portrait", "Portrait 4:5", .8f), ("story", "Story 9:16", 9f / 16), ("wide", "Wide 16:9", 16f / 9), ("print", "Print 3:2", 1.5f), ("a4", "A4 page", 1 / 1.4142f)];

    /// <summary>The backdrop swatches the gallery offers.</summary>
    public static readonly string[] Backgrounds = ["#ffffff", "#f5f0e6", "#111827", "#000000", "#fde2e4", "#dbeafe", "#dcfce7", "#fef3c7", "#ede9fe"];

    /// <summary>Readings a wall shouldn't quote.</summary>
    private static readonly HashSet<string> NotForCollage = new(StringComparer.OrdinalIgnoreCase)
        { "document", "receipt", "handwriting", "screenshot" };
}
