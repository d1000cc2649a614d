/*
 * Renders the assistant chat by hand with a RenderTreeBuilder, choosing between a cloud-setup
 * notice, a local-setup guide, a waking placeholder and the conversation itself, based on the last
 * status read from AssistantService. The conversation lives in the injected PrinotorSession. The
 * component only draws its Turns and sends questions through it, and it re-renders whenever the
 * session raises Changed. Two flags, _scroll and _focus, are set by events and refreshes and
 * consumed once in OnAfterRenderAsync, which scrolls the chat to the bottom and focuses the input
 * through JS interop. Clicking a file in an answer hands it to the viewer, the player or the info
 * panel depending on its kind.
 */
using System.Net;
using Prinotor.Core.Model;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Premium.Ask;

/// Prinotor's chat. Prinotor reads your libraries and, when you ask well, does things - makes an album,
/// tags the photos, etc. - as a checklist under his answer. One conversation: the dock chat right
/// side shows it, and the Prinotor page shows the same thing fullscreen (Full). Actions happen
/// server-side, so the conversation survives navigating between pages.
public class PrinotorChat : ComponentBase, IDisposable
{
    /// <summary>
    /// Shared services. Session holds the turns and busy state, Context describes the page the user
    /// is on, and Viewer, Player and Info are the targets that picked files are opened in.
    /// </summary>
    [Inject] private ProfileSession Who { get; set; } = default!;
    [Inject] private JobService Jobs { get; set; } = default!;
    [Inject] private PhotoAi Pictures { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private RootRegistry Roots { get; set; } = default!;
    [Inject] private InfoPanelState Info { get; set; } = default!;
    [Inject] private ViewerState Viewer { get; set; } = default!;
    [Inject] private PlayerState Player { get; set; } = default!;
    [Inject] private AskContext Context { get; set; } = default!;
    [Inject] private PrinotorSession Session { get; set; } = default!;
    [Inject] private AssistantService Ai { get; set; } = default!;

    /// In the Prinotor page (whole screen, thumbnails as cards) rather than the dock chat.
    [Parameter] public bool Full { get; set; }

    /// <summary>
    /// Null until the first RefreshAsync completes; BuildRenderTree uses it to pick which screen to
    /// draw.
    /// </summary>
    private AssistantStatus? _status;
    private string _text = "";
    private string? _error;
    /// <summary>
    /// Both start true so the first render after initialisation scrolls to the newest turn and puts
    /// the cursor in the input.
    /// </summary>
    private bool _scroll = true, _focus = true, _showModels;
    private ElementReference _chat, _box;

    /// <summary>
    /// The branches run in a fixed order: cloud-but-not-ready is checked before the general
    /// not-ready case, so a cloud model with a missing key never shows the local installation
    /// guide. The property patterns never match null, which is why the null placeholder comes third
    /// rather than first.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_status is { Cloud: true, Ready: false } cloud)
        {
            // Each render method uses its own fixed block of sequence numbers (1–12, 20–30, 50–54
            // and so on), so the Blazor diff can line elements up across renders. A new element
            // needs a number that is not already used.
            RenderCloudSetup(builder, cloud);
            return;
        }
        if (_status is { Ready: false } local)
        {
            RenderLocalSetup(builder, local);
            return;
        }
        if (_status is null)
        {
            builder.AddMarkupContent(0, "<div class=\"ask-body\"><p class=\"muted small\">Waking Prinotor up…</p></div>");
            return;
        }
        RenderChat(builder);
    }

