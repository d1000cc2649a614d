namespace Prinotor.Premium.Ai;

/// <summary>
/// One CLIP model we can download: its id, the name and blurb shown to the user, the folder
/// under the models folder it goes in, where its files are fetched from, roughly how big they
/// are, and the bar a tag must clear with it.
/// </summary>
public sealed record ClipModelSpec(string Id, string Name, string Description, string Folder,
    string Repository, long ApproxBytes, float TagMargin)
{
    /// <summary>Where one of the model's files is downloaded from: the networks sit in the
    /// repository's onnx folder, the tokenizer's files at its top.</summary>
    public string Url(string file) =>
        Repository + (file.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase) ? "onnx/" : "") + file;
}

/// <summary>The CLIP models Prinotor knows, best first.</summary>
public static class ClipModels
{
    /// <summary>CLIP ViT-L/14: the one the installer's add-on puts in <c>models/clip-vit-l14</c>.</summary>
    public static readonly ClipModelSpec Accurate = new("clip-vit-l14", "Accurate",
        "Finds photos from a description best. Needs a fair amount of memory.",
        "clip-vit-l14", "https://huggingface.co/Xenova/clip-vit-large-patch14/resolve/main/",
        445_000_000, 0.02f);

    /// <summary>CLIP ViT-B/32: smaller and quicker, for an older PC.</summary>
    public static readonly ClipModelSpec Fast = new("clip-vit-b32", "Fast",
        "Smaller and quicker, for an older PC; finds a little less well.",
        "clip-vit-b32", "https://huggingface.co/Xenova/clip-vit-base-patch32/resolve/main/",
        155_000_000, 0.02f);

    public static readonly IReadOnlyList<ClipModelSpec> All = [Accurate, Fast];

    /// <summary>The model with this id; the accurate one when the id is unknown.</summary>
    public static ClipModelSpec ById(string id) => All.FirstOrDefault(m => m.Id == id) ?? Accurate;
}
