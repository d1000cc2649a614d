using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Prinotor.Core.Ai;

namespace Prinotor.Premium.Ai;

/// <summary>
/// A CLIP model on disk, loaded: its vision side turns a picture into a vector
/// (<c>pixel_values</c> → <c>image_embeds</c>), its text side a description
/// (<c>input_ids</c> → <c>text_embeds</c>), both normalised, so how alike two things are is
/// the dot product of their vectors.
/// </summary>
public sealed class ClipModel : IClipEmbedder, IDisposable
{
    /// <summary>The files a model folder needs, as the installer's add-on downloads them.</summary>
    public static readonly IReadOnlyList<string> RequiredFiles =
        ["vision_model_quantized.onnx", "text_model_quantized.onnx", "vocab.json", "merges.txt"];

    /// <summary>Whether every file of the model is in the folder.</summary>
    public static bool IsInstalled(string folder) => RequiredFiles.All(f => File.Exists(Path.Combine(folder, f)));

    readonly InferenceSession _vision, _text;
    readonly ClipTokenizer _tokens;
    readonly object _gate = new();

    public string ModelId { get; }

    public ClipModel(string folder, string modelId)
    {
        AiRuntime.EnsureReady();
        ModelId = modelId;
        using var options = new Microsoft.ML.OnnxRuntime.SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        _vision = new InferenceSession(Path.Combine(folder, RequiredFiles[0]), options);
        _text = new InferenceSession(Path.Combine(folder, RequiredFiles[1]), options);
        _tokens = new ClipTokenizer(Path.Combine(folder, RequiredFiles[2]), Path.Combine(folder, RequiredFiles[3]));
    }

    /// <summary>A picture (from <see cref="ClipPreprocess"/>) as a normalised vector.</summary>
    public float[] EmbedImage(DenseTensor<float> pixels)
    {
        using var result = _vision.Run([NamedOnnxValue.CreateFromTensor("pixel_values", pixels)], ["image_embeds"]);
        return Normalize(result.First().AsTensor<float>().ToArray());
    }

    /// <summary>A text as a normalised vector. Texts asked for again are answered from memory.</summary>
    public float[] EmbedText(string text)
    {
        lock (_gate)
            if (_texts.TryGetValue(text, out var known)) return known;
        var ids = new DenseTensor<long>(_tokens.Encode(text), [1, ClipTokenizer.Length]);
        using var result = _text.Run([NamedOnnxValue.CreateFromTensor("input_ids", ids)], ["text_embeds"]);
        var vector = Normalize(result.First().AsTensor<float>().ToArray());
        lock (_gate) _texts[text] = vector;
        return vector;
    }

    readonly Dictionary<string, float[]> _texts = [];

    /// <summary>How alike two normalised vectors are: their dot product, -1 to 1.</summary>
    public static float Dot(float[] a, float[] b) => SimilarGroups.Dot(a, b);

    /// <summary>The vector scaled to length 1 (left as it is when all zero).</summary>
    public static float[] Normalize(float[] v)
    {
        double length = Math.Sqrt(v.Sum(x => (double)x * x));
        if (length > 0)
            for (int i = 0; i < v.Length; i++) v[i] = (float)(v[i] / length);
        return v;
    }

    public void Dispose()
    {
        _vision.Dispose();
        _text.Dispose();
    }
}
