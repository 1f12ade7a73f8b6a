/*
 * Reads Apple property lists, both the XML form (a backup's Info.plist) and the binary "bplist00"
 * form (its Manifest.plist). A dict becomes Dictionary<string, object?>, an array List<object?>,
 * and the values string, long, double, bool, DateTimeOffset or byte[]. Anything that is not a
 * readable plist throws IOException.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Reclaim.Core;

// Apple's plist formats, read only
public static class PropertyList
{
    /// <summary>
    /// Binary dates, marked 0x3, count seconds from this UTC instant. A stored 0.0 reads as
    /// 2001-01-01 00:00 UTC, and 86400.0 reads as one day later.
    /// </summary>
    private static readonly DateTimeOffset Epoch2001 = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public static object? Parse(byte[] data)
    {
        try
        {
            // Only the eight-byte "bplist00" prefix selects the binary reader. Any other input,
            // including an empty array, goes to the XML reader.
            return data.AsSpan().StartsWith("bplist00"u8) ? new Binary(data).Read() : Xml(data);
        }
        catch (Exception ex) when (ex is XmlException or FormatException or OverflowException or ArgumentException or IndexOutOfRangeException or InvalidCastException)
        {
            // The original exception is kept as the inner exception. IOExceptions that the readers
            // throw themselves, and any exception type not listed, pass through unchanged.
            throw new IOException("The property list could not be read: " + ex.Message, ex);
        }
    }

    private static object? Xml(byte[] data)
    {
        using var stream = new MemoryStream(data);
        // DTD declarations are skipped rather than processed, and no resolver is set, so a DOCTYPE
        // line does not cause anything outside the bytes to be loaded.
        var doc = XDocument.Load(XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
        // Only the root's local name is compared, so a namespace on the plist element is accepted.
        if (doc.Root?.Name.LocalName != "plist") throw new IOException("This is not a property list.");
        // Only the first child of the plist element is read. A plist with no child returns null,
        // and any later siblings are ignored.
        var top = doc.Root.Elements().FirstOrDefault();
        return top is null ? null : Value(top);
    }

    /// <summary>
    /// Integer, real and date text is trimmed before parsing. Data drops all whitespace so that
    /// base64 wrapped over several lines still decodes. Unparsable text throws FormatException,
    /// which Parse turns into IOException.
    /// </summary>
    private static object? Value(XElement e) => e.Name.LocalName switch
    {
        "dict" => Dict(e),
        "array" => e.Elements().Select(Value).ToList(),
        "string" => e.Value,
        "integer" => long.Parse(e.Value.Trim(), CultureInfo.InvariantCulture),
        "real" => double.Parse(e.Value.Trim(), CultureInfo.InvariantCulture),
        "true" => true,
        "false" => false,
        "date" => DateTimeOffset.Parse(e.Value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
        "data" => Convert.FromBase64String(string.Concat(e.Value.Where(c => !char.IsWhiteSpace(c)))),
        _ => throw new IOException("Unknown property list element <" + e.Name.LocalName + ">."),
    };

    private static Dictionary<string, object?> Dict(XElement e)
    {
        // Keys and values alternate: <key>Name</key><string>Value</string>.
        var dict = new Dictionary<string, object?>();
        var items = e.Elements().ToArray();
        // The condition i + 1 < Length drops a trailing element that has no partner. A repeated
        // key keeps its last value.
        for (int i = 0; i + 1 < items.Length; i += 2)
        {
            if (items[i].Name.LocalName != "key") throw new IOException("A property list dict is missing a key.");
            dict[items[i].Value] = Value(items[i + 1]);
        }
        return dict;
    }

    /// <summary>
    /// The binary form: objects addressed through an offset table, with a 32-byte trailer at the end
    /// giving the table's place, the size of offsets and references, and the top object.
    /// </summary>
    private sealed class Binary(byte[] data)
    {
        private int offsetSize, refSize;
        private long[] offsets = [];

        public object? Read()
        {
            // 40 bytes is the 8-byte header plus the 32-byte trailer.
            if (data.Length < 40) throw new IOException("The property list is too short.");
            var trailer = data.AsSpan(data.Length - 32);
            // In the trailer, byte 6 is the offset width and byte 7 the reference width. The
            // big-endian longs at 8, 16 and 24 are the object count, the top object's index and
            // the table's start.
            offsetSize = trailer[6];
            refSize = trailer[7];
            long count = BinaryPrimitives.ReadInt64BigEndian(trailer[8..]);
            long top = BinaryPrimitives.ReadInt64BigEndian(trailer[16..]);
            long table = BinaryPrimitives.ReadInt64BigEndian(trailer[24..]);
            // Bounding count by the file length limits the size of the array allocated on the next
            // line.
            if (count <= 0 || count > data.Length || table < 8 || table >= data.Length) throw new IOException("The property list's offset table is damaged.");
            offsets = new long[count];
            // Entry i starts at table + i * offsetSize. An entry that runs past the end makes UInt
            // throw IndexOutOfRangeException, which Parse wraps.
            for (int i = 0; i < count; i++) offsets[i] = UInt(checked((int)table + i * offsetSize), offsetSize);
            return Object(top, 0);
        }

        private long UInt(int at, int size)
        {
            long v = 0;
            // Big-endian and unsigned: the bytes 0x01 0x02 give 258.
            for (int i = 0; i < size; i++) v = (v << 8) | data[at + i];
            return v;
        }

        private object? Object(long index, int depth)
        {
            // A reference loop would otherwise recurse without end.
            if (depth > 512) throw new IOException("The property list nests too deeply.");
            // An index outside the table throws IndexOutOfRangeException, and an offset above
            // int's range throws OverflowException.
            int at = checked((int)offsets[index]);
            // The high nibble selects the object type, and the low nibble carries a size or a
            // count.
            int marker = data[at], low = marker & 0x0F;
            switch (marker >> 4)
            {
                case 0x0:
                    // In this group only 0x08 and 0x09 are booleans; every other marker, 0x00
                    // included, reads as null.
                    return marker switch { 0x08 => false, 0x09 => true, _ => null };
                case 0x1:
                    // Low 0, 1 and 2 read 1, 2 and 4 unsigned bytes. Low 3 reads a signed 8-byte
                    // value, so negative integers keep their sign.
                    return low == 3 ? BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(at + 1, 8)) : UInt(at + 1, 1 << low);
                case 0x2:
                    // The 4-byte float is widened to double, so both branches return a double.
                    return low == 2 ? BinaryPrimitives.ReadSingleBigEndian(data.AsSpan(at + 1, 4)) : BinaryPrimitives.ReadDoubleBigEndian(data.AsSpan(at + 1, 8));
                case 0x3:
                    return Epoch2001.AddSeconds(BinaryPrimitives.ReadDoubleBigEndian(data.AsSpan(at + 1, 8)));
                case 0x4:
                    {
                        int n = Length(ref at, low);
                        // The bytes are copied out, so the returned array does not share the input
                        // buffer.
                        return data.AsSpan(at, n).ToArray();
                    }
                case 0x5:
                    {
                        int n = Length(ref at, low);
                        return Encoding.ASCII.GetString(data, at, n);
                    }
                case 0x6:
                    {
                        int n = Length(ref at, low);
                        // The count is in UTF-16 code units, so the byte span is twice the count.
                        return Encoding.BigEndianUnicode.GetString(data, at, checked(n * 2));
                    }
                case 0x8:
                    return UInt(at + 1, low + 1);
                case 0xA:
                    {
                        int n = Length(ref at, low);
                        var list = new List<object?>(n);
                        // Each reference is refSize bytes wide and holds an index into the offset
                        // table.
                        for (int i = 0; i < n; i++) list.Add(Object(UInt(at + i * refSize, refSize), depth + 1));
                        return list;
                    }
                case 0xD:
                    {
                        int n = Length(ref at, low);
                        var dict = new Dictionary<string, object?>();
                        for (int i = 0; i < n; i++)
                        {
                            // Key references come first and value references follow. With n 2 and
                            // refSize 1, the keys sit at at and at+1, and the values at at+2 and
                            // at+3.
                            if (Object(UInt(at + i * refSize, refSize), depth + 1) is not string key) throw new IOException("A property list dict has a key that isn't text.");
                            dict[key] = Object(UInt(at + (n + i) * refSize, refSize), depth + 1);
                        }
                        return dict;
                    }
                default:
                    throw new IOException($"Unknown property list object 0x{marker:X2}.");
            }
        }

        /// <summary>
        /// The count in the marker's low half, or, when that is 0xF, the integer object that follows.
        /// Moves <paramref name="at"/> to the object's contents.
        /// </summary>
        private int Length(ref int at, int low)
        {
            // Skips the marker byte.
            at++;
            if (low != 0xF) return low;
            // The integer marker's low nibble gives its width as a power of two, so 0x10 reads one
            // byte and 0x11 reads two.
            int size = 1 << (data[at] & 0x0F);
            long n = UInt(at + 1, size);
            at += 1 + size;
            // Also catches a negative count coming from an 8-byte read.
            if (n < 0 || n > data.Length) throw new IOException("A property list length runs past the end.");
            return (int)n;
        }
    }
}
