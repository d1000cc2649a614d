namespace Prinotor.Premium.Ai;

/// <summary>Something that turns a text into a CLIP vector, so it can be compared with photos.</summary>
public interface IClipEmbedder
{
    /// <summary>The text as a normalised vector.</summary>
    float[] EmbedText(string text);
}
