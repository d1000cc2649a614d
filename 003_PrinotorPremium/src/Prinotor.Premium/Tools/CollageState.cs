using Prinotor.Core.Editing;
using Prinotor.Core.Model;
using Prinotor.Web.Services;

namespace Prinotor.Premium.Tools;

/// <summary>One member of the collage — its photo, the width/height ratio the layout uses, where in
/// it the focus falls and how far it is zoomed. <see cref="AutoFocus"/> is the initial focus, kept
/// apart so a hand-moved tile can be put back.</summary>
public sealed class CollageItem(MediaFile file, float aspect, float focusX, float focusY)
{
    public MediaFile File { get; set; } = file;
    public float Aspect { get; set; } = aspect;
    public float FocusX { get; set; } = focusX;
    public float FocusY { get; set; } = focusY;
    /// <summary>
    /// A zoom of 1 is the plain cover fit; CropFor clamps zoom to 1–4.
    /// </summary>
    public float Zoom { get; set; } = 1;
    /// <summary>
    /// This starts equal to FocusX/FocusY but is kept apart from them, since those move when the
    /// tile is dragged.
    /// </summary>
    public (float X, float Y) AutoFocus { get; set; } = (focusX, focusY);
}

/// <summary>
/// The state of the collage tool: its photos, shape, layout, spacing, colors, caption and output.
/// </summary>
public sealed class CollageState
{
    /// <summary>The collage's photos, in order.</summary>
    public List<CollageItem> Items { get; } = [];

    /// <summary>
    /// This holds an Id from CollageService.Shapes; an unknown id makes Aspect 1.
    /// </summary>
    public string Shape { get; set; } = "square";
    public CollageLayout Layout { get; set; }
    /// <summary>
    /// Gap and Radius are fractions of the canvas's shorter side: on 1200×1200, 0.015 is 18 px and
    /// 0.012 is 14.4 px.
    /// </summary>
    public float Gap { get; set; } = 0.015f;
    public float Radius { get; set; } = 0.012f;
    public string Background { get; set; } = "#ffffff";

    /// <summary>The tile whose framing is being edited, or null.</summary>
    public CollageItem? EditingItem { get; set; }

    /// <summary>Caption text.</summary>
    public string Title { get; set; } = "";

    /// <summary>Hex, like the background.</summary>
    public string TitleColor { get; set; } = "#1f2937";

    /// <summary>The filter applied to the collage, if any.</summary>
    public PhotoFilter? Look { get; set; }
    public int? Selected { get; set; }
    public MediaFile? Saved { get; set; }
    public FileFilter PickerFilter { get; } = new() { Thumbs = true };
    public bool PickerOpen { get; set; } = true;
    public ToolsOutput Output { get; set; } = new(null, "");

    /// <summary>Width ÷ height of the chosen shape; 1 when the shape is unknown.</summary>
    public float Aspect => CollageService.Shapes.FirstOrDefault(s => s.Item1 == Shape).Item3 is > 0 and var a ? a : 1;
}
