using Prinotor.Core.Editing;

namespace Prinotor.Premium.Tools;

/// <summary>
/// The fraction of a photo a collage cell shows — cover, so the photo fills the cell and the focus point
/// decides what survives the crop.
/// </summary>
/// <param name="X">Left edge as a fraction of the photo's width.</param>
/// <param name="Y">Top edge as a fraction of its height.</param>
/// <param name="W">Width as a fraction — ≤ the whole, smaller when zoomed in.</param>
/// <param name="H">Height as a fraction.</param>
public readonly record struct CollageCrop(float X, float Y, float W, float H);

/// <summary>
/// The pure part of a collage — arrange photos into a flush rectangular layout, cover-crop each around
/// a focus point, and compose them onto one canvas.
/// </summary>
public static class Collage
{
    /// <summary>A rectangle in canvas units: the canvas is 1 high and its aspect wide.</summary>
    private readonly record struct Rect(float X, float Y, float W, float H);

    /// <summary>
    /// Where each photo goes, in the canvas's own 0–1 coordinates — so rerendering at another width is
    /// free and nothing here knows a pixel. <paramref name="aspects"/> are the photos' width/height;
    /// anything unreadable or absurd counts as 1.5 rather than taking the layout apart.
    /// </summary>
    public static IReadOnlyList<CollageCell> Arrange(CollageLayout layout, IReadOnlyList<float> aspects, float canvasAspect, float gap)
    {
        var n = aspects.Count;
        // An empty list gives no cells; every layout below needs at least one photo, and Average
        // throws on an empty list.
        if (n == 0) return [];
        // The gap is a fraction of the canvas's shorter side, in units where the canvas is 1 high.
        var g = gap * Math.Min(canvasAspect, 1f);
        // The outer margin equals the gap between cells, so edge and inner spacing match. The area
        // stays in canvas units until the last step.
        var area = new Rect(g, g, canvasAspect - 2 * g, 1 - 2 * g);
        // A value that is not finite or is 0.05 or less becomes 1.5. Anything else is clamped to
        // 0.2–5, so 12 becomes 5 and one panorama can't squash a whole row.
        var a = aspects.Select(x => float.IsFinite(x) && x > 0.05f ? Math.Clamp(x, 0.2f, 5f) : 1.5f).ToList();
        // Columns reuse the row layout: with the axes swapped and the aspects inverted, a column
        // is a row, and the result is transposed back. The default arm also catches any unknown
        // layout.
        var rects = layout switch
        {
            CollageLayout.Grid => Grid(n, area, g, a.Average()),
            CollageLayout.Hero => Hero(a, area, g),
            CollageLayout.Columns => Transpose(Rows(a.Select(x => 1 / x).ToList(), Transpose(area), g)),
            _ => Rows(a, area, g),
        };
        // Only x and width are divided by the canvas aspect; y is already 0–1. On a 1.5 canvas, a
        // cell at x 0.75 lands at 0.5.
        return rects.Select(r => new CollageCell(r.X / canvasAspect, r.Y, r.W / canvasAspect, r.H)).ToList();
    }

    /// <summary>
    /// What fraction of the photo a cell of this shape shows when the photo is cover-fit into it — the
    /// excess is what the crop has to choose. <paramref name="focusX"/>/<paramref name="focusY"/> say
    /// where in the photo the chosen bit is; the crop is centered on that, then <paramref name="zoom"/>
    /// (1–4) shrinks both spans by that factor. The crop is clamped to the photo rather than pushed off
    /// it, so a focus near an edge gives a crop that starts at that edge.
    /// </summary>
    public static CollageCrop CropFor(float photoAspect, float cellAspect, float focusX = 0.5f, float focusY = 0.5f, float zoom = 1f)
    {
        float w = 1, h = 1;
        // The crop is cut along the axis where the photo is relatively longer. A 2.0 photo in a
        // 1.0 cell gives w 0.5 and h 1.
        if (photoAspect > cellAspect) w = cellAspect / photoAspect;
        else h = photoAspect / cellAspect;
        // Zoom tightens both spans around the focus — the aspect is preserved, and the clamp below
        // keeps the result on the photo.
        zoom = Math.Clamp(zoom, 1, 4);
        // Both spans shrink by the same factor, so the crop keeps the cell's shape: 0.5 × 1 at
        // zoom 2 becomes 0.25 × 0.5.
        w /= zoom;
        h /= zoom;
        // Since w ≤ 1, the upper bound is never negative. A focus of 0.9 with w 0.5 gives x 0.5,
        // not 0.65.
        var x = Math.Clamp(focusX - w / 2, 0f, 1 - w);
        var y = Math.Clamp(focusY - h / 2, 0f, 1 - h);
        return new CollageCrop(x, y, w, h);
    }

