/*
 * Renders the vault page by hand through a RenderTreeBuilder and wraps it all in a PremiumGate for
 * the vault feature. The view is chosen by three checks in order: is private mode already on, does
 * this page hold a session, and otherwise what the vault service reports as its status. Unlocking
 * runs the passcode check off the render thread. A session that comes back, or one that arrives
 * through the handoff service, is adopted: the player stops and the private copy starts. Events
 * from the vault, handoff and copy services are subscribed in OnInitialized and removed in
 * Dispose, and the handlers change page state only inside InvokeAsync.
 */
using Prinotor.Core.Licensing;
using Prinotor.Core.Profiles;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Pages;

// The private vault page. It is behind the premium gate, unlocks the vault with a passcode and then
// opens private Prinotor in its own tab.
[Route("/private")]
public class Private : ComponentBase, IDisposable
{
    /// <summary>
    /// Vault state as last read from the vault service; RenderLocked shows a checking message while
    /// it is null.
    /// </summary>
    VaultStatus? _status;
    /// <summary>
    /// When not null, this page holds an unlocked session, which picks the unlocked view and adds
    /// the Lock button to the header.
    /// </summary>
    PrivateSession? _session;
    /// <summary>
    /// Message from a failed unlock. Refresh clears it, and so does the start of each unlock
    /// attempt.
    /// </summary>
    string? _error;
    // The passcode, cleared the moment the field is submitted.
    string _passphrase = "";
    /// <summary>
    /// True while an unlock is in flight; it disables both the passcode field and the submit
    /// button.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Entry link for the running copy. Null while one is being fetched or after Reset, which shows
    /// the getting-a-link text instead of the button.
    /// </summary>
    string? _link;

    [Inject] VaultHandoff Handoff { get; set; } = default!;
    [Inject] PlayerState Player { get; set; } = default!;
    [Inject] PrivateMode Mode { get; set; } = default!;
    [Inject] PrivateCopy Copy { get; set; } = default!;
    [Inject] PrivateVaultService Vault { get; set; } = default!;

    // The file that sets all of this up. Shown as a command to run from an administrator PowerShell
    // for anyone who'd rather do it by hand than use the box above.
    static string ScriptPath => ToolScripts.Find("Set-PrivateVault.ps1");

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match elements between renders. Each
    /// render method uses its own range (10s, 30s, 60s, 100s, 140s, 180s) so they never collide.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Private vault · Prinotor")));
        builder.CloseComponent();

