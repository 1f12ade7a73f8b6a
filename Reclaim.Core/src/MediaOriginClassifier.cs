/*
 * Sorts a shared-storage file into the folder group it counts toward (camera, screenshots,
 * downloads, ...) by its path relative to the storage root, and names the locations that must
 * never be moved off the phone: app-owned folders under Android/ and hidden files and folders,
 * which apps and the system keep for themselves (thumbnails, trash, .nomedia, pending files).
 */
namespace Reclaim.Core;

public static class MediaOriginClassifier
{
    private static readonly MediaOrigin Other = new("other", "Other shared folders");

    /// <summary>
    /// The group for a path such as "DCIM/Camera/a.jpg" (either slash); the first rule that
    /// matches wins, and anything else is "Other shared folders".
    /// </summary>
    public static MediaOrigin Classify(string relativePath)
    {
        var parts = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return Other;
        bool Has(params string[] names) => parts[..^1].Any(p => names.Contains(p, StringComparer.OrdinalIgnoreCase));
        string top = parts[0].ToLowerInvariant();
        if (Has("Screenshots", "Screen recordings", "ScreenRecorder")) return new("screenshots", "Screenshots & screen recordings");
        if (Has("WhatsApp", "WhatsApp Business")) return new("whatsapp", "WhatsApp media");
        return top switch
        {
            "dcim" => new("camera", "Camera"),
            "download" or "downloads" => new("downloads", "Downloads"),
            "pictures" => new("pictures", "Pictures"),
            "movies" => new("movies", "Movies"),
            "music" or "audio" or "podcasts" or "ringtones" or "notifications" or "alarms" or "recordings" => new("audio", "Music & recordings"),
            "documents" => new("documents", "Documents"),
            "android" => new("apps", "App folders"),
            _ => Other,
        };
    }

    /// <summary>
    /// True for a path that must stay on the phone: anything under Android/ (app data, obb and app
    /// media such as chat databases) and any hidden file or folder. "Android/media/x.jpg" and
    /// "DCIM/.thumbnails/1.jpg" are excluded; "DCIM/Camera/a.jpg" is not.
    /// </summary>
    public static bool IsExcludedPath(string relativePath)
    {
        var parts = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 || parts[0].Equals("Android", StringComparison.OrdinalIgnoreCase) ||
            parts.Any(p => p.StartsWith('.'));
    }
}