    /// <summary>
    /// The finished image: every cell's part of its photo, composed in order on a flat background.
    /// <paramref name="parts"/> are (canvas-normalized cell, crop in the photo, the photo).
    /// <paramref name="radius"/> is the corner radius as a fraction of the canvas's shorter side.
    /// </summary>
    public static RgbaImage Compose(int width, int height,
        Rgb background, IReadOnlyList<(CollageCell Cell, CollageCrop Crop, RgbaImage Image)> parts, float radius)
    {
        var canvas = new RgbaImage(width, height);
        // The alpha is set to 255 here and never touched again, because the blend below writes
        // only the three colour channels.
        for (var i = 0; i < width * height; i++)
        {
            canvas.Px[i * 4] = background.R;
            canvas.Px[i * 4 + 1] = background.G;
            canvas.Px[i * 4 + 2] = background.B;
            canvas.Px[i * 4 + 3] = 255;
        }
        // The radius is in pixels against the shorter side: 0.012 on 960×1200 is about 11.5 px.
        var rm = radius * Math.Min(width, height);
        foreach (var (cell, crop, img) in parts)
        {
            var x0 = (int)MathF.Round(cell.X * width);
            var y0 = (int)MathF.Round(cell.Y * height);
            // Both edges are rounded from the cell's own floats rather than from its size, so
            // neighboring cells without a gap meet without hairline seams.
            var x1 = (int)MathF.Round((cell.X + cell.W) * width);
            var y1 = (int)MathF.Round((cell.Y + cell.H) * height);
            // A cell that rounds to nothing still gets a 1-pixel target for the resize below.
            var cw = Math.Max(1, x1 - x0);
            var ch = Math.Max(1, y1 - y0);
            var box = new Box(
                (int)MathF.Floor(crop.X * img.Width),
                (int)MathF.Floor(crop.Y * img.Height),
                Math.Max(1, (int)MathF.Round(crop.W * img.Width)),
                Math.Max(1, (int)MathF.Round(crop.H * img.Height)));
            // The crop's start is floored and its size rounded, so the size is trimmed to stop at
            // the photo's right and bottom edges.
            box.W = Math.Min(box.W, img.Width - box.X);
            box.H = Math.Min(box.H, img.Height - box.Y);
            // The piece is exactly cw×ch, so its pixel (x, y) starts at (y·cw + x)·4, as the loop
            // reads it.
            var piece = PhotoOps.Resize(PhotoOps.Crop(img, box), cw, ch);
            // The radius is capped at half the cell's shorter side, so opposite arcs can meet but
            // never overlap.
            var rr = Math.Min(rm, Math.Min(cw, ch) / 2f);
            // Each row writes only canvas row cy, so rows can run in parallel. Parts are still
            // drawn one after another, and later parts cover earlier ones.
            Parallel.For(0, ch, y =>
            {
                var cy = y0 + y;
                if (cy < 0 || cy >= height) return;
                for (var x = 0; x < cw; x++)
                {
                    var cx = x0 + x;
                    // A pixel that falls off the canvas is skipped rather than wrapping into the
                    // neighbouring row.
                    if (cx < 0 || cx >= width) continue;
                    // The rounded shape (0 = plain rectangle) and the photo's own alpha both
                    // go into the same coverage value.
                    var a = Coverage(x + 0.5f, y + 0.5f, cw, ch, rr) * (piece.Px[(y * cw + x) * 4 + 3] / 255f);
                    if (a <= 0) continue;
                    var pi = (y * cw + x) * 4;
                    var ci = (cy * width + cx) * 4;
                    for (var k = 0; k < 3; k++)
                        canvas.Px[ci + k] = (byte)MathF.Round(canvas.Px[ci + k] * (1 - a) + piece.Px[pi + k] * a);
                }
            });
        }
        return canvas;
    }

    /// <summary>The canvas's pixel size for <paramref name="longSide"/> on its long side — 4:5 portrait is 960×1200 at 1200.</summary>
    public static (int W, int H) SizeFor(float aspect, int longSide) => aspect >= 1
        ? (longSide, Math.Max(1, (int)MathF.Round(longSide / aspect)))
        : (Math.Max(1, (int)MathF.Round(longSide * aspect)), longSide);

