using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// The "add to playlist" sheet that opens from every three-dot menu. It pins
/// itself over the screen, names the thing you're adding, lists your playlists
/// and lets you create a new one in place. When it closes it reports a line we
/// can show somewhere, so adding to a playlist always says what it did.
/// </summary>
public class AddToPlaylistDialog : ComponentBase
{
    [Inject] private CatalogDb Catalog { get; set; } = default!;

    /// <summary>Rows are tinted a bit differently per playlist, so the list is easier to scan.</summary>
    // The colour of a playlist's little square — so a list of playlists doesn't
    // read as a list of plain rows. Derived from its id, so it's the same every time.
    public static int PlaylistHue(long id) => (int)((id * 67 + 210) % 360);

    /// <summary>The songs to add.</summary>
    [Parameter] public IReadOnlyList<long> MediaIds { get; set; } = Array.Empty<long>();

    /// <summary>What was added ("the current queue", a song's name…), shown under the title.</summary>
    [Parameter] public string Subject { get; set; } = "";

    /// <summary>
    /// Opening matters, not just being open: the per-opening state is reset only when this goes
    /// from false to true (see OnParametersSet).
    /// </summary>
    [Parameter] public bool Visible { get; set; }

    /// <summary>Closes with one line about what happened — or null if nothing did.</summary>
    [Parameter] public EventCallback<string?> OnClose { get; set; }

    private IReadOnlyList<Playlist> _playlists = Array.Empty<Playlist>();
    /// <summary>
    /// Playlists added to during this opening. Their rows turn disabled so the same songs aren't
    /// added to one playlist twice.
    /// </summary>
    private readonly HashSet<long> _added = new();
    private string _newName = "";
    /// <summary>
    /// Only the most recent add is kept, so closing reports just that one. For example, adding 3
    /// songs to A then B closes with "Added 3 song(s) to “B”".
    /// </summary>
    private string? _message;
    private bool _wasVisible;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Hiding renders nothing but clears nothing; the reset happens on the next open.
        if (!Visible) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal sheet");
        // Clicks inside the sheet would otherwise bubble to the backdrop and close it.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        // Head: what this is, what's being added, and a close button.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-head");
        builder.OpenElement(8, "div");
        builder.AddMarkupContent(9, "<div class=\"sheet-kicker\">Add to playlist</div>\n");
        builder.OpenElement(10, "strong");
        builder.AddAttribute(11, "class", "sheet-title");
        builder.AddContent(12, Subject);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n<span class=\"spacer\"></span>\n");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "icon-btn");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenComponent<Icon>(17);
        builder.AddComponentParameter(18, "Name", "x");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n\n");

        // A new playlist, made and filled in one go.
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "sheet-new");
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "placeholder", "New playlist name");
        builder.AddAttribute(24, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddAttribute(25, "value", BindConverter.FormatValue(_newName));
        // Updated on every keystroke, so the Create button's disabled state and Enter both see the
        // current text.
        builder.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _newName = value ?? "", _newName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n");
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", "btn primary");
        // Enter bypasses this button, so CreateAsync checks for a blank name again.
        builder.AddAttribute(30, "disabled", string.IsNullOrWhiteSpace(_newName));
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
        builder.OpenComponent<Icon>(32);
        builder.AddComponentParameter(33, "Name", "plus");
        builder.AddComponentParameter(34, "Size", 14);
        builder.CloseComponent();
        builder.AddContent(35, " Create & add");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n\n");

        // The existing playlists.
        builder.OpenElement(37, "ul");
        builder.AddAttribute(38, "class", "sheet-list");
        if (_playlists.Count == 0)
            builder.AddMarkupContent(39, "<li class=\"muted small sheet-empty\">No playlists yet. Type a name above to create your first one.</li>");

        foreach (var p in _playlists)
        {
            var done = _added.Contains(p.Id);
            builder.OpenElement(40, "li");
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", "sheet-row " + (done ? "done" : ""));
            builder.AddAttribute(43, "disabled", done);
            // foreach gives each iteration its own p, so each row adds to its own playlist.
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddTo(p)));

            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "class", "pl-cover");
            builder.AddAttribute(47, "style", "--h:" + PlaylistHue(p.Id));
            builder.OpenComponent<Icon>(48);
            builder.AddComponentParameter(49, "Name", "music");
            builder.AddComponentParameter(50, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n");

            builder.OpenElement(52, "span");
            builder.AddAttribute(53, "class", "sheet-name");
            builder.AddContent(54, p.Name);
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n");

            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "muted small");
            builder.AddContent(58, p.ItemCount);
            builder.AddContent(59, " song(s)");
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n");

            builder.OpenElement(61, "span");
            builder.AddAttribute(62, "class", "sheet-action");
            if (done)
            {
                builder.OpenComponent<Icon>(63);
                builder.AddComponentParameter(64, "Name", "check");
                builder.AddComponentParameter(65, "Size", 16);
                builder.CloseComponent();
                builder.AddContent(66, " ");
                builder.AddMarkupContent(67, "<span>Added</span>");
            }
            else
            {
                builder.OpenComponent<Icon>(68);
                builder.AddComponentParameter(69, "Name", "plus");
                builder.AddComponentParameter(70, "Size", 16);
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Parameter updates while already open must not wipe the ticks or the half-typed name.
        if (Visible && !_wasVisible)
        {
            _playlists = Catalog.GetPlaylists();
            _added.Clear();
            _newName = "";
            _message = null;
        }
        _wasVisible = Visible;
    }

    /// <summary>Adds straight away and keeps the sheet open, so you can add one and pick another.</summary>
    private void AddTo(Playlist p)
    {
        Catalog.AddToPlaylist(p.Id, MediaIds);
        _added.Add(p.Id);
        _message = $"Added {MediaIds.Count} song(s) to “{p.Name}”";
        // Reloaded so the song count on each row includes what was just added.
        _playlists = Catalog.GetPlaylists();
    }

    private async Task CreateAsync()
    {
        // Reached by Enter too, where the disabled button doesn't stop it.
        if (string.IsNullOrWhiteSpace(_newName)) return;
        var p = Catalog.CreatePlaylist(_newName);
        Catalog.AddToPlaylist(p.Id, MediaIds);
        // Unlike adding to an existing playlist, creating closes the sheet at once. This line
        // replaces any earlier "Added…" message.
        await OnClose.InvokeAsync($"Created “{p.Name}” with {MediaIds.Count} song(s)");
    }

    private async Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await CreateAsync();
    }

    /// <summary>
    /// Null when nothing was added this time, so the caller has nothing to show.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync(_message);
}
