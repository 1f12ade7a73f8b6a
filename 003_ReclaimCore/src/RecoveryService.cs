/*
 * Saves chosen files, from a phone or a local folder, into a new session folder and checks each
 * copy by SHA-256. The statics here are the path guards every writer in the core shares:
 * RejectLinks refuses a symbolic link or junction, SafeRelativePath turns a phone or folder path
 * into one that stays below a target folder, and IsWithin tests that a full path lies inside a root.
 */
namespace Reclaim.Core;

/// <summary>Where a search's files come from: a phone (Id = serial) or a local folder (Id = full path).</summary>
public sealed record RecoverySource(SourceKind Kind, string Id, string Name);

public sealed partial class RecoveryService
{
    // Characters Windows refuses in a file name, so a copy saved on one system opens on the others.
    private static readonly char[] InvalidNameChars =
        [.. Path.GetInvalidFileNameChars(), '<', '>', ':', '"', '|', '?', '*', '\\', '/'];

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
}
