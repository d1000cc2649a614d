/*
 * Keeps line-icon outlines as path strings on a 24×24 grid and turns them into WPF elements on
 * request. Make parses a named outline once into a frozen Geometry kept in a static cache shared
 * by every call. It then strokes the outline with rounded joins and caps, and wraps it in a
 * Viewbox so it scales to any size. Fill uses Make to swap each bracketed name in a string for an
 * inline icon, with plain Runs for the text between them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace Prinotor.Web.Setup;

/// <summary>Feather-style glyphs (24×24, 2px round strokes) drawn as vector paths, used both as
/// the setup's section icons and, where a bit of text says <c>[chat]</c>, inline with it.</summary>
public static class SetupIcons
{
    /// <summary>
    /// Builds a rounded rectangle: it starts r in from the left on the top edge and draws each side
    /// with a quarter-arc corner. For example, R(3, 11, 18, 11, 2) begins "M5,11 H19 A2,2 0 0 1
    /// 21,13". Invariant formatting keeps '.' as the decimal mark in any culture, which
    /// Geometry.Parse expects, and the trailing space lets more path text be appended.
    /// </summary>
    static string R(double x, double y, double w, double h, double r) =>
        FormattableString.Invariant($"M{x + r},{y} H{x + w - r} A{r},{r} 0 0 1 {x + w},{y + r} V{y + h - r} A{r},{r} 0 0 1 {x + w - r},{y + h} H{x + r} A{r},{r} 0 0 1 {x},{y + h - r} V{y + r} A{r},{r} 0 0 1 {x + r},{y} Z ");

    /// <summary>
    /// Draws a full circle as two half-arcs, from the leftmost point to the rightmost and back,
    /// because a single arc that ends where it starts draws nothing. For example, C(12, 12, 10)
    /// gives "M2,12 A10,10 0 1 0 22,12 A10,10 0 1 0 2,12 Z".
    /// </summary>
    static string C(double cx, double cy, double r) =>
        FormattableString.Invariant($"M{cx - r},{cy} A{r},{r} 0 1 0 {cx + r},{cy} A{r},{r} 0 1 0 {cx - r},{cy} Z ");

    /// <summary>
    /// Keys are the names written as [name] in text. Tiny segments such as "H12.01" become dots
    /// once round caps are applied.
    /// </summary>
    static readonly Dictionary<string, string> Paths = new()
    {
        ["lock"] = R(3, 11, 18, 11, 2) + "M7,11 V7 A5,5 0 0 1 17,7 V11",
        ["folder"] = "M4,20 H20 A2,2 0 0 0 22,18 V8 A2,2 0 0 0 20,6 H12 L10,3 H4 A2,2 0 0 0 2,5 V18 A2,2 0 0 0 4,20 Z",
        ["disk"] = "M19,21 H5 A2,2 0 0 1 3,19 V5 A2,2 0 0 1 5,3 H16 L21,8 V19 A2,2 0 0 1 19,21 Z M17,21 V13 H7 V21 M7,3 V8 H15",
        ["monitor"] = R(2, 3, 20, 14, 2) + "M8,21 H16 M12,17 V21",
        ["box"] = "M21,8 L12,3 L3,8 V16 L12,21 L21,16 Z M3,8 L12,13 L21,8 M12,13 V21",
        ["shield"] = "M12,22 C12,22 20,18 20,12 V5 L12,2 L4,5 V12 C4,18 12,22 12,22 Z",
        ["alert"] = "M10.3,3.9 L1.8,18 A2,2 0 0 0 3.5,21 H20.5 A2,2 0 0 0 22.2,18 L13.7,3.9 A2,2 0 0 0 10.3,3.9 Z M12,9 V13 M12,17 H12.01",
        ["bulb"] = "M9,18 H15 M10,22 H14 M12,2 A7,7 0 0 0 8,14.7 C8.6,15.2 9,15.9 9,16.7 V17 H15 V16.7 C15,15.9 15.4,15.2 16,14.7 A7,7 0 0 0 12,2 Z",
        ["check-circle"] = C(12, 12, 10) + "M8.5,12 L11,14.5 L15.5,10",
        ["help"] = C(12, 12, 10) + "M9.1,9 A3,3 0 0 1 14.9,10 C14.9,12 12,13 12,13 M12,17 H12.01",
        ["x-circle"] = C(12, 12, 10) + "M15,9 L9,15 M9,9 L15,15",
        ["film"] = R(2, 3, 20, 18, 2) + "M7,3 V21 M17,3 V21 M2,12 H22 M2,7.5 H7 M2,16.5 H7 M17,7.5 H22 M17,16.5 H22",
        ["smile"] = C(12, 12, 10) + "M8,14 C8,14 9.5,16 12,16 C14.5,16 16,14 16,14 M9,9 H9.01 M15,9 H15.01",
        ["search"] = C(11, 11, 8) + "M21,21 L16.7,16.7",
        ["chat"] = "M21,15 A2,2 0 0 1 19,17 H7 L3,21 V5 A2,2 0 0 1 5,3 H19 A2,2 0 0 1 21,5 Z",
        ["download"] = "M21,15 V19 A2,2 0 0 1 19,21 H5 A2,2 0 0 1 3,19 V15 M7,10 L12,15 L17,10 M12,15 V3",
        ["trash"] = "M3,6 H21 M19,6 V20 A2,2 0 0 1 17,22 H7 A2,2 0 0 1 5,20 V6 M8,6 V4 A2,2 0 0 1 10,2 H14 A2,2 0 0 1 16,4 V6",
        ["phone"] = R(6, 2, 12, 20, 2.5) + "M11,18 H13",
        ["hand"] = "M18,11 V6 A2,2 0 0 0 14,6 V11 M14,10 V4 A2,2 0 0 0 10,4 V10 M10,10.5 V6 A2,2 0 0 0 6,6 V14 A8,8 0 0 0 22,14 V12 A2,2 0 0 0 18,12",
        ["eye"] = "M2,12 C2,12 5.5,5 12,5 C18.5,5 22,12 22,12 C22,12 18.5,19 12,19 C5.5,19 2,12 2,12 Z " + C(12, 12, 3),
        ["archive"] = R(2, 3, 20, 5, 1) + "M4,8 V19 A2,2 0 0 0 6,21 H18 A2,2 0 0 0 20,19 V8 M10,12 H14",
        ["plug"] = "M12,22 V17 M9,8 V2 M15,8 V2 M18,8 V11 A6,6 0 0 1 6,11 V8 Z",
        ["copy"] = R(8, 8, 14, 14, 2) + "M4,16 A2,2 0 0 1 2,14 V4 A2,2 0 0 1 4,2 H14 A2,2 0 0 1 16,4",
        ["play"] = "M6,3 L20,12 L6,21 Z",
        ["tag"] = "M12.6,2.6 A2,2 0 0 0 11.2,2 H4 A2,2 0 0 0 2,4 V11.2 A2,2 0 0 0 2.6,12.6 L11.3,21.3 A2.4,2.4 0 0 0 14.7,21.3 L21.3,14.7 A2.4,2.4 0 0 0 21.3,11.3 Z " + C(7.5, 7.5, 1.2),
        ["sparkles"] = "M12,3 L10.1,8.8 A2,2 0 0 1 8.8,10.1 L3,12 L8.8,13.9 A2,2 0 0 1 10.1,15.2 L12,21 L13.9,15.2 A2,2 0 0 1 15.2,13.9 L21,12 L15.2,10.1 A2,2 0 0 1 13.9,8.8 Z",
        ["tv"] = R(2.5, 6, 19, 13, 2) + "M8,2 L12,6 L16,2",
        ["image"] = R(3, 3, 18, 18, 2) + C(9, 9, 2) + "M21,15 L17.9,11.9 A2,2 0 0 0 15.1,11.9 L6,21",
        ["cpu"] = R(4, 4, 16, 16, 2) + R(9, 9, 6, 6, 1) + "M9,1 V4 M15,1 V4 M9,20 V23 M15,20 V23 M20,9 H23 M20,14 H23 M1,9 H4 M1,14 H4",
        ["wrench"] = "M14.7,6.3 A1,1 0 0 0 14.7,7.7 L16.3,9.3 A1,1 0 0 0 17.7,9.3 L21.5,5.5 A6,6 0 0 1 13.6,13.4 L6.7,20.3 A2.1,2.1 0 0 1 3.7,17.3 L10.6,10.4 A6,6 0 0 1 18.5,2.5 Z",
        ["keyboard"] = R(2, 5, 20, 14, 2) + "M6,9 H6.01 M10,9 H10.01 M14,9 H14.01 M18,9 H18.01 M6,13 H6.01 M18,13 H18.01 M10,13 H14 M7,16 H17",
    };

    /// <summary>
    /// Keyed by the requested name, so an unknown name gets its own entry that holds the fallback
    /// geometry.
    /// </summary>
    static readonly Dictionary<string, Geometry> Cache = new();
    /// <summary>
    /// Also swallows whitespace after the token; the icon's right margin supplies that gap instead.
    /// </summary>
    static readonly Regex Token = new(@"\[([a-z-]+)\]\s*");

    public static bool Has(string name) => Paths.ContainsKey(name);

    /// <summary>
    /// The stroke width is in grid units and scales with the icon: a width of 2 at size 12 draws as
    /// 1 pixel.
    /// </summary>
    public static FrameworkElement Make(string name, double size, Brush brush, double strokeWidth = 2)
    {
        // Drawn on a 24×24 canvas, scaled to `size` at the end.
        if (!Cache.TryGetValue(name, out var geometry))
        {
            // Any name missing from Paths is drawn as the sparkles glyph.
            geometry = Geometry.Parse(Paths.TryGetValue(name, out var data) ? data : Paths["sparkles"]);
            // Freezing makes the geometry immutable, so one instance can be shared by every Path
            // that uses this name.
            geometry.Freeze();
            Cache[name] = geometry;
        }
        var path = new Path
        {
            Data = geometry,
            Stroke = brush,
            StrokeThickness = strokeWidth,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
        // The fixed 24×24 canvas makes the Viewbox scale the whole grid, so a glyph keeps its
        // place instead of being stretched to its own bounds.
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(path);
        return new Viewbox { Width = size, Height = size, Child = canvas, SnapsToDevicePixels = true };
    }

    /// <summary>Writes <paramref name="text"/> into <paramref name="block"/>'s Inlines, turning
    /// each <c>[name]</c> into an inline vector icon the size of the text (the same tone as the text).</summary>
    public static void Fill(TextBlock block, string text, Brush iconBrush = null)
    {
        // Clearing first means calling Fill again replaces the text rather than adding to it.
        block.Inlines.Clear();
        var brush = iconBrush ?? block.Foreground;
        // Index just past the previous token and its trailing whitespace.
        int last = 0;
        foreach (Match m in Token.Matches(text))
        {
            if (m.Index > last)
                block.Inlines.Add(new Run(text.Substring(last, m.Index - last)));
            // The icon is 1.15 times the font size, rounded; for a 14 font that is 16.1, which
            // rounds to 16.
            var icon = Make(m.Groups[1].Value, Math.Round(block.FontSize * 1.15), brush);
            icon.Margin = new Thickness(0, 0, 6, 0);
            block.Inlines.Add(new InlineUIContainer(icon) { BaselineAlignment = BaselineAlignment.Center });
            last = m.Index + m.Length;
        }
        // Adds any text left after the last token.
        if (last < text.Length)
            block.Inlines.Add(new Run(text.Substring(last)));
    }
}
