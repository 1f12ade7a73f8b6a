/*
 * Measures a square 8-bit grey frame (row-major, size × size bytes, as FfmpegTool.GrayThumbnailAsync
 * gives it) for PhotoCleanup. DHash is a 64-bit gradient hash: the frame is cut into 8 rows and 9
 * columns of blocks (column edges at c * size / 9), and each bit says whether a block is brighter
 * than its right-hand neighbour, row by row, the first bit the most significant. Sharpness is the
 * population variance of the 4-neighbour Laplacian over the inner pixels. The phone helper measures
 * its pictures the same way, so phone and folder results compare alike.
 */
using System.Numerics;

namespace Reclaim.Core;

/// <summary>Gradient hash, Laplacian variance and Hamming distance on grey frames.</summary>
public static class ImageMath
{
    /// <summary>
    /// Block means are compared exactly, as sum[c] * count[c + 1] against sum[c + 1] * count[c],
    /// because the nine columns are not all the same width.
    /// </summary>
    public static ulong DHash(byte[] gray, int size)
    {
        ulong hash = 0;
        for (var r = 0; r < 8; r++)
        {
            int top = r * size / 8, bottom = (r + 1) * size / 8;
            var sums = new long[9];
            var counts = new long[9];
            for (var c = 0; c < 9; c++)
            {
                int left = c * size / 9, right = (c + 1) * size / 9;
                for (var y = top; y < bottom; y++)
                    for (var x = left; x < right; x++) sums[c] += gray[y * size + x];
                counts[c] = (long)(right - left) * (bottom - top);
            }
            for (var c = 0; c < 8; c++)
                hash = (hash << 1) | (sums[c] * counts[c + 1] > sums[c + 1] * counts[c] ? 1UL : 0UL);
        }
        return hash;
    }

    /// <summary>
    /// Variance of L = up + down + left + right - 4 * centre over every pixel not on the edge. A flat
    /// frame gives 0; sharp edges give hundreds or more (PhotoCleanup.BlurThreshold is 30).
    /// </summary>
    public static double Sharpness(byte[] gray, int size)
    {
        long sum = 0, squares = 0;
        for (var y = 1; y < size - 1; y++)
            for (var x = 1; x < size - 1; x++)
            {
                var i = y * size + x;
                long lap = gray[i - size] + gray[i + size] + gray[i - 1] + gray[i + 1] - 4 * gray[i];
                sum += lap;
                squares += lap * lap;
            }
        double count = (double)(size - 2) * (size - 2);
        double mean = sum / count;
        return squares / count - mean * mean;
    }

    /// <summary>How many of the 64 bits differ.</summary>
    public static int Distance(ulong a, ulong b) => BitOperations.PopCount(a ^ b);
}
