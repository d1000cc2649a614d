/*
 * Draws the notifications drawer from a snapshot of notices, running jobs and the background
 * helper, and draws nothing while the shared panel state says it is closed. OnInitialized
 * subscribes to four change events. Panel and notice changes reload both lists through LoadAsync
 * and then repaint. Job and helper changes only repaint, at most twice a second while work runs,
 * because their values are read fresh at render time. After the render that first shows the panel
 * open, script is asked to bring the focused notice into view, and Dispose removes the same four
 * handlers.
 */
using Prinotor.Core.Profiles;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

/// <summary>The drawer over the bell, with a backdrop behind it. Reads a moment's worth
/// of state when opened or when notices change, renders, and steps out.</summary>
public class NoticesPanel : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ProfileSession Who { get; set; } = null!;
    [Inject] private BackgroundHelper Helper { get; set; } = null!;
    [Inject] private JobService Jobs { get; set; } = null!;
    [Inject] private NoticesPanelState Panel { get; set; } = null!;
    [Inject] private Notices Notices { get; set; } = null!;

    /// <summary>
    /// Only LoadAsync replaces these lists, and it returns early while the panel is closed, so they
    /// keep the last loaded values until it runs again with the panel open.
    /// </summary>
    private IReadOnlyList<Notice> _needs = [];
    private IReadOnlyList<DoneNotice> _done = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While closed, the component renders nothing, so no backdrop or handlers exist. The
        // sequence numbers below are fixed per source position and repeat inside loops, which is
        // how Blazor's diff matches elements between renders.
        if (!Panel.IsOpen) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "notices-backdrop");
        // Clicking the backdrop outside the drawer closes it, the same as the close button and the
        // Escape key handled in Key.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Panel.Close));
        builder.CloseElement();
        builder.AddMarkupContent(3, "\r\n    ");
        builder.OpenElement(4, "aside");
        builder.AddAttribute(5, "class", "notices");
        builder.AddAttribute(6, "role", "dialog");
        builder.AddAttribute(7, "aria-label", "Notifications");
        // Keydown goes to Key, which closes on Escape. The tabindex of -1 on the next line lets
        // the aside take focus so that keystrokes reach it, without adding it to the tab order.
        builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Key));
        builder.AddAttribute(9, "tabindex", "-1");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "notices-head");
        builder.OpenElement(12, "h2");
        builder.OpenComponent<Icon>(13);
        builder.AddComponentParameter(14, "Name", "bell");
        builder.AddComponentParameter(15, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(16, " Notifications");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n            ");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "icon-btn");
        builder.AddAttribute(20, "title", "Close");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Panel.Close));
        builder.OpenComponent<Icon>(22);
        builder.AddComponentParameter(23, "Name", "x");
        builder.AddComponentParameter(24, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n        ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "notices-body");

        // The "Needs you" section appears only when LoadAsync found notices, and LoadAsync fetches
        // them only for a viewer with Who.CanChange.
        if (_needs.Count > 0)
        {
            builder.AddMarkupContent(28, "<h3>Needs you</h3>");
            foreach (var notice in _needs)
            {
                builder.OpenElement(29, "article");
                // The notice whose key equals Panel.Focus gets the extra "focus" class. Its
                // "notice-{key}" id is the same one OnAfterRenderAsync passes to script.
                builder.AddAttribute(30, "class", "notice " + (Panel.Focus == notice.Key ? "focus" : ""));
                builder.AddAttribute(31, "id", "notice-" + notice.Key);
                builder.AddAttribute(32, "style", "--c:" + notice.Color);
                builder.OpenElement(33, "span");
                builder.AddAttribute(34, "class", "notice-icon");
                builder.OpenComponent<Icon>(35);
                builder.AddComponentParameter(36, "Name", notice.Icon);
                builder.AddComponentParameter(37, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(38, "\r\n                        ");
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "notice-body");
                builder.OpenElement(41, "strong");
                builder.AddContent(42, notice.Title);
                builder.CloseElement();
                builder.AddMarkupContent(43, "\r\n                            ");
                builder.OpenElement(44, "p");
                builder.AddContent(45, notice.Text);
                builder.CloseElement();
                builder.AddMarkupContent(46, "\r\n                            ");
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "notice-actions");
                foreach (var action in notice.Actions)
                {
                    builder.OpenElement(49, "button");
                    builder.AddAttribute(50, "class", "btn small " + (action.Primary ? "primary" : ""));
                    // The foreach variable gives each lambda its own action, so every button runs
                    // its matching action through Do.
                    builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do(action)));
                    builder.AddContent(52, action.Label);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // The heading appears when a job is running. For the owner only, it also appears when the
        // helper is busy or has a pause time set.
        if (Jobs.IsBusy || (Who.IsOwner && (Helper.Busy || Helper.PausedUntil.HasValue)))
        {
            builder.AddMarkupContent(53, "<h3>Working on</h3>");
            if (Jobs.IsBusy)
            {
                builder.OpenElement(54, "article");
                builder.AddAttribute(55, "class", "notice working");
                builder.AddAttribute(56, "style", "--c:#3b82f6");
                builder.OpenElement(57, "span");
                builder.AddAttribute(58, "class", "notice-icon spin");
                builder.OpenComponent<Icon>(59);
                builder.AddComponentParameter(60, "Name", "spinner");
                builder.AddComponentParameter(61, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(62, "\r\n                        ");
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "class", "notice-body");
                builder.OpenElement(65, "strong");
                builder.AddContent(66, Jobs.Title);
                builder.CloseElement();
                builder.AddMarkupContent(67, "\r\n                            ");
                builder.OpenElement(68, "p");
                builder.AddContent(69, Jobs.Status);
                builder.CloseElement();
                builder.AddMarkupContent(70, "\r\n                            ");
                builder.OpenElement(71, "div");
                // Without a Progress value, the bar gets the "indeterminate" class and a width of
                // 30 percent. With a value of 0.45, the width is "45%".
                builder.AddAttribute(72, "class", "progress " + (!Jobs.Progress.HasValue ? "indeterminate" : ""));
                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "style", "width:" + (Jobs.Progress.GetValueOrDefault(0.3) * 100d).ToString() + "%");
                builder.CloseElement();
                builder.CloseElement();
                // Stop is offered to the owner and to the profile whose id matches the job's
                // StartedBy, and it calls Jobs.Cancel directly.
                if (Who.IsOwner || Jobs.StartedBy == Who.Id)
                {
                    builder.OpenElement(75, "div");
                    builder.AddAttribute(76, "class", "notice-actions");
                    builder.OpenElement(77, "button");
                    builder.AddAttribute(78, "class", "btn small");
                    builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Jobs.Cancel));
                    builder.AddContent(80, "Stop");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // A busy helper is shown in preference to a paused one, because the paused card is
            // only the else branch. Both cards are shown only to the owner.
            if (Who.IsOwner && Helper.Busy)
            {
                builder.OpenElement(81, "article");
                builder.AddAttribute(82, "class", "notice working");
                builder.AddAttribute(83, "style", "--c:#10b981");
                builder.OpenElement(84, "span");
                builder.AddAttribute(85, "class", "notice-icon");
                builder.OpenComponent<Icon>(86);
                builder.AddComponentParameter(87, "Name", "clock");
                builder.AddComponentParameter(88, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(89, "\r\n                        ");
                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "class", "notice-body");
                builder.AddMarkupContent(92, "<strong>Background helper</strong>\r\n                            ");
                builder.OpenElement(93, "p");
                builder.AddContent(94, Helper.Status);
                builder.CloseElement();
                builder.AddMarkupContent(95, "\r\n                            ");
                builder.AddMarkupContent(96, "<div class=\"progress indeterminate\"><div style=\"width:30%\"></div></div>\r\n                            ");
                builder.OpenElement(97, "div");
                builder.AddAttribute(98, "class", "notice-actions");
                builder.OpenElement(99, "button");
                builder.AddAttribute(100, "class", "btn small");
                builder.AddAttribute(101, "title", "Stops now and rests for an hour");
                builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Helper.Pause));
                builder.AddContent(103, "Stop for an hour");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (Who.IsOwner && Helper.PausedUntil is { } until)
            {
                builder.OpenElement(104, "article");
                builder.AddAttribute(105, "class", "notice working");
                builder.AddAttribute(106, "style", "--c:#f59e0b");
                builder.OpenElement(107, "span");
                builder.AddAttribute(108, "class", "notice-icon");
                builder.OpenComponent<Icon>(109);
                builder.AddComponentParameter(110, "Name", "pause");
                builder.AddComponentParameter(111, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(112, "\r\n                        ");
                builder.OpenElement(113, "div");
                builder.AddAttribute(114, "class", "notice-body");
                builder.AddMarkupContent(115, "<strong>Background helper is paused</strong>\r\n                            ");
                builder.OpenElement(116, "p");
                builder.AddContent(117, "Until ");
                // The pause end is converted to local time and shown in the culture's short time
                // format.
                builder.AddContent(118, until.ToLocalTime().ToString("t"));
                builder.AddContent(119, ". New photos wait until then.");
                builder.CloseElement();
                builder.AddMarkupContent(120, "\r\n                            ");
                builder.OpenElement(121, "div");
                builder.AddAttribute(122, "class", "notice-actions");
                builder.OpenElement(123, "button");
                builder.AddAttribute(124, "class", "btn small primary");
                builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Helper.Resume));
                builder.AddContent(126, "Carry on now");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // This test is looser than the "Working on" block. An owner whose helper is paused sees
        // the paused card and "All caught up" together. For non-owners, helper state is ignored.
        if (_needs.Count == 0 && !Jobs.IsBusy && (!Who.IsOwner || !Helper.Busy))
        {
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "notices-empty");
            builder.OpenComponent<Icon>(129);
            builder.AddComponentParameter(130, "Name", "sparkles");
            builder.AddComponentParameter(131, "Size", 26);
            builder.CloseComponent();
            builder.AddMarkupContent(132, "\r\n                    ");
            builder.AddMarkupContent(133, "<strong>All caught up</strong>\r\n                    ");
            builder.AddMarkupContent(134, "<span class=\"muted small\">Prinotor will let you know here when something needs you.</span>");
            builder.CloseElement();
        }

        // The Done list is shown to every viewer, but only a viewer with Who.CanChange gets the
        // Clear button, which calls Notices.ClearDone.
        if (_done.Count > 0)
        {
            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "notices-done-head");
            builder.AddMarkupContent(137, "<h3>Done</h3>");
            if (Who.CanChange)
            {
                builder.OpenElement(138, "button");
                builder.AddAttribute(139, "class", "link-btn small");
                builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Notices.ClearDone));
                builder.AddContent(141, "Clear");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(142, "\r\n                ");
            builder.OpenElement(143, "ul");
            builder.AddAttribute(144, "class", "notices-done");
            foreach (var done in _done)
            {
                builder.OpenElement(145, "li");
                // Failed entries get the "failed" class and the alert icon; all others get the
                // check icon.
                builder.AddAttribute(146, "class", done.Failed ? "failed" : "");
                builder.OpenComponent<Icon>(147);
                builder.AddComponentParameter(148, "Name", done.Failed ? "alert" : "check");
                builder.AddComponentParameter(149, "Size", 14);
                builder.CloseComponent();
                builder.AddMarkupContent(150, "\r\n                            ");
                builder.OpenElement(151, "div");
                builder.OpenElement(152, "strong");
                builder.AddContent(153, done.Title);
                builder.CloseElement();
                builder.AddContent(154, " ");
                builder.OpenElement(155, "span");
                builder.AddAttribute(156, "class", "muted small");
                builder.AddContent(157, Ago(done.WhenUtc));
                builder.CloseElement();
                builder.AddMarkupContent(158, "\r\n                                ");
                builder.OpenElement(159, "span");
                builder.AddAttribute(160, "class", "notices-done-text");
                builder.AddContent(161, done.Text);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Panel and notice changes can alter the loaded lists, so they go to OnChanged, which
        // reloads. Job and helper changes only touch values read during rendering, so OnLive just
        // repaints. Each subscription must be undone in Dispose, or the services would keep
        // calling into a disposed component.
        Panel.Changed += OnChanged;
        Notices.Changed += OnChanged;
        Jobs.Changed += OnLive;
        Helper.Changed += OnLive;
    }

    /// <summary>
    /// Loading here covers the first render. Later reloads come through OnChanged.
    /// </summary>
    protected override async Task OnParametersSetAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        if (!Panel.IsOpen) return;
        var role = Who.Viewer.Role;
        // The lambda passed to ViewerScope.Run assigns this local. When Who.CanChange is false the
        // call is skipped, and the list stays empty.
        IReadOnlyList<Notice> needs = [];
        // Only someone who can change things is asked.
        if (Who.CanChange) await ViewerScope.Run(() => needs = Notices.For(role));

        _needs = needs;
        // The done list is fetched for every viewer, by role and profile id.
        _done = Notices.Done(role, Who.Id);
    }

    /// <summary>
    /// Events may be raised outside the component's dispatcher. InvokeAsync moves the reload and
    /// the repaint onto it, and StateHasChanged runs after the await so the render sees the new
    /// lists.
    /// </summary>
    private void OnChanged() => InvokeAsync(async () =>
    {
        await LoadAsync();
        StateHasChanged();
    });

    /// <summary>
    /// This is the time of the last repaint triggered by OnLive. It starts at DateTime.MinValue, so
    /// the first event always repaints.
    /// </summary>
    private DateTime _liveShown;

    private void OnLive()
    {
        if (!Panel.IsOpen) return;
        // While work runs, at most twice a second; the change that ends it always shows.
        if (DateTime.UtcNow - _liveShown < TimeSpan.FromMilliseconds(500) && (Jobs.IsBusy || Helper.Busy)) return;
        _liveShown = DateTime.UtcNow;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// This records whether the previous render had the panel open, so the scroll call happens only
    /// when the panel goes from closed to open, not on every repaint.
    /// </summary>
    private bool _wasOpen;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (Panel.IsOpen && !_wasOpen && Panel.Focus is { } key)
        {
            // A script error is ignored; the panel still works without the scroll.
            try { await JS.InvokeVoidAsync("prinotor.showNotice", $"notice-{key}"); }
            catch (JSException) { }
        }
        _wasOpen = Panel.IsOpen;
    }

    private void Do(NoticeAction action)
    {
        // Run is invoked first, if present. When the action also has an Href, the panel is closed
        // before navigating. An action with neither does nothing.
        action.Run?.Invoke();
        if (action.Href is { } href)
        {
            Panel.Close();
            Nav.NavigateTo(href);
        }
    }

    private void Key(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") Panel.Close();
    }

    /// <summary>
    /// Ninety seconds ago gives "1 min ago", and 5 h 40 min ago gives "5 h ago". Anything a day or
    /// older shows the local weekday, day and short month. A time in the future gives a negative
    /// span, which shows "just now".
    /// </summary>
    private static string Ago(DateTime utc)
    {
        var span = DateTime.UtcNow - utc;
        if (span < TimeSpan.FromMinutes(1)) return "just now";
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes} min ago";
        if (span < TimeSpan.FromDays(1)) return $"{(int)span.TotalHours} h ago";
        return utc.ToLocalTime().ToString("ddd d MMM");
    }

    public void Dispose()
    {
        // These detach exactly the handlers attached in OnInitialized.
        Panel.Changed -= OnChanged;
        Notices.Changed -= OnChanged;
        Jobs.Changed -= OnLive;
        Helper.Changed -= OnLive;
    }
}
