using Prinotor.Core.Model;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared
{
    /// <summary>
    /// Tells the owner, anywhere they are, when a library folder isn't connected but the backup
    /// holds a connected copy of it, with a way through to use the backup instead.
    ///
    /// It can be put off with "Not now" until the set of missing libraries changes, and it stays
    /// hidden on the libraries screen (<see cref="OnLibraries"/>).
    /// </summary>
    public class BackupStandInBanner : ComponentBase, IDisposable
    {
        [Inject] private FileLog Log { get; set; } = default!;
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private ProfileSession Who { get; set; } = default!;
        [Inject] private BackupStandIn StandIn { get; set; } = default!;
        [Inject] private RootRegistry Roots { get; set; } = default!;

        private List<string> _missing = new();
        private bool _dismissed;

        /// <summary>Whether the libraries screen is showing, where the banner isn't shown.</summary>
        private bool OnLibraries => Nav.ToBaseRelativePath(Nav.Uri)
            .Split('?', '#')[0].TrimEnd('/')
            .EndsWith("libraries", StringComparison.OrdinalIgnoreCase);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The banner is only for the owner. It also stays hidden when nothing is missing,
            // after "Not now", and on the libraries screen.
            if (!Who.IsOwner || _missing.Count == 0 || _dismissed || OnLibraries) return;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "callout warn standin-banner");
            builder.AddAttribute(2, "role", "status");
            builder.OpenComponent<Icon>(3);
            builder.AddComponentParameter(4, "Name", "archive");
            builder.AddComponentParameter(5, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(6, "\n        ");
            builder.OpenElement(7, "span");
            builder.OpenElement(8, "strong");
            // One missing library is named by its label. Two or more are given as a count.
            builder.AddContent(9, _missing.Count == 1
                ? "“" + _missing[0] + "” isn't connected"
                : $"{_missing.Count} library folders aren't connected");
            builder.AddContent(10, ".");
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n            Your backup has a copy, so you can see everything from it until the drive is back.\n        ");
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n        ");
            // This goes to the libraries screen, where OnLibraries hides the banner.
            builder.AddMarkupContent(13, "<a class=\"btn small primary\" href=\"libraries#standin\">Use the backup</a>\n        ");
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "link-btn small");
            // The dismissal only sets a field on this instance. RefreshAsync clears it when the
            // set of missing libraries changes.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _dismissed = true; }));
            builder.AddContent(17, "Not now");
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            Roots.Changed += OnRootsChanged;
            Nav.LocationChanged += OnLocationChanged;
            // Fire and forget is acceptable because RefreshAsync catches and logs its own
            // failures.
            _ = RefreshAsync();
        }

        private void OnRootsChanged() => _ = RefreshAsync();
        /// <summary>
        /// A page change only re-renders so OnLibraries is checked again. The list of missing
        /// libraries is not refreshed.
        /// </summary>
        private void OnLocationChanged(object? s, LocationChangedEventArgs e) => InvokeAsync(StateHasChanged);

        private async Task RefreshAsync()
        {
            // On failure the error is logged and the banner keeps its previous list.
            try
            {
                // Reserved libraries, connected ones, and ones already running from the backup are
                // never counted.
                var offline = Roots.Roots.Values
                    .Where(r => r.Kind != LibraryKind.Reserved && !Roots.IsOnline(r.Id) && !StandIn.IsOnBackup(r.Id)).ToList();
                // The copy lookup runs on the thread pool and is skipped when nothing is offline.
                // The later comparison goes by order as well as by names, so a reordering also
                // brings back a dismissed banner.
                var names = offline.Count == 0
                    ? new List<string>()
                    : await Task.Run(() => offline.Where(r => StandIn.CopiesOf(r).Any(c => c.Connected))
                                                  .Select(r => r.Label).ToList());
                // The state is changed on the renderer's context, because this continuation may be
                // on a pool thread.
                await InvokeAsync(() =>
                {
                    // A different set of missing libraries is a different problem, and one that can
                    // use a way through of its own, so it isn't the dismissal that was asked about.
                    if (!_missing.SequenceEqual(names)) _dismissed = false;
                    _missing = names;
                    StateHasChanged();
                });
            }
            catch (Exception ex) { Log.Error(ex, "Looking for backup copies"); }
        }

        public void Dispose()
        {
            // These must mirror the subscriptions in OnInitialized.
            Roots.Changed -= OnRootsChanged;
            Nav.LocationChanged -= OnLocationChanged;
        }
    }
}
