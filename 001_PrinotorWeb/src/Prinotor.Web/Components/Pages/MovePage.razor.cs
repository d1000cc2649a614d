using Prinotor.Core.Moving;
using Prinotor.Web.Components.Shared;
using Prinotor.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;

namespace Prinotor.Web.Components.Pages;

/// <summary>
/// Moving Prinotor to another PC. The owner saves one move file here (everything there is to know),
/// puts it somewhere the new PC can reach, and on the new PC this page reads it, answers its one
/// question (where each library's drive is now), brings it all in and restarts.
/// </summary>
public partial class MovePage : ComponentBase
{
    [Inject] private ProfileSession Who { get; set; } = null!;
    [Inject] private AppDataPaths Paths { get; set; } = null!;
    [Inject] private PcMoveService Move { get; set; } = null!;

    /// <summary>
    /// Set once when the page is created, so the owner starts from the suggested folder and an edit
    /// stays for the page's life.
    /// </summary>
    private string _folder = PcMoveService.SuggestedFolder();
    private bool _saving;
    private string? _saved;
    private string? _saveError;

    // The second half: a move file just read on this PC.
    private string? _file;
    private MoveManifest? _manifest;
    /// <summary>
    /// A null value lets a key be present with no location chosen yet.
    /// </summary>
    private readonly Dictionary<long, string?> _where = new();
    private readonly Dictionary<long, int> _found = new();
    private (int Libraries, int Files) _here;
    /// <summary>
    /// The library the picker serves, kept apart from the _picker flag.
    /// </summary>
    private MoveLibrary? _pickFor;
    private bool _picker;
    private bool _bringing;
    private string? _readError;
    private string? _bringError;
    private bool _reading;
}
