namespace Reclaim.Core;

/// <summary>
/// Failed also counts messages skipped because their conversation was not among the saved threads
/// or an attachment of theirs was not saved.
/// </summary>
public sealed record TextDeleteReport(string? ExportFolder, int Requested, int Saved,
    int Deleted, int Failed, bool Cancelled, IReadOnlyList<string> Warnings)
{
    public long NotDeleted => Failed;
}

public sealed class TextCleanupService
{
    /// <summary>
    /// Saves the selected conversations first, then deletes from the phone. Nothing is
    /// deleted when an export of a selected conversation did not complete, nor a message whose
    /// attachment was not saved.
    /// </summary>
    /// <param name="deleteWindow">
    /// Optional scope opened before deleting and disposed once deletion has finished.
    /// </param>
    public async Task<TextDeleteReport> SaveThenDeleteAsync(
        ITextsHelper helper, IReadOnlyList<TextThread> threads,
        IReadOnlyDictionary<long, IReadOnlyList<TextMessage>> messagesByThread,
        IReadOnlyList<TextMessage> toDelete, string? destination, bool deleteAfter,
        IProgress<ExportProgress>? progress, CancellationToken ct,
        Func<CancellationToken, Task<IAsyncDisposable>>? deleteWindow = null)
    {
        var warnings = new List<string>();
        string? folder = null;
        int saved = 0;
        var unsaved = new HashSet<(string Kind, long Id)>();
        // With no destination or no threads, the export is skipped and the deletion runs without a
        // save step.
        if (destination is not null && threads.Count > 0)
        {
            var export = await new TextExportService()
                .ExportAsync(helper, threads, messagesByThread, destination, progress, ct)
                .ConfigureAwait(false);
            folder = export.Folder;
            saved = export.Messages;
            warnings.AddRange(export.Warnings);
            unsaved.UnionWith(export.Unsaved);
            // If the export is cancelled, the method returns before any deletion, so a partial
            // save never leads to removal from the phone.
            if (export.Cancelled)
                return new TextDeleteReport(folder, toDelete.Count, saved, 0, 0, true, warnings);
        }
        int deleted = 0, failed = 0;
        bool cancelled = false;
        if (deleteAfter && toDelete.Count > 0)
        {
            // When a destination was given, only messages whose ThreadId belongs to an exported
            // thread, and whose attachments were saved, may be deleted. With a null destination
            // every requested message is eligible.
            HashSet<long>? savedThreads = destination is null
                ? null : threads.Select(t => t.Id).ToHashSet();
            var eligible = savedThreads is null
                ? toDelete
                : toDelete.Where(m => savedThreads.Contains(m.ThreadId) && !unsaved.Contains((m.Kind, m.Id))).ToArray();
            failed += toDelete.Count - eligible.Count;
            // The window is opened only when something will actually be deleted. The finally block
            // always disposes it, including on cancellation or an exception.
            var window = eligible.Count > 0 && deleteWindow is not null
                ? await deleteWindow(ct).ConfigureAwait(false) : null;
            try
            {
                // Deletions go to the phone in groups of at most 200. For example, 450 messages
                // become batches of 200, 200 and 50.
                foreach (var group in Batch(eligible, 200))
                {
                    if (ct.IsCancellationRequested) { cancelled = true; break; }
                    var outcome = await helper.DeleteAsync(group, ct).ConfigureAwait(false);
                    deleted += outcome.Deleted.Count;
                    failed += outcome.Failed.Count;
                    // At most 20 warnings are added per batch to keep the list short. Failed still
                    // counts every failure.
                    foreach (var pair in outcome.Failed.Take(20))
                        warnings.Add("Not deleted (" + pair.Key + "): " + pair.Value);
                }
            }
            finally
            {
                if (window is not null) await window.DisposeAsync().ConfigureAwait(false);
            }
        }
        return new TextDeleteReport(folder, toDelete.Count, saved, deleted, failed,
            cancelled, warnings);
    }

    private static IEnumerable<IReadOnlyList<T>> Batch<T>(
        IReadOnlyList<T> items, int size)
    {
        for (int i = 0; i < items.Count; i += size)
            yield return items.Skip(i).Take(size).ToArray();
    }
}