    // === layouts, in canvas units (1 high, the canvas's aspect wide) ===

    /// <summary>Swaps the axes, so the row layout can lay out columns.</summary>
    private static Rect Transpose(Rect r) => new(r.Y, r.X, r.H, r.W);
    private static List<Rect> Transpose(List<Rect> rs) => rs.Select(Transpose).ToList();

    /// <summary>
    /// Equal-height rows of equal cells: the column count whose cell shape sits closest to the photos'
    /// average aspect, with a small penalty for each hole the last row leaves. The last row's cells
    /// widen to fill it.
    /// </summary>
    private static List<Rect> Grid(int n, Rect area, float g, float aspect)
    {
        var best = 1; var bestScore = float.MaxValue;
        for (var cols = 1; cols <= n; cols++)
        {
            // Rows use ceiling division: 7 photos in 3 columns need 3 rows, and the last row
            // leaves 2 holes.
            var rows = (n + cols - 1) / cols;
            // The score assumes full rows; the widened last row is not scored.
            var cellAspect = (area.W - (cols - 1) * g) / cols / ((area.H - (rows - 1) * g) / rows);
            // log-distance to the photos' aspect, plus a little for every hole the last row leaves.
            var score = MathF.Abs(MathF.Log(cellAspect / aspect)) + 0.25f * (rows * cols - n);
            // A column count wins only on a strictly lower score, so ties keep fewer columns.
            if (score < bestScore) { bestScore = score; best = cols; }
        }
        var rowCount = (n + best - 1) / best;
        var cellH = (area.H - (rowCount - 1) * g) / rowCount;
        var cells = new List<Rect>();
        for (var r = 0; r < rowCount; r++)
        {
            // The last row may hold fewer photos, so its cells are wider. With 7 photos in 3
            // columns, the last cell spans the full width.
            var inRow = Math.Min(best, n - r * best);
            var cellW = (area.W - (inRow - 1) * g) / inRow;
            for (var c = 0; c < inRow; c++)
                cells.Add(new Rect(area.X + c * (cellW + g), area.Y + r * (cellH + g), cellW, cellH));
        }
        return cells;
    }

    /// <summary>
    /// Justified rows: photos keep their order, and each row is sized so its photos span the full
    /// width. Every row's height is then scaled by one factor to fill the area, while widths stay
    /// unscaled, so cells drift from the photos' shapes and the cover crop absorbs the difference.
    /// </summary>
    private static List<Rect> Rows(IReadOnlyList<float> aspects, Rect area, float g)
    {
        var n = aspects.Count;
        // Tries every row count and keeps the one whose rows need the least stretching to fill the height.
        List<Rect>? winner = null; var best = float.MaxValue;
        for (var rows = 1; rows <= n; rows++)
        {
            var split = Split(aspects, rows);
            // Each row's height if its photos span the whole width.
            var rowH = split.Select(row => (area.W - (row.Count - 1) * g) / row.Sum(i => aspects[i])).ToList();
            var sum = rowH.Sum();
            var usable = area.H - (rows - 1) * g;
            // Once the gaps alone use up the height, more rows only get worse, so the search
            // stops.
            if (usable <= 0) break;
            // A scale above 1 stretches the rows taller, and below 1 squashes them. Taking ln
            // makes doubling and halving cost the same.
            var s = usable / sum;
            // How far the rows have to be scaled to fill the height, |ln scale|, plus a heavy
            // penalty for every empty row.
            var score = MathF.Abs(MathF.Log(s)) + split.Sum(row => row.Count == 0 ? 10 : 0);
            // Only a strictly lower score replaces the winner, so ties keep fewer rows.
            if (score >= best) continue;
            best = score;
            var rs = new List<Rect>();
            var y = area.Y;
            for (var r = 0; r < rows; r++)
            {
                var rowHs = rowH[r] * s;
                var x = area.X;
                foreach (var i in split[r])
                {
                    var width = aspects[i] * rowH[r];
                    rs.Add(new Rect(x, y, width, rowHs));
                    x += width + g;
                }
                y += rowHs + g;
            }
            winner = rs;
        }
        // The result is null only when no row count was scored; the photos are then gridded at
        // aspect 1.5.
        return winner ?? Grid(n, area, g, 1.5f);
    }

