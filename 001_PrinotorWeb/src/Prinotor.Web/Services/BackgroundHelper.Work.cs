/*
 * Adds up to five optional steps to the helper's list. Each step is added only when its service is
 * registered and installed or enabled, and RunAsync runs them in the order they are added. Each
 * step pairs a count of waiting files with the work itself, which returns a one-line summary or
 * null.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Prinotor.Web.Services;

public sealed partial class BackgroundHelper
{
    /// <summary>New photos' sharpness and capture dates (the clean-up's blur check); what's in each photo (smart search
    /// and AI tags) and whose faces, when those add-ons are installed; movie and song details, when the owner turned
    /// looking them up on.</summary>
    partial void MoreSteps(List<Step> steps)
    {
        // GetService returns null for a service that isn't registered, so that step is simply left
        // out.
        if (_services.GetService<CleanupService>() is { } cleanup)
            steps.Add(new Step("Checking new photos", cleanup.Unmeasured, (_, ct) => Task.Run(() =>
            {
                // The count is read before the work because the work lowers it. The summary
                // therefore reports how many files were waiting when the step began; for example,
                // 1 gives "checked 1 new photo".
                int n = cleanup.Unmeasured();
                cleanup.Find(null, ct);
                // The cast makes the lambda's result string? so it fits the Task<string?> that
                // Step expects.
                return (string?)$"checked {n:N0} new photo{(n == 1 ? "" : "s")}";
            }, ct)));
        if (_services.GetService<ISmartSearch>() is { IsInstalledCurrent: true } ai)
            steps.Add(new Step("Looking at new photos", ai.PendingAnalysisCount, async (progress, ct) =>
            {
                int n = ai.PendingAnalysisCount();
                await ai.AnalyzeAsync(progress, ct);
                return $"looked at {n:N0} new photo{(n == 1 ? "" : "s")} and videos";
            }));
        if (_services.GetService<IPeople>() is { IsInstalled: true } people)
            steps.Add(new Step("Looking for faces", people.PendingScanCount, async (progress, ct) =>
            {
                int n = people.PendingScanCount();
                await people.ScanAsync(progress, ct);
                return $"looked for faces in {n:N0} photo{(n == 1 ? "" : "s")}";
            }));
        if (_services.GetService<MovieLookup>() is { Enabled: true } movies)
            steps.Add(new Step("Looking up movie details", movies.Pending, async (progress, ct) =>
                await movies.LookUpPendingAsync(progress, ct) is var n and > 0 ? $"found details for {n:N0} movie{(n == 1 ? "" : "s")}" : null));
        if (_services.GetService<MusicLookup>() is { Enabled: true } music)
            steps.Add(new Step("Looking up song details", music.Pending, async (progress, ct) =>
                await music.LookUpPendingAsync(progress, ct) is var n and > 0 ? $"found details for {n:N0} song{(n == 1 ? "" : "s")}" : null));
    }
}
