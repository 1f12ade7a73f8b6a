/*
 * Restores a backup folder onto a phone in a fixed order: contacts, call history and texts go
 * through the optional helper, then files go over adb. Texts are sent in batches inside a
 * messaging window, and a cancellation there also skips the file phase. Files come from the backup
 * index, one entry per phone path, and are checked against a map of path to size that is read from
 * the phone once and updated after each copy. Each file is pushed to a temporary name, checked by
 * hash and then moved into place. All counts and notes end up in one report.
 */
using System.Text.Json;

namespace Reclaim.Core;

/// <summary>
/// The reverse of <see cref="PhoneBackupService"/>: copies a backup from this computer back onto a
/// phone. Contacts, call history and texts go through the phone helper; files copy with
/// <see cref="AdbService.PushAsync"/> to a temporary name and are verified by hash before they take
/// their place. Nothing that already exists on the phone is overwritten.
/// </summary>
public sealed class PhoneRestoreService(AdbService adb)
{
    public async Task<RestoreReport> RestoreAsync(
        string serial,
        string backupFolder,
        RestoreOptions options,
        IPhoneRestoreTarget? helper,
        IProgress<ExportProgress>? progress,
        CancellationToken ct)
    {
        // The full path is needed so that IsWithin below compares each resolved file path against
        // the same absolute root.
        backupFolder = Path.GetFullPath(backupFolder);
        var notes = new List<string>();
        int filesCopied = 0, filesSkipped = 0, filesFailed = 0;
        var contacts = InsertResult.Empty;
        var calls = InsertResult.Empty;
        var texts = InsertResult.Empty;
        bool stopped = false;

        // Only a note is added here; each helper block below also checks for null, so those parts
        // are skipped and the file phase still runs.
        if (helper is null && (options.Parts & (BackupParts.Contacts | BackupParts.CallHistory | BackupParts.Texts)) != 0)
            notes.Add("Contacts, calls and texts need the phone helper; only files were restored.");

        if (helper is not null && options.Parts.HasFlag(BackupParts.Contacts)
            && File.Exists(Path.Combine(backupFolder, "Contacts", "contacts.vcf")))
        {
            progress?.Report(new(0, 1, "Contacts"));
            var vcf = await File.ReadAllTextAsync(Path.Combine(backupFolder, "Contacts", "contacts.vcf"), ct).ConfigureAwait(false);
            contacts = await helper.InsertContactsAsync(VCard.Read(vcf), ct).ConfigureAwait(false);
        }

        if (helper is not null && options.Parts.HasFlag(BackupParts.CallHistory)
            && File.Exists(Path.Combine(backupFolder, "Calls", "calls.json")))
        {
            progress?.Report(new(0, 1, "Call history"));
            calls = await helper.InsertCallsAsync(
                PhoneBackupService.ReadCalls(Path.Combine(backupFolder, "Calls", "calls.json")), ct).ConfigureAwait(false);
        }

        if (helper is not null && options.Parts.HasFlag(BackupParts.Texts)
            && PhoneBackupService.LatestTextsFolder(backupFolder) is { } threadFolder)
        {
            var messages = PhoneBackupService.ReadMessages(threadFolder);
            // An empty thread folder never opens the messaging window, so the phone is not asked
            // to switch apps for nothing.
            if (messages.Count > 0)
                try
                {
                    progress?.Report(new(0, messages.Count, "Texts (the phone may ask to switch messaging apps for a moment)"));
                    // await using closes the window when the loop ends, whether it finishes,
                    // breaks or throws.
                    await using var window = await helper.EnterMessagingWindowAsync(ct).ConfigureAwait(false);
                    const int Batch = 200;
                    int done = 0;
                    foreach (var batch in messages.Chunk(Batch))
                    {
                        // Cancellation is checked only between batches, so a batch that has
                        // started is finished; setting stopped also skips the whole file phase.
                        if (ct.IsCancellationRequested) { stopped = true; break; }
                        // Plus adds each batch's result to the running total, so texts holds the
                        // sum over every batch sent.
                        texts = texts.Plus(await helper.InsertMessagesAsync(batch, ct).ConfigureAwait(false));
                        done += batch.Length;
                        progress?.Report(new(done, messages.Count, "Texts"));
                    }
                }
                catch (IOException ex)
                {
                    notes.Add($"Texts were not restored: {ex.Message}");
                }
        }

        if (options.Parts.HasFlag(BackupParts.Files) && !stopped)
        {
            var index = PhoneBackupService.LoadIndex(backupFolder);
            // The backup keeps files that were renamed to avoid collisions under their most recent
            // phone path; the last entry per path is right.
            var files = index.Files.GroupBy(f => f.PhonePath, StringComparer.Ordinal)
                .Select(g => g.Last())
                .Where(e => !options.PhotosAndVideosOnly ||
                            FileTypes.Classify(e.PhonePath) is FileKind.Photo or FileKind.Video)
                .ToArray();

            // Math.Max keeps the first report from reading 0 of 0 when the index has no files left
            // after filtering.
            int total = Math.Max(1, files.Length);
            progress?.Report(new(0, total, "Checking what the phone already has"));
            // A size the phone does not report becomes -1; the path still counts as taken when
            // choosing an alternate name.
            var existing = (await adb.CheckPhoneSpaceAsync(serial, ct).ConfigureAwait(false))
                .Files.ToDictionary(f => f.SourcePath, f => f.Size ?? -1L, StringComparer.Ordinal);

            int checkedCount = 0;
            foreach (var entry in files)
            {
                if (ct.IsCancellationRequested) { stopped = true; break; }
                try
                {
                    // A file counts as already restored only if its exact size is found at its own
                    // path or at one of its " (restored n)" names.
                    if (AlreadyOnPhone(entry, existing)) { filesSkipped++; continue; }

                    string local = Path.GetFullPath(Path.Combine(backupFolder, entry.SavedAs));
                    // A SavedAs value that resolves outside the backup folder is treated the same
                    // as a file that is missing.
                    if (!RecoveryService.IsWithin(local, backupFolder) || !File.Exists(local))
                        throw new IOException("Missing from the backup folder.");

                    // The path is taken but the size differs, so the file goes to the next free "
                    // (restored n)" name instead of replacing what is there.
                    string target = existing.ContainsKey(entry.PhonePath)
                        ? AlternateName(entry.PhonePath, existing)
                        : entry.PhonePath;

                    await RestoreFileAsync(serial, local, target, entry, ct).ConfigureAwait(false);
                    // Recording the new name keeps a later entry from picking the same alternate
                    // name or copying the same file twice.
                    existing[target] = entry.Size;
                    filesCopied++;
                }
                catch (OperationCanceledException)
                {
                    stopped = true;
                    break;
                }
                catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
                {
                    filesFailed++;
                    // Only the first 20 failures get a note, but filesFailed still counts all of
                    // them.
                    if (filesFailed <= 20) notes.Add($"{Path.GetFileName(entry.PhonePath)}: {ex.Message}");
                }
                finally
                {
                    progress?.Report(new(++checkedCount, files.Length, Path.GetFileName(entry.PhonePath)));
                }
            }
        }

        // Only the first five error messages each from contacts and texts are added to the notes.
        if (contacts.Errors.Count > 0) notes.AddRange(contacts.Errors.Take(5));
        if (texts.Errors.Count > 0) notes.AddRange(texts.Errors.Take(5));

        return new RestoreReport(filesCopied, filesSkipped, filesFailed, contacts, calls, texts, stopped, notes);
    }

