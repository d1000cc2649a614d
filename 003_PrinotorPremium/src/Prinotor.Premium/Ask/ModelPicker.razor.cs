/*
 * Renders a compact bar with a chat model dropdown and a picture model dropdown, each shown only
 * when its parameter allows. Chat options combine the model list fetched once at initialisation,
 * the current model and the cloud models whose provider has a key. Picture options are a fixed
 * list marked with readiness hints. Only the owner can change either choice: each handler checks
 * ownership again, writes the choice to its service, then raises Changed for the host. The
 * component listens to the cloud service's change event from initialisation until disposal, so
 * added or removed keys redraw the lists.
 */
using Prinotor.Web.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Prinotor.Web.Services;

namespace Prinotor.Premium.Ask;

/// <summary>
/// The compact model picker for chat and pictures.
/// Picks between the built-in models and the cloud ones you have added a key for. The changes take
/// effect at once; Changed tells the host to reload.
/// </summary>
public class ModelPicker : ComponentBase, IDisposable
{
    [Inject] private ProfileSession Who { get; set; } = null!;
    [Inject] private CloudAiService Cloud { get; set; } = null!;
    [Inject] private PhotoAi Pictures { get; set; } = null!;
    [Inject] private AssistantService Chat { get; set; } = null!;

    /// <summary>False when the page shows its own chat picker, so it is not rendered twice.</summary>
    [Parameter] public bool ShowChat { get; set; } = true;
    /// <summary>False on a page that is not picture work.</summary>
    [Parameter] public bool ShowPictures { get; set; } = true;

    /// <summary>Fired after the model changes, so the page can take the new one straight away.</summary>
    [Parameter] public EventCallback Changed { get; set; }

    /// <summary>
    /// Re-evaluated on every render, so a newly added key shows its provider's models on the next
    /// render, which Cloud.Changed triggers.
    /// </summary>
    private IEnumerable<CloudModel> CloudChoices =>
        CloudAiService.Models.Where(m => Cloud.HasKeyFor(m.Provider));

    /// <summary>
    /// Stays empty while the fetch in OnInitializedAsync is pending and when ShowChat is false, so
    /// the first render can build the chat list without installed models.
    /// </summary>
    private IReadOnlyList<string> _installed = Array.Empty<string>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed constants that the render diff matches by position, so
        // keep each one unique and unchanged when editing this markup.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ask-models");

