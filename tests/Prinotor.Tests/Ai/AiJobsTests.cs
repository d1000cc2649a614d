using System.Diagnostics;
using System.Text.Json.Nodes;
using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Prinotor.Core.Catalog;
using Prinotor.Core.Duplicates;
using Prinotor.Core.Model;
using Prinotor.Premium.Ai;
using Prinotor.Premium.Ask;
using Prinotor.Premium.People;
using Prinotor.Stubs;
using Prinotor.Web.Services;
using SkiaSharp;

namespace Prinotor.Tests.Ai;

/// <summary>The AI jobs through the services the Premium module registers in the program, on the tiny models of Ai/Models.</summary>
[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class AiJobsTests
{
    /// <summary>The program over a scratch data folder, with the tiny models in its models folder unless told not to.</summary>
    private static TestProgram App(bool models = true, string? openAi = null)
    {
        // With models false the app comes back with no model files copied, which the download and
        // cloud tests rely on.
        var app = new TestProgram(("OpenAiEndpoint", openAi));
        if (!models) return app;
        var folder = app.Get<AppDataPaths>().ModelsFolder;
        // The clip models go into a clip-vit-l14 subfolder and the face models into faces;
        // CreateDirectory runs for each file and does nothing when the folder already exists.
        foreach (var (from, to) in new[] { ("clip", "clip-vit-l14"), ("faces", "faces") })
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Ai", "Models", from)))
                File.Copy(file, Path.Combine(Directory.CreateDirectory(Path.Combine(folder, to)).FullName, Path.GetFileName(file)));
        return app;
    }

    /// <summary>The files, in a personal library, scanned into the catalog; their ids by name.</summary>
    private static Dictionary<string, long> Library(TestProgram app, params (string Name, byte[] Bytes)[] files)
    {
        // All files share one lib folder, so their names must differ, and ToDictionary would also
        // throw on a repeated file name.
        var lib = Directory.CreateDirectory(Path.Combine(app.Dir.Path, "lib")).FullName;
        foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(lib, name), bytes);
        // scan: true fills the catalog now, so the query right after finds each file, and the
        // root's id limits it to this library.
        var root = app.AddRoot(LibraryKind.PersonalMedia, "lib", "Photos", scan: true);
        return app.Get<CatalogDb>().QueryMedia(new CatalogDb.MediaQuery { RootId = root.Id }).ToDictionary(f => f.FileName, f => f.Id);
    }

    /// <summary>A PNG of one colour, with squares of other colours at (x, y) 32 pixels wide.</summary>
    private static byte[] Png(SKColor colour, int size = 64, params (int X, int Y, SKColor Colour)[] squares)
    {
        // At the default size of 64, a square at (32, 32) fills the bottom-right quarter; squares
        // are drawn after the clear, later ones over earlier ones.
        using var bitmap = new SKBitmap(size, size);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(colour);
            foreach (var (x, y, c) in squares)
                using (var paint = new SKPaint { Color = c }) canvas.DrawRect(x, y, 32, 32, paint);
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>A three-second video of one colour, made with ffmpeg.</summary>
    private static byte[] Video(TempFolder dir, string colour)
    {
        var path = Path.Combine(dir.Path, colour + ".mp4");
        // Uses ffmpeg's lavfi colour source to make a 64 by 64 clip lasting 3 seconds in yuv420p;
        // ffmpeg must be on the PATH, and the clip is written to the scratch folder and read back.
        using var ffmpeg = Process.Start("ffmpeg", ["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", $"color=c={colour}:s=64x64:d=3", "-pix_fmt", "yuv420p", path])!;
        ffmpeg.WaitForExit();
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// Runs analysis with a progress callback that ignores every report and with no way to cancel.
    /// </summary>
    private static Task Analyse(AiService ai) => ai.AnalyzeAsync((_, _, _) => { }, CancellationToken.None);

    [Fact]
    public async Task APhotoIsFoundByDescribingIt()
    {
        await using var app = App();
        var ids = Library(app, ("red.png", Png(SKColors.Red)), ("green.png", Png(SKColors.Lime)), ("blue.png", Png(SKColors.Blue)));
        var ai = app.Get<AiService>();
        // True here because App copied the tiny clip models in.
        Assert.True(ai.IsInstalledCurrent);
        Assert.Empty(ai.FindMatches("red")); // nothing analysed yet
        await Analyse(ai);

        // The best match must be red.png with a score above MatchLevel, while the other photos
        // score below zero.
        var matches = ai.FindMatches("something red");
        Assert.Equal(ids["red.png"], matches[0].MediaId);
        Assert.True(matches[0].Score > ai.MatchLevel);
        Assert.All(matches.Skip(1), m => Assert.True(m.Score < 0));
        Assert.Equal(ids["blue.png"], ai.FindMatches("blue")[0].MediaId);
    }

    [Fact]
    public async Task PhotosAndVideoFramesGetTheirAiTags()
    {
        await using var app = App();
        var ids = Library(app, ("sunset.png", Png(SKColors.Red)), ("sea.mp4", Video(app.Dir, "blue")), ("wood.png", Png(SKColors.Lime)));
        var ai = app.Get<AiService>();
        // The video counts as one pending item like each photo: three before analysis and none
        // after.
        Assert.Equal(3, ai.PendingAnalysisCount());
        await Analyse(ai);
        Assert.Equal(0, ai.PendingAnalysisCount());

        var tags = app.Get<TagService>();
        // Red gets sunset, the blue video gets water from its frames, and green gets forest but
        // not sunset.
        Assert.Contains("sunset", tags.Of(ids["sunset.png"]).Ai);
        Assert.Contains("water", tags.Of(ids["sea.mp4"]).Ai);
        Assert.Contains("forest", tags.Of(ids["wood.png"]).Ai);
        Assert.DoesNotContain("sunset", tags.Of(ids["wood.png"]).Ai);
    }

    [Fact]
    public async Task LookalikePhotosAreGroupedAtTheChosenLevel()
    {
        await using var app = App();
        // b.png is red shifted slightly toward orange, close enough to a.png to share a nearly
        // identical group, while the blue c.png stays out.
        var ids = Library(app, ("a.png", Png(SKColors.Red)), ("b.png", Png(new SKColor(250, 20, 10))), ("c.png", Png(SKColors.Blue)));
        var ai = app.Get<AiService>();
        await Analyse(ai);
        var photos = app.Get<CatalogDb>().QueryMedia(new CatalogDb.MediaQuery()).ToList();

        // Assert.Single proves only one group forms; Order sorts the ids so the group's own order
        // doesn't matter.
        var group = Assert.Single(ai.SimilarGroups(photos, SimilarLevel.NearlyIdentical));
        Assert.Equal([ids["a.png"], ids["b.png"]], group.Ids.Order());
    }

    [Fact]
    public void EachLevelGroupsOnlyWhatClearsItsBar()
    {
        // Unit vectors at a chosen closeness to the first: 0.98, 0.94 and 0.91.
        float[] At(float cos) => [cos, MathF.Sqrt(1 - cos * cos), 0];
        // At(cos) is [cos, sqrt(1 - cos²), 0], which has length 1 and a dot product of cos with
        // At(1) = [1, 0, 0]; for 0.94 the second part is about 0.341.
        SimilarItem Item(long id, float cos) => new(id, At(cos), null);
        // Counts the groups formed from the pair, so 1 means the two items were grouped and 0 that
        // they were not.
        int Grouped(SimilarLevel level, float cos) => SimilarGroups.Find([Item(1, 1), Item(2, cos)], level).Count;

        // NearlyIdentical takes 0.98 but not 0.94, VerySimilar takes 0.94 but not 0.91, and
        // Similar takes 0.91 but not 0.8, so each bar lies between those pairs.
        Assert.Equal([1, 0, 0], new[] { .98f, .94f, .91f }.Select(c => Grouped(SimilarLevel.NearlyIdentical, c)));
        Assert.Equal([1, 1, 0], new[] { .98f, .94f, .91f }.Select(c => Grouped(SimilarLevel.VerySimilar, c)));
        Assert.Equal([1, 1, 1], new[] { .98f, .94f, .91f }.Select(c => Grouped(SimilarLevel.Similar, c)));
        Assert.Empty(SimilarGroups.Find([Item(1, 1), Item(2, .8f)], SimilarLevel.Similar));
    }

    [Fact]
    public async Task APersonNamedFromOneFaceIsFoundInEveryPhotoUntilAMatchIsRejected()
    {
        await using var app = App();
        var black = SKColors.Black;
        // Each coloured square on black counts as one face: one in ann.png, red and blue in
        // two.png, and an orange one in alike.png, making the four unknown faces below.
        var ids = Library(app,
            ("ann.png", Png(black, 640, (320, 320, SKColors.Red))),
            ("two.png", Png(black, 640, (64, 64, SKColors.Red), (448, 448, SKColors.Blue))),
            ("alike.png", Png(black, 640, (192, 192, new SKColor(255, 110, 0)))));
        var faces = app.Get<FaceService>();
        Assert.True(faces.IsInstalled);
        await faces.ScanAsync((_, _, _) => { }, CancellationToken.None);
        Assert.Equal(0, faces.PendingScanCount());
        Assert.Equal(4, faces.UnknownFaces().Count);

        var catalog = app.Get<CatalogDb>();
        var ann = catalog.AddPerson("Ann");
        // Naming ann.png's single face as Ann is enough to match the red face of two.png and the
        // orange face of alike.png.
        faces.Confirm(Assert.Single(faces.FacesIn(ids["ann.png"])).Face.Id, ann.Id);
        var names = faces.NamesByMedia();
        Assert.Equal(["Ann"], names[ids["ann.png"]]);
        Assert.Equal(["Ann"], names[ids["two.png"]]);
        Assert.Equal(["Ann"], names[ids["alike.png"]]);

        Assert.Equal(Assert.Single(faces.UnknownFaces()).MediaId, ids["two.png"]); // the blue face

        var inTwo = faces.FacesIn(ids["two.png"]);
        Assert.Equal(2, inTwo.Count);
        // FacesIn lists the red face at (64, 64) first, and only it carries a match; the blue one
        // at (448, 448) has none.
        Assert.Equal(ann.Id, inTwo[0].Match!.PersonId); // the red face, left of the blue one
        Assert.Null(inTwo[1].Match);

        // A reference photo that is all black yields no face, and the upload reports that message
        // rather than throwing.
        var upload = Assert.Single(await faces.AddReferencesAsync(ann.Id, [("dark.png", Png(black, 640))]));
        Assert.Equal((false, "No face found. Use a photo where the face is clearly visible."), (upload.Ok, upload.Message));

        var wrong = Assert.Single(faces.FacesIn(ids["alike.png"])).Face;
        // Rejecting the match on alike.png removes Ann's name from that photo only; ann.png keeps
        // it.
        faces.Reject(wrong.Id, ann.Id);
        Assert.False(faces.NamesByMedia().ContainsKey(ids["alike.png"]));
        Assert.True(faces.NamesByMedia().ContainsKey(ids["ann.png"]));

        using var http = app.Factory.CreateClient();
        (await http.GetAsync("/")).Dispose(); // media asks for the session's cookie, as in a browser
        // Asks for the crop of two.png's blue face; a JPEG whose centre is strongly blue shows the
        // crop is taken around that square.
        using var crop = await http.GetAsync($"/media/faces/{inTwo[1].Face.Id}/crop");
        Assert.Equal("image/jpeg", crop.Content.Headers.ContentType?.MediaType);
        using var bitmap = SKBitmap.Decode(await crop.Content.ReadAsByteArrayAsync());
        Assert.True(bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2).Blue > 200);
        // An id with no face gives 404.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync("/media/faces/999/crop")).StatusCode);
    }

    [Fact]
    public void AFaceIsAlignedOntoSFacesTemplate()
    {
        // A picture whose left 60 columns are white; the landmarks sit 20 pixels right of and 30 below the template's,
        // so the aligned face moves 20 left: its white edge comes at 40.
        float[] template = [38.2946f, 51.6963f, 73.5318f, 51.5014f, 56.0252f, 71.7366f, 41.5493f, 92.3655f, 70.7299f, 92.2041f];
        // A 200 by 200 RGB buffer: each row is 600 bytes, and filling its first 180 bytes whitens
        // columns 0 to 59, leaving the rest black.
        var rgb = new byte[200 * 200 * 3];
        for (int y = 0; y < 200; y++) Array.Fill(rgb, (byte)255, y * 600, 180);
        // Even indexes are x and odd ones y, so each landmark moves 20 right and 30 down; 600 is
        // the row stride in bytes.
        var aligned = FaceEngine.Align(rgb, 200, 200, 600, template.Select((v, i) => v + (i % 2 == 0 ? 20 : 30)).ToArray());
        Assert.Equal(FaceEngine.AlignSize * FaceEngine.AlignSize * 3, aligned.Length);
        // The output is read as rows of 112 pixels with 3 bytes each, so this is row 56, column
        // 38, which is still white, while column 42 is black, putting the edge between them.
        Assert.Equal(255, aligned[(56 * 112 + 38) * 3]);
        Assert.Equal(0, aligned[(56 * 112 + 42) * 3]);

        // Twice the size: the landmarks twice as far apart are brought back to the template's scale.
        var wide = FaceEngine.Align(rgb, 200, 200, 600, template.Select(v => v * 2).ToArray());
        // With the landmarks doubled, alignment halves the picture, so the white edge at column 60
        // lands near 30: column 28 is white and 32 black.
        Assert.Equal(255, wide[(56 * 112 + 28) * 3]);
        Assert.Equal(0, wide[(56 * 112 + 32) * 3]);
    }

    [Fact]
    public async Task TheSearchAndFaceModelsAreDownloadedIntoTheModelsFolderAndUsed()
    {
        await using var app = App(models: false);
        // Port 0 lets the system pick a free port for this slim app, which stands in for the
        // models' download site.
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        var served = Path.Combine(AppContext.BaseDirectory, "Ai", "Models");
        // Every requested path is answered with the first file of that name anywhere under the
        // test's Ai/Models folder, whatever folders the request names.
        server.MapGet("/{**path}", (string path) => Results.File(Directory.GetFiles(served, Path.GetFileName(path), SearchOption.AllDirectories)[0]));
        await server.StartAsync();
        // The finally block clears this variable again so later tests in the Setup collection
        // don't see it.
        Environment.SetEnvironmentVariable("PRINOTOR_SETUP_MODELS_URL", server.Urls.First());
        try
        {
            var ai = app.Get<AiService>();
            Assert.False(ai.IsInstalledCurrent);
            using var ctx = new BunitContext();
            // bUnit falls back to a scope of the program's services, so the view uses the same
            // AiService and JobService the asserts read.
            ctx.Services.AddFallbackServiceProvider(app.Services.CreateScope().ServiceProvider);
            var view = ctx.Render<AiModelsView>();
            // Picks the Fast choice by its position in ClipModels.All, so the view must render the
            // choices in that order.
            await view.InvokeAsync(() => view.FindAll(".model-choice")[ClipModels.All.ToList().IndexOf(ClipModels.Fast)].QuerySelector("button")!.Click());
            // The name element's text runs the model name into its in-use label; the download gets
            // up to 30 seconds.
            view.WaitForAssertion(() => Assert.Equal("FastIn use", view.Find(".model-choice.active .model-name").TextContent), TimeSpan.FromSeconds(30));

            Assert.Equal("Fast model installed. Press Analyse to look at your photos with it.", app.Get<JobService>().Status);
            // The Fast folder must hold exactly the required files, compared as sorted name lists.
            Assert.Equal(ClipModel.RequiredFiles.Order(), Directory.GetFiles(ai.FolderFor(ClipModels.Fast)).Select(Path.GetFileName).Order());
            Assert.True(ai.IsInstalledCurrent);
            Assert.Equal("Fast", ((ISmartSearch)ai).ModelName);

            // One job at a time: the face models' download waits for the first one to end.
            view.WaitForAssertion(() => Assert.False(app.Get<JobService>().IsBusy), TimeSpan.FromSeconds(30));
            await view.InvokeAsync(() => view.Find("#faces button").Click());
            view.WaitForAssertion(() => Assert.Equal("Face models installed.", app.Get<JobService>().Status), TimeSpan.FromSeconds(30));
            Assert.True(app.Get<FaceService>().IsInstalled);
        }
        finally { Environment.SetEnvironmentVariable("PRINOTOR_SETUP_MODELS_URL", null); }
    }

    [Fact]
    public async Task PhotosAreDescribedByTheCloudWithTheUsersKeyShownAndSearched()
    {
        using var openAi = new OpenAiApi();
        await using var app = App(models: false, openAi: openAi.Url + "/v1");
        var ids = Library(app, ("red.png", Png(SKColors.Red)), ("sea.mp4", Video(app.Dir, "blue")));
        var cloud = app.Get<CloudAiService>();
        var model = CloudAiService.Models[0];
        // Both the photo and the video wait for a description before any run.
        Assert.Equal(2, cloud.Pending().Count);

        cloud.SetKey(CloudProvider.OpenAI, "wrong");
        // A refused key ends the run with an InvalidOperationException and leaves both items
        // pending.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => cloud.DescribeAsync(model, (_, _, _) => { }, CancellationToken.None));
        Assert.StartsWith("OpenAI didn't accept the API key", refused.Message);
        Assert.Equal(2, cloud.Pending().Count);

        // The key is given with spaces around it, and the stored setting must not contain it in
        // plain form.
        cloud.SetKey(CloudProvider.OpenAI, " sk-test ");
        Assert.DoesNotContain("sk-test", app.Get<CatalogDb>().GetSetting("cloud.key.OpenAI"));
        await cloud.DescribeAsync(model, (_, _, _) => { }, CancellationToken.None);
        Assert.Empty(cloud.Pending());
        Assert.True(cloud.Spent > 0);

        // What was asked: the model, the instructions, the strict schema, the picture as a JPEG and the question.
        var asked = openAi.Requests.Last(r => r["input"]![0]!["content"]!.AsArray().Count == 2);
        Assert.Equal(model.Id, (string?)asked["model"]);
        Assert.Equal(CloudAiService.Instructions, (string?)asked["instructions"]);
        Assert.Equal("media_description", (string?)asked["text"]!["format"]!["name"]);
        Assert.True((bool)asked["text"]!["format"]!["strict"]!);
        var parts = asked["input"]![0]!["content"]!.AsArray();
        // The picture goes as a data URL of a base64 JPEG, and the question is the last part.
        Assert.StartsWith("data:image/jpeg;base64,", (string?)parts[0]!["image_url"]);
        Assert.Equal("Describe this photo.", (string?)parts[^1]!["text"]);
        Assert.Contains(openAi.Requests, r => (string?)r["input"]![0]!["content"]![3]?["text"] == CloudAiService.Prompt(MediaKind.Video, 3));

        // The search finds the video from its cloud tags though no local model is installed, and
        // the photo's cloud tags reach TagService's AI tags.
        Assert.Equal("A red picture", app.Get<ICloudCaptions>().Of(ids["red.png"])!.Caption);
        Assert.Equal(["blue", "video"], cloud.Of(ids["sea.mp4"])!.Tags);
        Assert.Equal(ids["sea.mp4"], Assert.Single(app.Get<AiService>().FindMatches("blue video")).MediaId);
        Assert.Contains("red", app.Get<TagService>().Of(ids["red.png"]).Ai);

        // An answer is read only when it is the schema's JSON.
        Assert.Equal(["dog", "beach"], CloudAiService.Parse("""{"caption":"Dogs","tags":["Dog"," beach",""],"text":""}""")!.Tags);
        // JSON without the schema's fields, or text that isn't JSON, gives null.
        Assert.Null(CloudAiService.Parse("""{"answer":"a dog"}"""));
        Assert.Null(CloudAiService.Parse("not json"));
    }
}
