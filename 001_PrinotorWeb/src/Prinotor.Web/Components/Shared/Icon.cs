/*
 * Draws a named line icon as inline SVG. BuildRenderTree opens one svg element, sized by Size, on
 * a 24-unit viewBox, stroked in the current text colour with no fill. It then adds a single path
 * whose outline is looked up by Name in the static Paths table. A null or unknown name keeps the
 * svg element but adds no path, so the space is still taken. The class attribute joins "icon",
 * "i-" plus the name, and any extra Class, so styles can target one icon or all of them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// A small line icon, drawn as inline SVG in the text colour: one path on a 24-unit square per name.
/// A name it doesn't know draws an empty box of the same size.
/// </summary>
public sealed class Icon : ComponentBase
{
    /// <summary>Which icon: "play", "folder", "x" and so on.</summary>
    [Parameter] public string Name { get; set; } = "";
    /// <summary>Width and height in pixels.</summary>
    [Parameter] public int Size { get; set; } = 18;
    /// <summary>Extra classes: "spin", "filled", "accent" and so on.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// A closed ring of radius 10 around the centre, drawn as two half arcs. Some entries put it in
    /// front of their own marks. The next mark begins with its own M command, so the two strings
    /// join into one valid path without a separator.
    /// </summary>
    private const string Circle = "M2 12a10 10 0 1 0 20 0a10 10 0 1 0-20 0z";

    /// <summary>
    /// Keys are matched exactly and case-sensitively, so "Play" finds nothing and draws an empty
    /// box. Each value is the whole outline of one icon. Several shapes are joined as subpaths,
    /// each starting with M, so every icon still needs only one path element. The table is static
    /// and shared by every instance; no shown code writes to it after it is built.
    /// </summary>
    private static readonly Dictionary<string, string> Paths = new()
    {
        ["airplay"] = "M5 17H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2h-1M12 15l5 6H7z",
        ["alert"] = "M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0zM12 9v4M12 17h.01",
        ["archive"] = "M3 3h18a1 1 0 0 1 1 1v3a1 1 0 0 1-1 1H3a1 1 0 0 1-1-1V4a1 1 0 0 1 1-1zM4 8v11a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8M10 12h4",
        ["bell"] = "M18 8a6 6 0 0 0-12 0c0 7-3 9-3 9h18s-3-2-3-9M13.7 21a2 2 0 0 1-3.4 0",
        ["broom"] = "M21 3l-8.5 8.5M9.5 10.5l4 4M9.5 10.5 3 15l6 6 4.5-6.5M6 18l2-2",
        ["cast"] = "M2 16.1A5 5 0 0 1 5.9 20M2 12.05A9 9 0 0 1 9.95 20M2 8V6a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v12a2 2 0 0 1-2 2h-6M2 20h.01",
        ["check"] = "M20 6 9 17l-5-5",
        ["clock"] = Circle + "M12 6v6l4 2",
        ["cloud"] = "M18 10h-1.3A8 8 0 1 0 9 20h9a5 5 0 0 0 0-10z",
        ["copy"] = "M10 8h10a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H10a2 2 0 0 1-2-2V10a2 2 0 0 1 2-2zM4 16a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h10a2 2 0 0 1 2 2",
        ["disk"] = "M19 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h11l5 5v11a2 2 0 0 1-2 2zM17 21v-8H7v8M7 3v5h8",
        ["down"] = "M6 9l6 6 6-6",
        ["download"] = "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4M7 10l5 5 5-5M12 15V3",
        ["drive"] = "M22 12H2M5.5 5.1 2 12v6a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2v-6l-3.5-6.9A2 2 0 0 0 16.8 4H7.2a2 2 0 0 0-1.7 1.1zM6 16h.01M10 16h.01",
        ["edit"] = "M17 3a2.8 2.8 0 1 1 4 4L7.5 20.5 2 22l1.5-5.5z",
        ["expand"] = "M15 3h6v6M9 21H3v-6M21 3l-7 7M3 21l7-7",
        ["external"] = "M18 13v6a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h6M15 3h6v6M10 14 21 3",
        ["file"] = "M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8zM14 2v6h6",
        ["film"] = "M4 3h16a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2zM7 3v18M17 3v18M2 12h20M2 7.5h5M2 16.5h5M17 7.5h5M17 16.5h5",
        ["folder"] = "M4 20h16a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2h-8l-2-3H4a2 2 0 0 0-2 2v13a2 2 0 0 0 2 2z",
        ["globe"] = Circle + "M2 12h20M12 2a15 15 0 0 1 0 20a15 15 0 0 1 0-20z",
        ["grid"] = "M3 3h7v7H3zM14 3h7v7h-7zM14 14h7v7h-7zM3 14h7v7H3z",
        ["grip"] = "M9 5h.01M9 12h.01M9 19h.01M15 5h.01M15 12h.01M15 19h.01",
        ["heart"] = "M20.8 4.6a5.5 5.5 0 0 0-7.8 0L12 5.7l-1-1.1a5.5 5.5 0 0 0-7.8 7.8l1 1.1L12 21l7.8-7.5 1-1.1a5.5 5.5 0 0 0 0-7.8z",
        ["history"] = "M3 12a9 9 0 1 0 3-6.7L3 8M3 3v5h5M12 7v5l4 2",
        ["image"] = "M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2zM7 9a2 2 0 1 0 4 0a2 2 0 1 0-4 0M21 15l-5-5L5 21",
        ["info"] = Circle + "M12 16v-4M12 8h.01",
        ["left"] = "M15 18l-6-6 6-6",
        ["list"] = "M8 6h13M8 12h13M8 18h13M3 6h.01M3 12h.01M3 18h.01",
        ["lock"] = "M5 11h14a2 2 0 0 1 2 2v7a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-7a2 2 0 0 1 2-2zM7 11V7a5 5 0 0 1 10 0v4",
        ["mail"] = "M4 4h16a2 2 0 0 1 2 2v12a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2zM22 6l-10 7L2 6",
        ["map"] = "M1 6v16l7-4 8 4 7-4V2l-7 4-8-4zM8 2v16M16 6v16",
        ["minimize"] = "M5 19h14",
        ["moon"] = "M21 12.8A9 9 0 1 1 11.2 3a7 7 0 0 0 9.8 9.8z",
        ["move"] = "M5 9l-3 3 3 3M9 5l3-3 3 3M15 19l-3 3-3-3M19 9l3 3-3 3M2 12h20M12 2v20",
        ["music"] = "M9 18V5l12-2v13M3 18a3 3 0 1 0 6 0a3 3 0 1 0-6 0M15 16a3 3 0 1 0 6 0a3 3 0 1 0-6 0",
        ["next"] = "M5 4l10 8-10 8zM19 5v14",
        ["pause"] = "M6 4h4v16H6zM14 4h4v16h-4z",
        ["phone"] = "M8.5 2h7A2.5 2.5 0 0 1 18 4.5v15a2.5 2.5 0 0 1-2.5 2.5h-7A2.5 2.5 0 0 1 6 19.5v-15A2.5 2.5 0 0 1 8.5 2zM11 18h2",
        ["play"] = "M6 3l14 9-14 9z",
        ["playlist"] = "M16 6H3M12 12H3M12 18H3M21 15V6M16 18a2.5 2.5 0 1 0 5 0a2.5 2.5 0 1 0-5 0",
        ["playnext"] = "M3 6h10M3 12h10M3 18h10M16 9l5 3-5 3z",
        ["plus"] = "M12 5v14M5 12h14",
        ["power"] = "M18.4 6.6a9 9 0 1 1-12.8 0M12 2v10",
        ["prev"] = "M19 20 9 12l10-8zM5 19V5",
        ["refresh"] = "M21 12a9 9 0 0 1-15.5 6.2L3 16M3 12a9 9 0 0 1 15.5-6.2L21 8M21 3v5h-5M3 21v-5h5",
        ["repeat"] = "M17 1l4 4-4 4M3 11V9a4 4 0 0 1 4-4h14M7 23l-4-4 4-4M21 13v2a4 4 0 0 1-4 4H3",
        ["right"] = "M9 18l6-6-6-6",
        ["run"] = Circle + "M10 8l6 4-6 4z",
        ["search"] = "M3 11a8 8 0 1 0 16 0a8 8 0 1 0-16 0M21 21l-4.3-4.3",
        ["shrink"] = "M4 14h6v6M20 10h-6V4M14 10l7-7M3 21l7-7",
        ["shuffle"] = "M16 3h5v5M4 20 21 3M21 16v5h-5M15 15l6 6M4 4l5 5",
        ["sliders"] = "M4 21v-7M4 10V3M12 21v-9M12 8V3M20 21v-5M20 12V3M1 14h6M9 8h6M17 16h6",
        ["sparkles"] = "M12 3l-1.9 5.8a2 2 0 0 1-1.3 1.3L3 12l5.8 1.9a2 2 0 0 1 1.3 1.3L12 21l1.9-5.8a2 2 0 0 1 1.3-1.3L21 12l-5.8-1.9a2 2 0 0 1-1.3-1.3z",
        ["spinner"] = "M21 12a9 9 0 1 1-6.2-8.6",
        ["star"] = "M12 2l3.1 6.3 6.9 1-5 4.9 1.2 6.8L12 17.8 5.8 21 7 14.2 2 9.3l6.9-1z",
        ["stop"] = "M6 6h12v12H6z",
        ["subtitles"] = "M4 5h16a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V7a2 2 0 0 1 2-2zM6 15h4M13 15h5M6 11h8",
        ["sun"] = "M8 12a4 4 0 1 0 8 0a4 4 0 1 0-8 0M12 2v2M12 20v2M4.9 4.9l1.4 1.4M17.7 17.7l1.4 1.4M2 12h2M20 12h2M4.9 19.1l1.4-1.4M17.7 6.3l1.4-1.4",
        ["tag"] = "M12.6 2.6A2 2 0 0 0 11.2 2H4a2 2 0 0 0-2 2v7.2a2 2 0 0 0 .6 1.4l8.7 8.7a2.4 2.4 0 0 0 3.4 0l6.6-6.6a2.4 2.4 0 0 0 0-3.4zM7.5 7.5h.01",
        ["trash"] = "M3 6h18M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2",
        ["tv"] = "M4.5 6h15a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2h-15a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2zM8 2l4 4 4-4",
        ["undo"] = "M3 7v6h6M21 17a9 9 0 0 0-15-6.7L3 13",
        ["up"] = "M18 15l-6-6-6 6",
        ["user"] = "M20 21v-2a4 4 0 0 0-4-4H8a4 4 0 0 0-4 4v2M8 7a4 4 0 1 0 8 0a4 4 0 1 0-8 0",
        ["volume"] = "M11 5 6 9H2v6h4l5 4zM15.5 8.5a5 5 0 0 1 0 7M19 5a10 10 0 0 1 0 14",
        ["wifi"] = "M5 12.5a11 11 0 0 1 14 0M1.4 9a16 16 0 0 1 21.2 0M8.5 16a6 6 0 0 1 7 0M12 20h.01",
        ["x"] = "M18 6 6 18M6 6l12 12",
    };

    /// <summary>
    /// The sequence numbers are fixed literals so Blazor can match frames between renders. The path
    /// keeps 11 and 12 whether or not it is drawn, so showing or dropping it doesn't shift the
    /// svg's own attributes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        // For example, Name "refresh" with Class "spin" gives "icon i-refresh spin". With a null
        // Class the string ends in a space, which TrimEnd removes to give "icon i-refresh".
        builder.AddAttribute(1, "class", $"icon i-{Name} {Class}".TrimEnd());
        builder.AddAttribute(2, "width", Size);
        builder.AddAttribute(3, "height", Size);
        // Because the view box is fixed at 24 units, the path coordinates scale to any Size. At
        // the default of 18 pixels, each unit is 0.75 pixels.
        builder.AddAttribute(4, "viewBox", "0 0 24 24");
        builder.AddAttribute(5, "fill", "none");
        // The stroke uses currentColor, so the icon follows the colour of the text around it. With
        // fill set to none, only outlines show.
        builder.AddAttribute(6, "stroke", "currentColor");
        builder.AddAttribute(7, "stroke-width", "2");
        builder.AddAttribute(8, "stroke-linecap", "round");
        builder.AddAttribute(9, "stroke-linejoin", "round");
        // Screen readers skip the icon, so a nearby label or the parent's title has to carry its
        // meaning.
        builder.AddAttribute(10, "aria-hidden", "true");
        // Name can be set to null by a caller even though it defaults to "". TryGetValue throws on
        // a null key, so null is turned into "", which matches no entry and draws nothing.
        if (Paths.TryGetValue(Name ?? "", out var d))
        {
            builder.OpenElement(11, "path");
            builder.AddAttribute(12, "d", d);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
