using Prinotor.Core.Catalog;
using Prinotor.Core.Editing;
using Prinotor.Core.Model;
using Prinotor.Core.Policy;
using Prinotor.Web.Services;

namespace Prinotor.Premium.Ask;

/// <summary>
/// The edits that need the models: background removal, replace background,
/// and asking for a change in words. Where no model is installed these report
/// what to do rather than doing something worse.
/// </summary>
public sealed class AiPhotoEdits(
    PhotoAi ai, PhotoEditor editor, ImageService images, RootRegistry roots, CatalogDb catalog, FileLog log,
    OpenAiPictures openAi)
{
    public PhotoAiStatus AiStatus => ai.Status;
    public PhotoAi Ai => ai;

    /// <summary>
    /// Throws when the background model isn't installed; otherwise reuses the session's cached
    /// subject mask if the picture size hasn't changed.
    /// </summary>
    public async Task RemoveBackgroundAsync(EditSession s, CancellationToken ct = default)
    {
        var m = await SubjectAsync(s, ct);
        s.Push(PhotoOps.CutOut(s.Current, m), "Removed the background");
    }

    /// <summary>Cut out, then put the subject on a new background.</summary>
    public async Task BackdropAsync(EditSession s, BackdropKind kind, Rgb color, CancellationToken ct = default)
    {
        var mask = await SubjectAsync(s, ct);
        var img = s.Current;
        var cut = PhotoOps.CutOut(img, mask);
        // Blurring a transparency just shows its old edges through, so blur an
        // opaque copy of what was there and put the subject back afterwards.
        var backing = img.HasTransparency()
            ? PhotoOps.Over(img, RgbaImage.Solid(img.Width, img.Height, new Rgb(128, 128, 128)))
            : img;
        // The blur radius grows with the longer side, with a floor of 6: a 4200 px photo gets 60,
        // and a 300 px one gets 6.
        var bg = kind switch
        {
            BackdropKind.Gradient => RgbaImage.Gradient(img.Width, img.Height, color, Darker(color)),
            BackdropKind.Blur => PhotoOps.Blur(backing, Math.Max(6, Math.Max(img.Width, img.Height) / 70)),
            _ => RgbaImage.Solid(img.Width, img.Height, color),
        };
        var output = await Task.Run(() => PhotoOps.Over(cut, bg), ct);
        s.Push(output, kind switch
        {
            BackdropKind.Blur => "Blurred the background",
            BackdropKind.Gradient => "New gradient background",
            _ => $"New {color} background",
        });
    }

    /// <summary>The headline edit: tell it what to do in words.</summary>
    /// <param name="step">How the edit is named in the history; defaults to quoting the instruction.</param>
    /// <param name="strength">How far the model may depart from the photo, roughly; the default differs per model.</param>
    public async Task InstructAsync(EditSession s, string instruction, IProgress<double> progress, CancellationToken ct,
        string? step = null, float? strength = null)
    {
        var img = s.Current;
        // The models are given an opaque picture, so any transparency is flattened onto white
        // first.
        var src = img.HasTransparency() ? PhotoOps.Over(img, RgbaImage.Solid(img.Width, img.Height, new Rgb(255, 255, 255))) : img;
        var model = ai.Preferred;
        RgbaImage result;
        // ChatGPT's own editor is far better at this than anything installable
        // here, and it keeps the rest of the photo rather than repainting it.
        if (model == ImageModel.OpenAI && openAi.Ready)
        {
            result = await openAi.EditAsync(src, instruction, ct);
        }
        else if (model == ImageModel.Klein || !ai.IsReady(model) && ai.IsReady(ImageModel.Klein))
        {
            var (kw, kh) = PhotoAi.KleinSize(img.Width, img.Height, 768);
            // Klein is given the source resized to the size KleinSize returns, not the full photo.
            result = await ai.KleinAsync(instruction, PhotoOps.Resize(src, kw, kh), kw, kh, progress, ct);
        }
        else
        {
            result = await ai.RepaintAsync(model, instruction, src, strength ?? DefaultStrength(model), progress, ct);
        }

        // Put it back at the size it was; far enough off and it stops looking
        // like the photo with a change in it. The generators top out near 1024
        // px, and resizing the result rather than the source keeps the original
        // in the history for anything else to come back to.
        if (img.Width > result.Width * 1.5f) result = await ai.UpscaleAsync(result, ct);
        // Upscaling only happens when the original is more than 1.5 times the result's width. For
        // example, a 3000 px original against a 1024 px result is over the 1536 limit, so it is
        // upscaled first.
        var output = await Task.Run(() => PhotoOps.Resize(result, img.Width, img.Height), ct);
        // Without a step name, the history shows the trimmed instruction in quotes.
        s.Push(output, step ?? $"Changed: “{instruction.Trim()}”");
    }

    /// <summary>How far each model may depart from the photo when "Strength" is left unset.</summary>
    public static float DefaultStrength(ImageModel model) => model == ImageModel.DreamShaper8 ? 0.45f : 0.6f;

    /// <summary>New picture behind the subject: a scene by description, not a colour.</summary>
    public async Task GenerateBackgroundAsync(EditSession s, string prompt, IProgress<double> progress, CancellationToken ct)
    {
        // With Klein active, a new background is asked for in words instead of cutting out and
        // filling.
        if (ai.Status.Active == ImageModel.Klein)
        {
            await InstructAsync(s, "replace the background with " + prompt.Trim() + ", keep the main subject exactly as it is",
                progress, ct, step: "New background: “" + prompt.Trim() + "”");
            return;
        }

        // The cut-out gives back the hole a repaint then refills; the small
        // model produces background asked for by description rather than by
        // putting the cut-out back.
        var subject = await SubjectAsync(s, ct);
        // Inverts the subject mask, so the fill area is every pixel scoring under 0.5 as subject.
        var mask = subject.Select(m => m < 0.5f ? 1f : 0f).ToArray();
        // Refuses when the background area is under 0.02 coverage, because there would be almost
        // nothing to fill.
        if (PhotoOps.Coverage(mask) < 0.02f)
            throw new InvalidOperationException("Couldn't find a background around the subject in this photo.");
        var result = await ai.FillAsync(s.Current, mask, "background of " + prompt.Trim(), progress, ct);
        s.Push(result, "New background: “" + prompt.Trim() + "”");
    }

    /// <summary>New content in the picture: described, or into the painted area.</summary>
    public async Task GenerateFillAsync(EditSession s, string prompt, IReadOnlyList<Stroke> strokes, IProgress<double> progress, CancellationToken ct)
    {
        var img = s.Current;
        var status = ai.Status;
        // Described, into open sky: that's a repaint, and the small model's
        // purpose, so don't send it through inpainting's worse masking.
        if ((strokes is null || strokes.Count == 0) && status.Active == ImageModel.Klein)
        {
            await InstructAsync(s, "add " + prompt.Trim(), progress, ct, step: "Added “" + prompt.Trim() + "”");
            return;
        }
        // Both painted areas and described fills outside Klein need the generator. The message
        // depends on whether anything was painted.
        if (!status.Generator)
            throw new InvalidOperationException(strokes is { Count: > 0 }
                ? "Painting an area uses the SD 1.5 model, which isn't downloaded. Or clear the painting and describe the change instead."
                : "The image generator isn't installed yet.");
        float[] mask;
        if (strokes is { Count: > 0 })
        {
            // Painting over it is the strongest signal there is; use exactly that.
            mask = PhotoOps.Rasterize(strokes, img.Width, img.Height);
        }
        else
        {
            // Described rather than painted: the sky is the one thing the model
            // reliably finds and fills well, so offering "a rainbow" is worth
            // doing; asking it to invent other placements isn't (an airship
            // floating above the photo, the tail boom hanging from nothing).
            var work = img.Width > 1200 ? PhotoOps.Resize(img, 1200, Math.Max(1, img.Height * 1200 / img.Width)) : img;
            // The sky is found on a copy at most 1200 px wide; for example, 4800×3200 is searched
            // at 1200×800.
            var sky = await Task.Run(() => PhotoOps.SkyMask(work, 0.6f), ct);
            if (PhotoOps.Coverage(sky) < 0.04f)
                throw new InvalidOperationException(
                    "I couldn't find open sky to put that in. Open the photo, press Edit, paint where it should go, and try again.");
            // Thresholding again after scaling back up keeps the mask strictly 0 or 1, so
            // interpolated edges never become half-strength.
            mask = PhotoOps.Resize(sky, work.Width, work.Height, img.Width, img.Height)
                .Select(m => m > 0.5f ? 1f : 0f).ToArray();
        }

        var result = await ai.FillAsync(img, mask, prompt, progress, ct);
        s.Push(result, "Added “" + prompt.Trim() + "”");
    }

    /// <summary>The subject's mask, computed once and kept while the picture keeps its size.</summary>
    private async Task<float[]> SubjectAsync(EditSession s, CancellationToken ct)
    {
        if (!ai.Status.Background) throw new InvalidOperationException("The background AI isn't installed yet.");
        var img = s.Current;
        // The cache is checked by size only, so any edit that keeps the dimensions reuses this
        // mask.
        if (s.Subject is { } cached && s.SubjectSize == (img.Width, img.Height)) return cached;

        var mask = await ai.SubjectMaskAsync(img, ct);
        // The original alpha has to show through: a picture that already had
        // transparency is not a photo with a hole the model should repaint.
        for (var i = 0; i < mask.Length; i++) mask[i] *= img.Px[i * 4 + 3] / 255f;
        s.Subject = mask;
        s.SubjectSize = (img.Width, img.Height);
        return mask;
    }

    /// <summary>
    /// Keeps 55% of each channel, truncated. For example, (200, 100, 50) becomes (110, 55, 27).
    /// </summary>
    private static Rgb Darker(Rgb c) => new((byte)(c.R * 0.55), (byte)(c.G * 0.55), (byte)(c.B * 0.55));

    /// <summary>
    /// Describe a picture; the result saves as a new picture in a library, the
    /// way AI images whose rights nobody fights over are meant to be kept.
    /// </summary>
    public async Task<MediaFile> CreateAsync(string prompt, IProgress<double> progress, CancellationToken ct)
    {
        Prinotor.Core.Profiles.ViewerScope.DenyKids("make pictures");
        var status = ai.Status;
        var drawsScenes = ai.Preferred == ImageModel.DreamShaper8;
        var viaChatGpt = ai.Preferred == ImageModel.OpenAI && openAi.Ready;
        // This only fails when no route at all can produce a picture: not DreamShaper, not
        // ChatGPT, and nothing installed locally.
        if (!drawsScenes && !viaChatGpt && !status.AnyPictures)
            throw new InvalidOperationException("The image generator isn't installed yet. Open any photo, press Edit, and download it there (one time).");

        // The online personal-media library with the lowest Id is picked, so repeated saves land
        // in the same place.
        var root = roots.Roots.Values
            .Where(r => r.Kind == LibraryKind.PersonalMedia && roots.IsOnline(r.Id))
            .OrderBy(r => r.Id).FirstOrDefault()
            ?? throw new InvalidOperationException("Add a photos & videos library first (Libraries), so there's somewhere to save it.");

        RgbaImage image;
        if (viaChatGpt) image = await openAi.MakeAsync(prompt, ct);
        else if (drawsScenes) image = await ai.DreamShaperAsync(prompt, progress, ct);
        else if (status.Active == ImageModel.Klein)
            image = await ai.KleinAsync(prompt, null, 768, 768, progress, ct);
        else
        {
            // FLUX doesn't make pictures by describing them: it fills a hole.
            var blank = RgbaImage.Solid(512, 512, new Rgb(128, 128, 128));
            // A mask of all ones makes the whole blank canvas the hole to fill.
            var mask = Enumerable.Repeat(1f, 512 * 512).ToArray();
            image = await ai.FillAsync(blank, mask, prompt, progress, ct);
        }

        // Named after what was asked for, which is the only sensible title for
        // something with no original.
        var stem = PathGuard.SafeSegment(prompt.Trim().TrimEnd('.', '!', '?'));
        // The name is capped at 60 characters, then trailing spaces left by the cut are removed.
        if (stem.Length > 60) stem = stem[..60].TrimEnd();
        var rel = "";
        var full = "";
        // The first candidate has no number. Later ones are "name (2).jpg", "name (3).jpg" and so
        // on, up to 999.
        for (var n = 1; n < 1000; n++)
        {
            rel = Path.Combine("Made with Prinotor", stem + (n > 1 ? $" ({n})" : "") + ".jpg");
            full = PathGuard.ResolveDestination(root.Path, rel);
            if (!File.Exists(full)) break;
        }
        if (roots.IsReservedPath(full)) throw new InvalidOperationException("That folder is reserved.");

        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var bytes = await images.EncodeAsync(image, false, 93);
        // Writing under a temporary name and then moving it means the .jpg name never appears
        // half-written. File.Move throws if the name was taken in the meantime.
        var tmp = full + ".saving";
        await File.WriteAllBytesAsync(tmp, bytes, ct);
        File.Move(tmp, full);

        var info = new FileInfo(full);
        // The catalog stores the path relative to the library root, with the size and time read
        // back from disk.
        var media = catalog.AddMedia(root.Id, rel, MediaKind.Photo, info.Length, info.LastWriteTimeUtc);
        log.Info($"Made a new picture from a description as media #{media.Id}.");
        editor.NotifySaved(media);
        return media;
    }

    /// <summary>
    /// Subtle and Medium use the same values as DefaultStrength for DreamShaper8 and for the other
    /// models.
    /// </summary>
    public static readonly (string Label, float Strength, string Note)[] Strengths =
    [
        ("Subtle", 0.45f, "Keeps the photo almost as it is: a light touch of the new look"),
        ("Medium", 0.6f, "Clearly restyled, still the same picture"),
        ("Strong", 0.75f, "A full makeover: the style takes over, details may change"),
    ];
}