        if (ShowChat)
        {
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "title", "The AI Prinotor thinks with. Bigger is smarter but slower; cloud models need their key.");
            builder.OpenComponent<Icon>(4);
            builder.AddComponentParameter(5, "Name", "sparkles");
            builder.AddComponentParameter(6, "Size", 12);
            builder.CloseComponent();
            builder.AddMarkupContent(7, " Chat\n            ");
            builder.OpenElement(8, "select");
            builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PickChatAsync));
            builder.AddAttribute(10, "disabled", !Who.IsOwner);
            // The current model is passed in alongside the installed and cloud lists, so its entry
            // can be considered even when neither list contains it.
            foreach (var (value, label) in AssistantService.ChatChoices(_installed, Chat.Model, CloudChoices))
            {
                builder.OpenElement(11, "option");
                builder.AddAttribute(12, "value", value);
                builder.AddAttribute(13, "selected", value == Chat.Model);
                // Every option in this loop shares sequence 11, so keying by model value lets the
                // diff match options across renders. Duplicate values among the choices would make
                // the key throw.
                builder.SetKey(value);
                builder.AddContent(14, label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        if (ShowPictures)
        {
            var status = Pictures.Status;
            // Read once here so every picture option in this render uses the same key check.
            var hasOpenAiKey = Cloud.HasKeyFor(CloudProvider.OpenAI);

            builder.OpenElement(15, "label");
            builder.AddAttribute(16, "title", "The AI that makes and changes pictures");
            builder.OpenComponent<Icon>(17);
            builder.AddComponentParameter(18, "Name", "image");
            builder.AddComponentParameter(19, "Size", 12);
            builder.CloseComponent();
            builder.AddMarkupContent(20, " Pictures\n            ");
            builder.OpenElement(21, "select");
            builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PickPictures));
            builder.AddAttribute(23, "disabled", !Who.IsOwner);

            builder.OpenElement(24, "option");
            builder.AddAttribute(25, "value", ImageModel.Klein);
            builder.AddAttribute(26, "selected", Pictures.Preferred == ImageModel.Klein);
            builder.AddMarkupContent(27, "FLUX.2 klein · better");
            builder.AddContent(28, status.Klein ? "" : " (not downloaded)");
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n                ");

            builder.OpenElement(30, "option");
            builder.AddAttribute(31, "value", ImageModel.Sd15);
            builder.AddAttribute(32, "selected", Pictures.Preferred == ImageModel.Sd15);
            builder.AddMarkupContent(33, "SD 1.5 · faster");
            builder.AddContent(34, status.Generator ? "" : " (not downloaded)");
            builder.CloseElement();
            builder.AddMarkupContent(35, "\n                ");

            builder.OpenElement(36, "option");
            builder.AddAttribute(37, "value", ImageModel.DreamShaper8);
            builder.AddAttribute(38, "selected", Pictures.Preferred == ImageModel.DreamShaper8);
            builder.AddMarkupContent(39, "DreamShaper 8 · restyles");
            builder.AddContent(40, Pictures.DreamShaperReady ? "" : " (setup required)");
            builder.CloseElement();

            // Kept while OpenAI is still preferred after its key is gone, so the select keeps
            // showing the real choice instead of another option, now labelled to ask for the key.
            if (hasOpenAiKey || Pictures.Preferred == ImageModel.OpenAI)
            {
                builder.OpenElement(41, "option");
                builder.AddAttribute(42, "value", ImageModel.OpenAI);
                builder.AddAttribute(43, "selected", Pictures.Preferred == ImageModel.OpenAI);
                builder.AddMarkupContent(44, "OpenAI GPT-Image 2.6 · cloud");
                builder.AddContent(45, hasOpenAiKey ? "" : " (add its key)");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        if (Who.IsOwner)
        {
            builder.AddMarkupContent(46, "<a class=\"link-btn small\" href=\"settings/ai\" title=\"Downloads, API keys for Claude and OpenAI, and every AI model\">Advanced settings</a>");
        }
        else
        {
            builder.AddMarkupContent(47, "<span class=\"muted small\">The owner picks the models.</span>");
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Paired with the unsubscribe in Dispose.
        Cloud.Changed += OnCloudChanged;
        if (ShowChat)
        {
            // Fetched only on initialisation, so setting ShowChat to true later leaves the
            // installed list empty.
            _installed = await Chat.InstalledModelsAsync();
        }
    }

    /// <summary>
    /// The event may be raised outside the renderer's context, so InvokeAsync moves the redraw onto
    /// it. The returned task is not awaited.
    /// </summary>
    private void OnCloudChanged() => InvokeAsync(StateHasChanged);

    private async Task PickChatAsync(ChangeEventArgs e)
    {
        // The disabled attribute only affects the rendered select, so the handler checks ownership
        // again before changing anything.
        if (!Who.IsOwner)
        {
            return;
        }
        var value = e.Value?.ToString();
        // A null or empty selection is ignored, and Changed is not raised.
        if (string.IsNullOrEmpty(value))
        {
            return;
        }
        Chat.UseModel(value);
        // Raised after UseModel, so the host reloads with the new model already in place.
        await Changed.InvokeAsync();
    }

    private async Task PickPictures(ChangeEventArgs e)
    {
        if (!Who.IsOwner)
        {
            return;
        }
        // Option values are the enum names rendered above. For example "Sd15" parses to
        // ImageModel.Sd15, and a null or unknown value leaves the preference unchanged.
        if (!Enum.TryParse(e.Value?.ToString(), out ImageModel model))
        {
            return;
        }
        Pictures.Preferred = model;
        await Changed.InvokeAsync();
    }

    /// <summary>
    /// Removes the handler so the cloud service no longer calls into this component after it is
    /// removed.
    /// </summary>
    public void Dispose() => Cloud.Changed -= OnCloudChanged;
}
