using System.Globalization;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using AddedFont = UglyToad.PdfPig.Writer.PdfDocumentBuilder.AddedFont;

namespace Prinotor.Web.Services;

/// <summary>
/// A printable PDF of the duplicate groups, written with PdfPig: each group's files as
/// thumbnail tiles, with the one to keep boxed.
/// </summary>
public static class DuplicatePdf
{
    public sealed record Item(Prinotor.Core.Model.MediaFile File, string FullPath, byte[]? Jpeg); // Jpeg null = no thumbnail

    // US Letter, portrait.
    const double PageW = 612, PageH = 792, Margin = 36;

    // Tiles: image, then name, folder and size.
    const double Gap = 12;
    const int PerRow = 4;
    /// <summary>
    /// Four tiles and three gaps fill the text width exactly: 4×126 + 3×12 = 540 = 612 − 2×36.
    /// </summary>
    const double TileW = 126, ImgH = 92, LineH = 10, TileH = 136;

    /// <param name="title">"Duplicates" or "Similar photos".</param>
    /// <param name="summary">"30 copies · 204 MB over 1.11 GB"</param>
    /// <param name="groups">Each with its files and the File.Id of the one to keep, if there is one.</param>
    public static byte[] Build(string title, string summary,
        IReadOnlyList<(string label, IReadOnlyList<Item> items, long keep)> groups,
        string? fontPath = null, string? boldFontPath = null)
    {
        using var doc = new PdfDocumentBuilder();
        var (font, bold, unicode) = Fonts(doc, fontPath, boldFontPath);

        int pageNo = 0;
        // The page is assigned by NewPage just below, before its first use.
        PdfPageBuilder page = null!;
        double y = 0;

        void NewPage()
        {
            page = doc.AddPage(PageW, PageH);
            pageNo++;
            y = PageH - Margin;
            page.SetTextAndFillColor(140, 140, 150);
            // The footer sits at y = 18, inside the bottom margin, so it never collides with
            // tiles.
            Text(page, $"Prinotor · {title} · page {pageNo}", 7.5, Margin, 18, font, unicode);
            page.ResetColor();
        }

        NewPage();
        Text(page, title, 18, Margin, y - 18, bold, unicode);
        y -= 30;
        page.SetTextAndFillColor(100, 100, 110);
        // Invariant culture keeps the month name in English whatever the machine's locale.
        Text(page, Fit(page, summary + " · made by Prinotor on " + DateTime.Now.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture), 9, PageW - 2 * Margin, font, unicode), 9, Margin, y - 9, font, unicode);
        page.ResetColor();
        y -= 24;

        for (int gi = 0; gi < groups.Count; gi++)
        {
            var (label, items, keep) = groups[gi];

            // A heading only starts on this page if roughly it plus one tile row fits (18 + 136).
            // Otherwise it would be stranded without its tiles.
            if (y - 152 < Margin) NewPage();
            Text(page, Fit(page, $"Group {gi + 1} · {label}", 10.5, PageW - 2 * Margin, bold, unicode),
                10.5, Margin, y - 11, bold, unicode);
            y -= 18;

            // Four tiles across.
            for (int i = 0; i < items.Count; i += PerRow)
            {
                if (y - TileH < Margin) NewPage();
                for (int c = 0; c < PerRow && i + c < items.Count; c++)
                {
                    // Tiles are matched to keep by File.Id. If no item has that Id, nothing is
                    // boxed.
                    Tile(doc, page, items[i + c], items[i + c].File.Id == keep,
                         Margin + c * (TileW + Gap), y, font, bold, unicode);
                }
                y -= TileH;
            }

            page.SetStrokeColor(225, 225, 232);
            page.DrawLine(new PdfPoint(Margin, y + 2), new PdfPoint(PageW - Margin, y + 2), 0.5);
            page.ResetColor();
            y -= LineH;
        }

