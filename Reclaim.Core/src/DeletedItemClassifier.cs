/*
 * Decides whether a scanned file is worth offering for recovery and returns a new record with a
 * category and an evidence text, or null. A file is kept only if it sits in a trash folder, has an
 * Android trash name, or is an app package, a message backup or a backup archive. Category and
 * evidence follow separate precedence orders, so a trashed app package is filed under Apps but
 * described as a trash candidate.
 */
namespace Reclaim.Core;

/// <summary>
/// Recognises items worth recovering: deleted media (trash folders and Android trash names),
/// message backups (including encrypted WhatsApp backups), app packages, and backup archives.
/// </summary>
public static class DeletedItemClassifier
{
    private static readonly HashSet<string> TrashFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".FilesByGoogleTrash", ".Trash", ".trash", ".recycle", ".RecycleBin",
    };

    public static RecoverableFile? Classify(RecoverableFile file)
    {
        // Backslashes become slashes so both path styles split alike. Only the segments before the
        // file name are checked against trash folder names.
        var parts = file.RelativePath.Replace('\\', '/').Split('/');
        var name = parts[^1];
        bool inTrashFolder = parts[..^1].Any(TrashFolders.Contains) || IsAndroidTrashName(name);
        var ext = Path.GetExtension(name).ToLowerInvariant();
        bool isApp = ext is ".apk" or ".apks" or ".xapk" or ".aab" or ".ab";
        // A non-null result from WhatsAppBackup marks the file as encrypted, which also counts as
        // a message backup.
        bool isEncrypted = WhatsAppBackup.FromPhonePath(file.SourcePath) is not null;
        bool isMessages = isEncrypted || IsMessageBackup(file.RelativePath);
        // An archive extension alone is not enough: some path segment, folder or file name, must
        // contain "backup" in any case.
        bool isArchive = ext is ".zip" or ".tar" or ".gz" or ".bak"
            && parts.Any(p => p.Contains("backup", StringComparison.OrdinalIgnoreCase));

        if (!inTrashFolder && !isApp && !isMessages && !isArchive) return null;

        RecoveryCategory category = isApp ? RecoveryCategory.Apps
            : isMessages ? RecoveryCategory.Messages
            : file.Kind switch
            {
                FileKind.Photo or FileKind.Video => RecoveryCategory.PhotosVideos,
                FileKind.Document => RecoveryCategory.Documents,
                _ => RecoveryCategory.OtherFiles,
            };

        string evidence = inTrashFolder ? "Trash candidate"
            : isApp ? "App package / backup"
            : isEncrypted ? "Encrypted WhatsApp backup — messages not read"
            : isMessages ? "Possible message backup"
            : "Possible backup archive";

        return new RecoverableFile
        {
            SourcePath = file.SourcePath,
            RelativePath = file.RelativePath,
            Size = file.Size,
            Modified = file.Modified,
            Evidence = evidence,
            RecoveryCategory = category,
        };
    }

    /// <summary>
    /// Android 11+ names moved-to-trash files <c>.trashed-&lt;expiry-ms&gt;-&lt;original-name&gt;</c>;
    /// this recognises that pattern.
    /// </summary>
    public static bool IsAndroidTrashName(string name)
    {
        if (!name.StartsWith(".trashed-", StringComparison.Ordinal)) return false;
        var rest = name[".trashed-".Length..];
        int dash = rest.IndexOf('-');
        // The expiry part must be non-empty digits, and a name must follow it:
        // ".trashed-123-a.jpg" passes, while ".trashed--a.jpg" and ".trashed-123-" fail.
        return dash > 0 && dash < rest.Length - 1 && rest[..dash].All(char.IsAsciiDigit);
    }

    private static bool IsMessageBackup(string relative)
    {
        var p = relative.Replace('\\', '/');
        var name = p.Split('/').Last();
        // Both conditions must hold: a backup-like extension, plus either an sms or messages name
        // prefix or a path through an SMSBackupRestore folder.
        return (name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
               || name.EndsWith(".xml.gz", StringComparison.OrdinalIgnoreCase)
               || name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
               || name.EndsWith(".sms", StringComparison.OrdinalIgnoreCase))
               && (name.StartsWith("sms", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("messages", StringComparison.OrdinalIgnoreCase)
               || p.Contains("/SMSBackupRestore/", StringComparison.OrdinalIgnoreCase));
    }
}
