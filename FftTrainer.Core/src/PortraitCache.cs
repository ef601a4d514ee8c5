/*
 * Refreshes the exported portrait files for a game folder on a background task chain, so at most
 * one refresh runs at a time and each runs after the earlier ones. Ensure appends a Run to that
 * chain only when given a non-null folder that differs, ignoring case, from the last one it
 * queued. Run skips the work when the up-to-date check passes; otherwise it extracts, logs the
 * counts and raises Updated. Failures are logged and swallowed, so later refreshes still run. The
 * constructor can take replacement check and extract delegates, which default to
 * PortraitExtractor.
 */
using FftTrainer.GameFiles;

namespace FftTrainer.Core;

/// <summary>Background owner of the exported character faces and job classes.</summary>
public sealed class PortraitCache
{
    readonly object gate = new();
    readonly string directory;
    readonly Func<string, string, bool> isUpToDate;
    readonly Func<string, string, PortraitExtractionResult> extract;
    readonly Action<string>? log;
    /// <summary>
    /// Tail of the refresh chain; each new refresh continues from it, and repeated calls for the
    /// same folder get this tail back.
    /// </summary>
    Task queue = Task.CompletedTask;
    /// <summary>
    /// Last folder queued, not last finished: A, then B, then A queues A a second time, because
    /// only the most recent request is compared.
    /// </summary>
    string? requestedRoot;

    public PortraitCache(
        string directory,
        Action<string>? log = null,
        Func<string, string, bool>? isUpToDate = null,
        Func<string, string, PortraitExtractionResult>? extract = null)
    {
        this.directory = directory;
        this.log = log;
        this.isUpToDate = isUpToDate ?? PortraitExtractor.IsUpToDate;
        this.extract = extract ?? ((root, output) => PortraitExtractor.Extract(root, output));
    }

    /// <summary>The persistent sprite-sheet directory used by the application.</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FftTrainer",
        "portraits");

    /// <summary>Invoked after a successful refresh. UI code marshals the event to its dispatcher.</summary>
    public event Action? Updated;

    /// <summary>Starts a refresh for <paramref name="gameRoot"/> once, behind earlier refreshes.</summary>
    public Task Ensure(string? gameRoot)
    {
        lock (gate)
        {
            if (gameRoot is null || string.Equals(gameRoot, requestedRoot, StringComparison.OrdinalIgnoreCase))
                return queue;
            requestedRoot = gameRoot;
            // TaskContinuationOptions.None runs Run whatever the previous task's outcome, and
            // TaskScheduler.Default keeps it on the thread pool instead of the caller's current
            // scheduler.
            return queue = queue.ContinueWith(
                _ => Run(gameRoot),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
        }
    }

    void Run(string gameRoot)
    {
        try
        {
            if (isUpToDate(gameRoot, directory))
                return;
            var result = extract(gameRoot, directory);
            log?.Invoke($"portraits extracted: faces={result.Faces} jobs={result.Jobs} monsters={result.Monsters} " +
                $"mappings={result.Mappings} skipped={result.Skipped} in {result.Elapsed.TotalSeconds:F1}s");
            // Raised only after an actual extraction, never when the output was already current.
            Updated?.Invoke();
        }
        catch (Exception ex)
        {
            log?.Invoke($"portrait extraction failed: {ex}");
        }
    }
}
