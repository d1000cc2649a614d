using Prinotor.Core.Catalog;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// The marked scenes of the playing video, under the picture while the player is expanded: each one a button
/// that goes there, and one that skips past the scene playing now.
/// </summary>
public sealed class VideoScenes : ComponentBase, IDisposable
{
    [Inject] private PlayerState Player { get; set; } = default!;
    [Inject] private SceneService Scenes { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>The player's video element.</summary>
    [Parameter] public ElementReference Video { get; set; }
    /// <summary>Whether the player fills the page; the scenes show only then.</summary>
    [Parameter] public bool Expanded { get; set; }

    private long _for;
    private IReadOnlyList<VideoScene> _scenes = [];

    protected override void OnInitialized()
    {
        Player.Changed += OnPlayerChanged;
        Scenes.Changed += OnScenesChanged;
    }

    protected override void OnParametersSet() => Load(false);

    /// <summary>Reads the current video's scenes when the video changed, or when asked to.</summary>
    private void Load(bool again)
    {
        var id = Player.IsVideo ? Player.Current!.Id : 0;
        if (id == _for && !again) return;
        _for = id;
        _scenes = id == 0 ? [] : Scenes.Get(id);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Expanded || _scenes.Count == 0) return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "video-scenes");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "btn small");
        builder.AddAttribute(4, "title", "Jump past the marked scene playing now");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SkipAsync));
        builder.AddContent(6, "Skip scene");
        builder.CloseElement();
        foreach (var scene in _scenes)
        {
            builder.OpenElement(7, "button");
            builder.SetKey(scene.Id);
            builder.AddAttribute(8, "class", "pick-chip small");
            builder.AddAttribute(9, "title", scene.Note.Length > 0 ? scene.Note : SceneTimeline.Label(scene.Kind));
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoAsync(scene.Start)));
            builder.AddContent(11, SceneTimeline.Format(scene.Start) + " " + SceneTimeline.Label(scene.Kind));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>Goes to a point: a converted stream starts again there, the browser's own player seeks.</summary>
    private async Task GoAsync(double seconds)
    {
        if (Player.IsTranscoding) { Player.SeekTranscoded(seconds); return; }
        try { await JS.InvokeVoidAsync("prinotor.sceneSeek", Video, seconds); }
        catch (JSException) { }
    }

    private async Task SkipAsync()
    {
        try
        {
            var now = Player.IsTranscoding
                ? Player.TranscodeStart + await JS.InvokeAsync<double>("prinotor.time", Video)
                : await JS.InvokeAsync<double>("prinotor.time", Video);
            if (SceneTimeline.SkipTarget(_scenes, now) is { } to) await GoAsync(to);
        }
        catch (JSException) { }
    }

    private void OnPlayerChanged() => InvokeAsync(() => { Load(false); StateHasChanged(); });

    private void OnScenesChanged(long mediaId) => InvokeAsync(() =>
    {
        if (mediaId != _for) return;
        Load(true);
        StateHasChanged();
    });

    public void Dispose()
    {
        Player.Changed -= OnPlayerChanged;
        Scenes.Changed -= OnScenesChanged;
    }
}
