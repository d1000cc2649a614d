/*
 * Shows a floating ask button or, once the shared AskContext is open, a dialog panel that holds
 * the chat; nothing at all is rendered while the context's section is the ask page itself.
 * AskContext supplies the open state, the label and the selection count; PlayerState only moves
 * the button or panel out of the way of a corner video; PrinotorSession decides whether the
 * new-chat button appears. OnInitialized subscribes one handler to four service events, and every
 * event re-renders through the component's dispatcher. Dispose removes the same four, so the two
 * lists must stay paired.
 */
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared
{
    /// <summary>The Ask Prinotor button and its chat panel. Hidden on the Ask Prinotor page itself.</summary>
    public class AskPrinotor : ComponentBase, IDisposable
    {
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private PlayerState Player { get; set; } = default!;
        [Inject] private PrinotorSession Session { get; set; } = default!;
        [Inject] private AskContext Context { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Returning before any frame is opened leaves the tree empty, so neither the button
            // nor the panel exists on that section.
            if (Context.Section == "Ask Prinotor") return;

            if (!Context.IsOpen)
            {
                builder.OpenElement(0, "button");
                // With no corner video the class ends in a trailing space; the extra class only
                // shifts the button upward in the stylesheet's terms.
                builder.AddAttribute(1, "class", "ask-fab " + (Player.VideoInCorner ? "above-video" : ""));
                builder.AddAttribute(2, "title", "Ask Prinotor about " + Context.Label);
                // Binding through EventCallback with this as receiver re-renders the component
                // after the click, on top of the re-render that Context.Changed triggers.
                builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Context.Open));
                builder.AddMarkupContent(4, "<img src=\"logo.svg?v=4\" alt>\n        ");
                builder.AddMarkupContent(5, "<span>Ask Prinotor</span>");
                builder.CloseElement();
                return;
            }

            builder.OpenElement(6, "section");
            builder.AddAttribute(7, "class", "ask-panel " + (Player.VideoInCorner ? "beside-video" : ""));
            builder.AddAttribute(8, "role", "dialog");
            builder.AddAttribute(9, "aria-label", "Ask Prinotor");
            // The handler sits on the whole section, so Escape pressed in any focused child, such
            // as the chat input, bubbles up to OnKey.
            builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));

            builder.OpenElement(11, "header");
            builder.AddAttribute(12, "class", "ask-head");
            builder.AddMarkupContent(13, "<img src=\"logo.svg?v=4\" alt class=\"ask-avatar\">\n            ");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "ask-title");
            builder.AddMarkupContent(16, "<strong>Ask Prinotor</strong>\n                ");
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "ask-context");
            builder.AddAttribute(19, "title", "Prinotor knows you're here: " + Context.Label);
            builder.OpenComponent<Icon>(20);
            builder.AddComponentParameter(21, "Name", "info");
            builder.AddComponentParameter(22, "Size", 11);
            builder.CloseComponent();
            builder.AddContent(23, " ");
            builder.AddContent(24, Context.Label);
            // Example: a selection provider returning three items adds " · 3 selected"; zero
            // items, or no provider, adds an empty string.
            builder.AddContent(25, SelectedCount > 0 ? $" · {SelectedCount} selected" : "");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(26, "\n            <span class=\"spacer\"></span>");
            // An empty session has nothing to reset, so the new-chat button only appears once at
            // least one turn exists.
            if (Session.Turns.Count > 0)
            {
                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "class", "icon-btn small");
                builder.AddAttribute(29, "title", "New chat");
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Session.NewChat));
                builder.OpenComponent<Icon>(31);
                builder.AddComponentParameter(32, "Name", "plus");
                builder.AddComponentParameter(33, "Size", 15);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "class", "icon-btn small");
            builder.AddAttribute(36, "title", "Open the Ask Prinotor page, with all your past chats");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPage));
            builder.OpenComponent<Icon>(38);
            builder.AddComponentParameter(39, "Name", "external");
            builder.AddComponentParameter(40, "Size", 15);
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(41, "\n            ");
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "class", "icon-btn small");
            builder.AddAttribute(44, "title", "Close (Esc)");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Context.Close));
            builder.OpenComponent<Icon>(46);
            builder.AddComponentParameter(47, "Name", "x");
            builder.AddComponentParameter(48, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(49, "\n        ");
            // HelpChat is passed as the ChildContent of the slot named ask.chat, and ModuleSlot
            // decides what is finally rendered there.
            builder.OpenComponent<ModuleSlot>(50);
            builder.AddComponentParameter(51, "Name", "ask.chat");
            builder.AddAttribute(52, "ChildContent", (RenderFragment)(chat =>
            {
                chat.OpenComponent<HelpChat>(53);
                chat.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            // Each handler is added once per component instance, and Dispose must remove it again.
            Context.Changed += OnChanged;
            Session.Changed += OnChanged;
            Player.ViewChanged += OnChanged;
            // The panel moves beside a video in the corner, so follow the player too.
            Player.Changed += OnChanged;
        }

        /// <summary>
        /// InvokeAsync runs StateHasChanged on the component's dispatcher, whichever thread raised
        /// the event. The returned task is discarded.
        /// </summary>
        private void OnChanged() => InvokeAsync(StateHasChanged);

        /// <summary>
        /// Selected is an optional delegate that is called on every render. A null delegate gives
        /// 0, which hides the selection suffix.
        /// </summary>
        private int SelectedCount => Context.Selected?.Invoke().Count ?? 0;

        /// <summary>Close the panel and go to the Ask Prinotor page, with all past chats.</summary>
        private void OpenPage()
        {
            // Closing first means that, after later leaving the ask page, this component shows the
            // button again rather than a panel left open.
            Context.Close();
            Nav.NavigateTo("prinotor");
        }
        private void OnKey(KeyboardEventArgs e)
        {
            // Only Escape closes the panel. Every other key passes through without effect.
            if (e.Key == "Escape") Context.Close();
        }

        /// <summary>
        /// If the services outlive this component, leaving a handler attached would keep calling
        /// StateHasChanged on a disposed instance.
        /// </summary>
        public void Dispose()
        {
            Context.Changed -= OnChanged;
            Session.Changed -= OnChanged;
            Player.ViewChanged -= OnChanged;
            Player.Changed -= OnChanged;
        }
    }
}
