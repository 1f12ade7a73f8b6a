/*
 * Reads a JPEG's width, height, colour component count and EXIF orientation from the raw bytes
 * without decoding any pixels. Read steps through the marker segments in order and hands any EXIF
 * APP1 payload to ExifOrientation. It stops at the first frame header, so an orientation only
 * counts if its segment comes before that header.
 */
namespace Reclaim.Core;

using System;

/// <summary>What a JPEG tells us about itself — enough to size and orient it without decoding.</summary>
public static class Jpeg
{
    public sealed record Info(int Width, int Height, int Components, int Orientation);

    /// <summary>
    /// Walk the marker segments up to the frame header. Returns null if this isn't a JPEG, the
    /// segments are truncated or out of sync, or no usable frame header comes before the image data.
    /// </summary>
    public static Info? Read(byte[] d)
    {
        if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return null;

        int i = 2, orientation = 1;
        while (i + 4 <= d.Length)
        {
            if (d[i] != 0xFF) return null;           // lost sync — give up rather than guess
            byte m = d[i + 1];
            if (m == 0xFF) { i++; continue; }        // padding

            // markers with no payload
            if (m is >= 0xD0 and <= 0xD7 or 0xD8 or 0x01) { i += 2; continue; }

            // The length is big-endian and counts its own two bytes but not the marker, so the
            // next segment starts at i + 2 + len; the EXIF payload after "Exif\0\0" is therefore
            // len - 8 bytes long.
            int len = (d[i + 2] << 8) | d[i + 3];
            if (len < 2 || i + 2 + len > d.Length) return null;

            // APP1 = EXIF: orientation lives in IFD0 tag 0x0112
            if (m == 0xE1 && len > 16 && d.AsSpan(i + 4, 6).SequenceEqual("Exif\0\0"u8))
                orientation = ExifOrientation(d.AsSpan(i + 10, len - 8).ToArray());

            // SOFn — frame header. C4/C8/CC are DHT/JPG/DAC, not SOF.
            if (m is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC) && len >= 8)
            {
                // The frame payload is precision at i+4, then height, width and component count;
                // for example, bytes 01 E0 02 80 03 give 480 high, 640 wide and 3 components.
                int h = (d[i + 5] << 8) | d[i + 6];
                int w = (d[i + 7] << 8) | d[i + 8];
                int c = d[i + 9];
                bool sane = w > 0 && h > 0 && c is 1 or 3 or 4;
                return sane ? new Info(w, h, c, orientation) : null;
            }

            if (m is 0xD9 or 0xDA) return null;      // EOI / SOS before any frame header — nothing to learn
            i += 2 + len;
        }
        return null;
    }

    /// <summary>First IFD0 Orientation (274) as a 1–8 value, 1 if absent or malformed.</summary>
    private static int ExifOrientation(byte[] tiff)
    {
        if (tiff.Length < 8) return 1;
        // Anything other than "II" is read as big-endian, and all offsets are measured from the
        // start of the TIFF header.
        bool le = tiff[0] == 0x49;   // "II"
        ushort U16(int o) => o + 2 > tiff.Length ? (ushort)0 : (ushort)(le ? tiff[o] | tiff[o + 1] << 8 : tiff[o] << 8 | tiff[o + 1]);
        int U32(int o) => o + 4 > tiff.Length ? 0 : le ? tiff[o] | tiff[o + 1] << 8 | tiff[o + 2] << 16 | tiff[o + 3] << 24
                                                       : tiff[o] << 24 | tiff[o + 1] << 16 | tiff[o + 2] << 8 | tiff[o + 3];

        int ifd = U32(4);
        if (ifd <= 0 || ifd + 2 > tiff.Length) return 1;
        int n = U16(ifd);
        // Each IFD entry is 12 bytes and follows the 2-byte count; the 200 cap keeps a bogus count
        // from driving a long loop.
        for (int e = 0; e < n && e < 200; e++)
        {
            int at = ifd + 2 + e * 12;
            if (at + 12 > tiff.Length) break;
            if (U16(at) != 274) continue;
            // Orientation is a SHORT, so its value is the first two bytes of the 4-byte value
            // field at entry offset 8.
            ushort v = U16(at + 8);
            return v is >= 1 and <= 8 ? v : 1;
        }
        return 1;
    }
}
