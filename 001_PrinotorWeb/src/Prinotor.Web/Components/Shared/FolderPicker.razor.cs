/*
 * Shows a modal folder browser whose top level is a list of drives (_current null) and whose lower
 * levels list the subfolders of _current, hiding anything RootRegistry reports as reserved.
 * OnParametersSet watches for Visible changing from false to true, reloads drives at that moment
 * and jumps to StartPath if it exists. Later re-renders while the picker is open keep the user's
 * place. Go is the single navigation step: on success it replaces _dirs and _current, and on
 * failure it only sets _error, leaving the previous folder and listing in place. Select reports
 * _current through OnClose and Cancel reports null. The component never hides itself, so the
 * parent must turn Visible off.
 */
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Linq;

namespace Prinotor.Web.Components.Shared;

/// <summary>
/// In-page folder browser: starts from the drive list, walks down through
/// subfolders and never shows reserved paths.
/// </summary>
public class FolderPicker : ComponentBase
{
    [Inject] private RootRegistry Roots { get; set; } = null!;

    [Parameter] public bool Visible { get; set; }
    [Parameter] public string? StartPath { get; set; }
    [Parameter] public string Title { get; set; } = "Choose a folder";

    /// <summary>The chosen folder, or null if cancelled.</summary>
    [Parameter] public EventCallback<string?> OnClose { get; set; }

    /// <summary>
    /// The Up and Select buttons are disabled while this is null, and the path box shows "This PC".
    /// </summary>
    private string? _current;           // null = the drive list
    private string? _error;
    /// <summary>
    /// Previous Visible value, kept so drives and the start folder load only when the picker opens,
    /// not on every parameter update.
    /// </summary>
    private bool _wasVisible;

    private List<string> _dirs = new();
    private List<DriveRow> _drives = new();