        builder.OpenComponent<PremiumGate>(3);
        builder.AddComponentParameter(4, "Feature", Feature.PrivateVault);
        // RenderVault is passed as the gate's ChildContent, so the gate decides whether any of the
        // vault UI is drawn.
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderVault);
        builder.CloseComponent();
    }

    void RenderVault(RenderTreeBuilder b)
    {
        b.OpenElement(10, "header");
        b.AddAttribute(11, "class", "page-head");
        b.AddMarkupContent(12, "<h1>Private vault</h1>");
        if (_session != null)
        {
            b.OpenElement(13, "button");
            b.AddAttribute(14, "class", "btn danger");
            // Wrapped in an EventCallback so the page re-renders once LockNow finishes.
            b.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LockNow));
            AddIcon(b, 16, "lock", 16);
            b.AddContent(19, " Lock");
            b.CloseElement();
        }
        b.CloseElement();

        // Private mode outranks any session: while it is on, the in-private card shows whatever
        // _session holds.
        if (Mode.IsOn) RenderInPrivateMode(b);
        else if (_session == null) RenderLocked(b);
        else RenderUnlocked(b);
    }

    void RenderInPrivateMode(RenderTreeBuilder b)
    {
        b.OpenElement(30, "div");
        b.AddAttribute(31, "class", "vault-card");
        b.OpenElement(32, "div");
        b.AddAttribute(33, "class", "vault-icon ready");
        AddIcon(b, 34, "lock", 34);
        b.CloseElement();
        b.AddMarkupContent(37, "<h2>You're in private Prinotor</h2>");
        b.OpenElement(38, "p");
        b.AddAttribute(39, "class", "muted");
        b.AddContent(40, "Everything here (libraries, tags, people, notes, chats) is kept on the vault (");
        // The trailing backslash is trimmed, so a path such as V:\ is shown as V:.
        b.AddContent(41, Mode.VaultPath.TrimEnd('\\'));
        b.AddContent(42, "), encrypted with it.");
        b.CloseElement();
        // The extra-disks paragraph appears only when at least one extra vault path exists.
        if (Mode.ExtraVaultPaths.Count > 0)
        {
            b.OpenElement(43, "p");
            b.AddAttribute(44, "class", "muted small");
            b.AddContent(45, "Your extra vault disks: ");
            b.AddContent(46, string.Join(", ", Mode.ExtraVaultPaths.Select(v => v.TrimEnd('\\'))));
            b.AddContent(47, ". Add a folder on any of them to a library (Libraries), and drag files between disks on the Organize page.");
            b.CloseElement();
        }
        b.OpenElement(48, "button");
        b.AddAttribute(49, "class", "btn danger");
        // The handler is a plain string, so it is rendered as a browser-side JavaScript call to
        // prinotor.privateLock and not as a .NET callback.
        b.AddAttribute(50, "onclick", "prinotor.privateLock()");
        AddIcon(b, 51, "lock", 16);
        b.AddContent(54, " Lock now");
        b.CloseElement();
        b.CloseElement();
    }

    void RenderLocked(RenderTreeBuilder b)
    {
        b.OpenElement(60, "div");
        b.AddAttribute(61, "class", "vault-card");
        b.OpenElement(62, "div");
        // The ready class is added only when the status says the vault can unlock; a null status
        // leaves the class as "vault-icon ".
        b.AddAttribute(63, "class", "vault-icon " + (_status?.CanUnlock == true ? "ready" : ""));
        AddIcon(b, 64, "lock", 34);
        b.CloseElement();

        if (_status == null)
        {
            b.AddMarkupContent(67, "<p class=\"muted\">Checking…</p>");
        }
        else if (!_status.PolicyEnabled)
        {
            RenderPolicyOff(b, _status);
        }
        else if (!_status.CanUnlock)
        {
            b.OpenElement(68, "h2");
            // The heading tells a user who is not permitted apart from a vault that cannot be
            // reached.
            b.AddContent(69, !_status.UserAllowed ? "Not allowed" : "Vault not available");
            b.CloseElement();
            b.OpenElement(70, "p");
            b.AddContent(71, _status.Message);
            b.CloseElement();
            AddVaultPart<VaultOptions>(b, 72, _status);
            // The options part shows for any blocked status, but the disk list only when the user
            // is allowed.
            if (_status.UserAllowed) AddVaultPart<VaultDisks>(b, 75, _status);
        }
        else
        {
            RenderUnlockForm(b, _status);
        }
        b.CloseElement();
    }

    void RenderPolicyOff(RenderTreeBuilder b, VaultStatus status)
    {
        b.AddMarkupContent(100, "<h2>Private viewing is off</h2>");
        b.AddMarkupContent(101, "<p>This is the default. Private photos and videos are never scanned, searched, tagged, organised or backed up, and the vault can't be opened from this app until a Windows <strong>administrator</strong> turns it on.</p>");
        AddVaultPart<VaultOptions>(b, 102, status);

        b.OpenElement(105, "details");
        b.AddAttribute(106, "class", "vault-help");
        b.AddMarkupContent(107, "<summary>Or do it by hand</summary>");
        b.OpenElement(108, "ol");
        b.AddMarkupContent(109, "<li>Create a VeraCrypt volume for your private files and pick the drive letter it will mount as (for example <code>V:</code>).</li>");
        b.OpenElement(110, "li");
        b.AddContent(111, "Open ");
        b.AddMarkupContent(112, "<strong>PowerShell as administrator</strong> and run:");
        b.OpenElement(113, "pre");
        // The command is built with the current Windows domain and user name, so the pasted text
        // allows this account, for example DOMAIN\name.
        b.AddContent(114, "powershell -ExecutionPolicy Bypass -File \"");
        b.AddContent(115, ScriptPath);
        b.AddContent(116, "\" -Enable -VaultPath V:\\ -AllowUser \"");
        b.AddContent(117, Environment.UserDomainName);
        b.AddContent(118, "\\");
        b.AddContent(119, Environment.UserName);
        b.AddContent(120, "\"");
        b.CloseElement();
        b.AddMarkupContent(121, "\n                        It asks you to choose a vault passcode (separate from your VeraCrypt password) and stores only a salted hash of it.\n                    ");
        b.CloseElement();
        b.AddMarkupContent(122, "<li>Restart Prinotor. Mount the volume in VeraCrypt whenever you want to look, then type <kbd>/</kbd> <kbd>p</kbd> anywhere in the app to enter your passcode.</li>");
        b.CloseElement();
        b.AddMarkupContent(123, "<p class=\"muted small\">To turn it off again: the same script with <code>-Disable</code>. A standard Windows account can't change this setting.</p>");
        b.CloseElement();
    }

    void RenderUnlockForm(RenderTreeBuilder b, VaultStatus status)
    {
        b.AddMarkupContent(140, "<h2>Unlock the vault</h2>");
        b.OpenElement(141, "p");
        b.AddAttribute(142, "class", "muted");
        b.AddContent(143, status.Message);
        b.CloseElement();
        AddVaultPart<VaultDisks>(b, 144, status);

        b.OpenElement(147, "form");
        b.AddAttribute(148, "class", "vault-form");
        // Submit goes to UnlockAsync, and the preventDefault attribute below stops the browser
        // from doing a native form post.
        b.AddAttribute(149, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, UnlockAsync));
        b.AddEventPreventDefaultAttribute(150, "onsubmit", true);
        b.OpenElement(151, "input");
        b.AddAttribute(152, "type", "password");
        b.AddAttribute(153, "autocomplete", "off");
        b.AddAttribute(154, "placeholder", "Passcode");
        b.AddAttribute(155, "disabled", _busy);
        // Hand-written two-way binding: the value is formatted from _passphrase and oninput writes
        // it back, with null turned into "". SetUpdatesAttributeName tells the renderer that the
        // browser updates value.
        b.AddAttribute(156, "value", BindConverter.FormatValue(_passphrase));
        b.AddAttribute(157, "oninput", EventCallback.Factory.CreateBinder(this, value => _passphrase = value ?? "", _passphrase));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.OpenElement(158, "button");
        b.AddAttribute(159, "class", "btn primary");
        b.AddAttribute(160, "type", "submit");
        // Disabled while busy or while the field is empty.
        b.AddAttribute(161, "disabled", _busy || string.IsNullOrEmpty(_passphrase));
        b.AddContent(162, _busy ? "Checking…" : "Unlock");
        b.CloseElement();
        b.CloseElement();

        if (_error != null)
        {
            b.OpenElement(163, "p");
            b.AddAttribute(164, "class", "error");
            b.AddContent(165, _error);
            b.CloseElement();
        }
        b.AddMarkupContent(166, "<p class=\"muted small\">Shortcut: type <kbd>/</kbd> then <kbd>p</kbd> anywhere in the app.</p>");
        b.AddMarkupContent(167, "<p class=\"muted small\">Unlocking opens <strong>private Prinotor</strong>: the whole app, for what's on the vault, with everything it learns kept on the vault.</p>");
    }

    void RenderUnlocked(RenderTreeBuilder b)
    {
        b.OpenElement(180, "div");
        b.AddAttribute(181, "class", "vault-card");
        b.OpenElement(182, "div");
        b.AddAttribute(183, "class", "vault-icon ready");
        AddIcon(b, 184, "lock", 34);
        b.CloseElement();

        // A start error takes precedence over the running check and offers a retry.
        var error = Copy.Error;
        if (error != null)
        {
            b.AddMarkupContent(187, "<h2>Private Prinotor didn't start</h2>");
            b.OpenElement(188, "p");
            b.AddAttribute(189, "class", "error");
            b.AddContent(190, error);
            b.CloseElement();
            b.OpenElement(191, "button");
            b.AddAttribute(192, "class", "btn");
            // Retry calls StartCopy, which starts the copy again with the current session.
            b.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartCopy));
            AddIcon(b, 194, "refresh", 16);
            b.AddContent(197, " Try again");
            b.CloseElement();
        }
        else if (!Copy.IsRunning)
        {
            // Shown between StartCopy and the copy reporting that it is running.
            b.AddMarkupContent(198, "<h2>Opening private Prinotor…</h2>");
            b.AddMarkupContent(199, "<div class=\"progress indeterminate vault-progress\"><div></div></div>");
            b.AddMarkupContent(200, "<p class=\"muted small\">It's starting with its own catalog on the vault. This takes a few seconds.</p>");
        }
        else
        {
            b.AddMarkupContent(201, "<h2>Private Prinotor is open</h2>");
            b.AddMarkupContent(202, "<p class=\"muted\">Photos, videos, documents, tags, people, organize and Ask Prinotor, for what's on the vault. Everything it keeps stays on the vault.</p>");
            var link = _link;
            if (link != null)
            {
                b.OpenElement(203, "a");
                b.AddAttribute(204, "class", "btn primary vault-open");
                b.AddAttribute(205, "href", link);
                b.AddAttribute(206, "target", "_blank");
                b.AddAttribute(207, "rel", "noopener");
                // Besides opening the link in a new tab, the click runs NextLinkAsync so the
                // button soon carries a fresh link.
                b.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextLinkAsync));
                AddIcon(b, 209, "lock", 16);
                b.AddMarkupContent(212, " Open private Prinotor\n                ");
                b.CloseElement();
            }
            else
            {
                b.AddMarkupContent(213, "<p class=\"muted small\">Getting a link…</p>");
            }
            b.OpenElement(214, "p");
            b.AddAttribute(215, "class", "muted small");
            b.AddContent(216, "It opens in its own tab. Locks when you press Lock (here or there), dismount the vault, quit Prinotor, or after ");
            // The idle timeout is cut to whole minutes by the int cast, so 15.5 minutes would show
            // as 15.
            b.AddContent(217, (int)PrivateVaultService.IdleTimeout.TotalMinutes);
            b.AddContent(218, " minutes without using it.");
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Uses three consecutive sequence numbers from sequence. Callers leave that room: the icon at
    /// 16 takes 16 to 18, and the next content is at 19.
    /// </summary>
    static void AddIcon(RenderTreeBuilder b, int sequence, string name, int size)
    {
        b.OpenComponent<Icon>(sequence);
        b.AddComponentParameter(sequence + 1, "Name", name);
        b.AddComponentParameter(sequence + 2, "Size", size);
        b.CloseComponent();
    }

    /// <summary>
    /// Also takes three sequence numbers. OnChanged is wired to Refresh, so a change made inside
    /// the child clears the error and re-reads the status.
    /// </summary>
    void AddVaultPart<TComponent>(RenderTreeBuilder b, int sequence, VaultStatus status) where TComponent : IComponent
    {
        b.OpenComponent<TComponent>(sequence);
        b.AddComponentParameter(sequence + 1, "Status", status);
        b.AddComponentParameter(sequence + 2, "OnChanged", EventCallback.Factory.Create(this, Refresh));
        b.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Each subscription here has a matching removal in Dispose.
        Vault.Locked += OnLocked;
        Handoff.Arrived += OnHandoff;
        Copy.Changed += OnCopyChanged;
        Refresh();
    }

    /// <summary>
    /// Runs once before the first render, so the status is usually known when the page first draws.
    /// </summary>
    void Refresh()
    {
        _error = null;
        _status = Vault.Status();
    }

    async Task UnlockAsync()
    {
        // Guards against submitting an empty passcode.
        if (string.IsNullOrEmpty(_passphrase)) return;
        _busy = true;
        _error = null;
        // The passcode is copied to a local and the field is emptied before the await, so the
        // re-render shows an empty field and the busy state while the check runs.
        var pass = _passphrase;
        _passphrase = "";
        StateHasChanged();

        // Unlocking is slow, so it runs off this thread while the page says it's checking.
        var (session, error) = await ViewerScope.Run(() => Vault.Unlock(pass));
        // Busy is cleared on both outcomes.
        _busy = false;
        if (session == null)
        {
            // On failure the error is shown and the status is read again so the view matches the
            // vault's current state.
            _error = error;
            _status = Vault.Status();
            return;
        }
        Adopt(session);
    }

    void Adopt(PrivateSession session)
    {
        var old = _session;
        // An earlier, different session is locked by its token before it is replaced, so the page
        // never holds two. The same session adopted twice, for example through the handoff event
        // and again on first render, is left alone.
        if (old != null && !ReferenceEquals(old, session)) Vault.Lock(old.Token);
        _session = session;
        Player.Stop();
        StartCopy();
    }

    void StartCopy()
    {
        var s = _session;
        // The start task is not awaited; its progress reaches the page through Copy.Changed and
        // Copy.Error. The session is captured in s, so a later change to _session does not affect
        // this start.
        if (s != null) ViewerScope.Run(() => Copy.StartAsync(s));
    }

    // A session handed over from elsewhere is taken up here.
    void OnHandoff() => InvokeAsync(() =>
    {
        // When no session is pending, nothing changes.
        var session = Handoff.Take();
        if (session != null) { Adopt(session); StateHasChanged(); }
    });

    // The entry link is only asked for while the copy is running.
    void OnCopyChanged() => InvokeAsync(async () =>
    {
        // When the copy is not running, the link is cleared, which hides the open button.
        _link = Copy.IsRunning ? await Copy.EntryLinkAsync() : null;
        StateHasChanged();
    });

    async Task NextLinkAsync()
    {
        // Once the link has been followed, fetch a fresh one.
        await Task.Delay(800);
        _link = await Copy.EntryLinkAsync();
    }

    // On first render, take a pending handoff, or pick up a private copy that is still running.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        var handed = Handoff.Take();
        // A pending handoff wins; the return skips the running-copy check.
        if (handed != null) { Adopt(handed); StateHasChanged(); return; }

        // Outside private mode, a copy that is already running (for example when the page is
        // opened again) is picked up with the vault's active session and a new link, without
        // asking for the passcode.
        if (!Mode.IsOn && Copy.IsRunning)
        {
            _session = Vault.ActiveSession;
            _link = await Copy.EntryLinkAsync();
            StateHasChanged();
        }
    }

    async Task LockNow()
    {
        var session = _session;
        // The session is locked by its token, then Reset clears the page whatever the result.
        if (session != null) Vault.Lock(session.Token);
        Reset();
        await Task.CompletedTask;
    }

    // The vault was locked elsewhere.
    void OnLocked()
    {
        var session = _session;
        // Reacts only when this page's own session reports locked, and the reset is marshalled
        // through InvokeAsync because the event can come from outside the renderer's context.
        if (session != null && session.IsLocked)
            InvokeAsync(() => { Reset(); StateHasChanged(); });
    }

    void Reset()
    {
        // Clears the session, link and passcode and re-reads the status; _error is left as it was.
        _session = null;
        _link = null;
        _passphrase = "";
        _status = Vault.Status();
    }

    public void Dispose()
    {
        // Removes the three handlers added in OnInitialized, so the services stop calling into a
        // page that is gone.
        Vault.Locked -= OnLocked;
        Handoff.Arrived -= OnHandoff;
        Copy.Changed -= OnCopyChanged;
    }
}
