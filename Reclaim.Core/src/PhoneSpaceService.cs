/*
 * Copies a chosen set of phone files into a new session folder on the computer and records the
 * outcome of each file. It also summarises recoverable space by origin and holds per-photo details
 * for review. CopyToComputerAsync validates the selection, maps each file to a path inside the
 * session, and hands the valid ones to PhoneCopier. Each outcome callback appends a MoveEntry and
 * reports progress. The finished MoveReport is then written as JSON beside the copies.
 */
using System.Text.Json;

namespace Reclaim.Core;

public sealed record MoveReport(string Folder, bool DeleteRequested, int Selected, bool Cancelled,
    bool StoppedForSpace, IReadOnlyList<MoveEntry> Entries)
{
    /// <summary>
    /// Copied and Failed split the entries on whether SavedAs is set, so together they always equal
    /// the entry count.
    /// </summary>
    public int Copied => Entries.Count(e => e.SavedAs is not null);
    public int Deleted => Entries.Count(e => e.DeletedFromPhone);
    public int Failed => Entries.Count(e => e.SavedAs is null);
    public long BytesFreed => Entries.Where(e => e.DeletedFromPhone).Sum(e => e.Bytes ?? 0);
    /// <summary>
    /// Counts selected files with no entry, such as after cancellation or a stop for space; 10
    /// selected with 7 entries gives 3.
    /// </summary>
    public int NotAttempted => Selected - Entries.Count;
}

public sealed class PhoneSpaceService
{
    private readonly AdbService _adb;
    private const long ReserveBytes = 256L * 1024 * 1024;

    public PhoneSpaceService(AdbService adb) => _adb = adb;

    public async Task<MoveReport> CopyToComputerAsync(string serial, IReadOnlyList<RecoverableFile> files,
        string destination, bool deleteFromPhone, IProgress<ExportProgress>? progress, CancellationToken ct)
    {
        // Every path must pass the shared-path check and appear only once before any folder is
        // created.
        if (files.Count == 0) throw new ArgumentException("Choose at least one file.");
        foreach (var file in files) AdbService.ValidateSharedPath(file.SourcePath);
        if (files.Select(f => f.SourcePath).Distinct(StringComparer.Ordinal).Count() != files.Count)
            throw new IOException("The selection contains duplicate files.");
        destination = Path.GetFullPath(destination);
        RecoveryService.RejectLinks(destination);
        Directory.CreateDirectory(destination);
        // A timestamp plus eight hex characters of a new GUID gives each run its own folder, so
        // earlier copies are never mixed in.
        var session = Path.Combine(destination, $"Phone-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}");
        Directory.CreateDirectory(session);
        var entries = new List<MoveEntry>();
        var items = new List<PhoneCopyItem>();
        foreach (var file in files)
        {
            var target = Path.GetFullPath(Path.Combine(session, RecoveryService.SafeRelativePath(file.RelativePath)));
            // A relative path that resolves outside the session is recorded as a failure and never
            // reaches the copier.
            if (!RecoveryService.IsWithin(target, session))
            {
                entries.Add(new(file.SourcePath, null, "Not copied; still on phone", null, null, false, "The output file path is invalid."));
                continue;
            }
            items.Add(new(file, target));
        }
        // Progress starts after files already rejected, so with 10 files and 2 rejected the first
        // outcome reports 3 of 10.
        int done = entries.Count;
        var result = await new PhoneCopier(_adb)
        {
            VerifyWithPhone = true,
            DeleteAfterVerify = deleteFromPhone,
            RenameIfExists = true,
        }.CopyAsync(serial, items, session, outcome =>
        {
            // The status text distinguishes copied and removed, copied with no deletion attempted,
            // and copied but deletion failed, which is the case where DeleteError is set.
            if (outcome.Saved is null)
                entries.Add(new(outcome.Item.File.SourcePath, null, "Not copied; still on phone", null, null, false, outcome.Error));
            else
                entries.Add(new(outcome.Item.File.SourcePath, Path.GetRelativePath(session, outcome.Saved),
                    outcome.Deleted ? "Copied, verified and removed from phone"
                        : outcome.DeleteError is null ? "Copied and verified" : "Copied and verified; still on phone",
                    new FileInfo(outcome.Saved).Length, outcome.Sha256, outcome.Deleted, outcome.DeleteError));
            progress?.Report(new ExportProgress(++done, files.Count, outcome.Item.File.Name));
        }, ct).ConfigureAwait(false);
        var report = new MoveReport(session, deleteFromPhone, files.Count, result.Cancelled, result.StoppedForSpace, entries);
        // The report lands inside the session folder, after all copying has finished or stopped.
        await File.WriteAllTextAsync(Path.Combine(session, "phone-copy-report.json"),
            JsonSerializer.Serialize(new { tool = "Syvalix Phone Reclaim", CreatedUtc = DateTimeOffset.UtcNow, DeviceSerial = serial,
                verification = "A phone file is deleted only after its copy on this computer has the same SHA-256 as the phone file.",
                report.Copied, report.Deleted, report.Failed, report.NotAttempted, report.BytesFreed, report },
                new JsonSerializerOptions { WriteIndented = true })).ConfigureAwait(false);
        return report;
    }

