namespace Prinotor.Premium.Ask;

/// <summary>The generator that makes and changes pictures (PhotoAi's setting "images.model").</summary>
public enum ImageModel
{
    Sd15,
    Klein,
    DreamShaper8,
    OpenAI,
}

/// <summary>What goes behind the subject when the background is replaced.</summary>
public enum BackdropKind
{
    Color,
    Gradient,
    Blur,
}
