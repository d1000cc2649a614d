#pragma warning disable OPENAI001 // newer Images members are marked for evaluation in OpenAI 2.15.0
using System.ClientModel;
using System.IO;
using Prinotor.Core.Editing;
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;
using OpenAI;
using OpenAI.Images;
namespace Prinotor.Premium.Ask;
/// <summary>
/// Making and editing pictures with OpenAI's image models. Making runs on OpenAI's own servers, so
/// there is no GPU to pay for. What they need from the owner is the OpenAI API key filed under
/// Settings › AI models › Cloud AI.
///
/// <para>Two models live here because the API keeps the two jobs separate. <c>sunburst</c> takes a
/// photo in and paints the change onto it. <c>flare</c> makes a picture from nothing.</para>
///
/// <para>A request is not cached: re-running an instruction or a prompt asks again and may get a
/// slightly different answer.</para>
/// </summary>
public sealed class OpenAiPictures(CloudAiService cloud, ImageService images, FileLog log)
{
    /// <summary>
    /// The two checkpoints a call goes out under.
    /// </summary>
    public const string MakeModel = "gpt-image-2.6-flare";
    public const string EditModel = "gpt-image-2.6-sunburst";
    /// <summary>
    /// What a picture costs, in plain words. Rounded rather than to-the-cent, because the real number
    /// varies with the prompt.
    /// </summary>
    public const string CostNote = "about 4 to 8 cents a picture";
    /// <summary>
    /// True when an OpenAI key is filed.
    /// </summary>
    public bool Ready => cloud.HasKeyFor(CloudProvider.OpenAI);
    /// <summary>
    /// A picture from nothing: a sentence in, a square picture out. No photo, no mask.
    /// </summary>
    public async Task<RgbaImage> MakeAsync(string prompt, CancellationToken ct)
    {
        // The profile and key checks run before the prompt check, so someone without access is
        // told about access first, not about the wording of the prompt.
        var client = Client(MakeModel);
        var why = PromptGuard.Check(prompt);
        if (why != null) throw new InvalidOperationException(why);
        var options = new ImageGenerationOptions
        {
            Size = GeneratedImageSize.W1024xH1024,
            // Medium quality: high costs more for a difference that is hard to see.
            Quality = GeneratedImageQuality.MediumQuality,
        };
        GeneratedImageCollection result;
        // Only one picture is asked for, and DecodeAsync reads only the first. The guard saw the
        // untrimmed prompt; the request sends the trimmed one.
        try { result = await client.GenerateImagesAsync(prompt.Trim(), 1, options, ct); }
        catch (ClientResultException ex) { throw Friendly(ex); }
        Count(MakeModel, result);
        return await DecodeAsync(result);
    }
    /// <summary>
    /// A photo in, the changed photo out — "remove the background", "make it look like a painting".
    /// The photo is shrunk if large and sent as PNG; the answer is read with
    /// <see cref="ImageService.DecodeRgbaAsync(Func{Stream}, int)"/>.
    /// </summary>
    public async Task<RgbaImage> EditAsync(RgbaImage photo, string instruction, CancellationToken ct)
    {
        // Same order as MakeAsync: access and key first, then the general prompt check, then the
        // stricter photo-edit check.
        var client = Client(EditModel);
        var why = PromptGuard.Check(instruction);
        if (why != null) throw new InvalidOperationException(why);
        // A photo edit rewrites the image, so the instruction gets the photo-edit check too.
        var photoWhy = PromptGuard.CheckPhotoEdit(instruction);
        if (photoWhy != null) throw new InvalidOperationException(photoWhy);
        // The edit endpoint takes one of three sizes; pick the one that matches the photo's shape
        // (wider than 1.2 is landscape, narrower than 0.83 is portrait, else square) so it isn't squashed.
        var ratio = photo.Width / (double)photo.Height;
        // For example, 4032×3024 has a ratio of 1.33 and goes out as 1536×1024. 3024×4032 has 0.75
        // and goes out as 1024×1536. 1000×900 has 1.11 and stays square.
        var size = ratio > 1.2 ? GeneratedImageSize.W1536xH1024 : ratio < 0.83 ? GeneratedImageSize.W1024xH1536 : GeneratedImageSize.W1024xH1024;
        // A phone photo is large and PNG is lossless; the answer comes back at the edit size anyway,
        // so the longest side is brought down to 1536 before sending.
        var scale = Math.Min(1, 1536.0 / Math.Max(photo.Width, photo.Height));
        // For example, with 4032×3024 the scale is 1536/4032 ≈ 0.381, which gives 1536×1152. The
        // scale never goes above 1, so a photo whose longest side is 1536 or less is sent
        // unchanged.
        var small = scale < 1 ? PhotoOps.Resize(photo, (int)(photo.Width * scale), (int)(photo.Height * scale)) : photo;
        var bytes = await images.EncodeAsync(small, true, 92); // keepTransparency: a prior cut-out's alpha goes to the API either way.
        var options = new ImageEditOptions { Size = size, Quality = GeneratedImageQuality.MediumQuality };
        GeneratedImageCollection result;
        try
        {
            // Disposed once the request is done.
            using var source = new MemoryStream(bytes);
            result = await client.GenerateImageEditsAsync(source, "photo.png", instruction.Trim(), 1, options, ct);
        }
        catch (ClientResultException ex) { throw Friendly(ex); }
        // Spend is recorded only after the call succeeds, because a failed call throws first. A
        // picture that then fails to decode has still been counted.
        Count(EditModel, result);
        return await DecodeAsync(result);
    }
    // ---- the model -----------------------------------------------------------
    /// <summary>Overrides OpenAI's address when set.</summary>
    internal Uri? Endpoint { get; set; }
    /// <summary>Builds a client for one checkpoint under the filed OpenAI key. Throws when a non-parent
    /// profile asks and Family profiles aren't allowed to use it, or when there is no key, so the message
    /// names the real cause.</summary>
    private ImageClient Client(string model)
    {
        if (ViewerScope.Role != ProfileRole.Owner && !cloud.FamilyMayUse)
            throw new InvalidOperationException("Pictures here are made by OpenAI, and the owner hasn't allowed Family profiles to use it yet (Settings › AI models).");
        var key = cloud.KeyFor(CloudProvider.OpenAI)
            ?? throw new InvalidOperationException("Add your OpenAI API key in Settings › AI models › Cloud AI to make pictures with OpenAI.");
        // With Endpoint set, the key has to travel as an ApiKeyCredential next to options carrying
        // the other address. Otherwise the plain constructor uses OpenAI's default address.
        return Endpoint != null
            ? new ImageClient(model, new ApiKeyCredential(key), new OpenAIClientOptions { Endpoint = Endpoint })
            : new ImageClient(model, key);
    }
    /// <summary>
    /// Dollars per million tokens, used to price a picture in the spend log.
    /// </summary>
    private const decimal InputPerMillion = 8, OutputPerMillion = 30;
    private void Count(string model, GeneratedImageCollection result)
    {
        // Usage may be absent. Input then counts as 0, while output gets the floor below.
        var input = result.Usage?.InputTokenCount ?? 0;
        var output = result.Usage?.OutputTokenCount ?? 0;
        // When the answer carries no usage, count a floor so a picture is never recorded as free.
        if (output == 0) output = 1_600;
        // At 30 dollars per million output tokens, the 1,600-token floor alone comes to 1,600 × 30
        // / 1,000,000 = 0.048 dollars.
        cloud.RecordSpend(new CloudModel(CloudProvider.OpenAI, model, model, "", InputPerMillion, OutputPerMillion, false), input, output);
        log.Info($"OpenAI picture ({model}): {input}+{output} tokens");
    }
    /// <summary>
    /// The shared read of the answer: the first image, decoded with
    /// <see cref="ImageService.DecodeRgbaAsync(Func{Stream}, int)"/>. One image per request.
    /// </summary>
    private async Task<RgbaImage> DecodeAsync(GeneratedImageCollection result)
    {
        var first = result.FirstOrDefault();
        // No image at all and an image without bytes both end in the same message.
        var data = first?.ImageBytes?.ToArray()
            ?? throw new InvalidOperationException("OpenAI didn't send a picture back. Try again.");
        // The factory builds a new stream over the same bytes on each call, so every read starts
        // at the beginning.
        var bytes = data;
        return await images.DecodeRgbaAsync(() => new MemoryStream(bytes), 4096)
            ?? throw new InvalidOperationException("OpenAI's picture couldn't be read.");
    }
    /// <summary>
    /// Turns an OpenAI failure into words a user can act on. <see cref="OpenAiDescriber.Fatal"/>'s
    /// reading comes first; otherwise the status code picks the message.
    /// </summary>
    private static InvalidOperationException Friendly(ClientResultException ex) => new(OpenAiDescriber.Fatal(ex) ?? (ex.Status switch
    {
        400 when ex.Message.Contains("safety", StringComparison.OrdinalIgnoreCase) => "OpenAI declined to make that picture. Try describing it differently.",
        >= 500 or 0 or 429 => "OpenAI is busy or unreachable right now. Try again in a minute.",
        _ => $"OpenAI couldn't make the picture: {ex.Message}"
    }));
}
/// <summary>
/// What the picture tools on this machine can do.
/// </summary>
public sealed record PhotoAiStatus(bool Background, bool Generator, bool UsesGpu, bool Klein = false, ImageModel Active = ImageModel.Sd15, bool Upscaler = false)
{
    /// <summary>
    /// True when either picture generator is available.
    /// </summary>
    public bool AnyPictures => Generator || Klein;
}
