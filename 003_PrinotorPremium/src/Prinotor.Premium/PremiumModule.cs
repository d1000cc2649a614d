/*
 * Plugs the premium features into the host. ConfigureServices registers services and binds view
 * components to named or Feature slots; Configure then maps the HTTP endpoints and applies
 * configuration overrides once the service provider exists. Several concrete singletons are also
 * exposed through a core interface, by a factory that resolves the concrete type, so both resolve
 * to one shared instance. Background services are registered the same way but skipped when the
 * context reports testing, which leaves the singleton usable without its hosted loop.
 */
using System;
using System.Linq;
using Prinotor.Core.Ai;
using Prinotor.Core.Licensing;
using Prinotor.Web.Modules;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Prinotor.Premium
{
    /// <summary>Registers the premium services, views and endpoints.</summary>
    public sealed class PremiumModule : IPrinotorModule
    {
        public string Name => "Prinotor Premium";

        public void ConfigureServices(IServiceCollection services, ModuleContext context, ModuleSlots slots)
        {
            // phone import
            services.AddSingleton<Phones.PhoneImportService>();
            // The factory reuses the singleton rather than building a second PhoneImportService,
            // so the FindDevices override in Configure reaches the running hosted service.
            if (!context.IsTesting) services.AddHostedService(sp => sp.GetRequiredService<Phones.PhoneImportService>());
            slots.Add(Feature.PhoneImport, typeof(Phones.PhoneImportView));
            slots.Add("nav.phone", typeof(Phones.PhoneNavDot));
            slots.Add("layout.banner", typeof(Phones.PhoneBanner));

            // subtitles
            services.AddSingleton<Subtitles.SubtitleService>();
            slots.Add("player.buttons", typeof(Subtitles.SubtitleMenu));

            // Chromecast
            services.AddSingleton<Cast.CastDiscovery>();
            services.AddSingleton<ICastDevicesSeen>(sp => sp.GetRequiredService<Cast.CastDiscovery>());
            services.AddSingleton<Cast.CastLinks>();
            services.AddSingleton<Cast.CastServer>();
            services.AddScoped<Cast.CastState>();
            // Scoped, so each scope gets its own CastState, and ICastSession resolves to that same
            // per-scope object.
            services.AddScoped<ICastSession>(sp => sp.GetRequiredService<Cast.CastState>());

            // folder shrink/collage
            services.AddSingleton<Tools.ShrinkService>();
            services.AddSingleton<Tools.ShrinkState>();
            services.AddSingleton<Tools.CollageService>();
            services.AddSingleton<Tools.CollageState>();
            slots.Add("tools.shrink", typeof(Tools.ShrinkTool));
            slots.Add("tools.collage", typeof(Tools.CollageTool));

            // file system watch
            services.AddSingleton<Watch.FolderWatchService>();
            if (!context.IsTesting) services.AddHostedService(sp => sp.GetRequiredService<Watch.FolderWatchService>());
            slots.Add(Feature.WatchedFolders, typeof(Watch.WatchedFoldersCard));
            slots.Add("layout.banner", typeof(Watch.WatchBanner));
            slots.Add("finder.watch", typeof(Watch.WatchFolderButton));

            // AI tags
            AiTagWords.Tags = Ai.ContentTagger.Vocabulary.Select(v => v.Tag).ToList();
            services.AddSingleton<Ai.AiService>();
            services.AddSingleton<ISmartSearch>(sp => sp.GetRequiredService<Ai.AiService>());
            slots.Add("ai.finder", typeof(Ai.AiTagFinder));
            slots.Add(Feature.SmartSearch, typeof(Ai.AiModelsView));

            // cloud AI
            services.AddSingleton<Ask.CloudAiService>();
            services.AddSingleton<ICloudCaptions>(sp => sp.GetRequiredService<Ask.CloudAiService>());

            // photos: AI assistant + Edit with AI
            services.AddSingleton<Ask.PhotoAi>();
            services.AddSingleton<Ask.OpenAiPictures>();
            services.AddSingleton<Ask.AiPhotoEdits>();
            services.AddSingleton<Ask.AssistantService>();
            services.AddSingleton<IAskPrinotor>(sp => sp.GetRequiredService<Ask.AssistantService>());
            services.AddSingleton<Ask.AssistantSetup>();
            slots.Add("ask.chat", typeof(Ask.PrinotorChat));
            slots.Add("editor.ai", typeof(Ask.AiEditTools));
            slots.Add("editor.models", typeof(Ask.ModelPicker));
            // AiEditTools fills both the editor.ai slot and the AiEditing feature slot.
            slots.Add(Feature.AiEditing, typeof(Ask.AiEditTools));

            // notes + similar moments
            services.AddScoped<Notes.SimilarOfferState>();
            services.AddSingleton<Notes.SimilarMomentsService>();
            slots.Add("info.notes", typeof(Notes.NotesEditor));
            slots.Add("info.similar", typeof(Notes.SimilarOfferCard));

            // people + faces
            services.AddSingleton<People.FaceService>();
            services.AddSingleton<IPeople>(sp => sp.GetRequiredService<People.FaceService>());
            slots.Add(Feature.People, typeof(People.PeopleView));
            slots.Add("info.faces", typeof(People.FacesInPhoto));

            // places
            services.AddSingleton<Places.PlaceNames>();
            services.AddSingleton<Places.PlaceService>();
            services.AddSingleton<IPlaces>(sp => sp.GetRequiredService<Places.PlaceService>());
            if (!context.IsTesting) services.AddHostedService(sp => sp.GetRequiredService<Places.PlaceService>());

            // album ideas
            services.AddSingleton<Ideas.AlbumIdeasService>();
            // Unlike the forwarded registrations above, IAlbumIdeas gets its own AlbumIdeasHook
            // singleton through a type mapping.
            services.AddSingleton<IAlbumIdeas, Ideas.AlbumIdeasHook>();
            slots.Add("photos.albumideas", typeof(Ideas.AlbumIdeasStrip));

            // movie/song detail finders
            services.AddSingleton<IMovieFinder, Details.MovieFinder>();
            services.AddSingleton<ISongFinder, Details.SongFinder>();

            // history / watch-later / custom libraries
            slots.Add(Feature.History, typeof(History.HistoryView));
            slots.Add(Feature.WatchLater, typeof(WatchLater.WatchLaterView));
            slots.Add(Feature.OwnLibraries, typeof(Libraries.CustomLibraryView));
            slots.Add("libraries.form", typeof(Libraries.CustomLibraryForm));

            // Adds PremiumScripts so that pages load the embedded scripts.
            slots.Add("layout.scripts", typeof(PremiumScripts));
        }

        public void Configure(WebApplication app, ModuleContext context)
        {
            // Runs after the provider is built, so the singletons resolved here are the same
            // instances the app uses.
            Subtitles.SubtitleEndpoints.MapSubtitleEndpoints(app);
            Cast.CastEndpoints.MapCastEndpoints(app);
            app.MapPremiumAssets();
            People.FaceEndpoints.MapFaceEndpoints(app);
            Watch.FolderWatchEndpoints.MapFolderWatchEndpoints(app);
            // Only a non-empty setting replaces the OpenAiPictures endpoint; a missing or empty
            // value leaves its default. The string must be an absolute URI, or the Uri constructor
            // throws at startup.
            if (context.Configuration["Prinotor:OpenAiEndpoint"] is { Length: > 0 } openAi) // OpenAI's address, when not its own
                app.Services.GetRequiredService<Ask.OpenAiPictures>().Endpoint = new Uri(openAi);

            // Test hook: inject a fake iPhone folder.
            var testPhone = context.Configuration["Prinotor:TestPhoneFolder"];
            // When TestPhoneFolder is set, device discovery is replaced with a function that
            // always returns one device rooted at that folder.
            if (!string.IsNullOrEmpty(testPhone))
            {
                var name = context.Configuration["Prinotor:TestPhoneName"];
                // A missing or empty name falls back to "Test iPhone".
                name = string.IsNullOrEmpty(name) ? "Test iPhone" : name;
                var phone = app.Services.GetRequiredService<Phones.PhoneImportService>();
                // The fourth argument is true when the name contains iPhone in any letter case:
                // "Test iPhone" gives true, "Pixel" gives false.
                phone.FindDevices = () => new[] { new Phones.PhoneDevice(name, testPhone, "test-phone", name.Contains("iPhone", StringComparison.OrdinalIgnoreCase)) };
            }
        }
    }
}
