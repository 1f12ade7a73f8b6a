/*
 * Saves WhatsApp backups from the phone into a new session folder under the chosen destination,
 * one folder per account. Each backup is hashed on the phone, pulled to a temporary file, hashed
 * here, and hashed on the phone again; the copy is kept under its own name only when all three
 * agree, then inspected locally. The backups stay encrypted and nothing on the phone changes. A
 * JSON report is written into the session folder at the end, also after a cancel.
 */
using System.Text.Json;

namespace Reclaim.Core;

/// <summary>What happened to one backup: SavedAs is relative to the session folder, null when not saved.</summary>
public sealed record WhatsAppPreservationEntry(
    string Source, string? SavedAs, string Status, long? Bytes, string? Sha256, string? Error,
    WhatsAppBackupInspection? Inspection);

/// <summary>The outcome of a save of WhatsApp backups.</summary>
public sealed record WhatsAppPreservationReport(
    string Folder, int Selected, bool Cancelled, IReadOnlyList<WhatsAppPreservationEntry> Entries)
{
    public int Verified => Entries.Count(e => e.SavedAs is not null);
    public int Failed => Entries.Count(e => e.SavedAs is null);
    /// <summary>Backups with no entry, left after a cancel.</summary>
    public int NotAttempted => Selected - Entries.Count;
}

public sealed class WhatsAppPreservationService(AdbService adb)
{
    public async Task<WhatsAppPreservationReport> PreserveAsync(
        string serial, IReadOnlyList<WhatsAppBackup> backups, string destination,
        IProgress<ExportProgress>? progress, CancellationToken ct)
    {
        var session = RecoveryService.NewSessionFolder(destination, "WhatsApp");
        var entries = new List<WhatsAppPreservationEntry>();
        bool cancelled = false;
        foreach (var backup in backups)
        {
            if (ct.IsCancellationRequested) { cancelled = true; break; }
            // Each account gets its own folder, since two accounts can hold backups of one name.
            var folder = Path.Combine(session, backup.Profile);
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, backup.Name);
            var partial = Path.Combine(folder, $".{Guid.NewGuid():N}.partial");
            try
            {
                string before = await adb.HashPhoneFileAsync(serial, backup.RemotePath, ct).ConfigureAwait(false);
                await adb.PullAsync(serial, backup.RemotePath, partial, ct).ConfigureAwait(false);
                string copy = await PhoneCopier.HashFileAsync(partial, ct).ConfigureAwait(false);
                string after = await adb.HashPhoneFileAsync(serial, backup.RemotePath, ct).ConfigureAwait(false);
                if (before != after) throw new IOException("The backup changed on the phone while it was being copied.");
                if (copy != before) throw new IOException("The copy doesn't match the backup on the phone.");
                File.Move(partial, target);
                // The copy is saved and verified by now, so a failed or stopped inspection only leaves it uninspected.
                WhatsAppBackupInspection? inspection = null;
                try { inspection = await WhatsAppBackupInspector.InspectAsync(target, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
                entries.Add(new(backup.RemotePath, Path.GetRelativePath(session, target), "Copied and verified",
                    new FileInfo(target).Length, copy, null, inspection));
            }
            catch (OperationCanceledException) { cancelled = true; break; }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
            {
                entries.Add(new(backup.RemotePath, null, "Not saved; still on phone", null, null, ex.Message, null));
            }
            finally { File.Delete(partial); }
            progress?.Report(new ExportProgress(entries.Count, backups.Count, backup.Name));
        }
        var report = new WhatsAppPreservationReport(session, backups.Count, cancelled, entries);
        await File.WriteAllTextAsync(Path.Combine(session, "whatsapp-backup-report.json"),
            JsonSerializer.Serialize(new { tool = "Syvalix Phone Reclaim", CreatedUtc = DateTimeOffset.UtcNow, DeviceSerial = serial,
                verification = "A copy is kept only when its SHA-256 matches the phone file both before and after copying. Backups stay encrypted; no messages are read.",
                report.Verified, report.Failed, report.NotAttempted, report },
                new JsonSerializerOptions { WriteIndented = true }), CancellationToken.None).ConfigureAwait(false);
        return report;
    }
}
