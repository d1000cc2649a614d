/*
 * Shows the help conversation held in the injected PrinotorSession and a composer for asking the
 * next question. The component keeps only the text being typed; turns and the busy flag come from
 * Session, which also runs the question through AskAsync. It subscribes to Session.Changed when
 * initialized and unsubscribes on Dispose, so every change in the session re-renders it.
 */
using System.Net;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// The conversation itself: turns and the composer. It renders Session
/// rather than owning anything, so a conversation is still there when the
/// chat is closed and opened again.
public class HelpChat : ComponentBase, IDisposable
{
    private string _text = "";

    /// As its own page rather than the popup, where there's room.
    [Parameter] public bool Full { get; set; }

    [Inject] private PrinotorSession Session { get; set; } = null!;
    [Inject] private AskContext Context { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ask-body " + (Full ? "full" : ""));
        // The welcome appears only while the session has no turns, and goes once the first
        // question is added.
        if (Session.Turns.Count == 0)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "chat-welcome");
            if (Full)
                builder.AddMarkupContent(4, "<img src=\"logo.svg?v=4\" alt class=\"chat-logo\">");
            builder.AddMarkupContent(5, "<h2>Hi! I'm Prinotor.</h2>\n");
            builder.AddMarkupContent(6, "<p class=\"muted small\">Ask me how to do something in Prinotor, like \"how do I back up my photos?\"</p>");
            builder.CloseElement();
        }
        foreach (var turn in Session.Turns)
        {
            builder.OpenElement(7, "div");
            // The role string becomes a CSS class directly, so each turn is styled by who spoke
            // and whether it failed.
            builder.AddAttribute(8, "class", "chat-turn " + turn.Role + " " + (turn.Failed ? "failed" : ""));
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "chat-bubble");
            // A turn with no text still gets its bubble, just without the text block.
            if (turn.Text.Length > 0)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "chat-text");
                // Only assistant turns are rendered as formatted markup by ChatMarkup. The user's
                // own text is HTML-encoded, so tags typed into a question show as literal
                // characters.
                MarkupString html = turn.Role == "assistant"
                    ? ChatMarkup.Render(turn.Text)
                    : new MarkupString(WebUtility.HtmlEncode(turn.Text));
                builder.AddContent(13, html);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n");

        builder.OpenElement(15, "form");
        builder.AddAttribute(16, "class", "ask-input " + (Full ? "full" : ""));
        builder.AddAttribute(17, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SendAsync));
        builder.AddEventPreventDefaultAttribute(18, "onsubmit", true);
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "placeholder", "Ask Prinotor…");
        // The box is disabled while Session.Busy, so a new question can't be typed over one still
        // being answered.
        builder.AddAttribute(21, "disabled", Session.Busy);
        builder.AddAttribute(22, "value", _text);
        builder.AddAttribute(23, "oninput", EventCallback.Factory.CreateBinder(this, value => _text = value ?? "", _text));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(24, " ");
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "btn primary small");
        builder.AddAttribute(27, "type", "submit");
        // Submit needs both an idle session and some non-blank text.
        builder.AddAttribute(28, "disabled", Session.Busy || string.IsNullOrWhiteSpace(_text));
        builder.OpenComponent<Icon>(29);
        builder.AddComponentParameter(30, "Name", "sparkles");
        builder.AddComponentParameter(31, "Size", 14);
        builder.CloseComponent();
        builder.AddContent(32, " Ask");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes so turns added or updated by the session re-render here; Dispose removes the
    /// handler so the session doesn't keep calling a component that is gone.
    /// </summary>
    protected override void OnInitialized() => Session.Changed += OnChanged;
    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, whichever thread raises
    /// Changed.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private async Task SendAsync()
    {
        // The question is copied and the box cleared before awaiting, so the input empties right
        // away while the copy is what gets asked.
        var question = _text;
        _text = "";
        await Session.AskAsync(question, Context);
    }

    public void Dispose() => Session.Changed -= OnChanged;
}
