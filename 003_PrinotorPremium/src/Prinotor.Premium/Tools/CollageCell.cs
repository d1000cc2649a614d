using Prinotor.Web.Services;

namespace Prinotor.Premium.Tools;

/// <summary>
/// A montage tile: where it sits in a 0..1 grid.
/// </summary>
public readonly record struct CollageCell(float X, float Y, float W, float H);
