/*
 * Draws the Cloud AI settings card by hand as a Blazor render tree over CloudAiService and
 * JobService. Each provider row shows either a Saved badge with Remove or a password box with
 * Save, the checkbox writes FamilyMayUse straight through, and the describe row offers a model
 * list and button only once an OpenAI key is saved. The number of pending files is kept in
 * _pending, counted on init and counted again whenever either service raises Changed, which also
 * triggers a re-render. Describe hands the work to JobService, and Dispose removes both event
 * handlers.
 */
using System.Globalization;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Premium.Ask;

/// <summary>
/// The Cloud AI card of Settings › AI models: the user's own key per provider, whether Family profiles may
/// use it, what it has cost, and describing the photos and videos with a cloud model so they can be found
/// by what it said.
/// </summary>
public sealed class CloudAiCard : ComponentBase, IDisposable
{
    [Inject] CloudAiService Cloud { get; set; } = default!;
    [Inject] JobService Jobs { get; set; } = default!;

    /// <summary>
    /// Holds what was typed for each provider until Save is clicked, so an unsaved key stays in
    /// this component and never reaches the catalog.
    /// </summary>
    readonly Dictionary<CloudProvider, string> _typed = [];
    string _model = CloudAiService.Models[0].Id;
    /// <summary>
    /// A cached count, so rendering does not ask the catalog for pending files on every render.
    /// </summary>
    int _pending;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card");
        builder.AddAttribute(2, "id", "cloud");
        builder.AddMarkupContent(3, "<div class=\"card-head\"><h2>Cloud AI</h2><span class=\"muted small\">OpenAI or Claude with your own key · only what you send leaves this PC</span></div>");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-rows");
        foreach (var provider in Enum.GetValues<CloudProvider>())
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "settings-row");
            // The sequence numbers 6 to 24 repeat on every pass of the loop, so the provider key
            // is what lets the diff match each row to its own provider.
            builder.SetKey(provider);
            builder.OpenElement(8, "span");
            builder.AddContent(9, CloudAiService.ProviderName(provider) + " key");
            builder.CloseElement();
            if (Cloud.HasKeyFor(provider))
            {
                builder.AddMarkupContent(10, "<span class=\"badge ok\">Saved</span>");
                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "class", "link-btn small");
                // Passing null makes SetKey store no key; SetKey then raises Changed, and
                // OnChanged re-renders the row with an empty box.
                builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cloud.SetKey(provider, null)));
                builder.AddContent(14, "Remove");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(15, "input");
                builder.AddAttribute(16, "type", "password");
                builder.AddAttribute(17, "placeholder", "API key");
                builder.AddAttribute(18, "value", _typed.GetValueOrDefault(provider, ""));
                builder.AddAttribute(19, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _typed[provider] = e.Value?.ToString() ?? ""));
                builder.CloseElement();
                builder.OpenElement(20, "button");
                builder.AddAttribute(21, "class", "btn small");
                builder.AddAttribute(22, "disabled", string.IsNullOrWhiteSpace(_typed.GetValueOrDefault(provider)));
                // The typed text is dropped once saved, so if the key is removed later the box
                // comes back empty.
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Cloud.SetKey(provider, _typed.GetValueOrDefault(provider)); _typed.Remove(provider); }));
                builder.AddContent(24, "Save");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(25, "label");
        builder.AddAttribute(26, "class", "settings-row");
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "type", "checkbox");
        builder.AddAttribute(29, "checked", Cloud.FamilyMayUse);
        // The checkbox's change event carries a boolean, so anything but true turns the setting
        // off.
        builder.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Cloud.FamilyMayUse = e.Value is true));
        builder.CloseElement();
        builder.AddContent(31, " Family profiles may use it too (you pay for it)");
        builder.CloseElement();

        // Only OpenAI models are listed because DescribeAsync throws for any other provider; with
        // no OpenAI key the list is empty and the hint is shown instead.
        var models = CloudAiService.Models.Where(m => m.Provider == CloudProvider.OpenAI && Cloud.HasKeyFor(m.Provider)).ToList();
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "settings-row");
        builder.AddMarkupContent(34, "<span>Describe photos</span>");
        if (models.Count == 0)
            builder.AddMarkupContent(35, "<span class=\"muted small\">Add an OpenAI key to have your photos and videos described, so a search finds them by what is in them.</span>");
        else
        {
            builder.OpenElement(36, "select");
            builder.AddAttribute(37, "value", _model);
            builder.AddAttribute(38, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _model = e.Value?.ToString() ?? _model));
            foreach (var m in models)
            {
                builder.OpenElement(39, "option");
                builder.AddAttribute(40, "value", m.Id);
                builder.AddContent(41, m.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "class", "btn primary small");
            // Off while any job is running or there is nothing left to describe.
            builder.AddAttribute(44, "disabled", Jobs.IsBusy || _pending == 0);
            // If the selected id is not among this render's models, the first listed model is
            // used.
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Describe(models.FirstOrDefault(m => m.Id == _model) ?? models[0])));
            builder.AddContent(46, $"Describe {_pending:N0} photo(s) & video(s)");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(47, "p");
        builder.AddAttribute(48, "class", "muted small");
        // The total is shown in US dollars whatever the user's culture, since model prices are
        // dollars per million tokens.
        builder.AddContent(49, $"{Cloud.DescribedCount:N0} described · {Cloud.Spent.ToString("C2", CultureInfo.GetCultureInfo("en-US"))} spent so far");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Cloud.Changed += OnChanged;
        Jobs.Changed += OnChanged;
        _pending = Cloud.Pending().Count;
    }

    void Describe(CloudModel model) => Jobs.TryStart("Describing photos", async ct =>
    {
        // The fraction is null when there are no files, else for example 3 of 12 gives 0.25.
        await Cloud.DescribeAsync(model, (i, n, name) => Jobs.Report($"Describing {i:N0} of {n:N0}: {name}", n == 0 ? null : (double)i / n), ct);
        Jobs.Report("Photos described. Search finds them by what the cloud AI said.", null, true);
    });

    /// <summary>
    /// The events can fire from the job's background work, so InvokeAsync moves the recount and
    /// re-render onto the renderer's context.
    /// </summary>
    void OnChanged() => InvokeAsync(() => { _pending = Cloud.Pending().Count; StateHasChanged(); });

    public void Dispose()
    {
        // Without this the services would keep calling OnChanged on a disposed component.
        Cloud.Changed -= OnChanged;
        Jobs.Changed -= OnChanged;
    }
}
