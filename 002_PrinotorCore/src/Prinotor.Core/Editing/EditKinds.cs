namespace Prinotor.Core.Editing;

/// <summary>The one-tap looks of the editor and the collage.</summary>
public enum PhotoFilter { Vivid, Warm, Cool, Bw, Vintage, Fade }

/// <summary>Where text goes on a photo.</summary>
public enum TextPlacement { Top, Middle, Bottom }

/// <summary>How thick a frame around a photo is.</summary>
public enum FrameStyle { Thin, Medium, Thick }
