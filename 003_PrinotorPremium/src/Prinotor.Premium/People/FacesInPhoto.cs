/*
 * Shows the faces detected in one photo, each with its confirmed or suggested person, and lets the
 * viewer confirm, reject, name or skip them. OnParametersSetAsync calls LoadAsync once per file
 * id, and LoadAsync fills _faces and _people inside ViewerScope.Run. BuildRenderTree draws only
 * from those two lists. The handlers NameAsync and NotAsync write through FaceService or CatalogDb
 * and then call LoadAsync again, so the next render shows the change.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Prinotor.Premium.People;

/// <summary>The "People in this photo" list on a photo's info panel: the detected faces,
/// each either named (with "Not them") or suggested ("<name>?") with a "Who is this?"
/// picker.</summary>
public class FacesInPhoto : ComponentBase
{
    [Parameter, EditorRequired] public MediaFile File { get; set; } = default!;
    [Parameter] public bool ReadOnly { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private CatalogDb Catalog { get; set; } = default!;
    [Inject] private FaceService Faces { get; set; } = default!;

    /// <summary>
    /// Each detected face with its match, if any; while this is empty the component renders
    /// nothing.
    /// </summary>
    private IReadOnlyList<(MediaFace Face, FaceMatch? Match)> _faces = Array.Empty<(MediaFace, FaceMatch?)>();
    private IReadOnlyList<Person> _people = Array.Empty<Person>();
    /// <summary>
    /// Id of the file whose faces are loaded, null before the first load.
    /// </summary>
    private long? _loadedFor;

    protected override async Task OnParametersSetAsync()
    {
        // Parameters are set again on every parent re-render, so comparing ids keeps the queries
        // for a change of photo only.
        if (_loadedFor == File.Id) return;
        _loadedFor = File.Id;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Only _faces is cleared here, which is enough because BuildRenderTree returns early when
        // it is empty.
        if (!Faces.IsInstalled || File.Kind != MediaKind.Photo)
        {
            _faces = Array.Empty<(MediaFace, FaceMatch?)>();
            return;
        }
        // The ViewerScope.Run callback writes its results into these locals, and they reach the
        // fields only after it completes; the casts give the locals the interface types the
        // callback assigns.
        var faces = Array.Empty<(MediaFace, FaceMatch?)>() as IReadOnlyList<(MediaFace, FaceMatch?)>;
        var people = Array.Empty<Person>() as IReadOnlyList<Person>;
        await ViewerScope.Run(() => { faces = Faces.FacesIn(File.Id); people = Catalog.GetPeople(); });
        _faces = faces!;
        _people = people!;
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // Returning without output hides the whole section, heading included.
        if (_faces.Count == 0) return;
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "info-section");
        builder.OpenElement(2, "h3");
        builder.AddContent(3, "People in this photo ");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "muted small");
        builder.AddContent(6, "(");
        builder.AddContent(7, _faces.Count);
        builder.AddContent(8, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n        ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "photo-faces");
        // A sure match whose person is found shows the name, plus "Not them" when editable.
        // Otherwise an editable face gets a picker, with a suggestion button when the person is
        // found, and a read-only face shows "Not named".
        foreach (var (face, match) in _faces)
        {
            // The suggestion may name a person who is no longer in the list; fall back
            // to treating that face as unnamed.
            var who = match is { } m ? _people.FirstOrDefault(p => p.Id == m.PersonId) : null;
            // The "named" class depends on sure alone, so a sure match whose person is missing
            // keeps it while falling through to the picker or "Not named".
            var sure = match?.IsSure == true;
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "photo-face " + (sure ? "named" : ""));
            builder.OpenElement(14, "img");
            builder.AddAttribute(15, "src", "/media/faces/" + face.Id + "/crop");
            builder.AddAttribute(16, "alt");
            builder.AddAttribute(17, "loading", "lazy");
            builder.CloseElement();
            if (sure && who is not null)
            {
                builder.OpenElement(18, "strong");
                builder.AddAttribute(19, "class", "ellipsis-inline");
                builder.AddAttribute(20, "title", who.Name);
                builder.AddContent(21, who.Name);
                builder.CloseElement();
                if (!ReadOnly)
                {
                    builder.OpenElement(22, "button");
                    builder.AddAttribute(23, "class", "link-btn small");
                    builder.AddAttribute(24, "title", "That's not " + who.Name);
                    // The lambda captures this iteration's face and person, so each button acts on
                    // its own face.
                    builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => NotAsync(face, who)));
                    builder.AddContent(26, "Not them");
                    builder.CloseElement();
                }
            }
            else if (!ReadOnly)
            {
                if (who is not null)
                {
                    builder.OpenElement(27, "button");
                    builder.AddAttribute(28, "class", "btn small");
                    builder.AddAttribute(29, "title", "Yes, this is " + who.Name);
                    // The id is passed as text so the button goes through the same parsing path in
                    // NameAsync as the picker.
                    builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => NameAsync(face, who.Id.ToString())));
                    builder.AddContent(31, who.Name);
                    builder.AddContent(32, "?");
                    builder.CloseElement();
                }
                builder.OpenElement(33, "select");
                // An empty value keeps the placeholder option selected after each render.
                builder.AddAttribute(34, "value", "");
                // e.Value is the chosen option's value: a person id, "new", "skip", or empty for
                // the placeholder, which fails the parse in NameAsync and changes nothing.
                builder.AddAttribute(35, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => NameAsync(face, e.Value?.ToString())));
                builder.AddAttribute(36, "title", "Who is this?");
                builder.OpenElement(37, "option");
                builder.AddAttribute(38, "value");
                builder.AddContent(39, "Who is this?");
                builder.CloseElement();
                foreach (var p in _people)
                {
                    builder.OpenElement(40, "option");
                    builder.AddAttribute(41, "value", p.Id);
                    builder.AddContent(42, p.Name);
                    builder.CloseElement();
                }
                builder.OpenElement(43, "option");
                builder.AddAttribute(44, "value", "new");
                builder.AddMarkupContent(45, "+ New person…");
                builder.CloseElement();
                builder.AddMarkupContent(46, "\n                            ");
                builder.OpenElement(47, "option");
                builder.AddAttribute(48, "value", "skip");
                builder.AddContent(49, "Skip");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(50, "<span class=\"muted small\">Not named</span>");
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// For example, "42" parses to person 42, which is confirmed for the face before the list
    /// reloads. "skip" marks just this face as skipped.
    /// </summary>
    private async Task NameAsync(MediaFace f, string? value)
    {
        if (value == "skip")
        {
            Faces.Skip(new[] { f.Id });
            await LoadAsync();
            return;
        }
        long personId;
        if (value == "new")
        {
            // This calls the browser's prompt; if the name is blank or the prompt is cancelled,
            // the method returns before any person is created.
            var name = await JS.InvokeAsync<string?>("prompt", "Name:", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            personId = Catalog.AddPerson(name!).Id;
        }
        else if (!long.TryParse(value, out personId)) return;
        Faces.Confirm(f.Id, personId);
        await LoadAsync();
    }

    private async Task NotAsync(MediaFace f, Person who)
    {
        // Only this person's references on this face are deleted; references on other faces stay.
        // The rejection is recorded after these deletions.
        foreach (var r in Catalog.GetPersonReferences(who.Id).Where(r => r.FaceId == f.Id))
            Catalog.DeletePersonReference(r.Id);
        Faces.Reject(f.Id, who.Id);
        await LoadAsync();
    }
}