    /// <summary>
    /// <paramref name="rows"/> rows of the photos in order: a row closes once it would pass its even
    /// share of the total width, or when the photos left are only enough for the rows still open.
    /// </summary>
    private static List<List<int>> Split(IReadOnlyList<float> aspects, int rows)
    {
        var total = aspects.Sum();
        var outer = new List<List<int>>();
        var row = new List<int>();
        float rowWidth = 0;
        for (var i = 0; i < aspects.Count; i++)
        {
            // The count of photos left includes this one.
            var behind = aspects.Count - i;
            var open = rows - outer.Count;
            // The last open row never closes, so it takes every photo that remains.
            if (row.Count > 0 && open > 1)
                // Past the even share by more than half this photo, or too few photos left for the open rows.
                if (rowWidth + aspects[i] / 2 > total * (outer.Count + 1) / rows || behind < open)
                {
                    outer.Add(row);
                    row = [];
                }
            row.Add(i);
            rowWidth += aspects[i];
        }
        // The row being filled is kept even if empty. Rows never filled are added as empty lists,
        // so exactly `rows` lists come back.
        outer.Add(row);
        while (outer.Count < rows) outer.Add([]);
        return outer;
    }

    private static List<Rect> Hero(IReadOnlyList<float> aspects, Rect area, float g)
    {
        // A single photo takes the whole area.
        if (aspects.Count == 1) return [area];
        var rest = aspects.Skip(1).ToList();
        // The hero takes 60% of the longer side, less one gap, and the rest are gridded beside or
        // below it. On a 1.5-wide area with no gap, that is 0.9 for the hero and 0.6 for the rest.
        if (area.W >= area.H)
        {
            var hero = (area.W - g) * 0.6f;
            var rightOfHero = new Rect(area.X + hero + g, area.Y, area.W - hero - g, area.H);
            return [.. new[] { new Rect(area.X, area.Y, hero, area.H) }, .. Grid(rest.Count, rightOfHero, g, rest.Average())];
        }
        var heroH = (area.H - g) * 0.6f;
        var belowHero = new Rect(area.X, area.Y + heroH + g, area.W, area.H - heroH - g);
        return [.. new[] { new Rect(area.X, area.Y, area.W, heroH) }, .. Grid(rest.Count, belowHero, g, rest.Average())];
    }

    /// <summary>
    /// 1 inside the rounded rectangle, 0 past its arc, fractional within half a pixel of the arc so
    /// the corners come out smooth. A <paramref name="r"/> under half a pixel is a plain rectangle.
    /// </summary>
    private static float Coverage(float x, float y, int w, int h, float r)
    {
        if (r < 0.5f) return 1;
        // The nearest point on the rectangle inset by r. The distance is 0 outside the corner
        // squares, so only corners fall below 1.
        float cx = x < r ? r : x > w - r ? w - r : x;
        float cy = y < r ? r : y > h - r ? h - r : y;
        var d = MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
        // With r = 10: d of 9.5 gives 1, d of 10 gives 0.5 on the arc, and d of 10.5 gives 0.
        return Math.Clamp(r - d + 0.5f, 0f, 1f);
    }

    /// <summary>
    /// Width and height from the container, without a library that knows every format: PNG and JPEG
    /// both say their size in their headers. Null when it can't be read.
    /// </summary>
    public static (int W, int H)? ImageSize(byte[] b)
    {
        // More than 24 bytes are needed so the big-endian width at 16–19 and height at 20–23 can
        // be read.
        if (b.Length > 24 && b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71)
            return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        var i = 2;
        // Keeping i + 9 < Length means every read below, up to b[i + 8], is in bounds.
        while (i + 9 < b.Length)
        {
            if (b[i] != 0xFF) { i++; continue; }
            var m = b[i + 1];
            // A run of FF bytes is fill before a marker.
            if (m == 0xFF) { i++; continue; }
            // Standalone markers (restarts, TEM, SOI) have no length to skip.
            if (m is 0x01 or 0xD8 or >= 0xD0 and <= 0xD7) { i += 2; continue; }
            var len = (b[i + 2] << 8) | b[i + 3];
            // SOF0–3, 5–7, 9–11, 13–15 carry the frame dimensions; DHT/JPG/DAC don't.
            if (m is >= 0xC0 and <= 0xCF && m is not (0xC4 or 0xC8 or 0xCC))
                return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
            // Skips the two marker bytes plus the segment, whose length counts its own two length
            // bytes.
            i += 2 + len;
        }
        return null;
    }
}
