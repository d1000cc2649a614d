/*
 * Renders the chat page. A sidebar lists saved chats from ChatHistory, grouped into date buckets.
 * The main area has a header naming the open chat and whether a cloud model answers, plus a module
 * slot containing a full-size HelpChat. The chat list is copied into _chats at start and reloaded
 * whenever History.Changed fires. The open chat's id lives in PrinotorSession, whose Changed event
 * only triggers a re-render. Delete buttons appear only for profiles that can change things; they
 * ask for browser confirmation and clear the session's reference before deleting from history.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Prinotor.Core.Catalog;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;

namespace Prinotor.Web.Components.Pages;

/// <summary>
/// "Ask Prinotor": the chat page, with your earlier chats listed beside it, grouped by when they were last used.
/// </summary>
[Route("/prinotor")]
[Route("/chester")]
[Route("/assistant")]
public class Assistant : ComponentBase, IDisposable
{
    [Inject] private IAskPrinotor Ai { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ChatHistory History { get; set; } = default!;
    [Inject] private PrinotorSession Session { get; set; } = default!;
    [Inject] private ProfileSession Who { get; set; } = default!;

    /// <summary>
    /// Local snapshot of the history, replaced only in OnInitialized and OnHistoryChanged.
    /// Rendering and the delete-all prompt read this copy, not History.
    /// </summary>
    IReadOnlyList<ChatSummary> _chats = Array.Empty<ChatSummary>();

    /// <summary>
    /// Null when no chat is open or the session's id is missing from the snapshot. In that case the
    /// header shows "New chat".
    /// </summary>
    ChatSummary? Current => _chats.FirstOrDefault(c => c.Id == Session.ChatId);

    protected override void OnInitialized()
    {
        _chats = History.List();
        History.Changed += OnHistoryChanged;
        Session.Changed += OnSessionChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Ask Prinotor · Prinotor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "prinotor-page");

        builder.OpenElement(6, "aside");
        builder.AddAttribute(7, "class", "prinotor-history");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "btn primary prinotor-new");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Session.NewChat()));
        builder.OpenComponent<Icon>(11);
        builder.AddComponentParameter(12, "Name", "plus");
        builder.AddComponentParameter(13, "Size", 15);
        builder.CloseComponent();
        builder.AddContent(14, " New chat");
        builder.CloseElement();

        if (_chats.Count == 0)
        {
            builder.AddMarkupContent(15, "<p class=\"muted small prinotor-none\">Your chats will be kept here, on this PC.</p>");
        }
        else
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "prinotor-list");
            // GroupBy keeps groups in the order their first chat appears in _chats, and chats keep
            // their list order inside each group. The buckets themselves are not sorted here, so
            // their order follows the order History.List returns.
            foreach (var group in _chats.GroupBy(c => When(c.UpdatedUtc)))
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "prinotor-when");
                builder.AddContent(20, group.Key);
                builder.CloseElement();
                foreach (var chat in group)
                {
                    builder.OpenElement(21, "div");
                    builder.AddAttribute(22, "class", "prinotor-item " + (Session.ChatId == chat.Id ? "on" : ""));
                    // Keying rows by chat id lets the diff follow each chat when others are added,
                    // removed or reordered, instead of matching rows by position.
                    builder.SetKey(chat.Id);

                    builder.OpenElement(23, "button");
                    builder.AddAttribute(24, "class", "prinotor-open");
                    builder.AddAttribute(25, "title", chat.Title);
                    // foreach gives a fresh chat variable per iteration, so each captured lambda
                    // opens its own chat rather than the last one.
                    builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Session.Open(chat.Id)));
                    builder.AddContent(27, chat.Title);
                    builder.CloseElement();

                    // Profiles without CanChange still see and open chats but get no delete button
                    // per row.
                    if (Who.CanChange)
                    {
                        builder.OpenElement(28, "button");
                        builder.AddAttribute(29, "class", "icon-btn small danger-hover");
                        builder.AddAttribute(30, "title", "Delete this chat");
                        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(chat)));
                        builder.OpenComponent<Icon>(32);
                        builder.AddComponentParameter(33, "Name", "trash");
                        builder.AddComponentParameter(34, "Size", 13);
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            // Inside the else branch, so "Delete all chats" shows only when there is at least one
            // chat, and only for profiles that can change things.
            if (Who.CanChange)
            {
                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "class", "link-btn small prinotor-clear");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAllAsync));
                builder.AddContent(38, "Delete all chats");
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(39, "\r\n\r\n    ");

        builder.OpenElement(40, "section");
        builder.AddAttribute(41, "class", "prinotor-main");

        builder.OpenElement(42, "header");
        builder.AddAttribute(43, "class", "prinotor-head");
        builder.AddMarkupContent(44, "<img src=\"logo.svg?v=4\" alt class=\"ask-avatar\">\r\n            ");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "ask-title");
        builder.AddMarkupContent(47, "<h1>Ask Prinotor</h1>\r\n                ");
        builder.OpenElement(48, "span");
        builder.AddAttribute(49, "class", "muted small");
        builder.AddContent(50, Current?.Title ?? "New chat");
        builder.AddMarkupContent(51, " · ");
        // A non-null CloudModelName is shown as the cloud model in use; null gives the local-only
        // wording.
        builder.AddContent(52, Ai.CloudModelName is { } model ? "uses " + model + " (cloud)" : "runs on this PC, nothing leaves it");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(53, "\r\n        ");

        // HelpChat is passed as ChildContent with Full set, the same flag also handed to the slot
        // in its Parameters dictionary.
        builder.OpenComponent<ModuleSlot>(54);
        builder.AddComponentParameter(55, "Name", "ask.chat");
        builder.AddComponentParameter(56, "Parameters", (IDictionary<string, object>)new Dictionary<string, object> { ["Full"] = true });
        builder.AddAttribute(57, "ChildContent", (RenderFragment)(slot =>
        {
            slot.OpenComponent<HelpChat>(58);
            slot.AddComponentParameter(59, "Full", true);
            slot.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Session changes affect only which row is highlighted and the header text, so a re-render
    /// without reloading the list is enough.
    /// </summary>
    void OnSessionChanged() => InvokeAsync(StateHasChanged);

    void OnHistoryChanged() => InvokeAsync(() =>
    {
        // The reload and render both run inside InvokeAsync on the component's dispatcher. The
        // Busy check keeps a chat that is still being answered from being forgotten while it is
        // absent from the list.
        _chats = History.List();
        // A chat that vanished from under us (deleted elsewhere, say) means nothing good to look at; forget it too.
        if (Session.ChatId is { } id && !Session.Busy && _chats.All(c => c.Id != id)) Session.Forget(id);
        StateHasChanged();
    });

    /// <summary>"Today" / "Yesterday" / "Previous 7 days" / "Previous 30 days" / month/year, the way the current AI chats sidebars do it.</summary>
    static string When(DateTime utc)
    {
        // Buckets are local calendar days, so the UTC time is converted before taking the date. A
        // chat late in the UTC evening can land on the next local day.
        var d = utc.ToLocalTime().Date;
        var now = DateTime.Today;
        if (d == now) return "Today";
        if (d == now.AddDays(-1)) return "Yesterday";
        // Counting days ago: 0 is "Today" and 1 is "Yesterday". Two to six days ago is "Previous 7
        // days"; exactly seven fails `> now - 7` and falls to "Previous 30 days", which covers 7
        // to 29. A date later than today also passes this test and lands here.
        if (d > now.AddDays(-7)) return "Previous 7 days";
        if (d > now.AddDays(-30)) return "Previous 30 days";
        // Thirty or more days back shows the month name in the current culture, adding the year
        // only when it differs from this year.
        return d.Year == now.Year ? d.ToString("MMMM") : d.ToString("MMMM yyyy");
    }

    async Task DeleteAsync(ChatSummary c)
    {
        // If the user cancels the browser confirm, it returns false and nothing is deleted.
        if (!await JS.InvokeAsync<bool>("confirm", $"Delete the chat “{c.Title}”?")) return;
        // Forgetting first means the session no longer points at the chat by the time the history
        // removes it.
        Session.Forget(c.Id); History.Delete(c.Id);
    }

    async Task DeleteAllAsync()
    {
        // The count in the prompt comes from the local snapshot.
        if (!await JS.InvokeAsync<bool>("confirm", $"Delete all {_chats.Count} chats? This can't be undone.")) return;
        // Starting a new chat before wiping the history leaves the session with no id that refers
        // to a deleted chat.
        Session.NewChat(); History.DeleteAll();
    }

    /// <summary>
    /// Removes both handlers added in OnInitialized, so neither service keeps calling into this
    /// page after it is gone.
    /// </summary>
    public void Dispose() { History.Changed -= OnHistoryChanged; Session.Changed -= OnSessionChanged; }
}