    private static long FreeSpace(string path)
    {
        try { return new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return -1; }
    }

    public static StorageSpace? ComputerDriveSpace(string folder)
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!);
            // Used space is total minus free; any listed drive error yields null instead of
            // throwing.
            return new StorageSpace(drive.TotalSize, drive.TotalSize - drive.AvailableFreeSpace, drive.AvailableFreeSpace);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return null; }
    }
}

// One photo, on the phone or in a local folder.
public sealed class PhotoInfo : System.ComponentModel.INotifyPropertyChanged
{
    public required string Path { get; init; }
    public long Size { get; init; }
    public DateTimeOffset Date { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public ulong DHash { get; init; }
    public long MediaId { get; init; }
    public string? Sha256 { get; set; }
    public double Sharpness { get; init; } = -1;

    /// <summary>
    /// Backslashes are normalised first, so phone-style and Windows-style paths split the same way.
    /// </summary>
    public string Name => Path.Replace('\\', '/').Split('/').Last();
    public string Folder
    {
        get
        {
            var p = Path.Replace('\\', '/');
            var i = p.LastIndexOf('/');
            // A path with no slash, or only a leading one such as "/a.jpg", gives an empty folder.
            return i <= 0 ? "" : p[..i];
        }
    }
    public bool IsScreenshot => Path.Replace('\\', '/').Contains("/Screenshots/", StringComparison.OrdinalIgnoreCase)
        || Path.Replace('\\', '/').Contains("/Screen recordings/", StringComparison.OrdinalIgnoreCase)
        || Name.StartsWith("Screenshot", StringComparison.OrdinalIgnoreCase)
        || Name.StartsWith("Screen_Shot", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only DCIM paths that are not screenshots count, and the match needs slashes on both sides of
    /// DCIM.
    /// </summary>
    public bool IsCameraOriginal => Path.Replace('\\', '/').Contains("/DCIM/", StringComparison.OrdinalIgnoreCase) && !IsScreenshot;
    /// <summary>
    /// Widening to long before multiplying keeps large dimensions from overflowing int.
    /// </summary>
    public long Pixels => (long)Width * Height;
    public string SizeLabel => FileTypes.FormatSize(Size);
    public string DateLabel => Date.LocalDateTime.ToString("MMM d, yyyy h:mm tt");
    public string Detail => SizeLabel + " · " + DateLabel + (Width > 0 ? $" · {Width}×{Height}" : "");

    bool selected, keep;
    /// <summary>
    /// The event is raised only when the value actually changes, so setting the same value again
    /// notifies no listener.
    /// </summary>
    public bool IsSelected { get => selected; set { if (selected != value) { selected = value; PropertyChanged?.Invoke(this, new("IsSelected")); } } }
    public bool IsKeep { get => keep; set { if (keep != value) { keep = value; PropertyChanged?.Invoke(this, new("IsKeep")); } } }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
