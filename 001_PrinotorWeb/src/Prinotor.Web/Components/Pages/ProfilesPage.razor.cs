/*
 * Renders the Profiles settings page by hand with RenderTreeBuilder, where the owner edits their
 * own name, picture and PIN and manages household profiles. On initialization it copies the owner
 * name, the user's tag names and every stored profile into mutable Draft objects. Inputs and chips
 * write straight into those drafts, so changes stay local until a button handler passes them to
 * ProfileService. Each handler runs the service call through Run, which shows either a flash
 * message or an ArgumentException's text, and most handlers then call Load to rebuild all drafts
 * from the service. Library chips come from RootRegistry, and folder suggestions come from a
 * per-library cache of catalog queries.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Licensing;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Pages;

/// <summary>Settings → Profiles: who can use this Prinotor, what each one sees and its PIN.</summary>
[Route("/profiles")]
[Route("/settings/profiles")]
public class ProfilesPage : ComponentBase
{
    /// <summary>
    /// The null! initializers only quiet nullable warnings; Blazor sets these injected properties
    /// before OnInitialized runs.
    /// </summary>
    [Inject] private PremiumState PremiumUi { get; set; } = null!;
    [Inject] private LicenseService License { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private CatalogDb Catalog { get; set; } = null!;
    [Inject] private TagService Tags { get; set; } = null!;
    [Inject] private RootRegistry Roots { get; set; } = null!;
    [Inject] private ProfileSession Who { get; set; } = null!;
    [Inject] private ProfileService Profiles { get; set; } = null!;

    /// <summary>
    /// One editable copy per stored profile. Load replaces the whole list, so unsaved edits on any
    /// card are lost whenever another action reloads.
    /// </summary>
    private List<Draft> _drafts = [];
    /// <summary>
    /// Bound to the owner name input. Its trimmed value is compared with Profiles.OwnerName on each
    /// render to enable or disable the Save name button.
    /// </summary>
    private string _ownerName = "";
    /// <summary>
    /// The user's tag names, sorted case-insensitively, shared by every draft's "Tags to block"
    /// chips.
    /// </summary>
    private List<string> _tags = [];
    /// <summary>
    /// Folder suggestions keyed by library id, filled lazily by FoldersOf and kept for the
    /// component's lifetime. Files catalogued meanwhile don't show until the page is created again.
    /// </summary>
    private readonly Dictionary<long, List<string>> _folders = new();
    /// <summary>
    /// Owner PIN entry and its confirmation. SavePin compares the two and clears both once
    /// validation passes.
    /// </summary>
    private string _pin = "";
    private string _pin2 = "";
    /// <summary>
    /// Name for the next profile. Both Add buttons stay disabled while it is blank after trimming.
    /// </summary>
    private string _newName = "";

    /// <summary>Which profile's picture is being changed, if any.</summary>
    private Draft? _iconFor;

    /// <summary>
    /// The owner has no Draft, so its picture dialog has a separate flag and uses id 0.
    /// </summary>
    private bool _ownerIcon;
    /// <summary>
    /// Run resets both before each action and then sets exactly one of them.
    /// </summary>
    private string? _message, _error;

    /// <summary>
    /// Sequence numbers are fixed constants, and helpers use consecutive offsets from a base.
    /// AddIcon at 15 takes 15–17, so the next item uses 18; new elements must pick numbers outside
    /// these ranges.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddComponentParameter(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "Profiles · Settings · Prinotor")));
        b.CloseComponent();
        b.OpenComponent<SettingsTabs>(3);
        b.AddComponentParameter(4, "Active", "profiles");
        b.CloseComponent();
        b.AddMarkupContent(5, "<header class=\"page-head\"><div><h1>Profiles</h1>\n        <span class=\"muted small\">Share Prinotor at home. Family profiles can do everything except delete, hide and your settings; Kids profiles only browse and play. Each sees only what you allow and keeps its own favorites, Watch later and \"continue watching\".</span></div></header>");
        // With profiles disabled the method returns right after the header, so no cards, dialogs
        // or messages render.
        if (!Profiles.Enabled)
        {
            b.AddMarkupContent(6, "<div class=\"callout\">Profiles are for everyday Prinotor. Private Prinotor is yours alone.</div>");
            return;
        }

        BuildOwnerCard(b);
        BuildProfilesCard(b);

        // The pattern binds a non-null _iconFor. The dialog's OnClose sets it back to null, which
        // removes the dialog on the next render. RoleClass is "kids" for Kids and "family" for any
        // other role.
        if (_iconFor is { } picked)
        {
            b.OpenComponent<ProfileIconDialog>(310);
            b.AddComponentParameter(311, "Id", picked.Id);
            b.AddComponentParameter(312, "Name", picked.Name);
            b.AddComponentParameter(313, "RoleClass", picked.Role == ProfileRole.Kids ? "kids" : "family");
            b.AddComponentParameter(314, "OnClose", EventCallback.Factory.Create<bool>(this, _ => _iconFor = null));
            b.CloseComponent();
        }
        // Id 0L is the same id the owner avatar uses. No RoleClass is passed here.
        if (_ownerIcon)
        {
            b.OpenComponent<ProfileIconDialog>(315);
            b.AddComponentParameter(316, "Id", 0L);
            b.AddComponentParameter(317, "Name", Profiles.OwnerName);
            b.AddComponentParameter(318, "OnClose", EventCallback.Factory.Create<bool>(this, _ => _ownerIcon = false));
            b.CloseComponent();
        }
        if (_message is not null)
        {
            b.OpenElement(320, "p");
            b.AddAttribute(321, "class", "flash");
            AddIcon(b, 322, "check", 14);
            b.AddContent(325, " ");
            b.AddContent(326, _message);
            b.CloseElement();
        }
        if (_error is not null)
        {
            b.OpenElement(327, "p");
            b.AddAttribute(328, "class", "error");
            b.AddContent(329, _error);
            b.CloseElement();
        }
    }

    /// <summary>
    /// The owner section: avatar and name with Save, then PIN status, two PIN inputs, and
    /// Set/Change and Remove buttons.
    /// </summary>
    private void BuildOwnerCard(RenderTreeBuilder b)
    {
        b.OpenElement(10, "section");
        b.AddAttribute(11, "class", "card");
        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "card-head");
        b.OpenElement(14, "h2");
        AddIcon(b, 15, "lock", 18);
        b.AddContent(18, " You (owner)");
        b.CloseElement();
        b.AddMarkupContent(19, " <span class=\"muted small\">Your name and picture on \"Who's using Prinotor?\" and in the sidebar.</span>");
        b.CloseElement();

        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "profile-row");
        b.OpenElement(22, "button");
        b.AddAttribute(23, "class", "avatar-btn editable");
        b.AddAttribute(24, "title", "Change your picture");
        // Both the avatar and the Picture button below open the same owner dialog.
        b.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _ownerIcon = true));
        b.OpenComponent<ProfileAvatar>(26);
        b.AddComponentParameter(27, "Id", 0L);
        b.AddComponentParameter(28, "Name", _ownerName);
        b.CloseComponent();
        b.OpenElement(29, "span");
        b.AddAttribute(30, "class", "avatar-edit");
        AddIcon(b, 31, "edit", 10);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(34, " ");
        b.OpenElement(35, "input");
        b.AddAttribute(36, "class", "grow");
        b.AddAttribute(37, "maxlength", 30);
        b.AddAttribute(38, "placeholder", "Owner");
        b.AddAttribute(39, "aria-label", "Your name");
        BindText(b, 40, _ownerName, v => _ownerName = v);
        b.CloseElement();
        b.AddMarkupContent(42, " ");
        b.OpenElement(43, "button");
        b.AddAttribute(44, "class", "btn primary small");
        // Comparing the trimmed text to the stored name keeps untouched or whitespace-only changes
        // from being saved; " Ann " against a stored "Ann" leaves the button disabled.
        b.AddAttribute(45, "disabled", _ownerName.Trim() == Profiles.OwnerName);
        b.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveOwnerName));
        b.AddContent(47, "Save name");
        b.CloseElement();
        b.AddMarkupContent(48, " ");
        b.OpenElement(49, "button");
        b.AddAttribute(50, "class", "btn small");
        b.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _ownerIcon = true));
        AddIcon(b, 52, "image", 14);
        b.AddContent(55, " Picture");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(56, "h3");
        b.AddAttribute(57, "class", "owner-pin-head");
        b.AddContent(58, "PIN ");
        b.OpenElement(59, "span");
        b.AddAttribute(60, "class", "muted small");
        // The status wording and the button label below both follow HasOwnerPin as read on this
        // render.
        b.AddContent(61, Profiles.HasOwnerPin
            ? "· set. Prinotor asks for it when you pick your profile."
            : "· not set yet. Needed before you add a profile.");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(62, "div");
        b.AddAttribute(63, "class", "profile-row");
        PinInput(b, 64, "New PIN (4–8 digits)", "New PIN", _pin, v => _pin = v);
        b.AddMarkupContent(73, " ");
        PinInput(b, 74, "Same PIN again", "Confirm PIN", _pin2, v => _pin2 = v);
        b.AddMarkupContent(83, " ");
        b.OpenElement(84, "button");
        b.AddAttribute(85, "class", "btn primary small");
        // Only the length is checked here. Matching and the digit rule are checked in SavePin.
        b.AddAttribute(86, "disabled", _pin.Length < 4);
        b.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePin));
        b.AddContent(88, Profiles.HasOwnerPin ? "Change PIN" : "Set PIN");
        b.CloseElement();
        // Remove PIN appears only when an owner PIN exists.
        if (Profiles.HasOwnerPin)
        {
            b.OpenElement(89, "button");
            b.AddAttribute(90, "class", "btn ghost small");
            b.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemovePinAsync));
            b.AddContent(92, "Remove PIN");
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(93, "<p class=\"muted small\">Keep it somewhere safe: it keeps the owner's side locked while other profiles exist.</p>");
        b.CloseElement();
    }

    /// <summary>
    /// Renders one card per draft, then the row that adds a profile with the chosen role.
    /// </summary>
    private void BuildProfilesCard(RenderTreeBuilder b)
    {
        b.OpenElement(100, "section");
        b.AddAttribute(101, "class", "card");
        b.OpenElement(102, "div");
        b.AddAttribute(103, "class", "card-head");
        b.OpenElement(104, "h2");
        AddIcon(b, 105, "user", 18);
        b.AddContent(108, " Profiles");
        b.CloseElement();
        b.AddMarkupContent(109, " <span class=\"muted small\">Each sees only the libraries you tick, minus folders and tags you block. Marked scenes are always skipped for Kids.</span>");
        b.CloseElement();

        foreach (var draft in _drafts)
            BuildDraft(b, draft);

        b.OpenElement(280, "div");
        b.AddAttribute(281, "class", "profile-row");
        b.OpenElement(282, "input");
        b.AddAttribute(283, "class", "grow");
        b.AddAttribute(284, "maxlength", 30);
        b.AddAttribute(285, "placeholder", "Name, e.g. a partner's or child's name");
        b.AddAttribute(286, "aria-label", "New profile name");
        BindText(b, 287, _newName, v => _newName = v);
        b.CloseElement();
        b.AddMarkupContent(289, " ");
        // The two Add buttons take ranges 290–297 and 299–306 (AddProfileButton uses base to
        // base+7).
        AddProfileButton(b, 290, ProfileRole.Family, " Add Family profile");
        b.AddMarkupContent(298, " ");
        AddProfileButton(b, 299, ProfileRole.Kids, " Add Kids profile");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Renders one profile's card: name, role, picture, Save and Delete, the PIN row for Family,
    /// library chips, blocked folders with the add row, and blocked tags.
    /// </summary>
    private void BuildDraft(RenderTreeBuilder b, Draft draft)
    {
        b.OpenElement(120, "div");
        // Only Family cards get the extra "family" class; Kids cards keep just "kids-card ".
        b.AddAttribute(121, "class", "kids-card " + (draft.Role == ProfileRole.Family ? "family" : ""));
        // Keying by profile id lets Blazor match each card to its profile when Load reorders or
        // removes drafts, instead of reusing DOM by position.
        b.SetKey(draft.Id);

        b.OpenElement(122, "div");
        b.AddAttribute(123, "class", "profile-row");
        b.OpenElement(124, "button");
        b.AddAttribute(125, "class", "avatar-btn editable");
        b.AddAttribute(126, "title", "Change " + draft.Name + "'s picture");
        // The avatar and the Picture button both set this same draft as the dialog target.
        b.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _iconFor = draft));
        b.OpenComponent<ProfileAvatar>(128);
        b.AddComponentParameter(129, "Id", draft.Id);
        b.AddComponentParameter(130, "Name", draft.Name);
        b.CloseComponent();
        b.OpenElement(131, "span");
        b.AddAttribute(132, "class", "avatar-edit");
        AddIcon(b, 133, "edit", 10);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(136, " ");
        b.OpenElement(137, "input");
        b.AddAttribute(138, "class", "grow");
        b.AddAttribute(139, "maxlength", 30);
        b.AddAttribute(140, "aria-label", "Profile name");
        // Edits go into draft.Name only. Nothing is stored until Save, and the button's title text
        // above uses the name as it stood at the last render.
        BindText(b, 141, draft.Name, v => draft.Name = v);
        b.CloseElement();
        b.AddMarkupContent(143, " ");
        b.OpenElement(144, "div");
        b.AddAttribute(145, "class", "segmented");
        b.AddAttribute(146, "role", "group");
        b.AddAttribute(147, "aria-label", "Kind of profile");
        // The role buttons only change draft.Role. Switching to Kids hides the PIN row at once,
        // but the role is stored only on Save.
        RoleButton(b, 148, draft, ProfileRole.Family, "Family", "Everything except deleting, hiding and your settings");
        b.AddMarkupContent(153, " ");
        RoleButton(b, 154, draft, ProfileRole.Kids, "Kids", "Browse and play only");
        b.CloseElement();
        b.AddMarkupContent(159, " ");
        b.OpenElement(160, "button");
        b.AddAttribute(161, "class", "btn small");
        b.AddAttribute(162, "title", "Pick an emoji and colour");
        b.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _iconFor = draft));
        AddIcon(b, 164, "image", 14);
        b.AddContent(167, " Picture");
        b.CloseElement();
        b.AddMarkupContent(168, " ");
        b.OpenElement(169, "button");
        b.AddAttribute(170, "class", "btn primary small");
        b.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Save(draft)));
        b.AddContent(172, "Save");
        b.CloseElement();
        b.AddMarkupContent(173, " ");
        b.OpenElement(174, "button");
        b.AddAttribute(175, "class", "icon-btn small danger-hover");
        b.AddAttribute(176, "title", "Delete this profile (with its favorites and Watch later; nothing else changes)");
        b.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(draft)));
        AddIcon(b, 178, "trash", 14);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(181, "p");
        b.AddAttribute(182, "class", "muted small");
        b.AddContent(183, draft.Role == ProfileRole.Family
            ? "Family: watch, play, tag, notes, people, albums, playlists, organize, edit photos and download. Not: delete, hide, Libraries, Tools, Backup or Profiles."
            : "Kids: watch, play, slideshows and favorites only. Marked scenes are always skipped.");
        b.CloseElement();

        // Per-profile PIN controls render only for Family drafts; a Kids draft shows none,
        // whatever its HasPin.
        if (draft.Role == ProfileRole.Family)
        {
            b.OpenElement(184, "div");
            b.AddAttribute(185, "class", "profile-row");
            b.OpenElement(186, "span");
            b.AddAttribute(187, "class", "muted small");
            b.AddContent(188, draft.HasPin ? "Has its own PIN." : "No PIN: opens straight away.");
            b.CloseElement();
            b.AddMarkupContent(189, " ");
            PinInput(b, 190, draft.HasPin ? "New PIN" : "Give it a PIN (optional)", "Profile PIN", draft.NewPin, v => draft.NewPin = v);
            b.AddMarkupContent(199, " ");
            b.OpenElement(200, "button");
            b.AddAttribute(201, "class", "btn small");
            // Disabled below four characters. SetPin applies the full 4–8 digit check.
            b.AddAttribute(202, "disabled", draft.NewPin.Length < 4);
            b.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPin(draft)));
            b.AddContent(204, draft.HasPin ? "Change PIN" : "Set PIN");
            b.CloseElement();
            if (draft.HasPin)
            {
                b.OpenElement(205, "button");
                b.AddAttribute(206, "class", "btn ghost small");
                b.AddAttribute(207, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveProfilePin(draft)));
                b.AddContent(208, "Remove PIN");
                b.CloseElement();
            }
            b.CloseElement();
        }

        b.AddMarkupContent(209, "<h3>Libraries they can see</h3>");
        b.OpenElement(210, "div");
        b.AddAttribute(211, "class", "filter-chips");
        // Each chip toggles that library id in the draft's Roots set. Unticking does not remove
        // blocked folders already listed for that library.
        foreach (var r in VisibleRoots)
        {
            var on = draft.Roots.Contains(r.Id);
            b.OpenElement(212, "button");
            b.AddAttribute(213, "type", "button");
            b.AddAttribute(214, "class", "pick-chip " + (on ? "on" : ""));
            b.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Flip(draft.Roots, r.Id)));
            b.AddContent(216, RootLabel(r));
            b.CloseElement();
        }
        b.CloseElement();

        b.AddMarkupContent(217, "<h3>Folders to block</h3>");
        b.OpenElement(218, "div");
        b.AddAttribute(219, "class", "filter-chips");
        // Each chip shows the library's current label, or "Library" when RootRegistry no longer
        // has that id. Its button removes that exact entry from the draft.
        foreach (var f in draft.Folders.ToList())
        {
            b.OpenElement(220, "span");
            b.AddAttribute(221, "class", "filter-chip");
            b.AddContent(222, Roots.Get(f.RootId)?.Label ?? "Library");
            b.AddMarkupContent(223, " › ");
            b.AddContent(224, f.Folder);
            b.OpenElement(225, "button");
            b.AddAttribute(226, "type", "button");
            b.AddAttribute(227, "title", "Unblock");
            b.AddAttribute(228, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => draft.Folders.Remove(f)));
            AddIcon(b, 229, "x", 12);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(232, "div");
        b.AddAttribute(233, "class", "profile-row");
        b.OpenElement(234, "select");
        b.AddAttribute(235, "aria-label", "Library");
        // The select writes the chosen library id into NewFolderRoot on change. It offers only
        // libraries ticked for this draft.
        b.AddAttribute(236, "value", BindConverter.FormatValue(draft.NewFolderRoot));
        b.AddAttribute(237, "onchange", EventCallback.Factory.CreateBinder(this, (long v) => draft.NewFolderRoot = v, draft.NewFolderRoot));
        b.SetUpdatesAttributeName("value");
        foreach (var l in VisibleRoots.Where(r => draft.Roots.Contains(r.Id)))
        {
            b.OpenElement(238, "option");
            b.AddAttribute(239, "value", l.Id);
            b.AddContent(240, l.Label);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(241, " ");
        b.OpenElement(242, "input");
        b.AddAttribute(243, "class", "grow");
        // The datalist id includes the profile id, so each card's folder input gets its own
        // suggestions.
        b.AddAttribute(244, "list", $"kids-folders-{draft.Id}");
        b.AddAttribute(245, "placeholder", "Folder, e.g. 2024\\Halloween");
        b.AddAttribute(246, "aria-label", "Folder to block");
        BindText(b, 247, draft.NewFolder, v => draft.NewFolder = v);
        b.CloseElement();
        b.AddMarkupContent(249, " ");
        b.OpenElement(250, "datalist");
        b.AddAttribute(251, "id", $"kids-folders-{draft.Id}");
        // The first card to show a library triggers a catalog query in FoldersOf; later renders
        // read from the cache.
        foreach (var folder in FoldersOf(draft.NewFolderRoot))
        {
            b.OpenElement(252, "option");
            b.AddAttribute(253, "value", folder);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(254, " ");
        b.OpenElement(255, "button");
        b.AddAttribute(256, "class", "btn small");
        // Blocked while the folder text is blank after trimming. AddFolder also rejects a missing
        // library.
        b.AddAttribute(257, "disabled", draft.NewFolder.Trim().Length == 0);
        b.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddFolder(draft)));
        AddIcon(b, 259, "plus", 14);
        b.AddContent(262, " Block");
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(263, "<h3>Tags to block</h3>");
        // With no tags, a hint replaces the chip list.
        if (_tags.Count == 0)
        {
            b.AddMarkupContent(264, "<p class=\"muted small\">No tags yet. Tag files (for example \"Scary\") and block the tag here.</p>");
        }
        else
        {
            b.OpenElement(265, "div");
            b.AddAttribute(266, "class", "filter-chips scroll");
            foreach (var t in _tags)
            {
                // draft.Tags compares case-insensitively, so a stored "scary" marks the chip
                // "Scary" as blocked.
                var blocked = draft.Tags.Contains(t);
                b.OpenElement(267, "button");
                b.AddAttribute(268, "type", "button");
                b.AddAttribute(269, "class", "pick-chip " + (blocked ? "on blocked" : ""));
                b.AddAttribute(270, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Flip(draft.Tags, t)));
                AddIcon(b, 271, "tag", 12);
                b.AddContent(274, " ");
                b.AddContent(275, t);
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Uses seq, seq+1 and seq+2, so callers leave three numbers for it.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    /// <summary>
    /// Hand-written form of binding on oninput. The current value is formatted into the attribute,
    /// and a binder calls set on every keystroke. SetUpdatesAttributeName tells the renderer the
    /// DOM changes "value" itself. Uses seq and seq+1.
    /// </summary>
    private void BindText(RenderTreeBuilder b, int seq, string value, Action<string> set)
    {
        b.AddAttribute(seq, "value", BindConverter.FormatValue(value));
        b.AddAttribute(seq + 1, "oninput", EventCallback.Factory.CreateBinder(this, set, value));
        b.SetUpdatesAttributeName("value");
    }

    /// <summary>
    /// Uses seq through seq+8 (BindText takes seq+7 and seq+8); 64 → 64–72, so the next item is 73.
    /// maxlength 8 matches the 4–8 digit rule, and inputmode only suggests a numeric keyboard.
    /// </summary>
    private void PinInput(RenderTreeBuilder b, int seq, string placeholder, string label, string value, Action<string> set)
    {
        b.OpenElement(seq, "input");
        b.AddAttribute(seq + 1, "type", "password");
        b.AddAttribute(seq + 2, "inputmode", "numeric");
        b.AddAttribute(seq + 3, "maxlength", "8");
        b.AddAttribute(seq + 4, "autocomplete", "new-password");
        b.AddAttribute(seq + 5, "placeholder", placeholder);
        b.AddAttribute(seq + 6, "aria-label", label);
        BindText(b, seq + 7, value, set);
        b.CloseElement();
    }

    /// <summary>
    /// Uses seq through seq+4, for example 148–152, with 153 next. The class is "active" only when
    /// the draft already has this role.
    /// </summary>
    private void RoleButton(RenderTreeBuilder b, int seq, Draft draft, ProfileRole role, string text, string title)
    {
        b.OpenElement(seq, "button");
        b.AddAttribute(seq + 1, "class", draft.Role == role ? "active" : "");
        b.AddAttribute(seq + 2, "title", title);
        b.AddAttribute(seq + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => draft.Role = role));
        b.AddContent(seq + 4, text);
        b.CloseElement();
    }

    /// <summary>
    /// Uses seq through seq+7, as AddIcon at seq+4 takes three numbers and the label takes seq+7.
    /// </summary>
    private void AddProfileButton(RenderTreeBuilder b, int seq, ProfileRole role, string text)
    {
        b.OpenElement(seq, "button");
        b.AddAttribute(seq + 1, "class", "btn primary small");
        b.AddAttribute(seq + 2, "disabled", _newName.Trim().Length == 0);
        b.AddAttribute(seq + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Add(role)));
        AddIcon(b, seq + 4, "plus", 14);
        b.AddContent(seq + 7, text);
        b.CloseElement();
    }

    /// <summary>
    /// Re-reads the stored name after Run, so the input shows what the service kept; after a
    /// failure it reverts to the old name.
    /// </summary>
    private void SaveOwnerName()
    {
        Run(() => Profiles.SetOwnerName(_ownerName), "Saved your name.");
        _ownerName = Profiles.OwnerName;
    }

    /// <summary>
    /// Skips Reserved libraries and sorts by the LibraryKind enum's order, then by label. It is
    /// evaluated anew on each enumeration.
    /// </summary>
    private IEnumerable<LibraryRoot> VisibleRoots => Roots.Roots.Values
        .Where(r => r.Kind != LibraryKind.Reserved)
        .OrderBy(r => r.Kind).ThenBy(r => r.Label);

    /// <summary>
    /// Reads the owner name once, then loads tags and drafts.
    /// </summary>
    protected override void OnInitialized()
    {
        _ownerName = Profiles.OwnerName;
        Load();
    }

    /// <summary>
    /// Rebuilds tag names and drafts from the services. Roots, folders and tags are copied into new
    /// collections, so toggling chips never touches the service's rule objects. A fresh Draft also
    /// resets NewPin and NewFolder to empty.
    /// </summary>
    private void Load()
    {
        _tags = Tags.Mine().Select(t => t.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        // NewFolderRoot starts at the first allowed library, or 0 when the profile has none. 0
        // empties the folder suggestions and makes AddFolder do nothing.
        _drafts = Profiles.Profiles.Select(k => new Draft
        {
            Id = k.Id,
            Name = k.Name,
            Role = k.Role,
            HasPin = k.HasPin,
            Roots = k.Rules.Roots.ToHashSet(),
            Folders = k.Rules.Folders.ToList(),
            Tags = k.Rules.Tags.ToHashSet(StringComparer.OrdinalIgnoreCase),
            NewFolderRoot = k.Rules.Roots.FirstOrDefault()
        }).ToList();
    }

    /// <summary>
    /// A Movies library labelled "Films" shows as "Movies · Films". Kinds without a case show the
    /// bare label.
    /// </summary>
    private static string RootLabel(LibraryRoot r) => r.Kind switch
    {
        LibraryKind.PersonalMedia => "Photos & videos · " + r.Label,
        LibraryKind.Movies => "Movies · " + r.Label,
        LibraryKind.Music => "Music · " + r.Label,
        LibraryKind.Documents => "Documents · " + r.Label,
        LibraryKind.Downloads => "Downloads · " + r.Label,
        _ => r.Label
    };

    /// <summary>
    /// Family gets every visible library; a Kids profile gets only those of the three listed kinds.
    /// </summary>
    private IEnumerable<long> DefaultRoots(ProfileRole role) =>
        // A new Kids profile starts on the family things (photos, videos, movies, music).
        VisibleRoots.Where(r => role == ProfileRole.Family
            || r.Kind is LibraryKind.PersonalMedia or LibraryKind.Movies or LibraryKind.Music).Select(r => r.Id);

    /// <summary>Folders that hold files in a library, for the "lock a folder" list.</summary>
    private List<string> FoldersOf(long rootId)
    {
        // Id 0 means no library is chosen, so no query runs and nothing is cached.
        if (rootId == 0) return [];
        if (_folders.TryGetValue(rootId, out var cached)) return cached;
        // Files flagged missing are left out, so their folders are not suggested.
        var files = Catalog.QueryMedia(new CatalogDb.MediaQuery { RootId = rootId, IncludeMissing = false });
        // Each file's directory becomes one or two entries. "2024\Halloween\Costumes" yields
        // "2024" and "2024\Halloween"; "Trips" yields "Trips". Files at the library root give ""
        // and are dropped. Duplicates are merged case-insensitively, then sorted.
        var list = files.Select(f => Path.GetDirectoryName(f.RelativePath) ?? "").Where(d => d.Length > 0)
            // The folder, plus first-level groups (year, "Group 1", …).
            .SelectMany(d => d.Split('\\') is { Length: > 1 } p ? new[] { p[0], p[0] + @"\" + p[1] } : new[] { d })
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
        // Stores the list under the library id and returns it, so later calls skip the query.
        return _folders[rootId] = list;
    }

    /// <summary>
    /// Remove returns false when the item is absent, and only then is it added, so each call
    /// toggles membership.
    /// </summary>
    private static void Flip<T>(HashSet<T> set, T item)
    {
        if (!set.Remove(item)) set.Add(item);
    }

    /// <summary>
    /// Normalizes the typed folder before blocking it. " /2024/Halloween/ " becomes
    /// "2024\Halloween": whitespace trimmed, slashes at either end stripped, forward slashes turned
    /// into backslashes.
    /// </summary>
    private void AddFolder(Draft d)
    {
        var folder = d.NewFolder.Trim().Trim('\\', '/').Replace('/', '\\');
        // Returns without clearing the input when the folder is empty or no library is chosen.
        if (folder.Length == 0 || d.NewFolderRoot == 0) return;
        // A folder already blocked for the same library, compared case-insensitively, is not added
        // twice. The input is cleared in both cases.
        if (!d.Folders.Any(f => f.RootId == d.NewFolderRoot && f.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase)))
            d.Folders.Add(new ProfileFolder(d.NewFolderRoot, folder));
        d.NewFolder = "";
    }

    /// <summary>
    /// Copies the draft's sets and list into new lists for the service.
    /// </summary>
    private static ProfileRules RulesOf(Draft d) => new(d.Roots.ToList(), d.Folders.ToList(), d.Tags.ToList());

    /// <summary>
    /// Only ArgumentException becomes the on-page error. Any other exception propagates out of the
    /// event handler.
    /// </summary>
    private void Run(Action action, string done)
    {
        _message = _error = null;
        try
        {
            action();
            _message = done;
        }
        catch (ArgumentException e) { _error = e.Message; }
    }

    private void SavePin()
    {
        // The match is checked before the digit rule. _message is cleared so a stale success never
        // shows beside the error. Both fields keep their text on these early returns so the user
        // can correct them.
        if (_pin != _pin2) { _message = null; _error = "The two PINs don't match."; return; }
        if (!CatalogDb.IsValidPin(_pin)) { _message = null; _error = "Use 4 to 8 digits."; return; }
        Run(() => Profiles.SetOwnerPin(_pin), "Owner PIN saved.");
        _pin = _pin2 = "";
    }

    /// <summary>
    /// Asks for confirmation only when other profiles exist; with none, the PIN is removed at once.
    /// Cancelling leaves the messages untouched.
    /// </summary>
    private async Task RemovePinAsync()
    {
        if (Profiles.HasProfiles && !await JS.InvokeAsync<bool>("confirm",
            "Remove the owner PIN?\n\nAnyone who picks \"Owner\" on \"Who's using Prinotor?\" will get in, "
            + "Kids profiles too, and can see everything, delete files and change settings. You can set a PIN again any time.")) return;
        Run(() => Profiles.SetOwnerPin(null), "Owner PIN removed.");
    }

    private void Add(ProfileRole role)
    {
        // Without the Profiles licence feature, the premium prompt opens and nothing is added.
        if (!License.Has(Feature.Profiles)) { PremiumUi.Open(Feature.Profiles); return; }
        // The new profile starts with DefaultRoots for its role and no blocked folders or tags.
        // The message text is built from the trimmed name before Run executes.
        Run(() => Profiles.Add(_newName, role, new ProfileRules(DefaultRoots(role).ToList(), [], [])),
            "Added " + _newName.Trim() + ". From now on Prinotor asks who's using it when it opens.");
        // The typed name is kept after a failure so it can be corrected. Load runs either way, so
        // the new card appears on success.
        if (_error is null) _newName = "";
        Load();
    }

    /// <summary>
    /// Stores this draft's name, role and rules, then reloads every draft, so unsaved changes on
    /// other cards revert to their stored values.
    /// </summary>
    private void Save(Draft d)
    {
        Run(() => Profiles.Update(d.Id, d.Name, d.Role, RulesOf(d)), "Saved " + d.Name.Trim() + ".");
        Load();
    }

    private void SetPin(Draft d)
    {
        // Uses the same validity check as the owner PIN. A valid NewPin is sent to the service,
        // and the Load that follows gives every draft an empty NewPin.
        if (!CatalogDb.IsValidPin(d.NewPin)) { _message = null; _error = "Use 4 to 8 digits."; return; }
        Run(() => Profiles.SetPin(d.Id, d.NewPin), d.Name.Trim() + " now asks for its PIN.");
        Load();
    }

    private void RemoveProfilePin(Draft d)
    {
        // A null PIN asks the service to remove this profile's PIN.
        Run(() => Profiles.SetPin(d.Id, null), d.Name.Trim() + " opens without a PIN now.");
        Load();
    }

    private async Task DeleteAsync(Draft d)
    {
        // The browser's confirm dialog gates the delete; cancelling returns without touching
        // messages or drafts.
        if (!await JS.InvokeAsync<bool>("confirm",
            $"Delete the profile \"{d.Name}\" with its favorites and Watch later? Nothing else changes."))
            return;
        Run(() => Profiles.Delete(d.Id), "Deleted " + d.Name + ".");
        Load();
    }

    /// <summary>
    /// Mutable working copy of one profile, holding the stored values plus the per-card input
    /// fields that exist only on this page.
    /// </summary>
    private sealed class Draft
    {
        public long Id;
        public string Name = "";
        public ProfileRole Role;
        public bool HasPin;
        /// <summary>
        /// Typed PIN for this profile. It is sent only by SetPin and emptied whenever Load rebuilds
        /// the drafts.
        /// </summary>
        public string NewPin = "";
        /// <summary>
        /// Ids of the libraries this profile may see.
        /// </summary>
        public HashSet<long> Roots = new();
        public List<ProfileFolder> Folders = new();
        /// <summary>
        /// Blocked tag names, compared case-insensitively like the tag chips.
        /// </summary>
        public HashSet<string> Tags = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Library chosen in the add-folder row; 0 means none.
        /// </summary>
        public long NewFolderRoot;
        public string NewFolder = "";
    }
}
