/*
 * Lets the user choose where a tool's new files are saved: a library from
 * ToolsOutput.Destinations, a location typed under it, or a folder chosen in a FolderPicker. The
 * current choice lives in the injected ToolsState as S.Output and is read again on every render.
 * Each change (select, text box, picked folder) goes through Save, which clears any error,
 * replaces S.Output and persists it through UiPrefs. OnPicked turns an absolute folder back into a
 * library id plus a relative path. Open asks S.Output.Ensure for a directory and shows it in
 * Explorer, reporting failures in _error.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;

namespace Prinotor.Web.Components.Shared;

/// <summary>Where a tool's new files go: a location inside one of the libraries, in a "Made with Prinotor" folder, saved through <see cref="Prefs"/>.</summary>
public class OutputPicker : ComponentBase
{
    /// <summary>
    /// Key passed to Prefs.Save on every change; renaming it writes choices under a different key.
    /// </summary>
    public const string PrefKey = "tools.madewith";

    [Inject] private CatalogDb Catalog { get; set; } = null!;
    [Inject] private RootRegistry Roots { get; set; } = null!;
    [Inject] private UiPrefs Prefs { get; set; } = null!;
    /// <summary>
    /// Holds the current ToolsOutput that rendering reads and Save replaces.
    /// </summary>
    [Inject] private ToolsState S { get; set; } = null!;

    /// <summary>
    /// True while the FolderPicker is shown; the Browse button sets it and OnPicked clears it
    /// whenever the picker closes.
    /// </summary>
    private bool _browsing;
    /// <summary>
    /// Message shown under the row; OnPicked and Open set it, and every Save clears it.
    /// </summary>
    private string? _error;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Recomputed on each render, so the options follow the current roots and catalog.
        var destinations = ToolsOutput.Destinations(Roots, Catalog);
        // May be null, in which case the select gets a null value.
        var pick = S.Output.Root(Roots, Catalog);
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "output-pick made-with");
        __builder.OpenElement(2, "span");
        __builder.AddAttribute(3, "class", "output-pick-label");
        __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(4);
        __builder.AddComponentParameter(5, "Name", (object?)("folder"));
        __builder.AddComponentParameter(6, "Size", (object?)(15));
        __builder.CloseComponent();
        __builder.AddContent(7, " New files go to");
        __builder.CloseElement();
        // With no destinations, only the hint is shown; the select, location box and buttons are
        // not rendered.
        if (destinations.Count == 0)
        {
            __builder.AddMarkupContent(8, "<span class=\"muted small\">Add a Photos &amp; videos library first (Libraries): what the tools make is saved in it.</span>");
        }
        else
        {
            __builder.OpenElement(9, "select");
            __builder.AddAttribute(10, "value", (object?)(pick?.Id));
            // Uses onchange rather than a binding: the selected value comes from S.Output on each
            // render, so a choice sticks only once OnRoot saves it.
            __builder.AddAttribute(11, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnRoot));
            __builder.AddAttribute(12, "aria-label", "Library");
            __builder.AddAttribute(13, "title", "The library it's saved in");
            foreach (var d in destinations)
            {
                __builder.OpenElement(14, "option");
                __builder.AddAttribute(15, "value", (object?)(d.Id));
                __builder.AddContent(16, d.Label);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\n        ");
            __builder.AddMarkupContent(18, "<span class=\"muted\">\\</span>\n        ");
            __builder.OpenElement(19, "input");
            __builder.AddAttribute(20, "class", "output-pick-name");
            // The box shows S.Output.SafeLocation, while OnLocation stores the edited text in
            // Location.
            __builder.AddAttribute(21, "value", (object?)(S.Output.SafeLocation));
            __builder.AddAttribute(22, "placeholder", "(top of the library)");
            __builder.AddAttribute(23, "title", "Where in that library; leave empty for the top");
            __builder.AddAttribute(24, "aria-label", "Location in the library");
            __builder.AddAttribute(25, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnLocation));
            __builder.CloseElement();
            __builder.AddMarkupContent(26, "\n        ");
            __builder.OpenElement(27, "span");
            __builder.AddAttribute(28, "class", "muted");
            __builder.AddContent(29, "\\ ");
            __builder.OpenElement(30, "strong");
            __builder.AddContent(31, "Made with Prinotor");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(32, "\n        ");
            __builder.OpenElement(33, "button");
            __builder.AddAttribute(34, "class", "btn small");
            // Only flips the flag; the next render passes it to the FolderPicker as Visible.
            __builder.AddAttribute(35, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _browsing = true));
            __builder.AddAttribute(36, "title", "Pick a folder inside one of your libraries");
            __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(37);
            __builder.AddComponentParameter(38, "Name", (object?)("folder"));
            __builder.AddComponentParameter(39, "Size", (object?)(13));
            __builder.CloseComponent();
            __builder.AddMarkupContent(40, " Browse…");
            __builder.CloseElement();
            __builder.AddMarkupContent(41, "\n        ");
            __builder.OpenElement(42, "button");
            __builder.AddAttribute(43, "class", "btn small ghost pc-only");
            __builder.AddAttribute(44, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Open));
            __builder.AddAttribute(45, "title", "Open it in File Explorer");
            __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(46);
            __builder.AddComponentParameter(47, "Name", (object?)("external"));
            __builder.AddComponentParameter(48, "Size", (object?)(13));
            __builder.CloseComponent();
            __builder.AddContent(49, " Open");
            __builder.CloseElement();
            __builder.AddMarkupContent(50, "\n        ");
            __builder.OpenElement(51, "span");
            __builder.AddAttribute(52, "class", "muted small made-with-subs");
            __builder.AddMarkupContent(53, "\n            Inside it:\n");
            foreach (var f in ToolsOutput.ToolFolders)
            {
                __builder.OpenElement(54, "span");
                __builder.AddAttribute(55, "class", "made-with-sub");
                __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(56);
                __builder.AddComponentParameter(57, "Name", (object?)("folder"));
                __builder.AddComponentParameter(58, "Size", (object?)(12));
                __builder.CloseComponent();
                __builder.AddContent(59, " ");
                __builder.AddContent(60, f);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        if (_error != null)
        {
            __builder.OpenElement(61, "span");
            __builder.AddAttribute(62, "class", "callout warn small made-with-error");
            __builder.OpenComponent<Prinotor.Web.Components.Shared.Icon>(63);
            __builder.AddComponentParameter(64, "Name", (object?)("alert"));
            __builder.AddComponentParameter(65, "Size", (object?)(13));
            __builder.CloseComponent();
            __builder.AddContent(66, " ");
            __builder.AddContent(67, _error);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(68, "\n\n");
        __builder.OpenComponent<Prinotor.Web.Components.Shared.FolderPicker>(69);
        __builder.AddComponentParameter(70, "Visible", (object?)(_browsing));
        __builder.AddComponentParameter(71, "Title", (object?)("Where should the “Made with Prinotor” folder go?"));
        // Opens the picker at the current folder, e.g. root D:\Photos with location "Trips" gives
        // D:\Photos\Trips; an empty location gives the root itself. It is null when no root
        // resolves.
        __builder.AddComponentParameter(72, "StartPath", (object?)(S.Output.Root(Roots, Catalog) is { } start ? Path.Combine(start.Path, S.Output.SafeLocation) : null));
        __builder.AddComponentParameter(73, "OnClose", (Microsoft.AspNetCore.Components.EventCallback<string?>)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string?>(this, OnPicked));
        __builder.CloseComponent();
}

    private void OnRoot(ChangeEventArgs e)
    {
        // Option values are ids rendered as text; a null or non-numeric value leaves the output
        // unchanged. The with-copy keeps the current Location.
        if (long.TryParse(e.Value?.ToString(), out var id))
        {
            Save(S.Output with { RootId = id });
        }
    }

    /// <summary>
    /// The typed text goes through ToolsOutput.Clean with "" as its second argument; the with-copy
    /// keeps RootId.
    /// </summary>
    private void OnLocation(ChangeEventArgs e) => Save(S.Output with { Location = ToolsOutput.Clean(e.Value?.ToString(), "") });

    private void OnPicked(string? path)
    {
        // Cleared first, so the picker closes on cancel and on a rejected folder as well.
        _browsing = false;
        if (path == null)
        {
            return;
        }
        // Trailing backslashes are trimmed on both sides so "D:\Photos\" and "D:\Photos" compare
        // equal.
        var full = Path.GetFullPath(path).TrimEnd('\\');
        var drives = ToolsOutput.Destinations(Roots, Catalog);
        // Matches a root equal to the folder or one it lies under; appending "\" keeps D:\Photos2
        // from matching D:\Photos. When libraries nest, the longest path wins, e.g.
        // D:\Photos\Family\2020 picks D:\Photos\Family over D:\Photos. Comparison ignores case.
        var root = drives.Where(r => full.Equals(r.Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(r.Path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)).OrderByDescending(r => r.Path.Length).FirstOrDefault();
        // No Save happens here, so the previous output is kept and only the message appears.
        if (root is null)
        {
            _error = $"Pick a folder inside one of your Photos & videos libraries ({string.Join(", ", drives.Select(d => d.Label))}), so what the tools make shows up in Prinotor.";
            return;
        }
        // Relative to the chosen root, e.g. D:\Photos\Family\2020 under D:\Photos\Family gives
        // "2020"; picking the root itself gives ".", which is stored as "" for the top.
        var relative = Path.GetRelativePath(root.Path, full);
        // The relative path is stored as is, without passing through ToolsOutput.Clean.
        Save(new ToolsOutput(root.Id, relative is "." ? "" : relative));
    }

    private void Open()
    {
        try
        {
            // Ensure yields a directory path or null. IO and access errors from it, or from
            // starting Explorer, become the message; other exception types are not caught here.
            var dir = S.Output.Ensure(Roots, Catalog);
            if (dir != null)
            {
                // ArgumentList passes the directory as a single argument, so paths with spaces
                // need no quoting.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe") { ArgumentList = { dir }, UseShellExecute = false });
            }
            else
            {
                _error = "That folder can't be used (it's reserved or the library isn't connected).";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _error = "Couldn't make the folder: " + ex.Message;
        }
    }

    private void Save(ToolsOutput output)
    {
        // Clears any message left by an earlier pick or open.
        _error = null;
        S.Output = output;
        Prefs.Save(PrefKey, output);
    }
}
