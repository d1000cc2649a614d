/*
 * Renders a full-screen viewer for whatever item ViewerState reports as current: a header with the
 * item's position and details and the action buttons, the preview image or an availability
 * message, and a note panel under it. Shared services raise events for viewer moves, favorites,
 * notes, the info panel and deletions. The component subscribes to them in OnInitialized and drops
 * them in Dispose, and each handler re-renders through InvokeAsync. Key, touch and button input
 * calls back into those same services. A _focus flag set by the handlers makes OnAfterRenderAsync
 * refocus the root div afterwards, so keystrokes keep reaching OnKey.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// Full-screen viewer. The ← → keys (or a swipe) move between items, Esc closes, "f" favorites,
/// "i" shows the info panel, "n" edits the note, "e" edits, "d" downloads, "Del" deletes.
/// Above the image: its position, name, date, size, location and who is in it. Under the
/// image: its note. The buttons:
///  - Heart: favorites.
///  - Send to TV: shows the picture on the TV.
///  - Info, Edit, Download, Show in Explorer and Delete, for those who may change things.
///    Delete moves it to Recently deleted, so it can be put back.
/// </summary>
public class PhotoViewer : ComponentBase, IDisposable
{
  [Inject] ICastSession Cast { get; set; } = null!;
  [Inject] ProfileSession Who { get; set; } = null!;
  [Inject] EditorState Editor { get; set; } = null!;
  [Inject] IJSRuntime JS { get; set; } = null!;
  [Inject] DeleteService Deleter { get; set; } = null!;
  [Inject] InfoPanelState Info { get; set; } = null!;
  [Inject] AnnotationService Notes { get; set; } = null!;
  [Inject] FavoriteService Favs { get; set; } = null!;
  [Inject] IPeople Faces { get; set; } = null!;
  [Inject] RootRegistry Roots { get; set; } = null!;
  [Inject] ViewerState Viewer { get; set; } = null!;
  [Inject] Downloader Dl { get; set; } = null!;
  /// <summary>
  /// Lists of people's names keyed by media id, reloaded from Faces in OnChanged. It starts empty,
  /// so the header leaves out the people section until names arrive.
  /// </summary>
  private IReadOnlyDictionary<long, IReadOnlyList<string>> _names = new Dictionary<long, IReadOnlyList<string>>();
  /// <summary>
  /// Id of the one item whose preview image fired onerror. Only one id is kept: if A fails and the
  /// user moves to B, B still loads its image; moving back to A shows the message without retrying.
  /// If B later fails too, A gets a fresh try.
  /// </summary>
  private long? _noPreview;
  /// <summary>
  /// Root div captured during render, used by OnAfterRenderAsync to take keyboard focus.
  /// </summary>
  private ElementReference _root;
  /// <summary>
  /// -1 means nothing is cached. Together with _annotation it forms the one-entry cache that
  /// AnnotationOf reads and OnNotesChanged clears.
  /// </summary>
  private long _annotationFor = -1;
  private MediaAnnotation _annotation = MediaAnnotation.Empty;
  /// <summary>
  /// A request to focus _root after the next render. Handlers set it and OnAfterRenderAsync clears
  /// it.
  /// </summary>
  private bool _focus;
  /// <summary>
  /// Where a one-finger touch started, compared against the touch-end point in TouchEnd.
  /// </summary>
  private double _touchX, _touchY;
  /// <summary>
  /// True only between a one-finger touchstart and the touchend that follows it.
  /// </summary>
  private bool _oneFinger;

  /// <summary>Render the component markup.</summary>
  /// <param name="__builder">The mutable builder receiving the rendered markup.</param>
  protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
    // When no item is current the component renders nothing at all.
    var photo = Viewer.Current;
    if (photo is not null) {
      __builder.OpenElement(0, "div");
      __builder.AddAttribute(1, "class", "viewer");
      // tabindex 0 makes the div focusable, which it must be to receive the keydown events that
      // OnKey handles.
      __builder.AddAttribute(2, "tabindex", "0");
      __builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, OnKey));
      __builder.AddElementReferenceCapture(4, __value => {_root = __value;});
      __builder.OpenElement(5, "div");
      __builder.AddAttribute(6, "class", "viewer-head");
      __builder.OpenElement(7, "span");
      // The position is shown counting from one: Index 0 of 12 items reads "1 / 12".
      __builder.AddContent(8, Viewer.Index + 1);
      __builder.AddContent(9, " / ");
      __builder.AddContent(10, Viewer.Items.Count);
      __builder.CloseElement();
      __builder.AddMarkupContent(11, "\r\n            ");
      __builder.AddMarkupContent(12, "<span class=\"sep\">·</span>\r\n            ");
      __builder.OpenElement(13, "strong");
      __builder.AddContent(14, photo.FileName);
      __builder.CloseElement();
      __builder.AddMarkupContent(15, "\r\n            ");
      __builder.AddMarkupContent(16, "<span class=\"sep\">·</span>\r\n            ");
      __builder.OpenElement(17, "span");
      __builder.AddContent(18, Format.Date(photo.ModifiedUtc));
      __builder.CloseElement();
      __builder.AddMarkupContent(19, "\r\n            ");
      __builder.AddMarkupContent(20, "<span class=\"sep\">·</span>\r\n            ");
      __builder.OpenElement(21, "span");
      __builder.AddContent(22, Format.Size(photo.Size));
      __builder.CloseElement();
      __builder.AddMarkupContent(23, "\r\n            ");
      __builder.AddMarkupContent(24, "<span class=\"sep\">·</span>\r\n            ");
      __builder.OpenElement(25, "span");
      __builder.AddAttribute(26, "class", "muted");
      __builder.AddContent(27, Roots.Location(photo));
      __builder.CloseElement();
      // GetValueOrDefault yields null for an id with no entry. Then neither the missing case nor
      // an empty list matches the pattern, and the people section is skipped.
      if (_names.GetValueOrDefault(photo.Id) is { Count: > 0 } who) {
        __builder.AddMarkupContent(28, "<span class=\"sep\">·</span>\r\n                ");
        __builder.OpenElement(29, "span");
        __builder.OpenComponent<Icon>(30);
        __builder.AddComponentParameter(31, "Name", "user");
        __builder.AddComponentParameter(32, "Size", 14);
        __builder.CloseComponent();
        __builder.AddContent(33, " ");
        __builder.AddContent(34, string.Join(", ", who));
        __builder.CloseElement();
      }
      __builder.AddMarkupContent(35, "<span class=\"spacer\"></span>");
      // Read once per render, so the button's class, tooltip and filled icon all agree.
      bool favorite = Favs.IsFavorite(photo.Id);
      __builder.OpenElement(36, "button");
      __builder.AddAttribute(37, "class", "icon-btn fav-viewer " + (favorite ? "on" : ""));
      __builder.AddAttribute(38, "title", favorite ? "Remove from favorites (F)" : "Add to favorites (F)");
      // The lambda captures the photo of this render, so the click toggles the item that was on
      // screen when it was drawn.
      __builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Favs.Toggle(photo.Id)));
      __builder.OpenComponent<Icon>(40);
      __builder.AddComponentParameter(41, "Name", "heart");
      __builder.AddComponentParameter(42, "Size", 20);
      __builder.AddComponentParameter(43, "Class", favorite ? "filled" : "");
      __builder.CloseComponent();
      __builder.CloseElement();
      __builder.AddMarkupContent(44, "\r\n            ");
      __builder.OpenComponent<CastMenu>(45);
      __builder.AddComponentParameter(46, "Where", "photo");
      // CastPhotoAsync reads Viewer.Current when a device is picked rather than using this
      // render's photo.
      __builder.AddComponentParameter(47, "OnPick", EventCallback.Factory.Create<CastDevice>(this, CastPhotoAsync));
      __builder.AddComponentParameter(48, "OnStop", EventCallback.Factory.Create(this, Cast.StopAsync));
      __builder.CloseComponent();
      // These buttons render only for profiles that can change things. The Del key additionally
      // requires IsOwner in OnKey.
      if (Who.CanChange) {
        __builder.OpenElement(49, "button");
        // The Info button is marked active only while the panel is showing this same item.
        __builder.AddAttribute(50, "class", "icon-btn " + (Info.File?.Id == photo.Id ? "active" : ""));
        __builder.AddAttribute(51, "title", "Info (I) · edit notes (N)");
        __builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Info.Toggle(photo)));
        __builder.OpenComponent<Icon>(53);
        __builder.AddComponentParameter(54, "Name", "info");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(55, "\r\n            ");
        __builder.OpenElement(56, "button");
        __builder.AddAttribute(57, "class", "btn small edit-btn");
        __builder.AddAttribute(58, "title", "Edit: remove the background, add things with AI, looks, text, frames (E)");
        __builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Editor.Open(photo)));
        __builder.OpenComponent<Icon>(60);
        __builder.AddComponentParameter(61, "Name", "sparkles");
        __builder.AddComponentParameter(62, "Size", 14);
        __builder.CloseComponent();
        __builder.AddContent(63, " Edit");
        __builder.CloseElement();
        __builder.AddMarkupContent(64, "\r\n            ");
        __builder.OpenElement(65, "button");
        __builder.AddAttribute(66, "class", "icon-btn");
        __builder.AddAttribute(67, "title", "Download (D) · save a copy to your Downloads folder");
        __builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Dl.FileAsync(photo)));
        __builder.OpenComponent<Icon>(69);
        __builder.AddComponentParameter(70, "Name", "download");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(71, "\r\n            ");
        __builder.OpenElement(72, "button");
        __builder.AddAttribute(73, "class", "icon-btn pc-only");
        __builder.AddAttribute(74, "title", "Show in Explorer");
        __builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Reveal(photo)));
        __builder.OpenComponent<Icon>(76);
        __builder.AddComponentParameter(77, "Name", "folder");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(78, "\r\n            ");
        __builder.OpenElement(79, "button");
        __builder.AddAttribute(80, "class", "icon-btn danger-hover owner-only");
        __builder.AddAttribute(81, "title", "Delete (Del) · moves it to Recently deleted");
        __builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DeleteAsync(photo)));
        __builder.OpenComponent<Icon>(83);
        __builder.AddComponentParameter(84, "Name", "trash");
        __builder.CloseComponent();
        __builder.CloseElement();
      }
      __builder.OpenElement(85, "button");
      __builder.AddAttribute(86, "class", "icon-btn");
      __builder.AddAttribute(87, "title", "Close (Esc)");
      __builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Viewer.Close));
      __builder.OpenComponent<Icon>(89);
      __builder.AddComponentParameter(90, "Name", "x");
      __builder.AddComponentParameter(91, "Size", 22);
      __builder.CloseComponent();
      __builder.CloseElement();
      __builder.CloseElement();
      __builder.AddMarkupContent(92, "\r\n        ");
      __builder.OpenElement(93, "div");
      __builder.AddAttribute(94, "class", "viewer-body");
      __builder.AddAttribute(95, "ontouchstart", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, TouchStart));
      __builder.AddAttribute(96, "ontouchend", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, TouchEnd));
      __builder.OpenElement(97, "button");
      __builder.AddAttribute(98, "class", "viewer-nav left");
      __builder.AddAttribute(99, "title", "Previous (←)");
      __builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Viewer.Move(-1)));
      __builder.OpenComponent<Icon>(101);
      __builder.AddComponentParameter(102, "Name", "left");
      __builder.AddComponentParameter(103, "Size", 30);
      __builder.CloseComponent();
      __builder.CloseElement();
      // There are three outcomes. An online item whose preview failed gets a codec message. Any
      // other online item gets the image. Every other availability gets a message naming that
      // availability in lower case.
      if (Roots.AvailabilityOf(photo) == Availability.Online && _noPreview == photo.Id) {
        __builder.AddMarkupContent(104, "<div class=\"viewer-msg\">No preview for this format on this PC (a Windows codec may be missing).</div>");
      }
      else if (Roots.AvailabilityOf(photo) == Availability.Online) {
        __builder.OpenElement(105, "img");
        // The ?v= value is the modified time in ticks, so editing the file changes the URL and the
        // browser fetches a new preview instead of reusing a cached one.
        __builder.AddAttribute(106, "src", "/media/" + photo.Id + "/preview?v=" + photo.ModifiedUtc.Ticks);
        __builder.AddAttribute(107, "alt", photo.FileName);
        __builder.AddAttribute(108, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, () => _noPreview = photo.Id));
        // Keying by id makes Blazor replace the img element when the item changes instead of
        // reusing it, so each element belongs to one item's load and its onerror.
        __builder.SetKey(photo.Id);
        __builder.CloseElement();
      } else {
        __builder.OpenElement(109, "div");
        __builder.AddAttribute(110, "class", "viewer-msg");
        __builder.AddContent(111, "This photo is ");
        __builder.AddContent(112, Roots.AvailabilityOf(photo).ToString().ToLowerInvariant());
        __builder.AddContent(113, ". Connect the drive and try again.");
        __builder.CloseElement();
      }
      __builder.OpenElement(114, "button");
      __builder.AddAttribute(115, "class", "viewer-nav right");
      __builder.AddAttribute(116, "title", "Next (→)");
      __builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Viewer.Move(1)));
      __builder.OpenComponent<Icon>(118);
      __builder.AddComponentParameter(119, "Name", "right");
      __builder.AddComponentParameter(120, "Size", 30);
      __builder.CloseComponent();
      __builder.CloseElement();
      __builder.CloseElement();
      // Goes through the cache, so re-renders of the same item do not call Notes.Get again.
      var note = AnnotationOf(photo);
      // The note panel shows only when the annotation has content and the profile can change
      // things. Clicking it opens the info panel straight into edit mode.
      if (!note.IsEmpty && Who.CanChange) {
        __builder.OpenElement(121, "div");
        __builder.AddAttribute(122, "class", "viewer-notes");
        __builder.AddAttribute(123, "title", "Click to edit (N)");
        __builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Info.Open(photo, edit: true)));
        if (note.Note.Length > 0) {
          __builder.OpenElement(125, "p");
          __builder.AddContent(126, note.Note);
          __builder.CloseElement();
        }
        if (note.Fields.Count > 0) {
          __builder.OpenElement(127, "div");
          __builder.AddAttribute(128, "class", "note-fields");
          foreach (var field in note.Fields) {
            __builder.OpenElement(129, "span");
            __builder.AddAttribute(130, "class", "note-field");
            __builder.OpenElement(131, "b");
            __builder.AddContent(132, field.Name);
            __builder.CloseElement();
            __builder.AddContent(133, " ");
            __builder.AddContent(134, field.Value);
            __builder.CloseElement();
          }
          __builder.CloseElement();
        }
        __builder.CloseElement();
      }
      __builder.CloseElement();
    }
  }

  /// <summary>Subscribe to the shell services this component reacts to.</summary>
  protected override void OnInitialized() {
    // Every subscription here has a matching removal in Dispose. The handlers may run outside the
    // renderer's context, which is why they re-render through InvokeAsync.
    Viewer.Changed += OnChanged;
    Favs.Changed += OnFav;
    Notes.Changed += OnNotesChanged;
    Info.Changed += OnInfo;
    Deleter.Deleted += OnDeleted;
  }

  /// <summary>
  /// The id and the new state are not needed; any favorite change just redraws the heart.
  /// </summary>
  private void OnFav(long id, bool on) => InvokeAsync(StateHasChanged);

  private void OnInfo() => InvokeAsync(() => {
    // When the info panel closes while the viewer is open, focus is requested back so the arrow
    // keys work again.
    if (!Info.IsOpen) {
      _focus = Viewer.IsOpen;
    }

    StateHasChanged();
  });

  /// <summary>
  /// Runs on every viewer change, such as a move, open, close or removal.
  /// </summary>
  private void OnChanged() {
    _focus = Viewer.IsOpen;
    var photo = Viewer.Current;
    // The info panel follows the viewer to the new item only if it is open, showing a different
    // item, and not in editing. While editing it stays on its own item.
    if (photo is not null && Info.IsOpen && Info.File?.Id != photo.Id && !Info.Editing) {
      Info.Open(photo);
    }

    if (Viewer.IsOpen && Faces.IsInstalled) {
      // If the names lookup throws, the error is swallowed and the previous names stay in place.
      try {
        _names = Faces.NamesByMedia();
      } catch {
      }
    }

    var shown = Viewer.Current;
    // While a photo is being cast, moving to a different item casts the new one to the same
    // device. The id check avoids re-sending the picture that is already showing.
    if (shown is not null && Cast.IsCasting && Cast.Media?.Kind == MediaKind.Photo && Cast.Media.Id != shown.Id && Cast.Device is { } tv) {
      InvokeAsync(() => Cast.CastAsync(tv, shown, 0));
    }

    InvokeAsync(StateHasChanged);
  }

  /// <summary>Focus the viewer once it's redrawn, so the arrows keep working.</summary>
  /// <param name="firstRender">Whether this is the first time the component has rendered.</param>
  protected override async Task OnAfterRenderAsync(bool firstRender) {
    // The flag is cleared before the await, so one request causes one focus attempt. A failed
    // attempt is ignored.
    if (_focus && Viewer.IsOpen) {
      _focus = false;
      try {
        await _root.FocusAsync();
      } catch {
      }
    }
  }

  /// <summary>Start tracking a one-finger swipe.</summary>
  /// <param name="e">Touch event data.</param>
  private void TouchStart(TouchEventArgs e) {
    // A touch with two or more fingers, such as a pinch, does not start a swipe, and any earlier
    // start is cancelled.
    _oneFinger = e.Touches.Length == 1;
    if (_oneFinger) {
      var touch = e.Touches[0];
      _touchX = touch.ClientX;
      _touchY = touch.ClientY;
    }
  }

  /// <summary>Move to the next/previous item on a one-finger swipe (or close the viewer).</summary>
  /// <param name="e">Touch event data.</param>
  private void TouchEnd(TouchEventArgs e) {
    // A touchend with no one-finger start before it, or with no changed touches, is ignored.
    if (!_oneFinger || e.ChangedTouches.Length == 0) {
      return;
    }

    _oneFinger = false;
    double dx = e.ChangedTouches[0].ClientX - _touchX, dy = e.ChangedTouches[0].ClientY - _touchY;
    // Horizontal swipes need more than 50px and must be 1.4 times the vertical distance. For
    // example, dx=-80 and dy=30 gives 80>50 and 80>42, so it moves to the next item, since a swipe
    // to the left goes forward. A downward swipe of dy=120 with dx=20 fails the horizontal test
    // and passes 120>110 and 120>28, so the viewer closes. A diagonal of dx=60, dy=50 does
    // nothing.
    if (Math.Abs(dx) > 50 && Math.Abs(dx) > Math.Abs(dy) * 1.4) {
      Viewer.Move(dx < 0 ? 1 : -1);
    }
    else if (dy > 110 && dy > Math.Abs(dx) * 1.4) {
      Viewer.Close();
    }
  }

  private void OnKey(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) {
    // Profiles that cannot change things get only the keys listed in index(): closing, paging,
    // space and f. Every other key returns here before the switch.
    if (!Who.CanChange && !index()) {
      return;
    }

    switch (e.Key) {
      case "Escape":
        Viewer.Close(); return;
      case "ArrowRight": case "PageDown": case " ":
        Viewer.Move(1); return;
      case "ArrowLeft": case "PageUp":
        Viewer.Move(-1); return;
      case "f": case "F": {
        if (Viewer.Current is { } f) {
          Favs.Toggle(f.Id);
        }

        return;
      }

      case "n": case "N": {
        if (Viewer.Current is { } f) {
          Info.Open(f, edit: true);
        }

        return;
      }

      case "i": case "I": {
        if (Viewer.Current is { } f) {
          Info.Toggle(f);
        }

        return;
      }

      // Del needs both a current item and an owner profile. Otherwise it matches no case and
      // nothing happens.
      case "Delete" when Viewer.Current is { } d && Who.IsOwner:
        DeleteAsync(d);
        return;
      case "e": case "E":
        // Opens the editor only when it is not already holding a file.
        if (Viewer.Current is { } ed && Editor.File is null) {
          Editor.Open(ed);
        }

        return;
      case "d": case "D":
        if (Viewer.Current is { } dl) {
          Dl.FileAsync(dl);
        }

        return;
    }

    // A local function reading the same event, used by the permission check at the top.
    bool index() {
      var key = e.Key;
      return key is "Escape" or "PageUp" or "ArrowRight" or "PageDown" or "ArrowLeft" or " " or "F" or "f";
    }
  }

  /// <summary>
  /// A one-entry cache. Notes.Get is called only when the item id differs from the cached one;
  /// otherwise the stored annotation is returned.
  /// </summary>
  private MediaAnnotation AnnotationOf(MediaFile f) {
    if (_annotationFor != f.Id) {
      _annotation = Notes.Get(f.Id);
      _annotationFor = f.Id;
    }

    return _annotation;
  }

  private void OnNotesChanged(long id) {
    // Only a change to the cached item clears the cache. Changes to other items just cause a
    // redraw.
    if (id == _annotationFor) {
      _annotationFor = -1;
    }

    InvokeAsync(StateHasChanged);
  }

  /// <summary>
  /// Deletions made anywhere remove those ids from the viewer's list, applied on the renderer's
  /// context.
  /// </summary>
  private void OnDeleted(IReadOnlyCollection<long> ids) => InvokeAsync(() => Viewer.Remove(ids));

  private async Task DeleteAsync(MediaFile f) {
    // The browser's confirm dialog takes focus. On cancel, focus is requested back and a render is
    // triggered so OnAfterRenderAsync performs it.
    if (!await JS.InvokeAsync<bool>("confirm", $"Delete “{f.FileName}”?\n\nIt goes to Recently deleted (in Settings), so you can restore it.")) {
      _focus = true;
      StateHasChanged();
      return;
    }

    // Deletes a one-item batch. If there are problems, only the first one is reported to the user.
    var result = Deleter.Delete(new[] { f });
    if (result.Problems.Count > 0) {
      await JS.InvokeVoidAsync("alert", $"Not deleted: {result.Problems[0]}");
    }

    // Focus is requested only if the viewer is still open by this point.
    _focus = Viewer.IsOpen;
  }

  private async Task CastPhotoAsync(CastDevice device) {
    // Does nothing if the viewer has no current item by the time a device is picked.
    if (Viewer.Current is { } f) {
      await Cast.CastAsync(device, f);
    }
  }

  private void Reveal(MediaFile f) {
    // Reveals the file only when its path can be resolved. Otherwise the click has no effect.
    if (Roots.TryResolve(f, out _) is { } path) {
      Shell.RevealInExplorer(path);
    }
  }

  /// <summary>Unsubscribe from the shell services this component reacts to.</summary>
  public void Dispose() {
    // Removes the same five handlers added in OnInitialized, so the services stop calling into a
    // discarded component.
    Viewer.Changed -= OnChanged;
    Favs.Changed -= OnFav;
    Notes.Changed -= OnNotesChanged;
    Info.Changed -= OnInfo;
    Deleter.Deleted -= OnDeleted;
  }
}
