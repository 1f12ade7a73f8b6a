/*
 * Stand-in until the Recover task's RecoveryService lands (issue 4): only the static RejectLinks,
 * which card recovery calls before it makes its session folder. Replace this file with that class.
 */
namespace Reclaim.Core;

public sealed partial class RecoveryService
{
    /// <summary>
    /// Throws IOException when <paramref name="path"/> is a symbolic link or junction, so nothing is
    /// read or written through one. A path that does not exist yet passes.
    /// </summary>
    public static void RejectLinks(string path)
    {
        if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Choose the original folder rather than a symbolic link or junction.");
    }
}
