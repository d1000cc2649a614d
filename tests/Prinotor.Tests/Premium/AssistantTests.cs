using Microsoft.Extensions.DependencyInjection;
using Prinotor.Core.Catalog;
using Prinotor.Core.Editing;
using Prinotor.Core.Model;
using Prinotor.Core.Organize;
using Prinotor.Premium.Ask;
using Prinotor.Stubs;
using Prinotor.Web.Services;

namespace Prinotor.Tests.Premium;

/// <summary>Ask Prinotor and the AI photo edits with Premium, against the Ollama, OpenAI and Anthropic stand-ins, the sd-cli stand-in
/// and a BiRefNet-shaped model, through the services the module registers (behind the licence gate, which is not passed:
/// the model's part is called past it).</summary>
[Collection("Setup")] // it sets environment variables, like the start-up test
public sealed class AssistantTests
{
    /// <summary>Runs the program with the assistant's endpoints pointed at the stand-ins.</summary>
    private static async Task WithProgramAsync(string ollama, Func<IServiceProvider, Task> test, string? openAi = null, string? anthropic = null)
    {
        await using var app = new TestProgram(("OllamaEndpoint", ollama), ("OpenAiEndpoint", openAi), ("AnthropicEndpoint", anthropic));
        var catalog = app.Get<CatalogDb>();
        var root = app.AddRoot(LibraryKind.PersonalMedia, "lib", "Photos");
        catalog.AddMedia(root.Id, Path.Combine("Holidays", "beach 1.jpg"), MediaKind.Photo, 100, DateTime.UtcNow);
        catalog.AddMedia(root.Id, "beach song.mp3", MediaKind.Audio, 100, DateTime.UtcNow);
        catalog.AddMedia(root.Id, "garden.jpg", MediaKind.Photo, 100, DateTime.UtcNow);
        catalog.AddMedia(root.Id, Path.Combine("Holidays", "beach 2.jpg"), MediaKind.Photo, 100, LastSummer.From.AddDays(10).ToUniversalTime());
        await test(app.Services);
    }

    private static readonly DateRange LastSummer = DateRange.Find("last summer", DateTime.Now)!;

    [Fact]
    public async Task WithoutALicenceTheChatNeedsNoSetupAndAnswersFromWhatPrinotorKnowsWithoutTheModel()
    {
        using var ollama = new OllamaServer("qwen2.5:3b");
        await WithProgramAsync(ollama.Url, async services =>
        {
            Assert.True((await services.GetRequiredService<AssistantService>().StatusAsync()).Ready);
            using var scope = services.CreateScope();
            var session = scope.ServiceProvider.GetRequiredService<PrinotorSession>();
            var context = scope.ServiceProvider.GetRequiredService<AskContext>();
            await session.AskAsync("How many photos do I have?", context);
            Assert.StartsWith("You have **3 photos**", session.Turns[^1].Text);
            await session.AskAsync("What is in Premium?", context);
            Assert.Contains("You're on **Prinotor Free**", session.Turns[^1].Text);
            Assert.False(await session.AskAsync("Show me beach photos", context));
            Assert.Empty(session.Turns[^1].Files);
            Assert.Empty(ollama.Calls);
        });
    }

