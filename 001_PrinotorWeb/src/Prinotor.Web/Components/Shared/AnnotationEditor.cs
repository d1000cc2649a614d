using Prinotor.Core.Licensing;
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// The editing half of a file's details: its tags, and - with a licence - its notes
/// and the fields the person makes up. Lives on its own because it works on draft
/// copies and only applies them when you save, so the panel can throw it away on a
/// cancel.
/// </summary>
public class AnnotationEditor : ComponentBase
{
    /// <summary>
    /// Required. OnParametersSet reads its Id on every parameter pass.
    /// </summary>
    [Parameter, EditorRequired] public MediaFile File { get; set; } = default!;
    [Parameter] public EventCallback OnSaved { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    [Inject] private TagService Tags { get; set; } = default!;

    private TagDraft _tags = new();
    /// <summary>
    /// Id of the file the current draft was built for. Null means the next parameter pass reloads
    /// it, even for the same file.
    /// </summary>
    private long? _loadedFor;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "details-body");
        // The keydown sits on the wrapping div, so Ctrl+Enter typed in any field inside reaches
        // OnKey as the event bubbles up.
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));

        builder.AddMarkupContent(3, "<div class=\"details-label\">Tags</div>\n");
        builder.OpenComponent<TagEdit>(4);
        builder.AddComponentParameter(5, "Draft", _tags);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n\n");

        builder.OpenElement(7, "p");
        builder.OpenComponent<PremiumGate>(8);
        builder.AddComponentParameter(9, "Feature", Feature.NotesAndFields);
        builder.AddComponentParameter(10, "Inline", true);
        builder.AddComponentParameter(11, "Label", "Notes and your own fields");
        builder.CloseComponent();
        builder.CloseElement();

        // The error paragraph is rendered only while the draft carries an error, such as the
        // message from a failed save.
        if (_tags.Error is { } error)
        {
            builder.OpenElement(12, "p");
            builder.AddAttribute(13, "class", "error");
            builder.AddContent(14, error);
            builder.CloseElement();
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "editor-foot");
        builder.AddMarkupContent(17, "<span class=\"muted small\">Ctrl+Enter saves</span>\n<span class=\"spacer\"></span>\n");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "btn ghost");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddContent(21, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n");
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "btn primary");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.OpenComponent<Icon>(26);
        builder.AddComponentParameter(27, "Name", "check");
        builder.AddComponentParameter(28, "Size", 15);
        builder.CloseComponent();
        builder.AddContent(29, " Save");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    // Loaded off OnParametersSet rather than OnInitialized, so switching the panel
    // to another file (without this being re-created) still picks up the right data.
    protected override void OnParametersSet()
    {
        // A parent re-render with the same file must not rebuild the draft, or the person's
        // unsaved edits would be lost.
        if (_loadedFor == File.Id) return;
        _loadedFor = File.Id;
        // A new draft comes from the service, and edits made for the previous file are dropped.
        _tags = TagDraft.For(Tags, File.Id);
    }

    private async Task Save()
    {
        // When Commit returns false nothing is saved and the editor stays open.
        if (!_tags.Commit()) return;
        // A rejected value's message goes onto the draft and is shown in the error paragraph. The
        // editor stays open and OnSaved is not raised.
        try { _tags.Save(Tags, File.Id); }
        catch (ArgumentException ex) { _tags.Error = ex.Message; return; }

        // Cleared so the next parameter pass reloads the saved tags from the service, even when
        // the file is unchanged.
        _loadedFor = null;
        await OnSaved.InvokeAsync();
    }

    private async Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && e.CtrlKey) await Save();
    }
}
