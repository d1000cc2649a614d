/*
 * Renders the AI settings page as a Blazor component that builds its markup by hand. It shows
 * cards for CLIP photo analysis, the chat assistant (local Ollama or a cloud model), picture
 * models and face models, followed by a CloudAiCard. Downloads and analysis run as named jobs
 * through Jobs.TryStart and report progress through Jobs.Report, and the buttons that start them
 * are disabled while Jobs.IsBusy is true. Chat state lives in _chat and _installed;
 * RefreshChatAsync reloads it at start-up, after a model pick, an Ollama start, a successful pull,
 * setup completion or a cloud key change. Changed events from JobService, CloudAiService and
 * BackgroundHelper are subscribed in OnInitializedAsync, marshalled onto the renderer with
 * InvokeAsync, and removed in Dispose.
 */
using System.Globalization;
using Prinotor.Core.Ai;
using Prinotor.Core.Catalog;
using Prinotor.Core.Profiles;
using Prinotor.Premium.Ask;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Premium.Ai;

/// <summary>
/// Implements IDisposable so that Dispose can detach the three service event handlers attached in
/// OnInitializedAsync.
/// </summary>
public class AiModelsView : ComponentBase, IDisposable
{
    /// <summary>
    /// Blazor fills these properties from dependency injection before initialization. Jobs, Cloud
    /// and Helper also raise the Changed events this view listens to.
    /// </summary>
    [Inject] AiService Ai { get; set; } = default!;
    [Inject] AssistantService Chat { get; set; } = default!;
    [Inject] PhotoAi Pictures { get; set; } = default!;
    [Inject] JobService Jobs { get; set; } = default!;
    [Inject] IPeople Faces { get; set; } = default!;
    [Inject] Ffmpeg Ffmpeg { get; set; } = default!;
    [Inject] CloudAiService Cloud { get; set; } = default!;
    [Inject] ProfileService Profiles { get; set; } = default!;
    [Inject] BackgroundHelper Helper { get; set; } = default!;
    [Inject] LicenseService License { get; set; } = default!;
    [Inject] MovieLookup Movies { get; set; } = default!;
    [Inject] MusicLookup Songs { get; set; } = default!;

    /// <summary>
    /// Number of photos and videos still to analyse, shown on the Analyse button. LoadAsync sets it
    /// to 0 when the current CLIP model is not installed, which also keeps that button disabled.
    /// </summary>
    int _pending;
    /// <summary>
    /// Jobs.IsBusy as seen at the previous job event. OnJobChanged uses it to spot the moment a job
    /// finishes.
    /// </summary>
    bool _wasBusy;
    /// <summary>
    /// Stays null until the first RefreshChatAsync completes; until then the chat card shows only
    /// "Checking Ollama…".
    /// </summary>
    AssistantStatus? _chat;
    /// <summary>
    /// Filled only while Ollama is running; otherwise it is reset to an empty array.
    /// </summary>
    IReadOnlyList<string> _installed = Array.Empty<string>();   /* what's on the PC, for the picker */
    /// <summary>
    /// Null means no chat model pull is running. During a pull it holds the last reported progress,
    /// which is multiplied by 100 to give the bar width.
    /// </summary>
    double? _pulling;
    /// <summary>
    /// Latest status text from the pull progress callback, shown beside the bar.
    /// </summary>
    string _pullStatus = "";
    /// <summary>
    /// Error message shown under the chat settings, or null. StartOllamaAsync and PullAsync clear
    /// it at their start.
    /// </summary>
    string? _chatError;

