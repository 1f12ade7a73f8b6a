/*
 * Shrinks big phone videos and photos in place. For each chosen file ShrinkAsync copies the
 * original into a new session folder on the computer through PhoneCopier (checked against the
 * phone's own hash), re-encodes that copy with ffmpeg at the chosen quality, and, when the result
 * is at least 10% smaller, pushes it beside the original, checks it, gives it the original's date
 * and moves it over the original in one step. The full-size original stays in the session folder.
 * Only MP4-family videos (H.264 and AAC again) and JPEG photos are taken, so the name still fits.
 */
using System.ComponentModel;

namespace Reclaim.Core;

/// <summary>One file's outcome; DeletedFromPhone means the smaller copy replaced the original.</summary>
public sealed record ShrinkEntry(string Source, string? SavedAs, long? Bytes, long? NewBytes, bool DeletedFromPhone, string? Error);

public sealed record ShrinkReport(string Folder, bool Cancelled, IReadOnlyList<ShrinkEntry> Entries)
{
    public int Shrunk => Entries.Count(e => e.DeletedFromPhone);
    /// <summary>Files tried but left on the phone as they were.</summary>
    public int Kept => Entries.Count - Shrunk;
    public long BytesSaved => Entries.Where(e => e.DeletedFromPhone).Sum(e => (e.Bytes ?? 0) - (e.NewBytes ?? 0));
}

public sealed class PhoneShrinkService(AdbService adb, FfmpegTool ffmpeg)
{
    static readonly string[] VideoExtensions = [".mp4", ".mov", ".m4v", ".3gp"];
    static readonly string[] PhotoExtensions = [".jpg", ".jpeg"];
    // Per quality level 0 (light) to 2 (smallest): x264 CRF, JPEG qscale, and the share of the size
    // a file usually loses at that level, for the estimate.
    static readonly int[] VideoCrf = [23, 26, 30];
    static readonly int[] PhotoQScale = [3, 5, 8];
    static readonly double[] VideoSaving = [0.45, 0.60, 0.75];
    static readonly double[] PhotoSaving = [0.30, 0.50, 0.65];

    public static bool CanShrink(RecoverableFile file) =>
        file.Kind == FileKind.Video ? VideoExtensions.Contains(Path.GetExtension(file.Name).ToLowerInvariant())
        : file.Kind == FileKind.Photo && PhotoExtensions.Contains(Path.GetExtension(file.Name).ToLowerInvariant());

    /// <summary>Bytes the file would likely free at this quality level.</summary>
    public static long Estimate(RecoverableFile file, int quality) =>
        (long)((file.Size ?? 0) * (file.Kind == FileKind.Video ? VideoSaving : PhotoSaving)[Math.Clamp(quality, 0, 2)]);

