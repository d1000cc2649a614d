using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Prinotor.Premium.Tools;

public class ShrinkResult : ComponentBase
{
    [Parameter, EditorRequired] public ShrinkReport Report { get; set; } = null!;
    /// <summary>Where the work happened, named, so a copy run doesn't leave the owner looking
    /// for the converted files somewhere they never went. Null leaves it out.</summary>
    [Parameter] public string? Where { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Report.Shrunk > 0 && Report.KeptOriginals)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "bk-outdated tool-result");
            builder.AddAttribute(2, "style", "--c: var(--ok)");
            builder.OpenComponent<Icon>(3);
            builder.AddComponentParameter(4, "Name", "check");
            builder.AddComponentParameter(5, "Size", 15);
            builder.CloseComponent();
            if (Report.AllRaw)
            {
                builder.OpenElement(6, "span");
                builder.OpenElement(7, "strong");
                builder.AddContent(8, "Converted ");
                builder.AddContent(9, Report.Shrunk);
                builder.AddContent(10, " photo(s) to JPEG");
                builder.CloseElement();
                builder.AddContent(11, Where != null ? ", in " + Where : "");
                builder.AddContent(12, ". The RAW files are kept");
                builder.AddContent(13, Report.Skipped > 0 ? $"; {Report.Skipped} left as they were" : "");
                builder.AddContent(14, ".");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(15, "span");
                builder.OpenElement(16, "strong");
                builder.AddContent(17, "Made ");
                builder.AddContent(18, Report.Shrunk);
                builder.AddContent(19, " smaller cop");
                builder.AddContent(20, Report.Shrunk == 1 ? "y" : "ies");
                builder.CloseElement();
                builder.AddContent(21, " (");
                builder.AddContent(22, Format.Size(Report.BytesBefore));
                builder.AddMarkupContent(23, " → ");
                builder.AddContent(24, Format.Size(Report.BytesAfter));
                builder.AddContent(25, ")");
                builder.AddContent(26, Where != null ? ", in " + Where : "");
                builder.AddContent(27, ". The originals are kept");
                builder.AddContent(28, Report.Skipped > 0 ? $"; {Report.Skipped} left as they were" : "");
                builder.AddContent(29, ". Delete the originals once you're happy with the copies to free the space.");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (Report.Shrunk > 0)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "bk-outdated tool-result");
            builder.AddAttribute(32, "style", "--c: var(--ok)");
            builder.OpenComponent<Icon>(33);
            builder.AddComponentParameter(34, "Name", "check");
            builder.AddComponentParameter(35, "Size", 15);
            builder.CloseComponent();
            builder.AddMarkupContent(36, "\n        ");
            builder.OpenElement(37, "span");
            builder.OpenElement(38, "strong");
            builder.AddContent(39, "Saved ");
            builder.AddContent(40, Format.Size(Report.Saved));
            builder.AddContent(41, ".");
            builder.CloseElement();
            builder.AddContent(42, " ");
            builder.AddContent(43, Report.Shrunk);
            builder.AddContent(44, " file(s) smaller (");
            builder.AddContent(45, Format.Size(Report.BytesBefore));
            builder.AddMarkupContent(46, " → ");
            builder.AddContent(47, Format.Size(Report.BytesAfter));
            builder.AddContent(48, ")");
            builder.AddContent(49, Report.Skipped > 0 ? $", {Report.Skipped} left as they were" : "");
            builder.AddMarkupContent(50, ". The originals are in Settings › Recently deleted.");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "bk-outdated tool-result");
            builder.OpenComponent<Icon>(53);
            builder.AddComponentParameter(54, "Name", "alert");
            builder.AddComponentParameter(55, "Size", 15);
            builder.CloseComponent();
            builder.AddMarkupContent(56, "\n        ");
            builder.OpenElement(57, "span");
            builder.AddMarkupContent(58, "<strong>Nothing was shrunk.</strong> ");
            builder.AddContent(59, Report.Skipped);
            builder.AddContent(60, " file(s) left exactly as they were. The reasons are below.");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (Report.Notes.Count > 0)
        {
            builder.OpenElement(61, "ul");
            builder.AddAttribute(62, "class", "muted small tool-notes");
            foreach (var note in Report.Notes)
            {
                builder.OpenElement(63, "li");
                builder.AddContent(64, note);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}
