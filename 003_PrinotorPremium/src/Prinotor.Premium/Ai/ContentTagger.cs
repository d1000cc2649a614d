namespace Prinotor.Premium.Ai;

/// <summary>
/// What is in a photo, in words: each tag of the vocabulary is described to the CLIP model once,
/// and a photo gets the tags it matches better than a plain "a photo." by more than the model's margin.
/// </summary>
public sealed class ContentTagger
{
    /// <summary>One tag and the description the model is asked about it with.</summary>
    public sealed record Word(string Tag, string Prompt);

    /// <summary>The tags Prinotor can give a photo.</summary>
    public static readonly IReadOnlyList<Word> Vocabulary =
    [
        new("beach", "a photo of a beach"), new("mountains", "a photo of mountains"), new("snow", "a photo of snow"),
        new("forest", "a photo of a forest"), new("city", "a photo of a city street"), new("sunset", "a photo of a sunset"),
        new("water", "a photo of a lake or the sea"), new("flowers", "a photo of flowers"), new("garden", "a photo of a garden"),
        new("night", "a photo taken at night"), new("food", "a photo of food"), new("cake", "a photo of a cake"),
        new("dog", "a photo of a dog"), new("cat", "a photo of a cat"), new("bird", "a photo of a bird"),
        new("horse", "a photo of a horse"), new("car", "a photo of a car"), new("boat", "a photo of a boat"),
        new("plane", "a photo of an airplane"), new("train", "a photo of a train"), new("bicycle", "a photo of a bicycle"),
        new("baby", "a photo of a baby"), new("children", "a photo of children"), new("group", "a group photo of people"),
        new("portrait", "a portrait photo of a person"), new("selfie", "a selfie"), new("wedding", "a photo of a wedding"),
        new("birthday", "a photo of a birthday party"), new("christmas", "a photo of christmas"), new("party", "a photo of a party"),
        new("sport", "a photo of people playing sport"), new("concert", "a photo of a concert"), new("museum", "a photo in a museum"),
        new("church", "a photo of a church"), new("castle", "a photo of a castle"), new("house", "a photo of a house"),
        new("indoors", "a photo of a room indoors"), new("document", "a photo of a document or a receipt"),
        new("screenshot", "a screenshot of a computer or phone screen"), new("text", "a photo of a sign with text"),
    ];

    readonly List<(string Tag, float[] Vector)> _words;
    readonly float[] _baseline;
    readonly float _margin;

    public ContentTagger(IClipEmbedder model, float margin)
    {
        _margin = margin;
        _baseline = model.EmbedText("a photo.");
        _words = Vocabulary.Select(w => (w.Tag, model.EmbedText(w.Prompt))).ToList();
    }

    /// <summary>The tags a photo's vector matches, best first.</summary>
    public IReadOnlyList<string> Tag(float[] embedding)
    {
        float plain = ClipModel.Dot(embedding, _baseline);
        return _words.Select(w => (w.Tag, Score: ClipModel.Dot(embedding, w.Vector) - plain))
                     .Where(w => w.Score > _margin)
                     .OrderByDescending(w => w.Score)
                     .Select(w => w.Tag)
                     .ToList();
    }
}