    /// <summary>
    /// Path is the drive's full root directory and is what Go receives. Name and Detail are display
    /// text only.
    /// </summary>
    private sealed record DriveRow(string Path, string Name, string Detail);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Hidden pickers keep their fields, but the next opening resets the location.
        if (!Visible) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal");
        // Stops clicks inside the dialog from bubbling to the backdrop, whose click handler
        // cancels.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-head");
        builder.OpenElement(8, "strong");
        builder.AddContent(9, Title);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n                <span class=\"spacer\"></span>\n                ");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "class", "icon-btn");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.OpenComponent<Icon>(14);
        builder.AddComponentParameter(15, "Name", "x");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n            ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "picker-path");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "class", "btn small");
        builder.AddAttribute(21, "disabled", _current is null);
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Up));
        builder.OpenComponent<Icon>(23);
        builder.AddComponentParameter(24, "Name", "up");
        builder.AddComponentParameter(25, "Size", 14);
        builder.CloseComponent();
        builder.AddContent(26, " Up");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n                ");
        builder.OpenElement(28, "input");
        builder.AddAttribute(29, "value", _current ?? "This PC");
        // onchange fires when the edit is committed (Enter or leaving the box), not on each
        // keystroke.
        builder.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTyped));
        builder.AddAttribute(31, "placeholder", "Type a path and press Enter");
        builder.CloseElement();
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "callout warn");
            builder.AddContent(34, _error);
            builder.CloseElement();
        }

        builder.OpenElement(35, "ul");
        builder.AddAttribute(36, "class", "picker-list");
        if (_current is null)
        {
            foreach (var drive in _drives)
            {
                builder.OpenElement(37, "li");
                // The foreach variable is fresh per iteration, so each row's lambda navigates to
                // its own drive.
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(drive.Path)));
                builder.OpenComponent<Icon>(39);
                builder.AddComponentParameter(40, "Name", "drive");
                builder.AddComponentParameter(41, "Size", 16);
                builder.CloseComponent();
                builder.AddContent(42, " ");
                builder.OpenElement(43, "span");
                builder.AddContent(44, drive.Name);
                builder.CloseElement();
                builder.AddContent(45, " ");
                builder.OpenElement(46, "span");
                builder.AddAttribute(47, "class", "muted small");
                builder.AddContent(48, drive.Detail);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else
        {
            foreach (var dir in _dirs)
            {
                builder.OpenElement(49, "li");
                builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(dir)));
                builder.OpenComponent<Icon>(51);
                builder.AddComponentParameter(52, "Name", "folder");
                builder.AddComponentParameter(53, "Size", 16);
                builder.CloseComponent();
                builder.AddContent(54, " ");
                builder.OpenElement(55, "span");
                // Rows store full paths but display only the last segment, for example "Photos"
                // for D:\Media\Photos.
                builder.AddContent(56, Path.GetFileName(dir));
                builder.CloseElement();
                builder.CloseElement();
            }
            // A failed Go keeps the previous listing, so the placeholder is suppressed while an
            // error is shown.
            if (_dirs.Count == 0 && _error is null)
                builder.AddMarkupContent(57, "<li class=\"muted\">No subfolders</li>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n            ");

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "modal-foot");
        builder.OpenElement(61, "span");
        builder.AddAttribute(62, "class", "muted small ellipsis");
        builder.AddContent(63, _current);
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n                <span class=\"spacer\"></span>\n                ");
        builder.OpenElement(65, "button");
        builder.AddAttribute(66, "class", "btn");
        builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(68, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(69, "\n                ");
        builder.OpenElement(70, "button");
        builder.AddAttribute(71, "class", "btn primary");
        // Select is disabled on the drive list, so Choose only ever reports a real folder path.
        builder.AddAttribute(72, "disabled", _current is null);
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Choose));
        builder.AddContent(74, "Select this folder");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Opening edge only: false then true triggers the reset, and true then true does nothing.
        if (Visible && !_wasVisible)
        {
            LoadDrives();
            var start = StartPath;
            // A blank, whitespace-only or nonexistent StartPath opens on the drive list. A
            // reserved or unreadable one stays on the drive list with Go's error shown.
            if (!string.IsNullOrWhiteSpace(start) && Directory.Exists(start)) Go(start);
            else _current = null;
        }
        _wasVisible = Visible;
    }

    /// <summary>
    /// Rebuilt only when the picker opens, so drives plugged in while it is open appear next time.
    /// </summary>
    private void LoadDrives() => _drives = DriveInfo.GetDrives()
        // Off Windows every mount is a "drive": keep the disks a person would pick, not /proc, /sys and the like.
        .Where(d => OperatingSystem.IsWindows() || d.DriveType is DriveType.Fixed or DriveType.Removable or DriveType.Network or DriveType.CDRom)
        .Select(d =>
        {
            try
            {
                // Size figures are read only from ready drives. For example, a drive named "C:\"
                // labelled "Data" becomes "C: Data", and with no label the trailing space is
                // trimmed to "C:".
                return d.IsReady
                    ? new DriveRow(d.RootDirectory.FullName,
                        $"{d.Name.TrimEnd('\\')} {d.VolumeLabel}".Trim(),
                        $"{d.DriveType} · {Format.Size(d.AvailableFreeSpace)} free of {Format.Size(d.TotalSize)}")
                    : new DriveRow(d.RootDirectory.FullName, d.Name.TrimEnd('\\'), $"{d.DriveType} · not ready");
            }
            catch (IOException) { return new DriveRow(d.RootDirectory.FullName, d.Name.TrimEnd('\\'), "unavailable"); }
        })
        .Where(r => !Roots.IsReservedPath(r.Path))
        .ToList();

    private void Go(string path)
    {
        // Cleared first so a successful navigation never shows a stale error.
        _error = null;
        try
        {
            var di = new DirectoryInfo(path);
            // On a missing folder the current location and listing are kept, and only the error is
            // shown.
            if (!di.Exists) { _error = "Folder not found."; return; }
            // Checked on FullName, so a typed relative path is resolved against the process's
            // working directory before the reserved test.
            if (Roots.IsReservedPath(di.FullName))
            {
                _error = "That folder is reserved (never browsed or scanned).";
                return;
            }

            // Hidden, system and reparse-point folders (links and junctions) are skipped, and
            // folders that deny access are ignored rather than throwing. Reserved children are
            // filtered out. All entries share one parent, so sorting full paths case-insensitively
            // sorts by folder name.
            _dirs = di.EnumerateDirectories("*", new EnumerationOptions
                {
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint
                })
                .Select(d => d.FullName)
                .Where(d => !Roots.IsReservedPath(d))
                .OrderBy(d => d, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Set only after the listing succeeds, so an exception above leaves the picker where
            // it was.
            _current = di.FullName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _error = ex.Message;
        }
    }

    private void Up()
    {
        if (_current is null) return;
        // Trimming first makes "C:\Users\" give the parent "C:\" instead of "C:\Users".
        var parent = Directory.GetParent(_current.TrimEnd('\\'));
        // At a drive root, Up returns to the drive list.
        if (parent is null || _current.TrimEnd('\\').Length <= 2) { _current = null; _error = null; }
        else Go(parent.FullName);
    }

    private void OnTyped(ChangeEventArgs e)
    {
        // Strips whitespace and surrounding quotes, so a pasted "D:\Photos" with quotes becomes
        // D:\Photos. Empty text or "This PC" returns to the drive list.
        var path = e.Value?.ToString()?.Trim().Trim('"');
        if (string.IsNullOrEmpty(path) || path == "This PC") _current = null;
        else Go(path);
    }

    /// <summary>
    /// Invoking OnClose leaves Visible unchanged; closing is up to the parent.
    /// </summary>
    private Task Choose() => OnClose.InvokeAsync(_current);
    private Task Cancel() => OnClose.InvokeAsync(null);
}
