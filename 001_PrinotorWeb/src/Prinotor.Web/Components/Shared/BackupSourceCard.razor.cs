/*
 * Renders one card for a backup source: a header with a connection dot, the title, the kind and a
 * tick, then a facts list, then either a drive-usage bar or an offline note, and finally Footer.
 * Picked has three states: null makes a plain card with no role, tabindex or tooltip, where clicks
 * and keys do nothing, while true or false turn the card into a toggle that raises OnToggle on a
 * click, Enter or Space. The card never changes Picked itself, so the parent must update the
 * parameter in its OnToggle handler before the tick and classes change. What chooses between a
 * text description and a drive line with a usage bar.
 */
using System.Globalization;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Shared
{
    /// <summary>One thing that gets backed up: the database, a watched folder, or a library drive.</summary>
    public class BackupSourceCard : ComponentBase
    {
        /// <summary>The drive behind the source, or null when there's none to show.</summary>
        [Parameter] public DriveFacts? Drive { get; set; }
        [Parameter, EditorRequired] public string Title { get; set; } = "";
        [Parameter] public string Kind { get; set; } = "";
        /// <summary>Where the data lives.</summary>
        [Parameter] public string Path { get; set; } = "";
        /// <summary>
        /// This is the fallback value for the --k custom property when the parent passes no colour.
        /// </summary>
        [Parameter] public string Color { get; set; } = "#94a3b8";
        /// <summary>What this source holds. Null shows the drive and how full it is instead.</summary>
        [Parameter] public string? What { get; set; }
        /// <summary>Whether this source is in the backup. Null means there's nothing to toggle.</summary>
        [Parameter] public bool? Picked { get; set; }
        [Parameter] public EventCallback OnToggle { get; set; }

        /// <summary>Anything else that belongs at the bottom of the card.</summary>
        [Parameter] public RenderFragment? Footer { get; set; }

        /// <summary>False shows it as offline.</summary>
        [Parameter] public bool Online { get; set; } = true;
        [Parameter] public string Size { get; set; } = "";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // Example: Online true and Picked false give "bk-disk bk-source on unpicked"; Picked
            // null leaves a trailing space and no picked class.
            builder.AddAttribute(1, "class", "bk-disk bk-source " + (Online ? "on" : "off") + " "
                + (Picked is null ? "" : Picked.Value ? "picked" : "unpicked"));
            // Color is placed into the style attribute unchanged, so it must be a valid CSS colour
            // value.
            builder.AddAttribute(2, "style", "--k: " + Color);
            // Blazor omits an attribute whose value is null, so a non-toggle card gets no button
            // role and no tab stop.
            builder.AddAttribute(3, "role", Picked is null ? null : "button");
            builder.AddAttribute(4, "tabindex", Picked is null ? null : "0");
            // Passing the nullable bool as object lets null drop the attribute entirely instead of
            // writing a value.
            builder.AddAttribute(5, "aria-pressed", (object?)Picked);
            builder.AddAttribute(6, "title", Picked is null ? null
                : Picked.Value ? "Included. Click to leave it out." : "Click to back it up.");
            // The handlers are attached in every case; Toggle itself ignores the event when Picked
            // is null.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
            builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Key));

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "bk-disk-head");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "bk-dot");
            builder.AddAttribute(13, "title", Online ? "Connected" : "Offline");
            builder.CloseElement();
            builder.AddMarkupContent(14, "\r\n        ");
            builder.OpenElement(15, "strong");
            builder.AddAttribute(16, "class", "ellipsis");
            builder.AddAttribute(17, "title", Title);
            builder.AddContent(18, Title);
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n        ");
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "bk-kind");
            builder.AddContent(22, Kind);
            builder.CloseElement();
            // The tick appears only for true, and never for a null or false Picked.
            if (Picked == true)
            {
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "bk-tick");
                builder.OpenComponent<Icon>(25);
                builder.AddComponentParameter(26, "Name", "check");
                builder.AddComponentParameter(27, "Size", 12);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(28, "\r\n    ");
            builder.OpenElement(29, "dl");
            builder.AddAttribute(30, "class", "bk-facts");
            if (What is not null)
            {
                builder.AddMarkupContent(31, "<dt>What</dt>");
                builder.OpenElement(32, "dd");
                builder.AddContent(33, What);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(34, "<dt>Drive</dt>");
                builder.OpenElement(35, "dd");
                builder.AddAttribute(36, "class", "ellipsis");
                // The tooltip comes from Drive alone, so a card with no Drive has no title here,
                // even when the fallback text below is shown.
                builder.AddAttribute(37, "title", Drive?.Describe);
                // Without Drive this falls back to the root of Path, for example "D:\" for
                // "D:\Photos" on Windows.
                builder.AddContent(38, Drive?.Describe ?? System.IO.Path.GetPathRoot(Path));
                builder.CloseElement();
            }
            builder.AddMarkupContent(39, "<dt>Path</dt>");
            builder.OpenElement(40, "dd");
            builder.AddAttribute(41, "class", "mono ellipsis");
            builder.AddAttribute(42, "title", Path);
            builder.AddContent(43, Path);
            builder.CloseElement();
            builder.AddMarkupContent(44, "\r\n        ");
            builder.AddMarkupContent(45, "<dt>Size</dt>");
            builder.OpenElement(46, "dd");
            builder.AddAttribute(47, "class", "bk-size");
            builder.AddContent(48, Size);
            builder.CloseElement();
            builder.CloseElement();

            var drive = Drive;
            // A description replaces the bar. A missing drive, or a total of zero or less, also
            // skips the bar, and the offline note is then shown if the source is offline.
            if (What is null && drive is not null && drive.Total > 0L)
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "bk-bar");
                // The tooltip uses current-culture formatting for people to read. The width uses
                // the invariant culture so CSS always gets a dot: 42.56 becomes "width:42.6%" and
                // never "42,6".
                builder.AddAttribute(51, "title", drive.PercentFull.ToString("0") + "% full");
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "style", "width:" + drive.PercentFull.ToString("0.#", CultureInfo.InvariantCulture) + "%");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(54, "\r\n        ");
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "muted small");
                builder.AddContent(57, Format.Size(drive.Free));
                builder.AddContent(58, " free of ");
                builder.AddContent(59, Format.Size(drive.Total));
                builder.CloseElement();
            }
            else if (!Online)
            {
                builder.AddMarkupContent(60, "<div class=\"muted small\">Offline: skipped until it's back</div>");
            }

            // A null Footer adds nothing to the card.
            builder.AddContent(61, Footer);
            builder.CloseElement();
        }

        /// <summary>
        /// With Picked null there is nothing to toggle, so this returns a completed task without
        /// invoking the parent.
        /// </summary>
        private Task Toggle() => Picked is null ? Task.CompletedTask : OnToggle.InvokeAsync();

        /// <summary>
        /// Enter and Space mirror the keys a native button responds to, matching the button role
        /// given to toggle cards.
        /// </summary>
        private Task Key(KeyboardEventArgs e) => e.Key is "Enter" or " "
            ? Toggle()
            : Task.CompletedTask;
    }
}
