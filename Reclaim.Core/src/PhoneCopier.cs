/*
 * Copies a list of phone files into a work folder in batches limited by file count and total size.
 * It can check each copy against an SHA-256 the phone computes, and it can delete the originals of
 * verified copies. CopyAsync runs the loop. For each batch it gathers phone hashes, checks free
 * disk space, and hands the batch to CopyBatchAsync. CopyBatchAsync pulls the whole batch into a
 * throwaway staging folder, and FinishOneAsync then verifies and moves each file in parallel,
 * hashing again and pulling alone any file that is missing or mismatched. Phone hashes build up in
 * one shared dictionary, so a batch whose paths are all known skips the phone call.
 */
using System.Security.Cryptography;

namespace Reclaim.Core;

/// <summary>
/// What happened to one file in a phone copy.
/// </summary>
public sealed record PhoneCopyOutcome(
    PhoneCopyItem Item,
    string? Saved,
    string? Sha256,
    bool VerifiedWithPhone,
    bool Deleted = false,
    string? Error = null,
    string? DeleteError = null);

/// <summary>
/// Copies photos and videos off a phone, corruption-checked on two ends.
///
/// The ADB double-open defect: the phone-side hash and the content pull are
/// two separate opens of /sdcard, and a moving file can legitimately appear
/// different between them. So a mismatch is NOT decisive: the phone file is
/// hashed again, pulled once more, and only then declared corrupt.
/// </summary>
public sealed class PhoneCopier(AdbService adb)
{
    /// <summary>
    /// Files per pull batch.
    /// </summary>
    public const int MaxBatchFiles = 64;

    // Upper bound on the summed file sizes of one batch.
    public const long MaxBatchBytes = 512L * 1024 * 1024;

    /// <summary>
    /// Safety margin kept free on the PC's disk beyond the size of the batch
    /// about to be copied.
    /// </summary>
    private const long ReserveBytes = 256L * 1024 * 1024;

    /// <summary>Checks every copy against a hash computed on the phone.</summary>
    public bool VerifyWithPhone { get; init; } = true;

    /// <summary>Deletes phone files whose copies were verified.</summary>
    public bool DeleteAfterVerify { get; init; }

    /// <summary>Saves under a new name instead of failing when the target exists.</summary>
    public bool RenameIfExists { get; init; }

