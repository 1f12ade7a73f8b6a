/*
 * Reads an unencrypted Apple device backup folder and exports its contacts, call history, texts
 * and camera-roll photos and videos. FindBackups and Describe find and summarise backup folders.
 * Open then keeps a read-only connection to Manifest.db, which maps a domain and relative path to
 * the hashed file ID that Locate resolves on disk. The phone's own databases are never read in
 * place: OpenDatabase copies each to a temp file that is deleted when its connection is disposed.
 * ExportAsync runs contacts, calls, texts and photos in that order, collects per-section failures
 * as messages, and finishes with a JSON summary.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Reclaim.Core;

/// <summary>Reads an unencrypted iTunes/Finder backup folder and copies its texts, contacts, call history, and media to a folder.</summary>
public sealed class IPhoneBackupReader : IDisposable
{
    /// <summary>
    /// FileId is the hex name of the stored file. Name is the text after the last '/', so
    /// "Media/DCIM/100APPLE/IMG_0001.HEIC" gives "IMG_0001.HEIC", and a path with no '/' is
    /// returned whole.
    /// </summary>
    public sealed record BackupFile(string FileId, string Domain, string RelativePath)
    {
        public string Name => RelativePath.Split('/').Last();
    }

    /// <summary>Folders Apple-device backups are kept in on this platform.</summary>
    public static IReadOnlyList<string> BackupRoots()
    {
        // Windows gets two candidate roots and other platforms get one; none are checked for
        // existence here, which FindBackups does.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var roots = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Apple Computer", "MobileSync", "Backup"));
            roots.Add(Path.Combine(home, "Apple", "MobileSync", "Backup"));
        }
        else
            roots.Add(Path.Combine(home, "Library", "Application Support", "MobileSync", "Backup"));
        return roots;
    }

    public static IReadOnlyList<IPhoneBackupInfo> FindBackups(IEnumerable<string>? roots = null)
    {
        var found = new List<IPhoneBackupInfo>();
        // A null argument means the platform defaults from BackupRoots.
        foreach (var root in roots ?? BackupRoots())
        {
            // The try wraps a whole root, so an IO or access error while enumerating drops the
            // remaining folders of that root but still moves on to the next root.
            try
            {
                if (!Directory.Exists(root)) continue;
                foreach (var folder in Directory.EnumerateDirectories(root))
                {
                    var backup = Describe(folder);
                    if (backup is not null) found.Add(backup);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Newest first; a null LastBackup sorts below every date, so those backups come last.
        return found.OrderByDescending(b => b.LastBackup).ToArray();
    }

    public static IPhoneBackupInfo? Describe(string folder)
    {
        // Either manifest file is enough to count as a backup here, although Open later refuses a
        // folder without Manifest.db.
        if (!File.Exists(Path.Combine(folder, "Manifest.db")) && !File.Exists(Path.Combine(folder, "Manifest.plist"))) return null;

        var info = new Dictionary<string, object?>();
        static string Str(Dictionary<string, object?> d, string key) => d.TryGetValue(key, out var v) && v is string s ? s : "";

        // A missing or unreadable Info.plist leaves info empty, so the defaults chosen below
        // apply.
        try
        {
            if (File.Exists(Path.Combine(folder, "Info.plist")))
                if (PropertyList.Parse(File.ReadAllBytes(Path.Combine(folder, "Info.plist"))) is Dictionary<string, object?> parsed) info = parsed;
        }
        catch (IOException) { }

        var manifest = new Dictionary<string, object?>();
        try
        {
            if (File.Exists(Path.Combine(folder, "Manifest.plist")))
                if (PropertyList.Parse(File.ReadAllBytes(Path.Combine(folder, "Manifest.plist"))) is Dictionary<string, object?> parsed) manifest = parsed;
        }
        catch (IOException) { }

        // Only a boolean true counts as encrypted; a missing key or any other value type means
        // unencrypted.
        bool encrypted = manifest.TryGetValue("IsEncrypted", out var flag) && flag is true;
        DateTimeOffset? last = info.TryGetValue("Last Backup Date", out var dv) && dv is DateTimeOffset d ? d : null;
        // Without a date in Info.plist, the write time of Manifest.db stands in as the backup
        // time.
        if (last is null)
        {
            try { last = new DateTimeOffset(File.GetLastWriteTimeUtc(Path.Combine(folder, "Manifest.db"))); }
            catch (IOException) { }
        }

        // An empty device name becomes "iPhone", and an empty product type falls back to the
        // product name, which can also be empty.
        return new IPhoneBackupInfo(folder,
            DeviceName: Str(info, "Device Name") is { Length: > 0 } name ? name : "iPhone",
            ProductType: Str(info, "Product Type") is { Length: > 0 } type ? type : Str(info, "Product Name"),
            ProductVersion: Str(info, "Product Version"),
            LastBackup: last,
            Encrypted: encrypted);
    }

    public static IPhoneBackupReader Open(string folder)
    {
        var info = Describe(folder) ?? throw new IOException("This folder isn't an iPhone backup. Choose the folder that holds Manifest.db.");
        // Checks run in this order so that an encrypted or very old backup gets its specific
        // message before any database is opened.
        if (info.Encrypted)
            throw new IOException("This backup is encrypted. Reclaim can't read encrypted iPhone backups yet. In Finder or iTunes, turn off \"Encrypt local backup\" and back up again, then open the new backup here.");
        string manifest = Path.Combine(folder, "Manifest.db");
        if (!File.Exists(manifest)) throw new IOException("This backup was made by a very old iOS version and isn't supported.");

        // Pooling is off so that disposing the connection releases the file instead of returning
        // it to a pool.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = manifest, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        try
        {
            connection.Open();
        }
        catch (SqliteException ex)
        {
            // The connection is disposed before the rethrow, so a failed open leaks no handle and
            // callers only have to catch IOException.
            connection.Dispose();
            throw new IOException("The backup's file list could not be read: " + ex.Message);
        }
        return new IPhoneBackupReader(info, connection);
    }

    /// <summary>
    /// The reader's only owned resource; Files and Locate query it, and Dispose closes it.
    /// </summary>
    private readonly SqliteConnection manifest;
    private IPhoneBackupReader(IPhoneBackupInfo info, SqliteConnection manifest)
    {
        Info = info;
        this.manifest = manifest;
    }
    public IPhoneBackupInfo Info { get; }

    /// <summary>Real files (not folders) under a prefix of a logical storage area.</summary>
    public IReadOnlyList<BackupFile> Files(string domain, string pathLike)
    {
        using var command = manifest.CreateCommand();
        // flags = 1 selects regular files. pathLike is a SQL LIKE pattern, so '%' and '_' act as
        // wildcards, for example "Media/DCIM/%" for everything under DCIM.
        command.CommandText = "SELECT fileID, domain, relativePath FROM Files WHERE domain = $d AND relativePath LIKE $p AND flags = 1";
        command.Parameters.AddWithValue("$d", domain);
        command.Parameters.AddWithValue("$p", pathLike);
        using var reader = command.ExecuteReader();
        var list = new List<BackupFile>();
        while (reader.Read()) list.Add(new BackupFile(reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        return list;
    }

    public string? Locate(BackupFile file)
    {
        // Hashed files live inside a folder named for the first two characters of their ID, and loose ones sit in the folder itself.
        if (file.FileId.Length < 2 || !file.FileId.All(c => char.IsAsciiHexDigit(c))) return null;
        // The ID must be at least two hex digits, so it can never add separators or ".." to the
        // path. An ID such as "ab12…" is tried at <folder>/ab/ab12… first and then at
        // <folder>/ab12….
        string inside = Path.Combine(Info.Folder, file.FileId[..2], file.FileId);
        if (File.Exists(inside)) return inside;
        string flat = Path.Combine(Info.Folder, file.FileId);
        return File.Exists(flat) ? flat : null;
    }

    /// <summary>
    /// The relative path goes to Files as a LIKE pattern, and only the first match is used.
    /// </summary>
    public string? Locate(string domain, string relativePath) =>
        Files(domain, relativePath).FirstOrDefault() is { } file ? Locate(file) : null;

    /// <summary>
    /// Uses the same query and media filter as the photo export, so the count matches what an
    /// export would try to copy.
    /// </summary>
    public int CountPhotos() => Files("CameraRollDomain", "Media/DCIM/%").Count(f => IsMedia(f.Name));

    private static bool IsMedia(string name) => FileTypes.Classify(name) is FileKind.Photo or FileKind.Video;

    public async Task<IPhoneBackupExport> ExportAsync(string destination, bool photos, bool texts, bool contacts, bool calls, bool pdf, FfmpegTool? ffmpeg, IProgress<ExportProgress>? progress, CancellationToken ct)
    {
        // The destination is made absolute and checked for links before anything is created under
        // it.
        destination = Path.GetFullPath(destination);
        RecoveryService.RejectLinks(destination);
        // Only letters, digits, space, '-' and '_' survive, so "Work iPhone 13!" becomes "Work
        // iPhone 13". The timestamp has minute resolution, so two exports in the same minute share
        // one folder.
        string safeName = new string(Info.DeviceName.Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_').ToArray()).Trim();
        string folder = Path.Combine(destination, (safeName.Length > 0 ? safeName : "iPhone") + " backup export " + DateTime.Now.ToString("yyyy-MM-dd HHmm"));
        Directory.CreateDirectory(folder);
        var skipped = new List<string>();
        int conversations = 0, messagesTotal = 0, photosCopied = 0, contactsCount = 0, callCount = 0;

        // Each section is independent. A Sqlite or IO error becomes a skipped message and the next
        // section still runs, while any other exception, including cancellation, ends the export.
        if (contacts)
        {
            try
            {
                var all = ReadContacts();
                // The Contacts folder is only created when there is at least one contact to write.
                if (all.Count > 0)
                {
                    string dir = Directory.CreateDirectory(Path.Combine(folder, "Contacts")).FullName;
                    await File.WriteAllTextAsync(Path.Combine(dir, "contacts.vcf"), VCard.Write(all), ct).ConfigureAwait(false);
                    await File.WriteAllTextAsync(Path.Combine(dir, "contacts.csv"), PhoneDataExport.ContactsCsv(all), ct).ConfigureAwait(false);
                }
                contactsCount = all.Count;
            }
            catch (Exception ex) when (ex is SqliteException or IOException)
            {
                skipped.Add("Contacts could not be read from this backup: " + ex.Message);
            }
        }

        if (calls)
        {
            try
            {
                var all = ReadCalls();
                if (all.Count > 0)
                {
                    string dir = Directory.CreateDirectory(Path.Combine(folder, "Calls")).FullName;
                    await File.WriteAllTextAsync(Path.Combine(dir, "call-history.csv"), PhoneDataExport.CallsCsv(all), ct).ConfigureAwait(false);
                    // The PDF is written only when requested and only when there are calls.
                    if (pdf) CallLogPrinter.WritePdf(Path.Combine(dir, "call-history.pdf"), all, Info.DeviceName, TrueTypeFont.FindSystemFont());
                }
                callCount = all.Count;
            }
            catch (Exception ex) when (ex is SqliteException or IOException)
            {
                skipped.Add("Call history could not be read from this backup: " + ex.Message);
            }
        }

        if (texts)
        {
            try
            {
                using IPhoneMessages? reader = OpenMessages();
                if (reader is null)
                {
                    skipped.Add("This backup has no texts.");
                }
                else
                {
                    IReadOnlyList<TextThread> all = await reader.ThreadsAsync(ct).ConfigureAwait(false);
                    if (all.Count > 0)
                    {
                        // An empty dictionary is passed for the per-thread messages, and at most
                        // ten of the returned warnings are kept.
                        var report = await new TextExportService().ExportAsync(reader, all, new Dictionary<long, IReadOnlyList<TextMessage>>(), folder, progress, ct,
                            new PrintOptions(null, null, true, Info.DeviceName, "Me"), pdf, ffmpeg).ConfigureAwait(false);
                        conversations = report.Conversations;
                        messagesTotal = report.Messages;
                        skipped.AddRange(report.Warnings.Take(10));
                    }
                }
            }
            catch (Exception ex) when (ex is SqliteException or IOException)
            {
                skipped.Add("Texts could not be read from this backup: " + ex.Message);
            }
        }

        if (photos)
        {
            // The cap of 40 is checked against the whole skipped list, so once earlier sections
            // have added 40 messages, no photo problems are recorded. Progress is still reported
            // for every file, including missing and failed ones.
            var all = Files("CameraRollDomain", "Media/DCIM/%").Where(f => IsMedia(f.Name)).ToArray();
            int done = 0;
            foreach (var file in all)
            {
                // Cancellation is checked before each file and throws out of the export instead of
                // being recorded as skipped.
                ct.ThrowIfCancellationRequested();
                try
                {
                    string? from = Locate(file);
                    if (from is null)
                    {
                        if (skipped.Count < 40) skipped.Add(file.Name + " is listed but missing from the backup folder.");
                        progress?.Report(new ExportProgress(++done, all.Length, file.Name));
                        continue;
                    }
                    // The "Media/DCIM/" prefix is cut off, so "Media/DCIM/100APPLE/IMG_0001.JPG"
                    // lands under Photos/100APPLE/IMG_0001.JPG after going through
                    // SafeRelativePath and UniquePath.
                    string path = PhoneBackupService.UniquePath(Path.Combine(folder, "Photos", RecoveryService.SafeRelativePath(file.RelativePath["Media/DCIM/".Length..])));
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    await CopyVerifiedAsync(from, path, ct).ConfigureAwait(false);
                    photosCopied++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    if (skipped.Count < 40) skipped.Add(file.Name + ": " + ex.Message);
                }
                progress?.Report(new ExportProgress(++done, all.Length, file.Name));
            }
        }

        // The summary is written last so that it holds the final counts and every skipped message.
        var result = new IPhoneBackupExport(folder, photosCopied, conversations, messagesTotal, contactsCount, callCount, skipped);
        await File.WriteAllTextAsync(Path.Combine(folder, "iphone-backup-export.json"),
            JsonSerializer.Serialize(new { generatedBy = "Northwind Phone Reclaim", backup = Info, export = result }, new JsonSerializerOptions { WriteIndented = true })).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Writes to "&lt;target&gt;.partial" and moves it into place only after verification, so the
    /// target name never holds an incomplete file.
    /// </summary>
    private static async Task CopyVerifiedAsync(string from, string to, CancellationToken ct)
    {
        // The hash is taken as the bytes are written, and the finished copy is read back to check it.
        string temp = to + ".partial";
        try
        {
            string copied;
            await using (var input = File.OpenRead(from))
            await using (var output = File.Create(temp))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                // A one-mebibyte buffer is reused for every read.
                var buffer = new byte[1 << 20];
                int read;
                while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }
                copied = Convert.ToHexString(hash.GetHashAndReset());
            }
            string check;
            await using (var verify = File.OpenRead(temp))
                check = Convert.ToHexString(await SHA256.HashDataAsync(verify, ct).ConfigureAwait(false));
            // A mismatch throws before the move, so the finally block deletes the bad partial
            // copy.
            if (copied != check) throw new IOException("The copy didn't match the backup.");
            // File.Move without overwrite throws if the target already exists.
            File.Move(temp, to);
            // The copy keeps the backup file's modification time, not the time of the export.
            File.SetLastWriteTimeUtc(to, File.GetLastWriteTimeUtc(from));
        }
        finally
        {
            // After a successful move the partial file no longer exists, so this only removes
            // leftovers from a failed copy.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// A backup's databases are opened as a temporary copy, so the backup folder itself
    /// is never changed. The copy is deleted when the connection is disposed, or at once when it
    /// cannot be opened.
    /// </summary>
    private SqliteConnection? OpenDatabase(string domain, string path)
    {
        string? source = Locate(domain, path);
        if (source is null) return null;
        // A new GUID in each name keeps concurrent or repeated opens from sharing a temp file.
        string copy = Path.Combine(Path.GetTempPath(), "reclaim-" + Guid.NewGuid().ToString("N") + ".db");
        File.Copy(source, copy);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copy, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        // Deleting on Disposed ties the temp file's lifetime to the connection; if the delete
        // fails with an IOException, the file is left behind.
        connection.Disposed += (_, _) => { try { File.Delete(copy); } catch (IOException) { } };
        // Disposing on a failed open fires the handler above, so the copy is removed before the
        // exception is rethrown.
        try { connection.Open(); }
        catch { connection.Dispose(); throw; }
        return connection;
    }

    /// <summary>The phone's contacts, with their numbers and addresses.</summary>
    public IReadOnlyList<PhoneContact> ReadContacts()
    {
        // A backup without an address book yields an empty list instead of an error.
        using var connection = OpenDatabase("HomeDomain", "Library/AddressBook/AddressBook.sqlitedb");
        if (connection is null) return Array.Empty<PhoneContact>();

        // People are keyed by ROWID, which ABMultiValue.record_id refers to below.
        var people = new Dictionary<long, (string Given, string Family, string Middle, string Org, string Note, string Title)>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT ROWID, First, Last, Middle, Organization, Note, JobTitle FROM ABPerson";
            using var r = command.ExecuteReader();
            while (r.Read())
                people[r.GetInt64(0)] = (S(r, 1), S(r, 2), S(r, 3), S(r, 4), S(r, 5), S(r, 6));
        }

        var labels = new Dictionary<long, string>();
        // The label table is optional: if the query fails, labels stays empty and every phone and
        // email gets an empty label.
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT ROWID, value FROM ABMultiValueLabel";
            using var r = command.ExecuteReader();
            while (r.Read()) labels[r.GetInt64(0)] = CleanLabel(S(r, 1));
        }
        catch (SqliteException) { }

        // property 3 is a number, property 4 is an email address.
        var phones = new Dictionary<long, List<ContactPhone>>();
        var emails = new Dictionary<long, List<ContactEmail>>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT record_id, property, label, value FROM ABMultiValue WHERE value IS NOT NULL";
            using var r = command.ExecuteReader();
            while (r.Read())
            {
                long id = r.GetInt64(0);
                int kind = r.GetInt32(1);
                // A label ID missing from the table also yields an empty label.
                string label = r.IsDBNull(2) ? "" : labels.GetValueOrDefault(r.GetInt64(2), "");
                string value = S(r, 3);
                // Rows whose value is empty after conversion are skipped, so they never become
                // blank numbers or addresses.
                if (value.Length == 0) continue;
                if (kind == 3) (phones.TryGetValue(id, out var by) ? by : phones[id] = new()).Add(new ContactPhone(value, label));
                else if (kind == 4) (emails.TryGetValue(id, out var by) ? by : emails[id] = new()).Add(new ContactEmail(value, label));
            }
        }

        // Contacts without an address book entry get empty phone and email lists, and contacts
        // whose display name is "(no name)" are dropped.
        return people.Select(p => new PhoneContact
        {
            Id = p.Key,
            Given = p.Value.Given,
            Family = p.Value.Family,
            Middle = p.Value.Middle,
            Organization = p.Value.Org,
            Note = p.Value.Note,
            Title = p.Value.Title,
            Phones = phones.GetValueOrDefault(p.Key) ?? new(),
            Emails = emails.GetValueOrDefault(p.Key) ?? new(),
        })
        .Where(c => c.DisplayName != "(no name)")
        .ToArray();
    }

    /// <summary>
    /// "_$!&lt;Mobile&gt;!$_" becomes "mobile", and a custom label such as "Work" is just
    /// lowercased to "work".
    /// </summary>
    private static string CleanLabel(string label)
    {
        // Contacts store labels as tokens such as "_$!<Mobile>!$_" or "_$!<HomePage>!$_".
        return label.StartsWith("_$!<", StringComparison.Ordinal) && label.EndsWith(">!$_", StringComparison.Ordinal)
            ? label[4..^4].ToLowerInvariant()
            : label.ToLowerInvariant();
    }

    /// <summary>The call history, with the name the phone had when the call was made.</summary>
    public IReadOnlyList<CallRecord> ReadCalls()
    {
        using var connection = OpenDatabase("HomeDomain", "Library/CallHistoryDB/CallHistory.storedata");
        if (connection is null) return Array.Empty<CallRecord>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Z_PK, ZADDRESS, ZNAME, ZDATE, ZDURATION, ZORIGINATED, ZANSWERED FROM ZCALLRECORD";
        using var reader = command.ExecuteReader();
        var calls = new List<CallRecord>();
        while (reader.Read())
        {
            // ZADDRESS can be stored as a blob, which is decoded as UTF-8; any other type is
            // converted with ToString.
            string address = reader.IsDBNull(1) ? "" : reader.GetValue(1) is byte[] raw ? Encoding.UTF8.GetString(raw) : reader.GetValue(1)?.ToString() ?? "";
            // Call times are seconds since the start of 2001, the epoch Apple uses.
            const long appleOffset = 978307200L * 1000;
            // The arithmetic is in milliseconds, so a ZDATE of 86400.5 is one day and 500 ms after
            // the epoch, and anything finer is truncated. A null ZDATE becomes the epoch itself.
            var when = DateTimeOffset.FromUnixTimeMilliseconds(appleOffset + (long)((reader.IsDBNull(3) ? 0 : reader.GetDouble(3)) * 1000.0));
            bool originated = !reader.IsDBNull(5) && reader.GetInt64(5) == 1;
            bool answered = !reader.IsDBNull(6) && reader.GetInt64(6) == 1;
            // Originated wins over answered, and a call that is neither is counted as missed.
            CallType type = originated ? CallType.Outgoing : answered ? CallType.Incoming : CallType.Missed;
            // The duration is truncated to whole seconds, so 59.9 becomes 59, and a null duration
            // becomes 0.
            calls.Add(new CallRecord(reader.GetInt64(0), address, S(reader, 2), when, (int)(reader.IsDBNull(4) ? 0 : reader.GetDouble(4)), type));
        }
        return calls;
    }

    /// <summary>
    /// Turns NULL into an empty string and any other value into its ToString form.
    /// </summary>
    private static string S(SqliteDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetValue(i)?.ToString() ?? "";

    /// <summary>Opens the backup's texts. The caller disposes the result, which removes the temporary copy.</summary>
    public IPhoneMessages? OpenMessages()
    {
        // Returns null when the backup has no sms.db; otherwise the IPhoneMessages wrapper owns
        // the temp connection.
        var connection = OpenDatabase("HomeDomain", "Library/SMS/sms.db");
        return connection is null ? null : new IPhoneMessages(this, connection);
    }

    /// <summary>
    /// Closes only the manifest connection; connections from OpenDatabase are disposed by whoever
    /// opened them.
    /// </summary>
    public void Dispose() => manifest.Dispose();
}
