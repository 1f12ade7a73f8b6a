/*
 * Walks the folder tree depth-first on a thread-pool task, using an explicit stack, and records
 * each regular file with its root-relative path, size and UTC write time. Links are never
 * followed. Links and entries that throw I/O or access errors go into the failure list instead of
 * ending the scan. Progress is reported every 100 files and once at the end, and files are sorted
 * by relative path ignoring case.
 */
namespace Reclaim.Core;

public static class FolderScanner {
    public static Task<ScanResult> ScanAsync(string root, IProgress<ScanProgress>? progress, CancellationToken cancellationToken) => Task.Run(() => {
        root = Path.GetFullPath(root);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("The source folder is no longer available.");
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose the original folder rather than a symbolic link or junction.");
        var files = new List<RecoverableFile>();
        var failures = new List<string>();
        // A stack rather than recursion keeps deep trees from exhausting the call stack.
        var pending = new Stack<string>([root]);
        while (pending.TryPop(out string? current)) {
            cancellationToken.ThrowIfCancellationRequested();
            try {
                foreach (string path in Directory.EnumerateFileSystemEntries(current)) {
                    cancellationToken.ThrowIfCancellationRequested();
                    try {
                        var attrs = File.GetAttributes(path);
                        // The link check must come before the directory check, because a junction
                        // also carries the Directory flag and would otherwise be pushed and
                        // walked.
                        if ((attrs & FileAttributes.ReparsePoint) != 0) { failures.Add("Skipped link: " + path); continue; }
                        if ((attrs & FileAttributes.Directory) != 0) { pending.Push(path); continue; }
                        var info = new FileInfo(path);
                        files.Add(new RecoverableFile { SourcePath = path, RelativePath = Path.GetRelativePath(root, path), Size = info.Length, Modified = info.LastWriteTimeUtc });
                        if (files.Count % 100 == 0) progress?.Report(new ScanProgress(files.Count, path));
                    } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { failures.Add(path + ": " + exception.Message); }
                }
            } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { failures.Add(current + ": " + exception.Message); }
        }
        // This final report gives the true total even when the count is not a multiple of 100.
        progress?.Report(new ScanProgress(files.Count, root));
        return new ScanResult(files.OrderBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase).ToArray(), failures);
    }, cancellationToken);
}
