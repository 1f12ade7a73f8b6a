/*
 * Makes the small pictures the Cleanup page shows for photos in a folder on this computer. Load
 * reads the file, decodes it straight to a 140-pixel-wide bitmap and reports the JPEG's EXIF
 * orientation beside it. It runs on a worker thread and throws when the picture cannot be read or
 * decoded (HEIC, for one, has no decoder here); the caller then caches null.
 */
using System.IO;
using Avalonia.Media.Imaging;
using Reclaim.Core;

namespace Reclaim.Desktop.Media;

internal static class Thumbnailer
{
    /// <summary>Thumbnail width in pixels; the height follows the picture's shape.</summary>
    public const int Width = 140;

    /// <summary>
    /// The decoded thumbnail and the EXIF orientation (1 to 8; 1 for upright or not a JPEG).
    /// </summary>
    public static (Bitmap? bitmap, int orientation) Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        using var stream = new MemoryStream(bytes);
        return (Bitmap.DecodeToWidth(stream, Width, BitmapInterpolationMode.HighQuality), Jpeg.Read(bytes)?.Orientation ?? 1);
    }
}
