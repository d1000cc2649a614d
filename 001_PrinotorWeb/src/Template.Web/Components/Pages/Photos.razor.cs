using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Components.Shared.Slideshow;

namespace Prinotor.Web.Components.Pages;

[Route("/")]
public partial class Photos : RootAwarePage
{
    bool _adding;
    const int Gap = 12;

    // The place the Places page drilled into, carried into the Flickr↔folder
    // link so the same-named places match.
    string? _placeCountry, _placeCity;

    // The filter the applied link was computed for — the library, or the
    // country/city place it's scoped to.
    (string Scope, string? Country, string? City)? _appliedLink;

    long? _album; bool _finderOpen;
    bool _watching, _laterOnly, _favOnly;

    enum ViewMode { All, AlbumsOnly, FoldersOnly }
    ViewMode _view = ViewMode.All;
    long? _fRoot; string? _fPath;
    bool _selecting; bool _loaded;
    ElementReference _grid; DotNetObjectReference<Photos>? _ref;
    string? _flash;
    CancellationTokenSource? _debounce;
    const string PrefsKey = "photos";
    // Suppresses per-change persistence while prefs are being applied.
    bool _restoring;

    // Dated slideshow: the chronological photo ids, a one-time-per-activation
    // request to seed it, and how to land the relaunch on a specific photo.
    bool _slideSetup;
    IReadOnlyList<Slide>? _slides;
    long? _anchor;
}
