namespace Reclaim.Core;

/// <summary>Progress reported while exporting recovered files.</summary>
public sealed record ExportProgress(int Completed, int Total, string Name);

/// <summary>The outcome of one file in an export run.</summary>
public sealed record ExportEntry(
    string Source, string SavedAs, string Status, long? Bytes, string? Sha256, string? Error,
    string Evidence = "Existing file", string SourceFolder = "Other shared folders");

/// <summary>The outcome of an export run.</summary>
public sealed record ExportReport(
    string Folder, int Saved, int Failed, bool Cancelled, IReadOnlyList<ExportEntry> Files);

/// <summary>
/// The outcome of a check for deleted files: how many accessible files were checked, the
/// candidates found, and when the check ran.
/// </summary>
public sealed record DeletedCheckResult(
    int AccessibleFilesChecked, ScanResult Candidates, DateTimeOffset CheckedUtc);

/// <summary>Progress of a scan: files found so far and the path reached.</summary>
public sealed record ScanProgress(int Count, string Path);

/// <summary>The files a scan found and the paths it could not read.</summary>
public sealed record ScanResult(IReadOnlyList<RecoverableFile> Files, IReadOnlyList<string> Warnings);
