/*
 * Saves chosen files, from a phone or a local folder, into a new session folder and checks each
 * copy by SHA-256, keeping each file's relative path. Phone files go through PhoneCopier with the
 * phone's own hash as the check; folder files are hashed while they are read and the copy is hashed
 * again once written. Nothing at the source changes. A JSON report is written into the session
 * folder at the end, also after a cancel. The statics are the path guards every writer in the
 * core shares: RejectLinks refuses a symbolic link or junction, SafeRelativePath turns a phone or
 * folder path into one that stays below a target folder, and IsWithin tests that a full path lies
 * inside a root.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Reclaim.Core;

/// <summary>Where a search's files come from: a phone (Id = serial) or a local folder (Id = full path).</summary>
public sealed record RecoverySource(SourceKind Kind, string Id, string Name);

public sealed class RecoveryService(AdbService adb)
{
    // Characters Windows refuses in a file name, so a copy saved on one system opens on the others.
    private static readonly char[] InvalidNameChars =
        [.. Path.GetInvalidFileNameChars(), '<', '>', ':', '"', '|', '?', '*', '\\', '/'];

    /// <summary>
    /// Makes this run's own folder below <paramref name="destination"/>: the prefix, a timestamp
    /// and eight hex characters of a new GUID, so earlier copies are never mixed in.
    /// </summary>
    internal static string NewSessionFolder(string destination, string prefix)
    {
        destination = Path.GetFullPath(destination);
        RejectLinks(destination);
        Directory.CreateDirectory(destination);
        var session = Path.Combine(destination, $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}");
        Directory.CreateDirectory(session);
        return session;
    }

    /// <summary>
    /// Throws IOException when <paramref name="path"/> is a symbolic link or junction, so nothing is
    /// read or written through one. A path that does not exist yet passes.
    /// </summary>
    public static void RejectLinks(string path)
    {
        if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Choose the original folder rather than a symbolic link or junction.");
    }

    /// <summary>
    /// A relative path built from <paramref name="path"/>'s segments, split on either slash: empty,
    /// "." and ".." segments are dropped, so a leading slash or "../" cannot leave the target, and
    /// characters a file name cannot hold become "_". "/sdcard/../a:b.jpg" gives "sdcard/a_b.jpg".
    /// </summary>
    public static string SafeRelativePath(string path)
    {
        var segments = path.Split('/', '\\')
            .Where(s => s.Length > 0 && s != "." && s != "..")
            .Select(s => string.Concat(s.Select(c => Array.IndexOf(InvalidNameChars, c) >= 0 || char.IsControl(c) ? '_' : c)));
        return Path.Combine([.. segments]);
    }

    /// <summary>
    /// True when <paramref name="full"/> lies below <paramref name="root"/>; the root itself, and
    /// any path that leaves it through "..", is not within it.
    /// </summary>
    public static bool IsWithin(string full, string root)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(full));
        return relative != "." && !Path.IsPathRooted(relative) &&
            relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    public async Task<ExportReport> ExportAsync(RecoverySource source, IReadOnlyList<RecoverableFile> files,
        string destination, IProgress<ExportProgress>? progress, CancellationToken ct)
    {
        if (files.Count == 0) throw new ArgumentException("Choose at least one file.");
        var session = NewSessionFolder(destination, "Recovered");
        var entries = new List<ExportEntry>();
        var items = new List<PhoneCopyItem>();
        foreach (var file in files)
        {
            var target = Path.GetFullPath(Path.Combine(session, SafeRelativePath(file.RelativePath)));
            if (!IsWithin(target, session))
                entries.Add(Entry(file, "", "Not saved", null, null, "The output file path is invalid."));
            else items.Add(new(file, target));
        }
        int done = entries.Count;
        bool cancelled = false;
        if (source.Kind == SourceKind.Device)
        {
            var result = await new PhoneCopier(adb) { VerifyWithPhone = true, RenameIfExists = true }
                .CopyAsync(source.Id, items, session, outcome =>
                {
                    entries.Add(outcome.Saved is null
                        ? Entry(outcome.Item.File, "", "Not saved", null, null, outcome.Error)
                        : Entry(outcome.Item.File, Path.GetRelativePath(session, outcome.Saved), "Saved and verified",
                            new FileInfo(outcome.Saved).Length, outcome.Sha256, null));
                    progress?.Report(new ExportProgress(++done, files.Count, outcome.Item.File.Name));
                }, ct).ConfigureAwait(false);
            cancelled = result.Cancelled;
            // A stop for space leaves the rest without an outcome; each is reported as not saved.
            if (result.StoppedForSpace)
            {
                var reported = entries.Select(e => e.Source).ToHashSet(StringComparer.Ordinal);
                foreach (var item in items.Where(i => !reported.Contains(i.File.SourcePath)))
                    entries.Add(Entry(item.File, "", "Not saved", null, null, "This computer ran out of space."));
            }
        }
        else
        {
            foreach (var item in items)
            {
                if (ct.IsCancellationRequested) { cancelled = true; break; }
                try
                {
                    var (saved, sha) = await CopyLocalAsync(item, ct).ConfigureAwait(false);
                    entries.Add(Entry(item.File, Path.GetRelativePath(session, saved), "Saved and verified", new FileInfo(saved).Length, sha, null));
                }
                catch (OperationCanceledException) { cancelled = true; break; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    entries.Add(Entry(item.File, "", "Not saved", null, null, ex.Message));
                }
                progress?.Report(new ExportProgress(++done, files.Count, item.File.Name));
            }
        }
        int savedCount = entries.Count(e => e.SavedAs.Length > 0);
        var report = new ExportReport(session, savedCount, entries.Count - savedCount, cancelled, entries);
        await File.WriteAllTextAsync(Path.Combine(session, "recovery-report.json"),
            JsonSerializer.Serialize(new { tool = "Syvalix Phone Reclaim", CreatedUtc = DateTimeOffset.UtcNow, source,
                verification = "Each copy was checked to have the same SHA-256 as its source. Nothing at the source was changed.",
                report }, new JsonSerializerOptions { WriteIndented = true }), CancellationToken.None).ConfigureAwait(false);
        return report;
    }

    private static ExportEntry Entry(RecoverableFile file, string savedAs, string status, long? bytes, string? sha, string? error)
        => new(file.SourcePath, savedAs, status, bytes, sha, error, file.Evidence, file.Origin.Label);

    /// <summary>
    /// Copies one local file to a temporary name beside its target, hashing as it reads, hashes
    /// the written copy, and only when both agree moves it to a free name (never overwriting).
    /// </summary>
    private static async Task<(string Saved, string Sha256)> CopyLocalAsync(PhoneCopyItem item, CancellationToken ct)
    {
        RejectLinks(item.File.SourcePath);
        Directory.CreateDirectory(Path.GetDirectoryName(item.Target)!);
        var temp = Path.Combine(Path.GetDirectoryName(item.Target)!, $".{Guid.NewGuid():N}.partial");
        try
        {
            string sourceHash;
            await using (var input = new FileStream(item.File.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true))
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, true))
            using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[1 << 20];
                int n;
                while ((n = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    hasher.AppendData(buffer, 0, n);
                    await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                }
                sourceHash = Convert.ToHexString(hasher.GetHashAndReset());
            }
            var copyHash = await PhoneCopier.HashFileAsync(temp, ct).ConfigureAwait(false);
            if (copyHash != sourceHash)
                throw new IOException("The copy did not match the original file. It was not saved.");
            var target = PhoneCopier.UniqueTarget(item.Target);
            File.Move(temp, target, overwrite: false);
            if (item.File.Modified is { } modified)
            {
                try { File.SetLastWriteTimeUtc(target, modified.UtcDateTime); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            return (target, copyHash);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
        }
    }
}