    /// A cloud model is picked but its key is missing.
    private void RenderCloudSetup(RenderTreeBuilder builder, AssistantStatus status)
    {
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "ask-body");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "ai-setup compact");
        builder.OpenElement(5, "p");
        builder.AddAttribute(6, "class", "muted small");
        builder.AddContent(7, "Ask Prinotor is set to ");
        builder.OpenElement(8, "strong");
        builder.AddContent(9, AssistantService.DisplayOf(status.Model));
        builder.CloseElement();
        builder.AddContent(10, " (cloud), but its API key isn't saved.");
        builder.CloseElement();
        // Only the owner gets the link to settings, since the key is entered there; everyone else
        // is told to ask the owner.
        if (Who.IsOwner)
            builder.AddMarkupContent(11, "<p class=\"small\">Add the key in <a href=\"settings/ai#cloud-ai\">Advanced settings</a>, or pick another model below.</p>");
        else
            builder.AddMarkupContent(12, "<p class=\"muted small\">Ask the owner to finish setting it up.</p>");
        AddCheckAgain(builder);
        builder.CloseElement();
        builder.CloseElement();
        AddSetupModelPicker(builder);
    }

    /// The local model isn't running or installed yet.
    private void RenderLocalSetup(RenderTreeBuilder builder, AssistantStatus status)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "ask-body");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "ai-setup compact");
        builder.AddMarkupContent(24, "<p class=\"muted small\">Prinotor runs a small AI model on this PC through <strong>Ollama</strong>, a free app. Nothing you ask leaves your computer.</p>");
        builder.OpenComponent<AssistantSetupSteps>(25);
        builder.AddComponentParameter(26, "Status", status);
        // When the setup steps report done, the status is read again, so a freshly installed model
        // switches the view to the chat without a reload.
        builder.AddComponentParameter(27, "Done", EventCallback.Factory.Create(this, RefreshAsync));
        builder.CloseComponent();
        if (_error != null)
        {
            builder.OpenElement(28, "p");
            builder.AddAttribute(29, "class", "error");
            builder.AddContent(30, _error);
            builder.CloseElement();
        }
        AddCheckAgain(builder);
        builder.CloseElement();
        builder.CloseElement();
        // The model picker is offered when Ollama is already running, or to the owner even if it
        // isn't, so another model can be chosen instead.
        if (status.OllamaRunning || Who.IsOwner)
            AddSetupModelPicker(builder);
    }

    /// <summary>
    /// Shared by both setup screens. It reuses sequence numbers 35–38, which is fine because only
    /// one of the two screens is rendered at a time.
    /// </summary>
    private void AddCheckAgain(RenderTreeBuilder builder)
    {
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "class", "link-btn small");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddContent(38, "Check again");
        builder.CloseElement();
    }

    private void AddSetupModelPicker(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModelPicker>(39);
        builder.AddComponentParameter(40, "ShowPictures", false);
        builder.AddComponentParameter(41, "Changed", EventCallback.Factory.Create(this, RefreshAsync));
        builder.CloseComponent();
    }

    private void RenderChat(RenderTreeBuilder builder)
    {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "ask-body " + (Full ? "full" : ""));
        // Captured so OnAfterRenderAsync can pass this element to the scroll-to-bottom script.
        builder.AddElementReferenceCapture(52, r => _chat = r);
        if (Session.Turns.Count == 0)
            RenderWelcome(builder);
        foreach (var turn in Session.Turns)
            RenderTurn(builder, turn);
        builder.CloseElement();

        // The picker sits between the conversation and the input, and it appears only while the
        // sliders toggle in the input row is on.
        if (_showModels)
        {
            builder.OpenComponent<ModelPicker>(53);
            builder.AddComponentParameter(54, "Changed", EventCallback.Factory.Create(this, RefreshAsync));
            builder.CloseComponent();
        }

        RenderInput(builder);
    }

    private void RenderWelcome(RenderTreeBuilder builder)
    {
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "chat-welcome");
        if (Full)
            builder.AddMarkupContent(62, "<img src=\"logo.svg?v=4\" alt class=\"chat-logo\">");
        builder.AddMarkupContent(63, "<h2>Hi! I'm Prinotor.</h2>");
        builder.OpenElement(64, "p");
        builder.AddAttribute(65, "class", "muted small");
        builder.AddContent(66, Full
            ? "Ask me anything about your libraries. I can find things, tag them, and make albums and playlists. Your chats are kept here, on this PC."
            : "Ask me about what you see here, or anything in your libraries. I can find things, tag them, and make albums and playlists.");
        builder.CloseElement();
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "chat-suggestions");
        // Each chip sends its text as a question through AskAsync, the same path a typed question
        // takes.
        foreach (var suggestion in Suggestions())
        {
            builder.OpenElement(69, "button");
            builder.AddAttribute(70, "class", "chip-btn");
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskAsync(suggestion)));
            builder.AddContent(72, suggestion);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTurn(RenderTreeBuilder builder, ChatTurn turn)
    {
        builder.OpenElement(80, "div");
        // The role string becomes a CSS class, so the session's role values ("assistant" and the
        // user's role) also act as style names.
        builder.AddAttribute(81, "class", $"chat-turn {turn.Role} {(turn.Failed ? "failed" : "")}");
        if (Full && turn.Role == "assistant")
            builder.AddMarkupContent(82, "<img src=\"logo.svg?v=4\" alt class=\"chat-avatar\">");
        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "chat-bubble");

        // Actions the assistant carried out are drawn as a checklist above the answer text, each
        // with a check icon.
        if (turn.Steps.Count > 0)
        {
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "chat-steps");
            foreach (var step in turn.Steps)
            {
                builder.OpenElement(87, "span");
                builder.OpenComponent<Icon>(88);
                builder.AddComponentParameter(89, "Name", "check");
                builder.AddComponentParameter(90, "Size", 11);
                builder.CloseComponent();
                builder.AddContent(91, " ");
                builder.AddContent(92, step);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (turn.Text.Length > 0)
        {
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "chat-text");
            // Assistant text goes through ChatMarkup for formatting. User text is HTML-encoded
            // first, so the MarkupString cast shows it exactly as typed rather than interpreting
            // any tags in it.
            builder.AddContent(95, turn.Role == "assistant"
                ? ChatMarkup.Render(turn.Text)
                : (MarkupString)WebUtility.HtmlEncode(turn.Text));
            builder.CloseElement();
        }
        else if (Session.Busy && ReferenceEquals(turn, Session.Turns[^1]))
        {
            builder.AddMarkupContent(96, "<div class=\"chat-thinking\"><span></span><span></span><span></span></div>");
        }

        if (turn.Files.Count > 0)
            RenderFiles(builder, turn);

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFiles(RenderTreeBuilder builder, ChatTurn turn)
    {
        // The cap is 36 thumbnails fullscreen and 18 in the dock. For example, 50 files in the
        // dock draws 18 buttons followed by "+32 more".
        var shown = Full ? 36 : 18;
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "chat-files");
        foreach (var f in turn.Files.Take(shown))
        {
            var availability = Roots.AvailabilityOf(f);
            builder.OpenElement(102, "button");
            builder.AddAttribute(103, "class", "chat-file");
            builder.AddAttribute(104, "title", f.FileName);
            builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFile(turn, f)));
            // A thumbnail is requested only for photos and videos whose root is online. Other
            // kinds, or offline files, get a kind icon instead of an image request that would
            // fail.
            if (f.Kind is MediaKind.Photo or MediaKind.Video && availability == Availability.Online)
            {
                builder.OpenElement(106, "img");
                builder.AddAttribute(107, "loading", "lazy");
                // The modification ticks in the query string change whenever the file changes, so
                // the browser fetches a new thumbnail instead of reusing a cached one.
                builder.AddAttribute(108, "src", $"/media/{f.Id}/thumb?v={f.ModifiedUtc.Ticks}");
                builder.AddAttribute(109, "alt");
                // A thumbnail that fails to load removes itself, leaving just the file name on the
                // button.
                builder.AddAttribute(110, "onerror", "this.remove()");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(111, "span");
                builder.AddAttribute(112, "class", "chat-file-icon");
                builder.OpenComponent<Icon>(113);
                builder.AddComponentParameter(114, "Name", IconOf(f.Kind));
                builder.AddComponentParameter(115, "Size", 20);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.OpenElement(116, "span");
            builder.AddAttribute(117, "class", "chat-file-name");
            builder.AddContent(118, Path.GetFileNameWithoutExtension(f.FileName));
            builder.CloseElement();
            builder.CloseElement();
        }
        if (turn.Files.Count > shown)
        {
            builder.OpenElement(119, "span");
            builder.AddAttribute(120, "class", "muted small");
            builder.AddContent(121, $"+{turn.Files.Count - shown} more");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Photos and any unlisted kind fall through to the generic image icon.
    /// </summary>
    private static string IconOf(MediaKind kind) => kind switch
    {
        MediaKind.Audio => "music",
        MediaKind.Document => "file",
        MediaKind.Video => "film",
        _ => "image",
    };

    private void RenderInput(RenderTreeBuilder builder)
    {
        builder.OpenElement(130, "form");
        builder.AddAttribute(131, "class", "ask-input " + (Full ? "full" : ""));
        builder.AddAttribute(132, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SendAsync));
        // Prevents the browser's own form submission, so Enter or the Ask button only runs
        // SendAsync and the page does not reload.
        builder.AddEventPreventDefaultAttribute(133, "onsubmit", true);

        builder.OpenElement(134, "button");
        builder.AddAttribute(135, "class", "icon-btn ask-models-toggle " + (_showModels ? "active" : ""));
        // Marked type="button" so that toggling the model picker does not submit the form.
        builder.AddAttribute(136, "type", "button");
        builder.AddAttribute(137, "title", _showModels
            ? "Hide the AI models"
            : $"AI models: {AssistantService.DisplayOf(Ai.Model)} for chat, {PhotoAi.Label(Pictures.Preferred)} for pictures");
        builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showModels = !_showModels));
        builder.OpenComponent<Icon>(139);
        builder.AddComponentParameter(140, "Name", "sliders");
        builder.AddComponentParameter(141, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(142, "input");
        builder.AddAttribute(143, "placeholder", "Ask Prinotor…");
        // The input is disabled while an answer is being produced. SendAsync also refuses to send
        // while busy, in case a submit still gets through.
        builder.AddAttribute(144, "disabled", Session.Busy);
        builder.AddAttribute(145, "value", BindConverter.FormatValue(_text));
        // Two-way binding written out by hand: value is set from _text, input events write back
        // into _text, and SetUpdatesAttributeName tells the renderer that this event keeps the
        // value attribute current.
        builder.AddAttribute(146, "oninput", EventCallback.Factory.CreateBinder(this, value => _text = value, _text));
        builder.SetUpdatesAttributeName("value");
        builder.AddElementReferenceCapture(147, r => _box = r);
        builder.CloseElement();

        if (Session.Busy)
        {
            builder.OpenElement(148, "button");
            builder.AddAttribute(149, "class", "icon-btn");
            builder.AddAttribute(150, "type", "button");
            builder.AddAttribute(151, "title", "Stop");
            // While busy, the Ask button is replaced with Stop, which calls Session.Stop directly.
            builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Session.Stop));
            builder.OpenComponent<Icon>(153);
            builder.AddComponentParameter(154, "Name", "stop");
            builder.AddComponentParameter(155, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(156, "button");
            builder.AddAttribute(157, "class", "btn primary small");
            builder.AddAttribute(158, "type", "submit");
            // Ask stays disabled until the box holds something other than whitespace.
            builder.AddAttribute(159, "disabled", string.IsNullOrWhiteSpace(_text));
            builder.OpenComponent<Icon>(160);
            builder.AddComponentParameter(161, "Name", "sparkles");
            builder.AddComponentParameter(162, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(163, " Ask");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The handler is subscribed before the first status read, and Dispose removes it again so
        // the session stops calling into this component once it is gone.
        Session.Changed += OnSessionChanged;
        await RefreshAsync();
    }

    /// <summary>
    /// The turn count and chat id from the last Changed event. Starting at -1 and null means the
    /// first event always counts as new.
    /// </summary>
    private int _seen = -1;
    private long? _seenChat;

    private void OnSessionChanged()
    {
        // Moving to another chat or new messages scroll; typing / selecting / status ticks don't.
        InvokeAsync(() =>
        {
            if (Session.Turns.Count != _seen || Session.ChatId != _seenChat || Session.Busy)
                _scroll = true;
            _seen = Session.Turns.Count;
            _seenChat = Session.ChatId;
            if (!Session.Busy) _focus = true; // back to typing; sending kept the cursor away
            StateHasChanged();
        });
    }

    /// <summary>
    /// Context.Selected is an optional callback; when it is absent, nothing counts as selected.
    /// </summary>
    private int SelectedCount => Context.Selected?.Invoke().Count ?? 0;

    /// Starting points scoped to where you are. Never empty.
    private IEnumerable<string> Suggestions()
    {
        if (SelectedCount > 0) yield return "Tag these as Favourites";
        switch (Context.Section)
        {
            case "Photos & videos":
                if (Context.Detail is not null) yield return "Which photos here have people in them?";
                yield return "Show me beach photos";
                yield return "How do I copy photos from my phone?";
                break;
            case "Organize":
                yield return "How do I split my photos into year folders?";
                yield return "Show me beach photos";
                break;
            case "Movies":
                yield return "Which movies haven't I finished?";
                yield return "Show me my Blender movies";
                break;
            case "Music":
            case "Playlists":
                yield return "Find songs by Nirvana";
                yield return "Make a playlist of my 90s rock";
                break;
            case "Documents":
                yield return "Find my home insurance policy";
                yield return "Which documents mention a warranty?";
                break;
            case "Downloads":
                yield return "What have I downloaded?";
                break;
            case "Backup":
                yield return "How do I back up to two drives?";
                yield return "What does Check restore do?";
                break;
            case "Tools":
                yield return "How do I make my videos smaller?";
                yield return "Will shrinking photos lose quality?";
                yield return "How do I find similar photos?";
                break;
            case "Libraries":
                yield return "How do I add my phone's photos?";
                yield return "I moved a drive, how do I point Prinotor to it?";
                break;
            case "People":
                yield return "How do I name the people in my photos?";
                break;
            case "Tags":
                yield return "How do I find photos with AI?";
                break;
            default:
                yield return "What's in my library?";
                yield return "Show me dogs playing outside";
                yield return "Which movies haven't I finished?";
                yield return "Find songs by Nirvana";
                break;
        }
    }

    private async Task RefreshAsync()
    {
        // Only network failures and timeouts are caught. They become a status carrying the current
        // model and the error message, with every boolean argument false; any other exception
        // propagates.
        try { _status = await Ai.StatusAsync(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { _status = new AssistantStatus(false, false, false, Ai.Model, ex.Message, false); }
        _error = null;
        // After any refresh, the next render scrolls to the bottom and focuses the input.
        _focus = _scroll = true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_scroll)
        {
            // Each flag is cleared before its await, so a render that happens during the JS call
            // does not repeat the scroll.
            _scroll = false;
            // Interop failures are swallowed because scrolling is cosmetic. An
            // InvalidOperationException is what Blazor throws when JS interop is not yet
            // available.
            try { await JS.InvokeVoidAsync("prinotor.scrollBottom", _chat); } catch (Exception ex) when (ex is JSException or InvalidOperationException) { }
        }
        if (_focus)
        {
            _focus = false;
            try { await _box.FocusAsync(); } catch { } // first render, or the box was disabled
        }
    }

    private Task AskAsync(string question)
    {
        // Putting the suggestion into _text sends it through the same checks as a typed question.
        _text = question;
        return SendAsync();
    }

    private async Task SendAsync()
    {
        // The text is copied and the box cleared before the await, so the input empties at once
        // and a second submit meanwhile finds nothing to send.
        var question = _text;
        if (string.IsNullOrWhiteSpace(question) || Session.Busy) return;
        _text = "";
        // The status is read again only when the session's AskAsync returns true.
        if (await Session.AskAsync(question, Context))
            await RefreshAsync();
    }

    /// Open a picked file: media in the viewer or player, anything else in the Info panel.
    private void OpenFile(ChatTurn turn, Prinotor.Core.Model.MediaFile f)
    {
        switch (f.Kind)
        {
            case Prinotor.Core.Model.MediaKind.Photo:
                // Photos open in the viewer together with every file of the turn. The callback
                // hands the value the viewer gives it to Player.Play.
                Viewer.Open(turn.Files, f, v => Player.Play(v));
                break;
            case Prinotor.Core.Model.MediaKind.Video:
            case Prinotor.Core.Model.MediaKind.Audio:
                {
                    // The player receives only files of the clicked kind, with the clicked file's
                    // position in that list. For example, with files [photo A, video B, audio C,
                    // video D], clicking D plays [B, D] starting at index 1.
                    var list = turn.Files.Where(x => x.Kind == f.Kind).ToList();
                    Player.Play(list, list.FindIndex(x => x.Id == f.Id));
                    break;
                }
            default:
                // Documents and any other kind open in the Info panel.
                Info.Open(f);
                break;
        }
    }

    public void Dispose()
    {
        Session.Changed -= OnSessionChanged;
    }
}