        return doc.Build();
    }

    private static void Tile(PdfDocumentBuilder doc, PdfPageBuilder page, Item it, bool keep,
        double x, double top, AddedFont font, AddedFont bold, bool unicode)
    {
        double bottom = top - ImgH;

        // The image, scaled into the tile and centred — portrait and landscape both.
        var r = new PdfRectangle(x, bottom, x + TileW, top);
        // The image is scaled to fit the tile. For example, 1600×1200 gives s = min(126/1600,
        // 92/1200) ≈ 0.0767, drawn at about 122.7×92 and centred 1.7pt in from each side.
        if (it.Jpeg is { } jpg && JpegSize(jpg) is (int iw, int ih) && iw > 0 && ih > 0)
        {
            double s = Math.Min(TileW / iw, ImgH / ih);
            var w = iw * s; var h = ih * s;
            var left = x + (TileW - w) / 2; var bot = bottom + (ImgH - h) / 2;
            // The keep box follows r. It hugs the scaled image, or surrounds the whole tile when
            // there is no usable JPEG.
            r = new PdfRectangle(left, bot, left + w, bot + h);
            try { page.AddJpeg(jpg, r); }
            catch { Placeholder(page, x, bottom); }
        }
        else Placeholder(page, x, bottom);

        if (keep)
        {   // A 1.6pt box around the image of the one to keep.
            page.SetStrokeColor(16, 185, 129);
            page.DrawRectangle(new PdfPoint(r.Left - 1.5, r.Bottom - 1.5), r.Width + 3, r.Height + 3, 1.6, false);
            page.ResetColor();
        }

        // Name, then folder, then size — folder is what tells the copies apart.
        double ty = bottom - 6 - 8;
        var f = it.File;
        var name = keep ? "KEEP  " + f.FileName : f.FileName;
        if (keep) page.SetTextAndFillColor(5, 150, 105);
        Text(page, Fit(page, name, 8, TileW, bold, unicode), 8, x, ty, bold, unicode);
        if (keep) page.ResetColor();
        page.SetTextAndFillColor(105, 105, 115);
        // GetDirectoryName returns null for a root path; the line is then blank.
        var folder = Path.GetDirectoryName(it.FullPath) ?? "";
        Text(page, FitStart(page, folder, 7, TileW, font, unicode), 7, x, ty - LineH, font, unicode);
        Text(page, Fit(page, $"{Format.Size(f.Size)} · {f.ModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} · {f.Kind}", 7, TileW, font, unicode), 7, x, ty - 2 * LineH, font, unicode);
        page.ResetColor();
    }

    private static void Placeholder(PdfPageBuilder page, double x, double bottom)
    {
        page.SetTextAndFillColor(238, 238, 242);
        page.DrawRectangle(new PdfPoint(x, bottom), TileW, ImgH, 0, true);
        page.ResetColor();
    }

    /// <summary>
    /// Use Windows' own fonts when they're there — real accents in filenames otherwise print
    /// as '?'. No font embedding in the repo: they ship with the OS.
    /// </summary>
    private static (AddedFont regular, AddedFont bold, bool unicode) Fonts(
        PdfDocumentBuilder doc, string? regularPath, string? boldPath)
    {
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        regularPath ??= Path.Combine(dir, "segoeui.ttf");
        boldPath ??= Path.Combine(dir, "segoeuib.ttf");

        try
        {
            // Both fonts must load or neither is used, so regular and bold never come from
            // different families.
            if (File.Exists(regularPath) && File.Exists(boldPath))
            {
                var a = File.ReadAllBytes(regularPath);
                var b = File.ReadAllBytes(boldPath);
                if (doc.CanUseTrueTypeFont(a, out _) && doc.CanUseTrueTypeFont(b, out _))
                    return (doc.AddTrueTypeFont(a), doc.AddTrueTypeFont(b), true);
            }
        }
        catch (Exception) { /* fall back to Latin-1 Helvetica */ }

        return (doc.AddStandard14Font(Standard14Font.Helvetica), doc.AddStandard14Font(Standard14Font.HelveticaBold), false);
    }

    static void Text(PdfPageBuilder page, string text, double size, double x, double y, AddedFont font, bool unicode)
    {
        try { page.AddText(Safe(text, unicode), size, new PdfPoint(x, y), font); }
        catch (Exception) { page.AddText(Ascii(text), size, new PdfPoint(x, y), font); }
    }

    static double Width(PdfPageBuilder page, string text, double size, AddedFont font, bool unicode)
    {
        try
        {
            var letters = page.MeasureText(Safe(text, unicode), size, new PdfPoint(0, 0), font);
            // The width is the furthest baseline end, and an empty string measures 0.
            return letters.Count == 0 ? 0 : letters.Max(l => l.EndBaseLine.X);
        }
        catch (Exception) { return Ascii(text).Length * size * 0.55; }
    }

    /// <summary>One line, truncated with an ellipsis if it wouldn't fit.</summary>
    static string Fit(PdfPageBuilder page, string text, double size, double width, AddedFont font, bool unicode)
    {
        if (Width(page, text, size, font, unicode) <= width) return text;
        // This binary-searches for the longest prefix that still fits with "…". Rounding mid up
        // always moves lo forward, and lo can end at 0, leaving just "…".
        int lo = 0, hi = text.Length;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (Width(page, text[..mid] + "…", size, font, unicode) <= width) lo = mid;
            else hi = mid - 1;
        }
        return text[..lo] + "…";
    }

    /// <summary>The tail end — a folder path written out whole is always too long and is never
    /// the part anyone reads.</summary>
    static string FitStart(PdfPageBuilder page, string text, double size, double width, AddedFont font, bool unicode)
    {
        if (Width(page, text, size, font, unicode) <= width) return text;
        int lo = 0, hi = text.Length;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            // This is the same search as Fit, but it keeps the longest suffix instead.
            if (Width(page, "…" + text[^mid..], size, font, unicode) <= width) lo = mid;
            else hi = mid - 1;
        }
        return "…" + text[^lo..];
    }

    /// <summary>
    /// Strip what the PDF font can't draw. Without a Unicode font, anything outside printable
    /// ASCII and Latin-1 (bar '…' and '·') becomes '?'. With one, only control characters and
    /// surrogates go.
    /// </summary>
    static string Safe(string s, bool unicode)
    {
        if (!unicode)
            return new string(s.Select(ch => ch is >= ' ' and <= '~' or '…' or '·' or (>= '\x00a0' and <= '\x00ff')
                ? ch : '?').ToArray());

        // Surrogates are dropped, so characters outside the BMP vanish rather than turning into
        // '?'.
        return new string(s.Where(ch => !char.IsControl(ch) && !char.IsSurrogate(ch)).ToArray());
    }

    /// <summary>Plain ASCII, for when the font refuses the text.</summary>
    static string Ascii(string s) =>
        new(s.Select(ch => ch >= ' ' && ch <= '~' ? ch : ch == '…' ? '.' : ch == '·' ? '-' : '?').ToArray());

    /// <summary>A JPEG's width and height, read from its SOF marker.</summary>
    internal static (int w, int h)? JpegSize(byte[] b)
    {
        // The data must start with the SOI marker FF D8.
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        int i = 2;
        // Keeping i + 9 below Length makes every read up to b[i + 8] in range.
        while (i + 9 < b.Length)
        {
            if (b[i] != 0xFF) { i++; continue; }
            byte m = b[i + 1];
            // TEM, SOI and RST0–RST7 are standalone markers with no length field to skip.
            if (m is 0x01 or 0xD8 || m is >= 0xD0 and <= 0xD7) { i += 2; continue; }
            int seg = (b[i + 2] << 8) | b[i + 3];
            // C0–CF are frame headers, except C4 (DHT), C8 (JPG) and CC (DAC). After the length
            // comes the precision byte, then height and width.
            if (m is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
            // The segment length counts its own two bytes but not the marker, hence the extra 2.
            i += 2 + seg;
        }
        return null;
    }
}