    public async Task<ShrinkReport> ShrinkAsync(string serial, IReadOnlyList<RecoverableFile> files, string destination,
        int quality, IProgress<ExportProgress>? progress, CancellationToken ct)
    {
        if (files.Count == 0) throw new ArgumentException("Choose at least one file.");
        foreach (var file in files) AdbService.ValidateSharedPath(file.SourcePath);
        var session = RecoveryService.NewSessionFolder(destination, "Shrink");
        quality = Math.Clamp(quality, 0, 2);
        var entries = new List<ShrinkEntry>();
        var cancelled = false;
        foreach (var file in files)
        {
            if (ct.IsCancellationRequested) { cancelled = true; break; }
            progress?.Report(new ExportProgress(entries.Count, files.Count, file.Name));
            var target = Path.GetFullPath(Path.Combine(session, RecoveryService.SafeRelativePath(file.RelativePath)));
            if (!RecoveryService.IsWithin(target, session))
            {
                entries.Add(new(file.SourcePath, null, file.Size, null, false, "The output file path is invalid."));
                continue;
            }
            PhoneCopyOutcome? copy = null;
            var run = await new PhoneCopier(adb) { VerifyWithPhone = true, RenameIfExists = true }
                .CopyAsync(serial, [new PhoneCopyItem(file, target)], session, o => copy = o, ct).ConfigureAwait(false);
            // Stopped, or the computer has no room for the original: nothing more is tried.
            if (copy is null) { cancelled = run.Cancelled; break; }
            if (copy.Saved is null)
            {
                entries.Add(new(file.SourcePath, null, file.Size, null, false, copy.Error));
                continue;
            }
            var saved = Path.GetRelativePath(session, copy.Saved);
            var bytes = new FileInfo(copy.Saved).Length;
            var small = Path.Combine(session, $".shrink-{Guid.NewGuid():N}{Path.GetExtension(file.Name)}");
            try
            {
                await ffmpeg.ConvertAsync(copy.Saved, small, file.Kind == FileKind.Video
                    ? ["-map_metadata", "0", "-c:v", "libx264", "-crf", $"{VideoCrf[quality]}", "-pix_fmt", "yuv420p",
                       "-c:a", "aac", "-b:a", "128k", "-movflags", "+faststart"]
                    : ["-frames:v", "1", "-q:v", $"{PhotoQScale[quality]}", "-f", "mjpeg"], ct).ConfigureAwait(false);
                var newBytes = new FileInfo(small).Length;
                if (newBytes > bytes * 0.9)
                {
                    entries.Add(new(file.SourcePath, saved, bytes, newBytes, false, "It would not get at least 10% smaller, so it was left as it was."));
                }
                else
                {
                    await ReplaceOnPhoneAsync(serial, file, small, copy.Sha256!, ct).ConfigureAwait(false);
                    entries.Add(new(file.SourcePath, saved, bytes, newBytes, true, null));
                }
            }
            catch (OperationCanceledException)
            {
                entries.Add(new(file.SourcePath, saved, bytes, null, false, "Stopped before this file was shrunk."));
                cancelled = true;
                break;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or Win32Exception)
            {
                entries.Add(new(file.SourcePath, saved, bytes, null, false, ex.Message));
            }
            finally
            {
                try { File.Delete(small); } catch (IOException) { }
            }
        }
        return new ShrinkReport(session, cancelled, entries);
    }

    /// <summary>
    /// Pushes the smaller copy to a temp name beside the original and proves its hash; after that
    /// nothing is cancelled, so it is either moved over the original or deleted. The original is
    /// replaced only while it is still the file whose copy was saved.
    /// </summary>
    async Task ReplaceOnPhoneAsync(string serial, RecoverableFile file, string local, string originalSha256, CancellationToken ct)
    {
        var target = file.SourcePath;
        var temp = $"{target[..target.LastIndexOf('/')]}/.reclaim-{Guid.NewGuid():N}{Path.GetExtension(target)}";
        var tempExists = true;
        try
        {
            await adb.PushAsync(serial, local, temp, ct).ConfigureAwait(false);
            var expected = await PhoneCopier.HashFileAsync(local, CancellationToken.None).ConfigureAwait(false);
            if (await adb.HashPhoneFileAsync(serial, temp, CancellationToken.None).ConfigureAwait(false) != expected)
                throw new IOException("The smaller copy didn't arrive on the phone intact, so the original was kept.");
            if (file.Modified is { } date)
                await adb.SetPhoneFileTimeAsync(serial, temp, date, CancellationToken.None).ConfigureAwait(false);
            if (await adb.HashPhoneFileAsync(serial, target, CancellationToken.None).ConfigureAwait(false) != originalSha256)
                throw new IOException("The file changed on the phone while it was being shrunk; it was left alone.");
            await adb.ReplacePhoneFileAsync(serial, temp, target, CancellationToken.None).ConfigureAwait(false);
            tempExists = false;
            // The gallery is told the file changed; a failed scan never fails the file.
            try { await adb.ScanMediaFileAsync(serial, target, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or TimeoutException) { }
        }
        finally
        {
            if (tempExists)
                try { await adb.DeletePhoneFileAsync(serial, temp, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or TimeoutException) { }
        }
    }
}
