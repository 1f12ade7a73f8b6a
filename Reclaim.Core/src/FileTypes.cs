namespace Reclaim.Core;

/// <summary>File kinds by extension, and sizes as people read them.</summary>
public static class FileTypes
{
    static readonly HashSet<string> Photos = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".gif", ".heic", ".heif", ".webp", ".bmp", ".tif", ".tiff", ".dng", ".raw", ".cr2", ".nef", ".arw" };
    static readonly HashSet<string> Videos = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".mov", ".m4v", ".3gp", ".3g2", ".mkv", ".avi", ".webm", ".wmv", ".mts", ".m2ts" };
    static readonly HashSet<string> Audio = new(StringComparer.OrdinalIgnoreCase)
        { ".mp3", ".m4a", ".m4b", ".aac", ".wav", ".ogg", ".opus", ".flac", ".amr", ".wma", ".mid" };
    static readonly HashSet<string> Documents = new(StringComparer.OrdinalIgnoreCase)
        { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".odp", ".txt", ".rtf", ".csv", ".epub" };

    public static FileKind Classify(string name)
    {
        var ext = Path.GetExtension(name);
        return Photos.Contains(ext) ? FileKind.Photo : Videos.Contains(ext) ? FileKind.Video
            : Audio.Contains(ext) ? FileKind.Audio : Documents.Contains(ext) ? FileKind.Document : FileKind.Other;
    }

    /// <summary>1000 gives "1,000 bytes", 1536 gives "1.5 KB", 12 GiB gives "12 GB".</summary>
    public static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes:N0} bytes";
        string[] units = ["KB", "MB", "GB", "TB"];
        double value = bytes;
        int unit = -1;
        do { value /= 1024; unit++; } while (value >= 1024 && unit < units.Length - 1);
        return $"{value:0.#} {units[unit]}";
    }
}
