using System.Globalization;

namespace Prinotor.Core.Editing;

/// <summary>A colour: red, green and blue, 0–255 each. Written as "#rrggbb".</summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    /// <summary>A "#rrggbb" colour, or null for anything else.</summary>
    public static Rgb? Parse(string? hex) =>
        hex is { Length: 7 } h && h[0] == '#'
        && int.TryParse(h.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
            ? new Rgb((byte)(v >> 16), (byte)(v >> 8), (byte)v) : null;

    /// <summary>The colour as "#rrggbb", the way the pickers write it.</summary>
    public override string ToString() => $"#{R:x2}{G:x2}{B:x2}";
}
