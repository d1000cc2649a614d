/*
 * Declares only the private state fields of the LibraryList component, which derives from
 * RootAwarePage; every field keeps its type's default except _noGenre, which is set explicitly to
 * zero.
 */
using System.Collections.Generic;
using Prinotor.Core.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;

namespace Prinotor.Web.Components.Shared;

public partial class LibraryList : RootAwarePage
{
    private bool _adding;
    private System.Threading.CancellationTokenSource? _debounce;
    private long? _shownLibrary;
    private long? _anchor;
    private bool _dialogOpen;
    private ElementReference _tableEl, _thumbEl;
    /// <summary>
    /// A .NET object reference wrapping this component, so that JavaScript interop code can call
    /// its methods.
    /// </summary>
    private DotNetObjectReference<LibraryList>? _gridRef;
    private bool _cardsAttached;
    private string? _cardsSent;
    private int _noGenre = 0;
    private List<MediaFile>? _genreFiles;
    private string? _genreName;
    private bool _genreFromSelection;
    private bool _watching, _laterOnly, _sortPicked, _grid, _filtersReady, _loadedOnce;
}