    /// <summary>
    /// Copies to a neighbouring temp name, proves the copy's hash, then moves it into place. Because
    /// the move uses one shell command on the device, there is no moment when a live photo is
    /// missing if Reclaim stops midway.
    /// </summary>
    private async Task RestoreFileAsync(
        string serial, string local, string target, BackupFileEntry entry, CancellationToken ct)
    {
        // The temporary file sits in the same folder as the target, so the later move stays within
        // one folder.
        string folder = target[..target.LastIndexOf('/')];
        string temp = $"{folder}/.reclaim-{Guid.NewGuid():N}{Path.GetExtension(target)}";

        bool tempExists = true;
        try
        {
            await adb.PushAsync(serial, local, temp, ct).ConfigureAwait(false);

            // Every step after the push ignores cancellation, so once the copy is on the phone it
            // is either moved into place or deleted in finally.
            var got = await adb.HashPhoneFileAsync(serial, temp, CancellationToken.None).ConfigureAwait(false);
            // The recorded hash is upper-cased before the string compare, so it matches only if
            // the phone's hash is upper-case hex too.
            if (got != entry.Sha256.ToUpperInvariant())
                throw new IOException("The copy on the phone didn't match the backup, so it was removed.");

            // A Modified value of zero or less leaves the time the push gave the file; a positive
            // value is read as Unix seconds.
            if (entry.Modified > 0)
                await adb.SetPhoneFileTimeAsync(
                    serial, temp, DateTimeOffset.FromUnixTimeSeconds(entry.Modified),
                    CancellationToken.None).ConfigureAwait(false);

            // One last look: if something else turned up at the target while this was copying, the
            // recorded name no longer refers to the file on the phone and must not be overwritten.
            if (await adb.PhoneFileExistsAsync(serial, target, CancellationToken.None).ConfigureAwait(false))
                throw new IOException("A file with this name appeared on the phone; it was left alone.");

            await adb.ReplacePhoneFileAsync(serial, temp, target, CancellationToken.None).ConfigureAwait(false);
            // Cleared only after the move succeeds, so finally deletes the temp file on every
            // earlier failure or exception.
            tempExists = false;

            // A restored photo or call recording that the gallery can't find was copied, not
            // restored. A failed scan never fails the file.
            try { await adb.ScanMediaFileAsync(serial, target, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or TimeoutException) { }
        }
        finally
        {
            // Removed whenever the move did not happen: a stranded temp photo would confuse a later
            // device-folder count and is never wanted.
            if (tempExists)
                try { await adb.DeletePhoneFileAsync(serial, temp, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or TimeoutException) { }
        }
    }

    /// <summary>
    /// True when the phone already has a file of exactly this size at this exact path or under one
    /// of its " (restored n)" names. That is what "same one Reclaim already restored" looks like
    /// after a rename.
    /// </summary>
    internal static bool AlreadyOnPhone(
        BackupFileEntry entry, IReadOnlyDictionary<string, long> existing)
    {
        // Example: the entry is /sdcard/DCIM/a.jpg with size 500, and the phone has a.jpg at 400
        // and "a (restored 2).jpg" at 500. The exact path fails here, and the loop below returns
        // true at n = 2.
        if (existing.TryGetValue(entry.PhonePath, out long size) && size == entry.Size)
            return true;

        int slash = entry.PhonePath.LastIndexOf('/');
        string folder = entry.PhonePath[..slash];
        string name = entry.PhonePath[(slash + 1)..];
        string stem = Path.GetFileNameWithoutExtension(name);
        string ext = Path.GetExtension(name);
        int n = 2;
        // Names are tried in a run from 2 upward, and the loop stops at the first number that is
        // not on the phone.
        while (existing.TryGetValue($"{folder}/{stem} (restored {n}){ext}", out size))
        {
            if (size == entry.Size) return true;
            n++;
        }
        return false;
    }

    /// <summary>
    /// Returns the first free " (restored n)" name, starting at 2. For example, if a.jpg and "a
    /// (restored 2).jpg" both exist, the result is "a (restored 3).jpg".
    /// </summary>
    internal static string AlternateName(string phonePath, IReadOnlyDictionary<string, long> existing)
    {
        int slash = phonePath.LastIndexOf('/');
        string folder = phonePath[..slash];
        string name = phonePath[(slash + 1)..];
        string stem = Path.GetFileNameWithoutExtension(name);
        string ext = Path.GetExtension(name);
        // The loop has no upper bound; it ends when a candidate name is not in existing.
        for (int n = 2; ; n++)
        {
            string candidate = $"{folder}/{stem} (restored {n}){ext}";
            if (!existing.ContainsKey(candidate)) return candidate;
        }
    }
}
