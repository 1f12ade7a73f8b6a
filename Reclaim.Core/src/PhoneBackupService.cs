/*
 * Backs up one phone into its own folder and reads such a folder back for summaries and restores.
 * BackupAsync works in a fixed order: contacts, calls and calendar through the phone helper, then
 * texts, then files, and last the manifest and a report for the run. Files are skipped when the
 * texts step was cancelled. A JSON index of copied files is loaded at the start and saved every 50
 * copies and at the end. It is the shared state that lets later runs skip files already saved, or
 * reuse them when only size or date changed. ReadSummary, LatestTextsFolder and ReadMessages read
 * the same folder layout, index and text exports back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Reclaim.Core;

/// <summary>
/// Copies a phone to its own backup folder. Each file is checked with SHA-256 on both
/// ends, and already-backed-up files are skipped on later runs.
/// </summary>
public sealed class PhoneBackupService(AdbService adb)
{
    /// <summary>
    /// Shared by every read and write of the index, manifest, calls and report, so enums are stored
    /// by name and existing backups load only while those names stay the same.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Either of these two files at the top of a phone folder is what makes ReadSummary treat the
    /// folder as a backup.
    /// </summary>
    public const string ManifestName = "reclaim-backup.json";
    public const string IndexName = "files-index.json";

    /// <summary>
    /// 256L &lt;&lt; 20 is 268,435,456 bytes, which is 256 MiB.
    /// </summary>
    const long ReserveBytes = 256L << 20;

    /// <summary>One folder per phone.</summary>
    public static string PhoneFolder(string root, string model, string serial)
    {
        // Keeps only letters, digits, spaces, hyphens and underscores, so a model "Model X/2"
        // becomes "Model X2" and a model with none of these falls back to "Phone".
        var name = new string(model.Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_').ToArray()).Trim();
        if (name.Length == 0) name = "Phone";
        var id = new string(serial.Where(char.IsLetterOrDigit).ToArray());
        // Only the last six characters of the cleaned serial are kept: "ab:12:cd:34" cleans to
        // "ab12cd34" and becomes "12cd34", giving "Model X2 backup (12cd34)", while an empty
        // serial gives no parentheses at all.
        id = id.Length > 6 ? id[^6..] : id;
        return Path.Combine(root, name + " backup" + (id.Length > 0 ? $" ({id})" : ""));
    }

    /// <summary>
    /// Where a copied file lands. Ordinary files keep a safe version of the path the
    /// phone uses. Only photos and videos reorganize into year/month when that option is
    /// on.
    /// </summary>
    public static string BackupPathFor(RecoverableFile file, bool sortByDate)
    {
        // All three must hold: the option is on, the kind is image or video, and the modified time
        // is known; anything else falls through to the Files tree.
        if (sortByDate && file.Kind is FileKind.Photo or FileKind.Video &&
            file.Modified is { } d)
        {
            // Uses local time, so the year and month folder follows this computer's time zone, and
            // D4 and D2 pad month 3 to 03 so folders sort in order. Only the file name is kept, so
            // two photos with the same name in one month share a target and depend on the copier's
            // RenameIfExists.
            var t = d.LocalDateTime;
            return Path.Combine("Photos", t.Year.ToString("D4"), t.Month.ToString("D2"),
                RecoveryService.SafeRelativePath(file.Name));
        }
        // Mirrors the phone's own relative path under Files, passed through SafeRelativePath.
        return Path.Combine("Files", RecoveryService.SafeRelativePath(file.RelativePath));
    }

    /// <summary>
    /// Normal user storage only, judged on the path rather than on folder names, which
    /// differ between makers and languages.
    /// </summary>
    public static bool InScope(RecoverableFile file, BackupFileScope scope)
    {
        // Backslashes become slashes so the folder checks below match paths written with either
        // separator.
        var p = file.RelativePath.Replace('\\', '/');
        // Thumbnail folders are generated on the phone and can hold very many tiny files.
        if (p.Contains("/.thumbnails/", StringComparison.OrdinalIgnoreCase) ||
            p.StartsWith(".thumbnails/", StringComparison.OrdinalIgnoreCase)) return false;
        // Files this app put there, which a rescan or restore would report back.
        if (file.Name.StartsWith(".reclaim-", StringComparison.Ordinal) ||
            file.Name.StartsWith(".pending-", StringComparison.Ordinal) ||
            file.Name == ".nomedia") return false;
        // AllPhoneStorage keeps any kind that passed the exclusions above; any other scope keeps only
        // images and videos.
        return scope == BackupFileScope.AllPhoneStorage || file.Kind is FileKind.Photo or FileKind.Video;
    }

    public static BackupIndex LoadIndex(string folder)
    {
        var p = Path.Combine(folder, IndexName);
        // A missing index means a first backup, so an empty one is returned.
        if (!File.Exists(p)) return new BackupIndex();
        try
        {
            // A file holding a JSON null also yields an empty index.
            return JsonSerializer.Deserialize<BackupIndex>(File.ReadAllText(p), Json) ?? new BackupIndex();
        }
        catch (JsonException)
        {
            // Never throw the index away: it is what stops a later backup copying
            // everything again. Set the damaged file aside.
            File.Copy(p, p + ".damaged-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true);
            // If the next backup includes files, it saves this empty index over the damaged file,
            // so the timestamped copy is then the only record of the old entries.
            return new BackupIndex();
        }
    }

    static void SaveIndex(string folder, BackupIndex index)
    {
        var p = Path.Combine(folder, IndexName);
        var tmp = p + ".new";
        // Writing to a side file and then moving it over the real one means an interruption
        // mid-write leaves the previous index whole rather than half written.
        File.WriteAllText(tmp, JsonSerializer.Serialize(index, Json));
        File.Move(tmp, p, true);
    }

    public async Task<BackupReport> BackupAsync(
        BackupSources source, string root, BackupOptions options,
        IProgress<ExportProgress>? progress, CancellationToken ct, FfmpegTool? ffmpeg = null)
    {
        // The root is made absolute and checked for links before any folder is created inside it.
        root = Path.GetFullPath(root);
        RecoveryService.RejectLinks(root);
        var folder = PhoneFolder(root, source.Model, source.Serial);
        Directory.CreateDirectory(folder);

        var warnings = new List<string>();
        var index = LoadIndex(folder);
        var copied = 0;
        var skipped = 0;
        var failed = 0;
        var contactCount = 0;
        var callCount = 0;
        var textCount = 0;
        var eventCount = 0;
        var messageCount = 0;
        long bytes = 0;
        var interrupted = false;
        var stoppedForSpace = false;
        // Minute precision, used only to name this run's report file.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HHmm");

        // Phone-side data goes through the helper, one call per thing.
        var data = source.Data;
        if (data is not null)
        {
            try
            {
                // Each part writes its own subfolder. An IO or timeout failure stops the later
                // parts of this block and becomes a single warning, but cancellation is not caught
                // and leaves the method before any manifest is written.
                if (options.Parts.HasFlag(BackupParts.Contacts))
                {
                    progress?.Report(new ExportProgress(0, 1, "Contacts"));
                    var people = await data.ContactsAsync(ct).ConfigureAwait(false);
                    var cdir = Directory.CreateDirectory(Path.Combine(folder, "Contacts")).FullName;
                    await File.WriteAllTextAsync(Path.Combine(cdir, "contacts.vcf"), VCard.Write(people), ct).ConfigureAwait(false);
                    await File.WriteAllTextAsync(Path.Combine(cdir, "contacts.csv"), PhoneDataExport.ContactsCsv(people), ct).ConfigureAwait(false);
                    contactCount = people.Count;
                }
                if (options.Parts.HasFlag(BackupParts.CallHistory))
                {
                    progress?.Report(new ExportProgress(0, 1, "Call history"));
                    var fresh = await data.CallsAsync(ct).ConfigureAwait(false);
                    var cdir = Directory.CreateDirectory(Path.Combine(folder, "Calls")).FullName;
                    // The saved calls are read first and the fresh ones appended, so g.Last()
                    // keeps the fresh copy of a call seen in both. Calls match on normalised
                    // number, whole second and type, so a call listed in both collapses to one,
                    // and the result is newest first. A calls.json that fails to parse reads as
                    // empty.
                    var saved = File.Exists(Path.Combine(cdir, "calls.json"))
                        ? ReadCalls(Path.Combine(cdir, "calls.json"))
                        : [];
                    // A restore erases the call log, so everything seen before must survive.
                    var all = saved.Concat(fresh)
                        .GroupBy(c => (Number: ContactDuplicates.NormalizePhone(c.Number), c.Date.ToUnixTimeSeconds(), c.Type))
                        .Select(g => g.Last()).OrderByDescending(c => c.Date).ToArray();
                    await File.WriteAllTextAsync(Path.Combine(cdir, "calls.json"),
                        JsonSerializer.Serialize(all, Json), ct).ConfigureAwait(false);
                    await File.WriteAllTextAsync(Path.Combine(cdir, "call-history.csv"),
                        PhoneDataExport.CallsCsv(all), ct).ConfigureAwait(false);
                    // Counts only the calls read from the phone this run, not the merged total
                    // written to disk.
                    callCount = fresh.Count;
                }
                if (options.Parts.HasFlag(BackupParts.Calendar))
                {
                    progress?.Report(new ExportProgress(0, 1, "Calendar"));
                    var events = await data.EventsAsync(ct).ConfigureAwait(false);
                    var cdir = Directory.CreateDirectory(Path.Combine(folder, "Calendar")).FullName;
                    await File.WriteAllTextAsync(Path.Combine(cdir, "calendar.ics"),
                        PhoneDataExport.CalendarIcs(events), ct).ConfigureAwait(false);
                    eventCount = events.Count;
                }
            }
            catch (Exception ex) when (ex is IOException or TimeoutException)
            {
                warnings.Add("Contacts, calls or calendar could not all be saved: " + ex.Message);
            }
        }
        else if (options.Parts.HasFlag(BackupParts.Contacts) ||
                 options.Parts.HasFlag(BackupParts.CallHistory) ||
                 options.Parts.HasFlag(BackupParts.Calendar))
            warnings.Add("Contacts, calls and calendar need the phone helper. Connect it and back up again to include them.");

        if (options.Parts.HasFlag(BackupParts.Texts))
        {
            var texts = source.Texts;
            if (texts is not null)
            {
                try
                {
                    progress?.Report(new ExportProgress(0, 1, "Texts"));
                    var threads = await texts.ThreadsAsync(ct).ConfigureAwait(false);
                    if (threads.Count > 0)
                    {
                        // An empty dictionary is passed as the third argument; when the thread
                        // list is empty no export runs and no Texts folder is written.
                        var report = await new TextExportService().ExportAsync(
                            texts, threads, new Dictionary<long, IReadOnlyList<TextMessage>>(),
                            Path.Combine(folder, "Texts"), progress, ct,
                            new PrintOptions(null, null, true, source.Model, "Me"))
                            .ConfigureAwait(false);
                        textCount = report.Conversations;
                        messageCount = report.Messages;
                        // At most ten export warnings are carried over, and a cancelled export
                        // makes the file step below skip.
                        warnings.AddRange(report.Warnings.Take(10));
                        if (report.Cancelled) interrupted = true;
                    }
                }
                catch (Exception ex) when (ex is IOException or TimeoutException)
                {
                    warnings.Add("Texts could not be saved: " + ex.Message);
                }
            }
            else warnings.Add("Texts need the phone helper. Connect it and back up again to include them.");
        }

        if (options.Parts.HasFlag(BackupParts.Files) && !interrupted)
        {
            // One scan covers every kind of file.
            progress?.Report(new ExportProgress(0, 1, "Looking for new files"));
            var scan = await adb.CheckPhoneSpaceAsync(source.Serial, ct).ConfigureAwait(false);
            warnings.AddRange(scan.Warnings.Where(w => !w.StartsWith("App sizes", StringComparison.Ordinal)));

            var files = scan.Files.Where(f => InScope(f, options.Scope)).ToArray();
            var todo = new List<RecoverableFile>();
            foreach (var f in files)
            {
                // Files for which the index's HasCurrent holds are counted as skipped with no
                // transfer at all.
                if (index.HasCurrent(f)) { skipped++; continue; }
                todo.Add(f);
            }

            // Files whose saved copy is still here but whose size or date changed: compare
            // hashes first, never size and modified time alone.
            var done = 0;
            try
            {
                // Candidates have an index entry whose saved file is still on disk, and their
                // phone-side hashes are fetched in one call.
                var reusable = todo.Where(f => index.Find(f.SourcePath) is { } e &&
                    File.Exists(Path.Combine(folder, e.SavedAs))).ToArray();
                if (reusable.Length > 0)
                {
                    var hashes = await adb.HashPhoneFilesAsync(source.Serial,
                        reusable.Select(f => f.SourcePath).ToArray(), ct).ConfigureAwait(false);
                    foreach (var f in reusable)
                    {
                        if (!hashes.TryGetValue(f.SourcePath, out var sha)) continue;
                        var old = index.Find(f.SourcePath);
                        if (old is null || !old.Sha256.Equals(sha, StringComparison.OrdinalIgnoreCase)) continue;
                        index.Add(old with { Size = f.Size ?? old.Size, Modified = f.Modified?.ToUnixTimeSeconds() ?? old.Modified });
                        todo.Remove(f);
                        skipped++;
                    }
                }

                var items = new List<PhoneCopyItem>();
                foreach (var f in todo)
                {
                    // The full path is resolved and checked to lie inside the phone folder, so a
                    // phone path with ".." parts can't write elsewhere; such files count as
                    // failed.
                    var target = Path.GetFullPath(Path.Combine(folder, BackupPathFor(f, options.SortPhotosByDate)));
                    if (!RecoveryService.IsWithin(target, folder))
                    {
                        failed++; warnings.Add($"{f.Name}: the backup file path is invalid.");
                        continue;
                    }
                    items.Add(new PhoneCopyItem(f, target));
                }
                // Each outcome arrives through the callback. A null Saved path means a failure,
                // and only the first 20 failures become warnings.
                var result = await new PhoneCopier(adb)
                {
                    VerifyWithPhone = true,
                    // A second backup of the same photo must not silently clobber the first.
                    RenameIfExists = true
                }.CopyAsync(source.Serial, items, folder, o =>
                {
                    if (o.Saved is null) { failed++; if (failed <= 20) warnings.Add($"{o.Item.File.Name}: {o.Error}"); }
                    else
                    {
                        // Size comes from the written file, not the phone's figure, and the saved
                        // path is stored relative with forward slashes so index entries do not
                        // depend on where the folder sits.
                        var size = new FileInfo(o.Saved).Length;
                        index.Add(new BackupFileEntry(o.Item.File.SourcePath,
                            Path.GetRelativePath(folder, o.Saved).Replace('\\', '/'), size,
                            o.Item.File.Modified?.ToUnixTimeSeconds() ?? 0, o.Sha256));
                        copied++;
                        bytes += size;
                        // Saving on every 50th copy means a crash mid-run loses at most the last
                        // 49 index entries.
                        if (copied % 50 == 0) SaveIndex(folder, index);
                    }
                    progress?.Report(new ExportProgress(++done, items.Count, o.Item.File.Name));
                }, ct).ConfigureAwait(false);
                if (result.Cancelled) interrupted = true;
                if (result.StoppedForSpace) { stoppedForSpace = true; warnings.Add("Stopped because the backup drive is almost full."); }
            }
            catch (OperationCanceledException) { interrupted = true; }
            // Also runs after a cancellation, so the files already copied are skipped next time.
            SaveIndex(folder, index);
        }

        // Written after every run that reaches here, interrupted or not, and the file count is the
        // number of index entries.
        var manifest = new BackupManifest(1, "Syvalix Phone Reclaim", source.Model, source.Serial,
            DateTimeOffset.UtcNow, options.Parts, index.Files.Count, contactCount, callCount, eventCount, textCount);
        await File.WriteAllTextAsync(Path.Combine(folder, ManifestName),
            JsonSerializer.Serialize(manifest, Json)).ConfigureAwait(false);

        var backupReport = new BackupReport(folder, copied, skipped, failed, bytes, contactCount, callCount, eventCount, textCount, messageCount,
            interrupted, stoppedForSpace, warnings);
        Directory.CreateDirectory(Path.Combine(folder, "Reports"));
        await File.WriteAllTextAsync(Path.Combine(folder, "Reports", $"backup {stamp}.json"),
            JsonSerializer.Serialize(backupReport, Json)).ConfigureAwait(false);
        return backupReport;
    }

    internal static string UniquePath(string path)
    {
        // Returns the path unchanged when nothing is there; otherwise tries "name (2).ext", "name
        // (3).ext" and so on, so "photo.jpg" becomes "photo (2).jpg" when "photo.jpg" exists.
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 2; ; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    internal static IReadOnlyList<CallRecord> ReadCalls(string path)
    {
        // Malformed JSON or a JSON null gives an empty list, while read errors still throw.
        try { return JsonSerializer.Deserialize<CallRecord[]>(File.ReadAllText(path), Json) ?? []; }
        catch (JsonException) { return []; }
    }

    static long FreeSpace(string path)
    {
        // Free space on the drive holding the path, or -1 when that drive can't be queried.
        try { return new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return -1;
        }
    }

    // What a backup folder holds, or null when it is not a backup folder.
    public static BackupSummary? ReadSummary(string folder)
    {
        folder = Path.GetFullPath(folder);
        // Either file is enough, and a folder with neither returns null.
        if (!File.Exists(Path.Combine(folder, ManifestName)) &&
            !File.Exists(Path.Combine(folder, IndexName))) return null;
        BackupManifest? manifest = null;
        try
        {
            // A missing manifest throws FileNotFoundException, which is an IOException, so it is
            // caught like a damaged one and the summary carries a null manifest.
            manifest = JsonSerializer.Deserialize<BackupManifest>(
                File.ReadAllText(Path.Combine(folder, ManifestName)), Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // The manifest can be missing or damaged while the real data is still
            // present. The index and the files on disk are still read.
        }
        var index = LoadIndex(folder);
        var textsRoot = LatestTextsFolder(folder);
        // Counts conversation.json files at any depth, but only under the newest Texts export.
        var textConversations = textsRoot is null ? 0
            : Directory.EnumerateFiles(textsRoot, "conversation.json", SearchOption.AllDirectories).Count();
        // The index can hold more than one entry per phone path; count only the latest.
        var files = index.Files.GroupBy(f => f.PhonePath, StringComparer.Ordinal)
            .Select(g => g.Last()).ToArray();
        // The size total sums only those latest entries, and the three flags just test whether
        // each export file exists.
        return new BackupSummary(folder, manifest, files.Length, files.Sum(f => f.Size),
            File.Exists(Path.Combine(folder, "Contacts", "contacts.vcf")),
            File.Exists(Path.Combine(folder, "Calls", "calls.json")),
            File.Exists(Path.Combine(folder, "Calendar", "calendar.ics")),
            textsRoot, textConversations);
    }

    /// <summary>
    /// The newest <c>Texts-*</c> folder under the backup's Texts folder, or null.
    /// </summary>
    public static string? LatestTextsFolder(string folder)
    {
        var root = Path.Combine(folder, "Texts");
        if (!Directory.Exists(root)) return null;
        // Names are compared ordinally, and the last one in that order is taken.
        return Directory.EnumerateDirectories(root, "Texts-*")
            .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
            .FirstOrDefault();
    }

    public static IReadOnlyList<RestoreMessage> ReadMessages(string textsFolder)
    {
        var list = new List<RestoreMessage>();
        foreach (var file in Directory.EnumerateFiles(textsFolder, "conversation.json", SearchOption.AllDirectories))
        {
            // A conversation.json that is not valid JSON throws and stops the whole read.
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var root = doc.RootElement;
            var dir = Path.GetDirectoryName(file)!;
            // Thread addresses, with empty ones dropped, are the fallback when a message has no
            // address of its own.
            var addresses = PhoneDataParser.Items(root, "Addresses").Select(a => a.GetString() ?? "")
                .Where(a => a.Length > 0).ToArray();
            foreach (var m in PhoneDataParser.Items(root, "Messages"))
            {
                // Messages with an unreadable date, or with a box other than received or sent, are
                // left out.
                if (!DateTimeOffset.TryParse(PhoneDataParser.Str(m, "Date"), out var date)) continue;
                var box = PhoneDataParser.Str(m, "Box");
                if (box is not ("received" or "sent")) continue;
                var parts = new List<RestorePart>();
                foreach (var a in PhoneDataParser.Items(m, "Attachments"))
                {
                    var rel = PhoneDataParser.Str(a, "File");
                    if (rel.Length == 0) continue;
                    // Attachment paths are relative to the conversation folder, and ones missing
                    // on disk are dropped as well.
                    var full = Path.GetFullPath(Path.Combine(dir, rel));
                    // Never let a crafted export path point a phone transfer outside
                    // the conversation folder.
                    if (!RecoveryService.IsWithin(full, dir)) continue;
                    if (File.Exists(full))
                        parts.Add(new RestorePart(PhoneDataParser.Str(a, "ContentType"),
                            PhoneDataParser.Str(a, "Name"), full));
                }
                var kind = PhoneDataParser.Str(m, "Kind");
                var address = PhoneDataParser.Str(m, "Address");
                // An mms with no surviving attachment and no body has nothing to restore and is
                // dropped. One with a body but no attachments goes back as sms, because the kind
                // follows whether any parts remain.
                if (kind == "mms" && parts.Count == 0 && PhoneDataParser.Str(m, "Body").Length == 0) continue;
                list.Add(new RestoreMessage(parts.Count > 0 ? "mms" : "sms",
                    address.Length > 0 ? address : addresses.FirstOrDefault() ?? "",
                    addresses, box, date, PhoneDataParser.Str(m, "Body"), parts));
            }
        }
        // Messages from all conversations are returned oldest first.
        return list.OrderBy(m => m.Date).ToArray();
    }
}