    /// <summary>
    /// Copies the files. Calls <paramref name="onDone"/> once per file as it
    /// finishes. Cancellation stops at a batch boundary.
    /// </summary>
    public async Task<Result> CopyAsync(
        string serial, IReadOnlyList<PhoneCopyItem> items, string workFolder,
        Action<PhoneCopyOutcome> onDone, CancellationToken ct)
    {
        // The combination is rejected before any folder is created or any file is touched.
        if (DeleteAfterVerify && !VerifyWithPhone)
            throw new InvalidOperationException("Deleting needs phone verification.");

        // Staging folders and retry temp files are placed inside the work folder.
        Directory.CreateDirectory(workFolder);
        // The list is changed during the loop: the space check may replace one entry with one-file
        // batches at the same index.
        var batches = MakeBatches(items);

        // Hashes learned during copying, so the retry path does not ask again.
        var known = new Dictionary<string, string>(StringComparer.Ordinal);
        // The next batch's phone hashes, started while this batch copies. Used
        // only if that batch is still the next one to run (a space split
        // replaces it with one-file batches of its own).
        Task<IReadOnlyDictionary<string, string>>? prefetch = null;
        // Holds the exact list instance whose hashes the prefetch computes, and it is compared by
        // reference, not by content.
        List<PhoneCopyItem>? prefetchFor = null;

        try
        {
            for (var b = 0; b < batches.Count; b++)
            {
                // Cancellation is checked only here, so every batch before this one has been fully
                // reported through onDone.
                if (ct.IsCancellationRequested) return new Result(true, false);

                var batch = batches[b];

                if (VerifyWithPhone)
                {
                    // Awaiting the prefetch here also surfaces any failure it hit, so that failure
                    // belongs to this batch.
                    if (ReferenceEquals(prefetchFor, batch) && prefetch != null)
                    {
                        var hashes = await prefetch.ConfigureAwait(false);
                        // Hashes are merged, not replaced, so entries from earlier batches stay;
                        // after a split, the one-file batches find their hashes here and skip the
                        // phone call.
                        foreach (var (path, hash) in hashes) known[path] = hash;
                    }
                    else if (batch.Any(i => !known.ContainsKey(i.File.SourcePath)))
                    {
                        // Hashes the whole batch in one call, including any paths that are already
                        // known.
                        var hashes = await HashAsync(serial, batch, ct).ConfigureAwait(false);
                        foreach (var (path, hash) in hashes) known[path] = hash;
                    }
                    // Clearing both fields means the finally block only deals with a prefetch that
                    // is still in flight.
                    prefetch = null;
                    prefetchFor = null;
                }

                // FreeSpace returns -1 when the drive cannot be read, and the space >= 0 test then
                // skips the check. Files of unknown size count as 0. Example: three 100 MiB files
                // need 300 + 256 = 556 MiB free, so with 400 MiB free the batch is split.
                var space = FreeSpace(workFolder);
                if (space >= 0 && space < batch.Sum(i => i.File.Size ?? 0) + ReserveBytes)
                {
                    // A single file that does not fit ends the whole run with StoppedForSpace, and
                    // no outcome is reported for it or for any later file.
                    if (batch.Count == 1) return new Result(false, true);
                    // The disk cannot hold this whole batch, but it may hold each
                    // file ON ITS OWN: degrade to one-file batches WITHOUT failing
                    // anything.
                    batches.RemoveAt(b);
                    batches.InsertRange(b, batch.Select(i => new List<PhoneCopyItem> { i }));
                    // With continue, b-- makes the loop run the same index again, which now holds
                    // the first one-file batch. Example: a batch [a, b, c] at index 4 becomes [a],
                    // [b], [c] at indexes 4, 5 and 6.
                    b--;
                    continue;
                }

                // Starts hashing the next batch on the phone while this batch is pulled, but only
                // when that batch still has a path without a known hash.
                if (VerifyWithPhone && b + 1 < batches.Count
                    && batches[b + 1].Any(i => !known.ContainsKey(i.File.SourcePath)))
                {
                    prefetchFor = batches[b + 1];
                    prefetch = HashAsync(serial, prefetchFor, ct);
                }

                // known is written only on this loop between batches, so the parallel readers
                // inside CopyBatchAsync never see it change.
                var outcomes = await CopyBatchAsync(
                    serial, batch, known, workFolder, ct).ConfigureAwait(false);

                if (DeleteAfterVerify)
                {
                    // Deletes the phone files of all verified copies in one
                    // batched call.
                    var verifiedPaths = outcomes.Where(o => o.VerifiedWithPhone && o.Saved != null)
                        .Select(o => o.Item.File.SourcePath).ToArray();
                    // The default is an empty map, so if the delete call fails, every verified
                    // outcome gets a DeleteError.
                    IReadOnlyDictionary<string, bool> gone = new Dictionary<string, bool>();
                    string? deleteError = null;
                    if (verifiedPaths.Length > 0)
                    {
                        try
                        {
                            // Passed CancellationToken.None, so a cancel does not interrupt the
                            // delete call once the batch is copied.
                            gone = await adb.DeletePhoneFilesAsync(
                                serial, verifiedPaths, CancellationToken.None).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (ex is IOException or TimeoutException)
                        {
                            // Only IOException and TimeoutException become per-file delete errors;
                            // any other exception leaves CopyAsync.
                            deleteError = ex.Message;
                        }
                    }

                    // Deleted is set only when the map reports true for the path. A verified copy
                    // that is missing from the map, or marked false, gets the caught message or
                    // the generic one. Outcomes that are unverified or unsaved pass through
                    // unchanged.
                    outcomes = outcomes.Select(o =>
                        !o.VerifiedWithPhone || o.Saved == null ? o :
                        gone.TryGetValue(o.Item.File.SourcePath, out var g) && g
                            ? o with { Deleted = true }
                            : o with { DeleteError = deleteError ?? "The phone did not delete the file." }
                    ).ToList();
                }

                // Outcomes are reported in batch order, after the whole batch and its delete step
                // have finished.
                foreach (var o in outcomes) onDone(o);
            }
            // Neither cancelled nor stopped for space: every batch ran.
            return new Result(false, false);
        }
        catch (OperationCanceledException)
        {
            // Reached when cancellation is thrown from phone hashing or the batch pull. Files
            // whose own work was cancelled have already been reported with a "Stopped" error.
            return new Result(true, false);
        }
        finally
        {
            // An abandoned prefetch is not awaited; its fault is observed so it
            // does not surface later as an unobserved task exception.
            prefetch?.ContinueWith(
                static t => t.Exception, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// A batch's phone-side hashes, in one call for the whole batch.
    /// </summary>
    private Task<IReadOnlyDictionary<string, string>> HashAsync(
        string serial, List<PhoneCopyItem> batch, CancellationToken ct)
        => adb.HashPhoneFilesAsync(
            serial, batch.Select(i => i.File.SourcePath).ToArray(), ct);

    /// <summary>Splits files into batches by count and total size.</summary>
    internal static List<List<PhoneCopyItem>> MakeBatches(IReadOnlyList<PhoneCopyItem> items)
    {
        var batches = new List<List<PhoneCopyItem>>();
        var current = new List<PhoneCopyItem>();
        // Two files with one name would collide in the batch's staging folder,
        // so a repeated name starts a new batch.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long size = 0;

        foreach (var item in items)
        {
            // The phone file's name, which is the name it is staged under.
            var name = item.File.SourcePath[(item.File.SourcePath.LastIndexOf('/') + 1)..];
            // An unknown size counts as 0, so it never causes a size split.
            var fileSize = item.File.Size ?? 0;
            // The current.Count > 0 test lets a single file larger than MaxBatchBytes still form a
            // batch of its own. Example: files of 300 and 300 MiB go in separate batches, because
            // 600 > 512. The 65th file always starts a new batch. Names are compared ignoring
            // case, so "IMG.jpg" and "img.JPG" also split.
            if (current.Count > 0 && (
                current.Count >= MaxBatchFiles ||
                size + fileSize > MaxBatchBytes ||
                names.Contains(name)))
            {
                batches.Add(current);
                current = new List<PhoneCopyItem>();
                // Names are cleared with the batch, because a collision only matters within one
                // staging folder.
                names.Clear();
                size = 0;
            }
            current.Add(item);
            names.Add(name);
            size += fileSize;
        }
        // Adds the trailing batch; empty input gives an empty list.
        if (current.Count > 0) batches.Add(current);
        return batches;
    }

    /// <summary>
    /// Copies ONE batch through its own fresh staging folder, which is removed
    /// afterwards.
    /// </summary>
    private async Task<List<PhoneCopyOutcome>> CopyBatchAsync(
        string serial, List<PhoneCopyItem> batch,
        IReadOnlyDictionary<string, string> phoneHashes, string workFolder, CancellationToken ct)
    {
        // A new folder name for every batch means no leftover file from another batch can be taken
        // as this batch's file.
        var staging = Path.Combine(workFolder, $".reclaim-batch-{Guid.NewGuid():N}");
        try
        {
            var clean = false;
            try
            {
                // The batch pull's result matters only when phone verification is off; then it
                // alone decides whether staged copies are accepted.
                clean = await adb.PullManyAsync(
                    serial, batch.Select(i => i.File.SourcePath).ToArray(),
                    staging, ct).ConfigureAwait(false);
            }
            // A failed batch pull leaves files unstaged; each of them falls
            // back to the per-file pull below.
            catch (IOException) { }

            // Each task writes only its own slot, so outcomes stay in batch order however the
            // tasks finish.
            var outcomes = new PhoneCopyOutcome[batch.Count];
            await Parallel.ForEachAsync(
                Enumerable.Range(0, batch.Count),
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 2, 4),
                },
                async (i, _) =>
                {
                    var item = batch[i];
                    // Staged under the phone file's name.
                    var staged = Path.Combine(staging,
                        item.File.SourcePath[(item.File.SourcePath.LastIndexOf('/') + 1)..]);
                    phoneHashes.TryGetValue(item.File.SourcePath, out var hash);
                    // A file absent from staging is passed as null, which sends FinishOneAsync
                    // straight to the per-file pull.
                    outcomes[i] = await FinishOneAsync(serial, item,
                        File.Exists(staged) ? staged : null, clean, hash,
                        workFolder, ct).ConfigureAwait(false);
                }).ConfigureAwait(false);
            return outcomes.ToList();
        }
        finally
        {
            // Runs even when a file fails. What remains are staged copies that were not moved out,
            // and cleanup errors are swallowed so they do not replace the result.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Verifies one staged copy and commits it into the work folder, falling
    /// back to a per-file pull when the staged copy is missing or does not
    /// match. The fallback is the retry the double-open note above
    /// describes: a file changing under the batch pull surfaces
    /// here instead of as a "corruption" mismatch.
    /// </summary>
    private async Task<PhoneCopyOutcome> FinishOneAsync(
        string serial, PhoneCopyItem item, string? staged, bool batchClean,
        string? phoneHash, string workFolder, CancellationToken ct)
    {
        // Tracks the per-file temp file for the finally block; it is set to null once moved, so
        // the saved copy is not deleted.
        string? retryTemp = null;
        try
        {
            // With phone verification the staged copy must match the phone's
            // hash; without it, a clean batch pull is enough.
            var actualHash = staged == null ? null
                : await HashFileAsync(staged, CancellationToken.None).ConfigureAwait(false);
            // Example: with verification on, a staged copy whose hash equals the phone hash
            // matches; a missing phone hash never matches, and the file is pulled again.
            var matched = staged != null && (VerifyWithPhone
                ? phoneHash != null && actualHash == phoneHash
                : batchClean);

            var source = staged ?? "";
            if (!matched)
            {
                // Hash the phone file again, so a file changed since the batch
                // hash is judged against its current content, then pull it once more.
                if (VerifyWithPhone)
                    phoneHash = await adb.HashPhoneFileAsync(serial, item.File.SourcePath, ct)
                        .ConfigureAwait(false);
                // A fresh name per call keeps parallel retries in one folder from colliding.
                retryTemp = Path.Combine(workFolder, $".{Guid.NewGuid():N}.partial");
                await adb.PullAsync(serial, item.File.SourcePath, retryTemp, ct)
                    .ConfigureAwait(false);
                // Hashed even without verification, so the outcome always carries the copy's hash.
                actualHash = await HashFileAsync(retryTemp, ct).ConfigureAwait(false);

                // Without verification, the retried pull is accepted without a check. The thrown
                // IOException becomes this file's error below, and the finally block deletes the
                // temp file.
                if (VerifyWithPhone && actualHash != phoneHash)
                    throw new IOException(
                        "The copy did not match the phone file (it may have changed " +
                        "while copying). It was not saved and the phone file was kept.");
                source = retryTemp;
            }

            var destination = item.Target;
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The name chosen here is checked before the move, not at the same moment, which is
            // why the move still refuses to overwrite.
            if (RenameIfExists) destination = UniqueTarget(destination);

            // File.Move never overwrites, so a file that has appeared on disk
            // since the pre-check fails HERE, loudly, instead of being silently
            // replaced.
            File.Move(source, destination, overwrite: false);
            // The file now lives at the destination, so the finally block must not delete it.
            retryTemp = null;

            // Keep the phone's modification time on the copy.
            if (item.File.Modified is { } modified)
            {
                // A failure here is ignored, because the copy is already saved.
                try { File.SetLastWriteTimeUtc(destination, modified.UtcDateTime); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            // With verification on, reaching this line means the hash matched the phone's, so the
            // flag is true.
            return new PhoneCopyOutcome(item, destination, actualHash, VerifyWithPhone);
        }
        catch (OperationCanceledException)
        {
            // Stopped before this file was done: reported as not saved.
            return new PhoneCopyOutcome(item, null, null, false,
                Error: "Stopped before this file was copied.");
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or TimeoutException or ArgumentException)
        {
            // A staged copy left behind is removed with the staging folder.
            return new PhoneCopyOutcome(item, null, null, false, false, ex.Message);
        }
        finally
        {
            // Runs only for a temp file that was pulled but never moved into place.
            if (retryTemp != null && File.Exists(retryTemp))
            {
                try { File.Delete(retryTemp); } catch (IOException) { }
            }
        }
    }

    internal static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        // Uses a 1 MiB buffer with sequential, asynchronous reads.
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        // Gives uppercase hex. FinishOneAsync compares hashes by exact string equality, so a match
        // needs the phone hash in the same form.
        return Convert.ToHexString(hash);
    }

    /// <summary>Never overwrites: "photo (2).jpg" if needed.</summary>
    internal static string UniqueTarget(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // There is no upper bound. Example: photo.jpg, then photo (2).jpg, then photo (3).jpg.
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(dir, $"{name} ({n}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    private static long FreeSpace(string path)
    {
        // A relative path resolves against the current directory before its root is taken; -1
        // tells CopyAsync that the free space is unknown.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return -1;
        }
    }

    /// <summary>How a copy finished: fully, cancelled, or stopped on disk space.</summary>
    public sealed record Result(bool Cancelled, bool StoppedForSpace);
}
