/*
 * Holds an RGB colour as fractions from 0 to 1 that renders its own PDF fill and stroke operators,
 * plus the id, size and EXIF orientation of an embedded image.
 */
using System.Globalization;

namespace Reclaim.Core;

public sealed record PdfColor(double R, double G, double B)
{
    /// <summary>
    /// Skips the leading character and reads three two-digit hex pairs, so "#FF8000" gives 1, 0.502
    /// and 0.
    /// </summary>
    public static PdfColor Hex(string hex) => new(
        Convert.ToInt32(hex[1..3], 16) / 255.0,
        Convert.ToInt32(hex[3..5], 16) / 255.0,
        Convert.ToInt32(hex[5..7], 16) / 255.0);

    internal string Fill => $"{N(R)} {N(G)} {N(B)} rg";

    internal string Stroke => $"{N(R)} {N(G)} {N(B)} RG";

    internal static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}

/// <summary>An embedded image with its EXIF orientation.</summary>
public sealed record PdfImage(int Id, int Width, int Height, int Orientation);