    [Fact]
    public async Task AskingToBeShownPhotosFindsThemWithAToolThroughOllamaOpenAiAndClaude()
    {
        using var ollama = new OllamaServer("qwen2.5:3b");
        using var openAi = new OpenAiApi();
        using var claude = new AnthropicApi();
        await WithProgramAsync(ollama.Url, async services =>
        {
            var assistant = Assert.IsType<AssistantService>(services.GetRequiredService<IAskPrinotor>());
            var cloud = services.GetRequiredService<CloudAiService>();
            cloud.SetKey(CloudProvider.OpenAI, "sk-test");
            cloud.SetKey(CloudProvider.Anthropic, "sk-ant-test");
            foreach (var model in new[] { "qwen2.5:3b", "gpt-5-mini", "claude-haiku-4-5" })
            {
                assistant.UseModel(model);
                Assert.True((await assistant.ModelStatusAsync()).Ready);
                using var scope = services.CreateScope();
                var answer = await assistant.ModelAnswerAsync([new ChatTurn("user", "Show me beach photos from last summer")],
                    scope.ServiceProvider.GetRequiredService<AskContext>(), default);
                Assert.Equal("beach 2.jpg", Assert.Single(answer.Files).FileName);
                Assert.Equal($"Looked for “beach” ({LastSummer.Label}): 1 found", Assert.Single(answer.Steps));
                Assert.StartsWith("Here is what I found. 1 found", answer.Text);
            }
            Assert.Equal(2, ollama.Calls.Count(c => c == "POST /api/chat"));
            Assert.Equal(2, openAi.Calls.Count(c => c == "POST /v1/responses"));
            Assert.Equal(2, claude.Calls.Count(c => c == "POST /v1/messages"));
            Assert.True(cloud.Spent > 0);
        }, openAi.Url + "/v1", claude.Url);
    }

    [Fact]
    public async Task PullingTheModelReportsProgressAndAnotherModelCanBeChosen()
    {
        using var ollama = new OllamaServer();
        await WithProgramAsync(ollama.Url, async services =>
        {
            var assistant = services.GetRequiredService<AssistantService>();
            var status = await assistant.ModelStatusAsync();
            Assert.True(status.OllamaRunning);
            Assert.False(status.ModelReady);

            var seen = new List<double>();
            await assistant.PullModelAsync((fraction, _) => seen.Add(fraction));
            Assert.Contains(0.5, seen);
            Assert.True((await assistant.ModelStatusAsync()).Ready);
            Assert.Equal(["qwen2.5:3b"], await assistant.InstalledModelsAsync());

            assistant.UseModel("qwen2.5:7b");
            Assert.Contains(("qwen2.5:7b", "Qwen 2.5 7B · smarter (not downloaded)"), AssistantService.ChatChoices(["qwen2.5:3b"], assistant.Model, []));
            Assert.False((await assistant.ModelStatusAsync()).ModelReady);
        });
    }

    [Fact]
    public void PullProgressCountsBytesKeepsTheLastFractionAndStopsOnAnError()
    {
        double fraction = 0;
        Assert.Equal("pulling manifest", AssistantService.PullLine("""{"status":"pulling manifest"}""", ref fraction));
        Assert.Equal(0, fraction);
        Assert.Equal("pulling 0123", AssistantService.PullLine("""{"status":"pulling 0123","digest":"sha256:0123","total":2000,"completed":500}""", ref fraction));
        Assert.Equal(0.25, fraction);
        Assert.Equal("verifying sha256 digest", AssistantService.PullLine("""{"status":"verifying sha256 digest"}""", ref fraction));
        Assert.Equal(0.25, fraction);
        Assert.Null(AssistantService.PullLine("  ", ref fraction));
        Assert.Equal("success", AssistantService.PullLine("""{"status":"success"}""", ref fraction));
        Assert.Equal(1, fraction);
        Assert.Equal("pull model manifest: file does not exist",
            Assert.Throws<InvalidOperationException>(() => AssistantService.PullLine("""{"error":"pull model manifest: file does not exist"}""", ref fraction)).Message);
    }

