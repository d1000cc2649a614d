using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Prinotor.Web.Components.Shared;
using static Prinotor.Web.Components.Shared.Slideshow;

namespace Prinotor.Web.Components.Pages;

// The page's other members are built from the other pieces (Photos.State.cs holds most of them); this one adds
// only what none of them has.
public partial class Photos : RootAwarePage
{
    /// <summary>
    /// Key under which SaveView stores the SavedView and RestoreView reads it.
    /// </summary>
    const string PrefsKey = "photos";
    // Suppresses per-change persistence while prefs are being applied.
    bool _restoring;
}