    /// <summary>
    /// Builds the whole page on every render from current service state, so each status and button
    /// reflects the last refresh. Sequence numbers are fixed per source position so the Blazor diff
    /// can match frames between renders. Helper calls consume several numbers, which is why the
    /// numbers jump after them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        /* Photo search & AI tags */
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card");
        builder.AddAttribute(2, "id", "search");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-head");
        builder.OpenElement(5, "h2");
        // AddIcon uses three sequence numbers (6, 7, 8), so the following content continues at 9.
        AddIcon(builder, 6, "sparkles", 17);
        builder.AddContent(9, " Photo search & AI tags");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n        ");
        builder.AddMarkupContent(11, "<span class=\"muted small\">OpenAI CLIP (MIT licence) · runs on this PC's CPU · photos never leave it</span>");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n    ");
        builder.AddMarkupContent(13, "<p class=\"muted small\">The AI looks at your photos and videos once (Analyse). That powers AI tags, <strong>Find with AI</strong>, the Assistant's photo search, Similar photos and the “Might belong here” suggestions on Organize.</p>\n    ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "model-choices");
        // Each CLIP model gets one card. Reusing the same sequence numbers on each pass of the
        // loop is allowed, because the diff compares frames in order.
        foreach (var spec in ClipModels.All)
        {
            var installed = Ai.IsInstalled(spec);
            var inUse = Ai.Current.Id == spec.Id;
            builder.OpenElement(16, "div");
            // A card is marked active only when its model is both the current one and installed. A
            // current model that has not been downloaded is shown as not in use.
            builder.AddAttribute(17, "class", "model-choice " + (inUse && installed ? "active" : ""));
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "model-name");
            builder.OpenElement(20, "strong");
            builder.AddContent(21, spec.Name);
            builder.CloseElement();
            // Three cases: an installed current model gets the "In use" badge, an uninstalled
            // model gets a Download button, and an installed model that is not current gets a "Use
            // this model" button.
            if (inUse && installed)
                builder.AddMarkupContent(22, "<span class=\"badge ok\">In use</span>");
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n                ");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "muted small");
            builder.AddContent(26, spec.Description);
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n                ");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "muted small");
            builder.AddContent(30, Format.Size(spec.ApproxBytes));
            builder.AddContent(31, " download, one time");
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n                ");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "toolbar");
            builder.AddAttribute(35, "style", "margin:8px 0 0");
            if (!installed)
            {
                builder.OpenElement(36, "button");
                // Only the Accurate model's Download button gets the primary style, to mark it as
                // the suggested choice.
                builder.AddAttribute(37, "class", "btn " + (spec == ClipModels.Accurate ? "primary" : ""));
                builder.AddAttribute(38, "disabled", Jobs.IsBusy);
                // The foreach variable is a new variable on each pass, so each button's lambda
                // captures its own spec and downloads that model.
                builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadClip(spec)));
                AddIcon(builder, 40, "down", 14);
                builder.AddContent(43, " Download");
                builder.CloseElement();
            }
            else if (!inUse)
            {
                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "class", "btn");
                builder.AddAttribute(46, "disabled", Jobs.IsBusy);
                builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UseClip(spec)));
                builder.AddContent(48, "Use this model");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(49, "\n    ");
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "toolbar");
        builder.AddAttribute(52, "style", "margin-top:12px");
        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "class", "btn primary");
        // Analyse is disabled when the current model is missing, when another job is running, or
        // when nothing is pending. For example, an installed model, an idle job service and
        // _pending = 0 still leave it disabled.
        builder.AddAttribute(55, "disabled", !Ai.IsInstalledCurrent || Jobs.IsBusy || _pending == 0);
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Analyze));
        AddIcon(builder, 57, "sparkles", 14);
        builder.AddContent(60, " Analyse ");
        // N0 formats with group separators in the current culture, so 1234 pending items show as
        // "1,234" in English cultures.
        builder.AddContent(61, _pending.ToString("N0"));
        builder.AddMarkupContent(62, " new photo(s) &amp; video(s)\n        ");
        builder.CloseElement();
        builder.AddMarkupContent(63, "\n        ");
        builder.OpenElement(64, "span");
        builder.AddAttribute(65, "class", "muted small");
        builder.AddContent(66, "Reads files; never changes them. ");
        // Whether videos are analysed depends on FFmpeg being available, and the note changes with
        // it.
        builder.AddContent(67, Ffmpeg.IsAvailable ? "Videos: 3 frames each via FFmpeg." : "Install FFmpeg to analyse videos too.");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n\n");

        /* Ask Prinotor (chat) */
        builder.OpenElement(69, "section");
        builder.AddAttribute(70, "class", "card");
        builder.AddAttribute(71, "id", "chat");
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "card-head");
        builder.OpenElement(74, "h2");
        AddIcon(builder, 75, "sparkles", 17);
        builder.AddContent(78, " Ask Prinotor (chat)");
        builder.CloseElement();
        builder.AddMarkupContent(79, "\n        ");
        builder.AddMarkupContent(80, "<span class=\"muted small\">On this PC through Ollama (free, private), or Claude / OpenAI once you add a key under Cloud AI below</span>");
        builder.CloseElement();
        // OnInitializedAsync lets a render happen at its first await, so this placeholder appears
        // until the first chat status arrives.
        if (_chat is null)
        {
            builder.AddMarkupContent(81, "<p class=\"muted small\">Checking Ollama…</p>");
        }
        else
        {
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "settings-rows");
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "settings-row");
            builder.AddMarkupContent(86, "<span>Ollama</span>");
            // Ollama state is checked in order: not installed, then installed but stopped (offer
            // Start), then running (badge).
            if (!_chat.OllamaInstalled)
            {
                builder.AddMarkupContent(87, "<span class=\"muted small\">Not installed yet. <a href=\"settings/ai#chat-setup\">Set it up below</a>, all from here.</span>");
            }
            else if (!_chat.OllamaRunning)
            {
                builder.AddMarkupContent(88, "<span class=\"muted small\">Installed, not running.</span>\n                    ");
                builder.OpenElement(89, "button");
                builder.AddAttribute(90, "class", "btn small");
                builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartOllamaAsync));
                builder.AddContent(92, "Start it");
                builder.CloseElement();
            }
            else
            {
                // AddBadge uses six sequence numbers (93 to 98), so the next content starts at 99.
                AddBadge(builder, 93, "check", " Running");
            }
            builder.CloseElement();
            builder.AddMarkupContent(99, "\n            ");
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "settings-row");
            builder.AddMarkupContent(102, "<label for=\"chat-model\">Chat model</label>\n                ");
            builder.OpenElement(103, "select");
            builder.AddAttribute(104, "id", "chat-model");
            // The select's value and each option's selected flag both follow Chat.Model, so the
            // current model stays selected after a re-render.
            builder.AddAttribute(105, "value", Chat.Model);
            builder.AddAttribute(106, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PickChatModelAsync));
            // ChatChoices combines installed Ollama models, the current model and cloud models
            // whose provider has a saved key into (value, label) pairs.
            foreach (var (value, label) in AssistantService.ChatChoices(_installed, Chat.Model, CloudChoices))
            {
                builder.OpenElement(107, "option");
                builder.AddAttribute(108, "value", value);
                builder.AddAttribute(109, "selected", value == Chat.Model);
                // Keying each option by its value lets the diff keep options matched when the list
                // grows or shrinks after a refresh.
                builder.SetKey(value);
                builder.AddContent(110, label);
                builder.CloseElement();
            }
            builder.CloseElement();
            // A cloud model is either ready or needs a key. A local model shows a pull option only
            // when Ollama is running and the model is not yet ready.
            if (_chat.Cloud)
            {
                if (_chat.ModelReady)
                    AddBadge(builder, 111, "cloud", " Ready (cloud)");
                else
                    builder.AddMarkupContent(117, "<a class=\"link-btn small\" href=\"settings/ai#cloud-ai\">Add its API key below</a>");
            }
            else if (_chat.OllamaRunning && !_chat.ModelReady)
            {
                // While a pull runs, the progress bar and status text replace the Download button.
                // The width uses the invariant culture so CSS always gets a dot as the decimal
                // mark: 0.125 becomes "width:12.5%" and 0.5 becomes "width:50%".
                if (_pulling is double pulling)
                {
                    builder.OpenElement(118, "div");
                    builder.AddAttribute(119, "class", "progress settings-progress");
                    builder.OpenElement(120, "div");
                    builder.AddAttribute(121, "style", "width:" + (pulling * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(122, "\n                        ");
                    builder.OpenElement(123, "span");
                    builder.AddAttribute(124, "class", "muted small");
                    builder.AddContent(125, _pullStatus);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(126, "button");
                    builder.AddAttribute(127, "class", "btn small primary");
                    builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PullAsync));
                    AddIcon(builder, 129, "down", 14);
                    builder.AddContent(132, " Download (");
                    builder.AddContent(133, AssistantService.SizeOf(Chat.Model));
                    builder.AddContent(134, ")");
                    builder.CloseElement();
                }
            }
            else if (_chat.ModelReady)
            {
                AddBadge(builder, 135, "check", " Ready");
            }
            builder.CloseElement();
            if (_chat.Cloud)
            {
                builder.OpenElement(141, "p");
                builder.AddAttribute(142, "class", "muted small");
                builder.AddContent(143, "Your questions and file details (names, tags, dates) go to ");
                builder.AddContent(144, CloudAiService.ProviderName(Chat.CloudChat.Provider));
                builder.AddContent(145, ", not the photos. Each question costs about a cent or two, added to the Cloud AI total.");
                builder.CloseElement();
                // The cloud opt-in checkbox for family profiles appears only if at least one
                // profile has the Family role.
                if (Profiles.Profiles.Any((PrinotorProfile p) => p.Role == ProfileRole.Family))
                {
                    builder.OpenElement(146, "label");
                    builder.AddAttribute(147, "class", "check");
                    builder.OpenElement(148, "input");
                    builder.AddAttribute(149, "type", "checkbox");
                    builder.AddAttribute(150, "checked", Chat.FamilyMayUseCloud);
                    // Only a boolean true from the change event turns the option on; any other
                    // value, including null, sets it to false.
                    builder.AddAttribute(151, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => Chat.FamilyMayUseCloud = e.Value is true));
                    builder.CloseElement();
                    builder.AddMarkupContent(152, "\n                        ");
                    builder.AddMarkupContent(153, "<span>Family profiles may use the cloud AI too (chat and pictures, with your key)</span>");
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(154, "p");
                builder.AddAttribute(155, "class", "muted small");
                builder.AddContent(156, "Bigger models are smarter but slower. ");
                // The hint about adding a cloud key appears only when no cloud provider has a key,
                // that is, when CloudChoices is empty.
                builder.AddContent(157, CloudChoices.Any() ? "" : "Add a Claude or OpenAI key under Cloud AI to pick a cloud model here too.");
                builder.CloseElement();
            }
            if (_chatError != null)
            {
                builder.OpenElement(158, "p");
                builder.AddAttribute(159, "class", "error");
                builder.AddContent(160, _chatError);
                builder.CloseElement();
            }
            // The guided setup steps appear only for a local model that is not ready. Their Done
            // callback reloads the chat status so the card updates once setup ends.
            if (!_chat.Cloud && !_chat.Ready)
            {
                builder.OpenElement(161, "div");
                builder.AddAttribute(162, "class", "ai-setup");
                builder.AddAttribute(163, "id", "chat-setup");
                builder.OpenComponent<AssistantSetupSteps>(164);
                builder.AddComponentParameter(165, "Status", _chat);
                builder.AddComponentParameter(166, "Done", EventCallback.Factory.Create(this, RefreshAfterSetupAsync));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(167, "\n\n");

        /* Pictures (make & change) */
        builder.OpenElement(168, "section");
        builder.AddAttribute(169, "class", "card");
        builder.AddAttribute(170, "id", "pictures");
        builder.OpenElement(171, "div");
        builder.AddAttribute(172, "class", "card-head");
        builder.OpenElement(173, "h2");
        AddIcon(builder, 174, "image", 17);
        builder.AddContent(177, " Pictures (make & change)");
        builder.CloseElement();
        builder.AddMarkupContent(178, "\n        ");
        builder.AddMarkupContent(179, "<span class=\"muted small\">Used by the photo editor and by Ask Prinotor when you ask for a picture · on this PC, or OpenAI with your key</span>");
        builder.CloseElement();
        // Picture status and OpenAI key presence are read once here and reused by every row below
        // in this render.
        var status = Pictures.Status;
        var openAiKey = Cloud.HasKeyFor(CloudProvider.OpenAI);
        builder.OpenElement(180, "div");
        builder.AddAttribute(181, "class", "settings-rows");
        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "settings-row");
        builder.AddMarkupContent(184, "<label for=\"picture-model\">Picture model</label>\n            ");
        builder.OpenElement(185, "select");
        builder.AddAttribute(186, "id", "picture-model");
        // Pictures.Preferred drives both the select value and the OpenAI-specific notes and badge
        // below.
        builder.AddAttribute(187, "value", Pictures.Preferred);
        builder.AddAttribute(188, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PickPictures));
        builder.OpenElement(189, "option");
        builder.AddAttribute(190, "value", ImageModel.Klein);
        builder.AddMarkupContent(191, "FLUX.2 klein · better");
        // Each option label gets a suffix when its model files are missing. The option can still
        // be picked, since PickPictures does not check readiness.
        builder.AddContent(192, status.Klein ? "" : " (not downloaded)");
        builder.CloseElement();
        builder.AddMarkupContent(193, "\n                ");
        builder.OpenElement(194, "option");
        builder.AddAttribute(195, "value", ImageModel.Sd15);
        builder.AddMarkupContent(196, "SD 1.5 · faster");
        builder.AddContent(197, status.Generator ? "" : " (not downloaded)");
        builder.CloseElement();
        builder.AddMarkupContent(198, "\n                ");
        builder.OpenElement(199, "option");
        builder.AddAttribute(200, "value", ImageModel.DreamShaper8);
        builder.AddMarkupContent(201, "DreamShaper 8 · new images, restyles");
        builder.AddContent(202, Pictures.DreamShaperReady ? "" : " (setup required)");
        builder.CloseElement();
        // The OpenAI option is listed when a key exists, or when OpenAI is already the preferred
        // model without a key. In the second case the select still has an option that matches its
        // value.
        if (openAiKey || Pictures.Preferred == ImageModel.OpenAI)
        {
            builder.OpenElement(203, "option");
            builder.AddAttribute(204, "value", ImageModel.OpenAI);
            builder.AddMarkupContent(205, "OpenAI GPT-Image 2.6 · cloud");
            builder.AddContent(206, openAiKey ? "" : " (add its key in Cloud AI)");
            builder.CloseElement();
        }
        builder.CloseElement();
        // With OpenAI preferred, the badge shows whether its key is present.
        if (Pictures.Preferred == ImageModel.OpenAI)
        {
            builder.OpenElement(207, "span");
            builder.AddAttribute(208, "class", "badge " + (openAiKey ? "ok" : ""));
            AddIcon(builder, 209, "cloud", 12);
            builder.AddContent(212, " ");
            builder.AddContent(213, openAiKey ? "Ready (cloud)" : "Needs its key");
            builder.CloseElement();
        }
        builder.CloseElement();
        // With OpenAI preferred, this explains cost and what is sent. Otherwise, when no OpenAI
        // key exists, it hints how to enable that option.
        if (Pictures.Preferred == ImageModel.OpenAI)
        {
            builder.OpenElement(214, "p");
            builder.AddAttribute(215, "class", "muted small");
            builder.AddMarkupContent(216, "New pictures (Ask Prinotor) and “Describe a change” in the editor go to OpenAI: GPT-Image 2.6 Flare makes new ones, Sunburst edits photos. Each costs ");
            builder.AddContent(217, "about 4 to 8 cents a picture");
            builder.AddContent(218, ", added to the Cloud AI total. When you edit a photo, that photo is sent. Background removal, blur and painting a spot stay on this PC.");
            builder.CloseElement();
        }
        else if (!openAiKey)
        {
            builder.AddMarkupContent(219, "<p class=\"muted small\">Add an OpenAI key under Cloud AI to pick OpenAI's image model here too (Claude can't draw).</p>");
        }
        builder.OpenElement(220, "div");
        builder.AddAttribute(221, "class", "settings-row");
        builder.AddMarkupContent(222, "<span>FLUX.2 klein</span>");
        // Each local model row shows a Downloaded badge or a download button sized from the
        // service's byte count. AddDownloadButton uses ten sequence numbers (229 to 238), so the
        // next number is 239.
        if (status.Klein)
            AddBadge(builder, 223, "check", " Downloaded");
        else
            AddDownloadButton(builder, 229, InstallKlein, Pictures.KleinDownloadBytes);
        builder.AddMarkupContent(239, "<span class=\"muted small\">Follows instructions (“add a party hat”). About 25 seconds a picture on a graphics card.</span>");
        builder.CloseElement();
        builder.AddMarkupContent(240, "\n        ");
        builder.OpenElement(241, "div");
        builder.AddAttribute(242, "class", "settings-row");
        builder.AddMarkupContent(243, "<span>SD 1.5</span>");
        if (status.Generator)
            AddBadge(builder, 244, "check", " Downloaded");
        else
            AddDownloadButton(builder, 250, InstallSd15, Pictures.GeneratorDownloadBytes);
        builder.AddMarkupContent(260, "<span class=\"muted small\">Faster; repaints the whole picture. Painting one spot (“Add with AI”) always uses it.</span>");
        builder.CloseElement();
        builder.AddMarkupContent(261, "\n        ");
        builder.OpenElement(262, "div");
        builder.AddAttribute(263, "class", "settings-row");
        builder.AddMarkupContent(264, "<span>DreamShaper 8</span>");
        // DreamShaper has no download button. When it is not set up, only the paths it needs are
        // shown.
        if (Pictures.DreamShaperReady)
            AddBadge(builder, 265, "check", " Set up");
        else
            builder.AddMarkupContent(271, "<span class=\"muted small\">Needs <span class=\"mono\">models\\dreamshaper8\\DreamShaper_8_pruned.safetensors</span> and the CUDA generator in <span class=\"mono\">tools\\sdcpp-cuda</span>.</span>");
        builder.CloseElement();
        builder.AddMarkupContent(272, "\n        ");
        builder.OpenElement(273, "div");
        builder.AddAttribute(274, "class", "settings-row");
        builder.AddMarkupContent(275, "<span>Background removal</span>");
        if (status.Background)
            AddBadge(builder, 276, "check", " Downloaded");
        else
            AddDownloadButton(builder, 282, InstallBackground, Pictures.BackgroundDownloadBytes);
        builder.AddMarkupContent(292, "<span class=\"muted small\">Remove, blur or replace a photo's background in the editor.</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(293, "\n\n");

        /* Face recognition */
        builder.OpenElement(294, "section");
        builder.AddAttribute(295, "class", "card");
        builder.AddAttribute(296, "id", "faces");
        builder.OpenElement(297, "div");
        builder.AddAttribute(298, "class", "card-head");
        builder.OpenElement(299, "h2");
        AddIcon(builder, 300, "user", 17);
        builder.AddContent(303, " Face recognition");
        builder.CloseElement();
        builder.AddMarkupContent(304, "\n        ");
        builder.AddMarkupContent(305, "<span class=\"muted small\">Finds and matches faces for the People page · runs on this PC</span>");
        builder.CloseElement();
        builder.AddMarkupContent(306, "\n    ");
        builder.OpenElement(307, "div");
        builder.AddAttribute(308, "class", "settings-rows");
        builder.OpenElement(309, "div");
        builder.AddAttribute(310, "class", "settings-row");
        builder.AddMarkupContent(311, "<span>Face models</span>");
        // Face models have three states: installed and usable, downloaded but the AI runtime
        // failed to start (its problem text is shown), or not downloaded.
        if (Faces.IsInstalled)
        {
            AddBadge(builder, 312, "check", " Ready");
        }
        else if (Faces.IsDownloaded)
        {
            builder.OpenElement(318, "span");
            builder.AddAttribute(319, "class", "muted small");
            builder.AddContent(320, "Downloaded, but the AI engine couldn't start: ");
            builder.AddContent(321, AiRuntime.Problem);
            builder.CloseElement();
        }
        else
        {
            AddDownloadButton(builder, 322, DownloadFaces, Faces.DownloadSize);
        }
        builder.AddMarkupContent(332, "<a class=\"link-btn small\" href=\"people\">Open People</a>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(333, "\n\n");
        // The cloud key card is rendered with no parameters and handles itself. Key changes reach
        // this view through Cloud.Changed.
        builder.OpenComponent<CloudAiCard>(334);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the Icon component using seq, seq + 1 and seq + 2. Callers must leave those three
    /// numbers free.
    /// </summary>
    static void AddIcon(RenderTreeBuilder builder, int seq, string name, int size)
    {
        builder.OpenComponent<Icon>(seq);
        builder.AddComponentParameter(seq + 1, "Name", name);
        builder.AddComponentParameter(seq + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders a green badge span with a 12-pixel icon and text, using seq through seq + 5. Callers
    /// must leave those six numbers free.
    /// </summary>
    static void AddBadge(RenderTreeBuilder builder, int seq, string icon, string text)
    {
        builder.OpenElement(seq, "span");
        builder.AddAttribute(seq + 1, "class", "badge ok");
        AddIcon(builder, seq + 2, icon, 12);
        builder.AddContent(seq + 5, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a small download button labelled with a formatted size, using seq through seq + 9.
    /// It is an instance method because it reads Jobs.IsBusy and needs this as the event callback
    /// receiver. The button is disabled while any job runs.
    /// </summary>
    void AddDownloadButton(RenderTreeBuilder builder, int seq, Action onClick, long bytes)
    {
        builder.OpenElement(seq, "button");
        builder.AddAttribute(seq + 1, "class", "btn small");
        builder.AddAttribute(seq + 2, "disabled", Jobs.IsBusy);
        builder.AddAttribute(seq + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        AddIcon(builder, seq + 4, "down", 14);
        builder.AddContent(seq + 7, " Download (");
        builder.AddContent(seq + 8, Format.Size(bytes));
        builder.AddContent(seq + 9, ")");
        builder.CloseElement();
    }

    /// <summary>
    /// Handlers are attached before the first load, so events raised during loading are not missed.
    /// The pending count is loaded first, then the chat status.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Jobs.Changed += OnJobChanged;
        Cloud.Changed += OnCloudChanged;
        Helper.Changed += OnHelperChanged;
        await LoadAsync();
        await RefreshChatAsync();
    }

    /// <summary>
    /// ViewerScope.Run wraps the count query. When the current CLIP model is not installed, no
    /// count is taken and 0 is used.
    /// </summary>
    async Task LoadAsync()
    {
        _pending = await ViewerScope.Run(() => Ai.IsInstalledCurrent ? Ai.PendingAnalysisCount() : 0);
    }

    /// <summary>
    /// Job events may come from outside the renderer's context, so InvokeAsync marshals the handler
    /// onto it. The pending count is reloaded only on the change from busy to idle, so progress
    /// reports during a run just re-render.
    /// </summary>
    void OnJobChanged() => InvokeAsync(async () =>
    {
        if (_wasBusy && !Jobs.IsBusy) await LoadAsync();   /* refresh the count once a run ends */
        _wasBusy = Jobs.IsBusy;
        StateHasChanged();
    });

    /// <summary>
    /// Downloads the chosen CLIP model as a job, then makes it current. Progress is done divided by
    /// total: 50 MB of 200 MB reports 0.25. TryStart receives the cancellation token and passes it
    /// to the download.
    /// </summary>
    void DownloadClip(ClipModelSpec spec) => Jobs.TryStart("Downloading AI model", async ct =>
    {
        await Ai.DownloadAsync(spec, (done, total) => Jobs.Report(
            $"Downloading {spec.Name} model: {Format.Size(done)} of {Format.Size(total)}",
            (double)done / total), ct);
        // Switches to the new model only after the download finishes. If the download throws, this
        // and the success report are skipped.
        Ai.Use(spec);
        Jobs.Report($"{spec.Name} model installed. Press Analyse to look at your photos with it.", null, true);
    });

    /// <summary>
    /// Changes the current model, then recounts pending items, because LoadAsync's count depends on
    /// whether the current model is installed.
    /// </summary>
    async Task UseClip(ClipModelSpec spec)
    {
        Ai.Use(spec);
        await LoadAsync();
    }

    void Analyze() => Jobs.TryStart("Analysing photos", async ct =>
    {
        // A total of zero reports no fraction instead of dividing by it. For i = 30 and n = 120
        // the job shows "Analysing 30 of 120: name" at 0.25.
        await Ai.AnalyzeAsync((i, n, name) => Jobs.Report($"Analysing {i:N0} of {n:N0}: {name}", n == 0 ? null : (double)i / n), ct);
        Jobs.Report("Analysis finished. AI tags and suggestions are up to date.", null, true);
    });

    /// <summary>
    /// Invoked through the setup steps' Done callback. It reloads chat status and installed models,
    /// then asks for a re-render.
    /// </summary>
    async Task RefreshAfterSetupAsync()
    {
        await RefreshChatAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Installed models are queried only while Ollama runs. HTTP failures and
    /// cancellations/timeouts turn into a status that carries the exception message; any other
    /// exception propagates to the caller.
    /// </summary>
    async Task RefreshChatAsync()
    {
        try
        {
            _chat = await Chat.StatusAsync();
            _installed = _chat.OllamaRunning ? await Chat.InstalledModelsAsync() : Array.Empty<string>();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Builds a fallback status with its three flags false, the current model and the error
            // message, so the card renders instead of failing.
            _chat = new AssistantStatus(false, false, false, Chat.Model, ex.Message);
        }
    }

    /// <summary>The cloud models whose provider has a key saved, for the Ask Prinotor picker.</summary>
    IEnumerable<CloudModel> CloudChoices => CloudAiService.Models.Where(m => Cloud.HasKeyFor(m.Provider));

    /// <summary>
    /// An empty or null selection is ignored. Otherwise the assistant switches model and the status
    /// is reloaded to show whether that model is ready.
    /// </summary>
    async Task PickChatModelAsync(ChangeEventArgs e)
    {
        if (e.Value?.ToString() is { Length: > 0 } id)
        {
            Chat.UseModel(id);
            await RefreshChatAsync();
        }
    }

    /// <summary>
    /// When StartOllama reports it could not start, the error is shown and no polling happens.
    /// </summary>
    async Task StartOllamaAsync()
    {
        _chatError = null;
        if (!Chat.StartOllama()) { _chatError = "Couldn't find Ollama to start it."; return; }
        // Polls up to ten times at one-second intervals, so the wait is about ten seconds at most.
        // It re-renders after each check and stops as soon as Ollama reports running.
        for (var i = 0; i < 10; i++)               /* give it a few seconds to come up */
        {
            await Task.Delay(1000);
            await RefreshChatAsync();
            StateHasChanged();
            if (_chat?.OllamaRunning == true) break;
        }
    }

    async Task PullAsync()
    {
        // Setting the fraction to 0 before the first await makes the next render show the progress
        // bar instead of the button.
        _pulling = 0;
        _chatError = null;
        try
        {
            // The progress callback may run outside the renderer's context, so it updates fields
            // and re-renders through InvokeAsync.
            await Chat.PullModelAsync((p, s) => InvokeAsync(() => { _pulling = p; _pullStatus = s; StateHasChanged(); }));
            // Runs only after a successful pull, so the card then shows the model as ready.
            await RefreshChatAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            _chatError = "Download failed: " + ex.Message;
        }
        finally { _pulling = null; }
    }

    void PickPictures(ChangeEventArgs e)
    {
        // The option values are ImageModel members, so the selected text is parsed back into the
        // enum. Text that does not parse leaves the preference unchanged.
        if (Enum.TryParse<ImageModel>(e.Value?.ToString(), out var m)) Pictures.Preferred = m;
    }

    /// <summary>
    /// Same job pattern as the CLIP download: report the byte fraction during the install, then a
    /// final message with no fraction once it completes.
    /// </summary>
    void InstallKlein() => Jobs.TryStart("Downloading FLUX.2 klein", async ct =>
    {
        await Pictures.InstallKleinAsync((d, t) => Jobs.Report(
            $"Downloading FLUX.2 klein · {Format.Size(d)} of {Format.Size(t)}", (double)d / t), ct);
        Jobs.Report("FLUX.2 klein ready.", null, true);
    });

    /// <summary>
    /// Installs the SD 1.5 generator files as a job, with progress reported as bytes done over
    /// total.
    /// </summary>
    void InstallSd15() => Jobs.TryStart("Downloading the image generator", async ct =>
    {
        await Pictures.InstallGeneratorAsync((d, t) => Jobs.Report(
            $"Downloading the image generator · {Format.Size(d)} of {Format.Size(t)}", (double)d / t), ct);
        Jobs.Report("Image generator ready.", null, true);
    });

    /// <summary>
    /// Installs the background removal model as a job, with the same progress and completion
    /// reports.
    /// </summary>
    void InstallBackground() => Jobs.TryStart("Downloading background AI", async ct =>
    {
        await Pictures.InstallBackgroundAsync((d, t) => Jobs.Report(
            $"Downloading background AI · {Format.Size(d)} of {Format.Size(t)}", (double)d / t), ct);
        Jobs.Report("Background AI ready.", null, true);
    });

    /// <summary>
    /// Downloads the face models through IPeople as a job. Whether they then load depends on the AI
    /// runtime, which the face card reports.
    /// </summary>
    void DownloadFaces() => Jobs.TryStart("Downloading face models", async ct =>
    {
        await Faces.DownloadAsync((d, t) => Jobs.Report(
            $"Downloading face models: {Format.Size(d)} of {Format.Size(t)}", (double)d / t), ct);
        Jobs.Report("Face models installed.", null, true);
    });

    /// <summary>
    /// Saved cloud keys change which chat models can be picked and whether a cloud model is ready,
    /// so the chat status is reloaded before re-rendering.
    /// </summary>
    void OnCloudChanged() => InvokeAsync(async () => { await RefreshChatAsync(); StateHasChanged(); });

    /// <summary>
    /// Time of the last re-render triggered by BackgroundHelper, used to throttle its events.
    /// </summary>
    DateTime _helperShown;
    void OnHelperChanged()
    {
        // While the helper is busy, events arriving within 500 ms of the last render are dropped.
        // For busy events at 0, 200 and 600 ms, renders happen at 0 and 600. An event with Busy
        // false always renders, so the final state is shown.
        if (DateTime.UtcNow - _helperShown < TimeSpan.FromMilliseconds(500) && Helper.Busy) return;
        _helperShown = DateTime.UtcNow;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Detaches the same three handlers attached in OnInitializedAsync, so the services stop
    /// calling into this component once it is removed.
    /// </summary>
    public void Dispose()
    {
        Jobs.Changed -= OnJobChanged;
        Cloud.Changed -= OnCloudChanged;
        Helper.Changed -= OnHelperChanged;
    }
}