    [Fact]
    public async Task BackgroundRemovedAndReplacedAChangeDescribedAnAreaFilledAndAPictureMadeEachAnUndoableEdit()
    {
        using var openAi = new OpenAiApi();
        await WithProgramAsync("http://127.0.0.1:9", async services =>
        {
            var paths = services.GetRequiredService<AppDataPaths>();
            var birefnet = Directory.CreateDirectory(Path.Combine(paths.ModelsFolder, "birefnet-lite")).FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Premium", "birefnet-stand-in.onnx"), Path.Combine(birefnet, "model.onnx"));
            var sd15 = Directory.CreateDirectory(Path.Combine(paths.ModelsFolder, "sd15-inpaint")).FullName;
            File.WriteAllBytes(Path.Combine(sd15, "sd15-inpainting-f16.gguf"), []); // a placeholder: only the stand-in is given its path
            var sd = Path.Combine(Directory.CreateDirectory(Path.Combine(paths.ToolsFolder, "sdcpp")).FullName, "sd-cli.exe");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Stubs", "sd-cli.exe"), sd);
            File.SetUnixFileMode(sd, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var edits = services.GetRequiredService<AiPhotoEdits>();
            edits.Ai.Preferred = ImageModel.Sd15;

            // A white square (the subject) on black.
            var photo = RgbaImage.Solid(64, 48, new Rgb(0, 0, 0));
            for (var y = 12; y < 36; y++)
                for (var x = 16; x < 48; x++) Array.Fill(photo.Px, (byte)255, (y * 64 + x) * 4, 3);
            var file = services.GetRequiredService<CatalogDb>().QueryMedia(new()).First(f => f.FileName == "garden.jpg");
            var s = new EditSession(file, photo);
            var middle = (24 * 64 + 32) * 4;
            var progress = new Progress<double>();

            await edits.RemoveBackgroundAsync(s);
            Assert.Equal(0, s.Current.Px[3]);              // a corner: background, now see-through
            Assert.Equal(255, s.Current.Px[middle + 3]);   // the middle: the subject, kept
            await edits.BackdropAsync(s, BackdropKind.Color, new Rgb(0, 0, 255));
            Assert.Equal([0, 0, 255, 255], s.Current.Px[..4]);
            Assert.Equal([255, 255, 255, 255], s.Current.Px[middle..(middle + 4)]);
            await edits.InstructAsync(s, "make it autumn", progress, default);
            Stroke[] painted = [new([(0.5f, 0.1f), (0.6f, 0.1f)], 0.05f)];
            await edits.GenerateFillAsync(s, "a balloon", painted, progress, default);
            Assert.Equal(["Removed the background", "Changed: “make it autumn”", "Added “a balloon”"], s.Steps.Where(t => !t.StartsWith("New ")));
            Assert.Equal(4, s.Steps.Count);
            Assert.Equal("Prinotor doesn't make revealing or sexual edits of photos.",
                (await Assert.ThrowsAsync<InvalidOperationException>(() => edits.GenerateFillAsync(s, "make her naked", painted, progress, default))).Message);
            Assert.Equal(4, s.Steps.Count);
            var editor = services.GetRequiredService<PhotoEditor>();
            while (s.CanUndo) editor.Undo(s);
            Assert.Same(photo, s.Current);

            var made = await edits.CreateAsync("a red boat", progress, default);
            Assert.Equal(Path.Combine("Made with Prinotor", "a red boat.jpg"), made.RelativePath);
            Assert.True(File.Exists(services.GetRequiredService<RootRegistry>().TryResolve(made, out _)));
            services.GetRequiredService<CloudAiService>().SetKey(CloudProvider.OpenAI, "sk-test");
            edits.Ai.Preferred = ImageModel.OpenAI;
            made = await edits.CreateAsync("a green kite", progress, default);
            var picture = await services.GetRequiredService<ImageService>().DecodeRgbaAsync(() => File.OpenRead(services.GetRequiredService<RootRegistry>().TryResolve(made, out _)!), 4096);
            Assert.Equal((1024, 1024), (picture!.Width, picture.Height));
            await edits.InstructAsync(s, "make it snowy", progress, default);
            Assert.Equal("Changed: “make it snowy”", Assert.Single(s.Steps));
            Assert.Equal(["POST /v1/images/generations", "POST /v1/images/edits"], openAi.Calls);
        }, openAi.Url + "/v1");
    }
}
