/*
 * Runs the scannable libraries among the targets, one after another, as a single JobService job.
 * Each ScanResult becomes a summary line, and all of them are joined into the final status.
 * Scanner progress passes through Reporter to Track, which stores it in Latest and reports the
 * text from Describe. Latest is cleared and the registry reloaded however the job ends.
 */
using Prinotor.Core.Catalog;
using Prinotor.Core.Model;
using Prinotor.Core.Profiles;
using Prinotor.Core.Scanning;

namespace Prinotor.Web.Services;

/// <summary>Indexes one or more library roots with progress and cancel support.</summary>
public static class LibraryScanJob
{
    /// <summary>
    /// This is the job title in JobService, which logs the start and end under it and builds the
    /// first status from it.
    /// </summary>
    public const string Title = "Checking folders";

    public static bool Start(JobService jobs, CatalogDb catalog, RootRegistry roots, IReadOnlyList<LibraryRoot> targets, Action? done = null)
    {
        // Real libraries only.
        targets = [.. targets.Where(t => MediaTypes.IsScannable(t.Kind))];
        // With nothing scannable no job is started and false comes back, just as when TryStart
        // finds another job running.
        if (targets.Count == 0)
        {
            return false;
        }
        return jobs.TryStart(Title, async ct =>
        {
            var scanner = new LibraryScanner(catalog);
            var results = new List<string>();
            try
            {
                foreach (var root in targets)
                {
                    // Cancellation is checked between libraries as well as inside each scan.
                    ct.ThrowIfCancellationRequested();
                    IProgress<ScanProgress> reporter = new Reporter(p => Track(jobs, p));
                    ScanResult result;
                    // On cancel the scanner is told before the exception goes on up, so JobService
                    // records the job as cancelled.
                    try { result = scanner.Scan(root, reporter, ct, roots.ReservedPaths()); }
                    catch (OperationCanceledException) { scanner.Cancelled(root); throw; }
                    results.Add(!result.RootOnline ? $"{result.Root.Label}: not connected, skipped"
                        : result.Quick ? $"{result.Root.Label}: quick check, {result.FoldersChanged:N0} folder(s) had changes"
                        : $"{result.Root.Label}: {result.FilesIndexed:N0} files"
                            + (result.Resumed ? " (carried on where the last check stopped)" : "")
                            + (result.MarkedMissing > 0 ? $", {result.MarkedMissing:N0} no longer found" : "")
                            + (result.InaccessibleFolders > 0 ? $", {result.InaccessibleFolders:N0} folders not readable (their files are kept)" : "")
                            + (result.MassMissingHeld > 0 ? $", {result.MassMissingHeld:N0} not seen this time (the next check makes sure before they count as gone)" : ""));
                }
                jobs.Report("Done: " + string.Join("; ", results), done: true);
                // This runs only when every library finished; a cancel or a failure skips it.
                done?.Invoke();
            }
            finally
            {
                Latest = null;
                roots.Reload();
            }
        });
    }

    /// <summary>
    /// What is happening now, shared by everything that watches a check.
    /// </summary>
    public static ScanProgress? Latest { get; private set; }

    /// <summary>
    /// A null clears Latest without sending a report.
    /// </summary>
    public static void Track(JobService jobs, ScanProgress? p)
    {
        Latest = p;
        if (p is not null)
        {
            jobs.Report(Describe(p));
        }
    }

    public static string Describe(ScanProgress p)
    {
        var news = p.NewFiles > 0 ? $", {p.NewFiles:N0} new" : "";
        if (p.TotalFolders > 0 && p.FoldersVisited > 0)
        {
            var pct = Math.Min(1d, p.FoldersVisited / (double)p.TotalFolders);
            // An interrupted check keeps the folders it had finished, so it starts
            // well along: how far along says how much of the walk is left to do.
            var done = Math.Clamp(p.FoldersBefore, 0, p.TotalFolders);
            var newly = Math.Max(0, p.FoldersVisited - done);
            var remaining = Math.Max(0, p.TotalFolders - p.FoldersVisited);
            // A few folders in, early walks are slower than the rest: say nothing
            // rather than give a number that is about to be wrong.
            string eta = "";
            // For example, with 1000 folders, 400 done before, 500 visited and 60 s elapsed: newly
            // is 100, which is 100/600 of the new work (over 3%), so left is 60 s × 500/100 = 5
            // min.
            if (p.TotalFolders - done > 0 && newly / (double)(p.TotalFolders - done) > 0.03 && p.Elapsed > TimeSpan.FromSeconds(10))
            {
                var left = p.Elapsed * (remaining / (double)newly);
                // Over 1.5 minutes the minutes are rounded; 40 to 90 seconds reads as about a
                // minute; anything less reads as almost done.
                eta = left.TotalMinutes >= 1.5
                    ? $" · about {Math.Round(left.TotalMinutes):N0} min left"
                    : left.TotalSeconds >= 40 ? " · about a minute left" : " · almost done";
            }
            return p.Quick
                ? $"Quick check of {p.RootLabel}: {pct:P0}{eta}{news}"
                : $"Checking {p.RootLabel}: {pct:P0} ({p.FilesIndexed:N0} files){eta}{news}";
        }
        // Without a folder total or any visited folder there is no fraction to give, so only
        // counts are shown.
        return $"Checking {p.RootLabel}: {p.FilesIndexed:N0} files in {p.FoldersVisited:N0} folders{news}";
    }

    /// <summary>
    /// The action is called directly on the scanning thread, so Latest and the job status change as
    /// each report is made.
    /// </summary>
    internal sealed class Reporter(Action<ScanProgress> report) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value) => report(value);
    }
}
