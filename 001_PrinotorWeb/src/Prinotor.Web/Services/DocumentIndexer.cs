using Prinotor.Core.Catalog;
using Prinotor.Core.Documents;
using Prinotor.Core.Model;
using Microsoft.Extensions.Hosting;

namespace Prinotor.Web.Services;

/// <summary>
/// Reads the text out of the library's documents, so Search and filters can answer a question that is only
/// in a line of a page. Runs in the background on the documents the catalogue says still need their text,
/// on libraries that are online, and saves what it read (or why it couldn't) in the catalogue database.
/// </summary>
public sealed class DocumentIndexer : BackgroundService
{
    private readonly CatalogDb _catalog;
    private readonly RootRegistry _roots;
    private readonly FileLog _log;
    /// <summary>
    /// Starts at zero permits, so the wait below blocks until a Poke or the timeout.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    private volatile string? _current;

    public DocumentIndexer(CatalogDb catalog, RootRegistry roots, FileLog log) { _catalog = catalog; _roots = roots; _log = log; }

    /// <summary>The file being read right now, for the Catalog page and the background-task list.</summary>
    public string? Current => _current;

    /// <summary>How far the whole index has got, for its page. See CatalogDb.GetDocumentIndexStatus.</summary>
    public DocumentIndexStatus Status() => _catalog.GetDocumentIndexStatus();

    public event Action? Changed;

    /// <summary>Wake the loop now rather than in ten minutes, when something has just given it a reason to (the
    /// turning-on switch, or a library that's just come online). Cheap however many times it's asked: one permit
    /// is all the waiting there ever is.</summary>
    public void Poke() { if (_wake.CurrentCount == 0) _wake.Release(); }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Any change to the library list wakes the loop. The handler is removed in finally when
        // the service stops.
        _roots.Changed += Poke;
        // Quiet at startup: this runs on every opening of Prinotor whether or not anything wants a document read.
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                await ReadPendingAsync(stoppingToken);
                // Rechecked every ten minutes on its own, or sooner when poked.
                await _wake.WaitAsync(TimeSpan.FromMinutes(10), stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
        finally { _roots.Changed -= Poke; }
    }

    private async Task ReadPendingAsync(CancellationToken ct)
    {
        var todo = _catalog.GetDocumentsNeedingText().Where(f => _roots.IsOnline(f.RootId) &&
            (_roots.Get(f.RootId) is not { } r || r.Kind != LibraryKind.PersonalMedia)).ToList();
        DateTime lastNotify = DateTime.MinValue;
        foreach (MediaFile d in todo)
        {
            ct.ThrowIfCancellationRequested();
            // A path that can't be resolved is skipped without saving anything.
            if (_roots.TryResolve(d, out string path) is not { } full) continue;
            _current = d.FileName;
            string? text = null;
            string? error = null;
            if (!Prinotor.Core.Documents.DocumentText.CanRead(d.Extension))
                error = d.Extension + " files can't be read for search (the name, notes and tags still are).";
            else
            {
                try
                {
                    // Extraction runs off this loop. The token only stops it from starting.
                    text = await Task.Run(() => Prinotor.Core.Documents.DocumentText.Extract(full), ct);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    error = ex is UnauthorizedAccessException or IOException
                        ? "Couldn't open it (in use or no permission)."
                        : "Couldn't read the text (it may be scanned images, protected or damaged).";
                    _log.Info("Document text: " + d.Extension + " not readable: " + ex.GetType().Name);
                }
                // An empty result with no error still gets a reason saved.
                if (text != null && text.Length == 0 && error == null) error = "No text inside (for example a scanned PDF of images).";
            }
            _catalog.SaveDocumentText(d, text, error);
            // At most one change notice a second.
            if (DateTime.UtcNow - lastNotify > TimeSpan.FromSeconds(1)) { lastNotify = DateTime.UtcNow; Changed?.Invoke(); }
            // A short pause between files.
            await Task.Delay(20, ct);
        }
        _current = null;
        if (todo.Count > 0) Changed?.Invoke();
    }
}
