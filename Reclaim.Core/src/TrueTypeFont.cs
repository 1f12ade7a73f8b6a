/*
 * Reads a TrueType font file into memory and extracts only the metrics, advance widths and
 * character-to-glyph map needed to draw and measure text. FindSystemFont walks a fixed list of
 * font paths. TryLoad reads each existing file and returns null for malformed or unsupported ones.
 * The private constructor parses the table directory, rejects fonts that lack required tables or
 * forbid embedding, then fills the advance array and, through ReadCmap, the cmap dictionary. All
 * reads go through the big-endian helpers at the bottom, and after construction the object is only
 * read.
 */
namespace Reclaim.Core;

/// <summary>
/// A TrueType font, read just well enough to draw text and measure it.
///
/// Not a typesetter. Just cmap and advance widths — enough to map characters to glyphs and
/// to know how wide each one is.
/// </summary>
public sealed class TrueTypeFont
{
    /// <summary>The whole font file, for embedding.</summary>
    public byte[] Data { get; }
    /// <summary>
    /// Font design units per em, read from head; Ascent, Descent, BBox and advances are in these
    /// units.
    /// </summary>
    public int UnitsPerEm { get; }
    public int Ascent { get; }
    public int Descent { get; }
    public (int xMin, int yMin, int xMax, int yMax) BBox { get; }
    public string Name { get; }

    /// <summary>
    /// Maps codepoint to glyph index and is filled once by ReadCmap; format 4 entries that map to
    /// glyph 0 are left out, so a missing key still yields glyph 0 from Glyph.
    /// </summary>
    private readonly Dictionary<int, ushort> cmap = new();
    /// <summary>
    /// Holds one advance per glyph and is never empty, because the constructor allocates at least
    /// one slot.
    /// </summary>
    private readonly ushort[] advances;

    /// <summary>The glyph for a Unicode codepoint, or 0 when the font has no glyph for it.</summary>
    public ushort Glyph(int codepoint) => cmap.TryGetValue(codepoint, out var g) ? g : (ushort)0;
    /// <summary>
    /// True only for codepoints present in the single cmap subtable ReadCmap chose.
    /// </summary>
    public bool Has(int codepoint) => cmap.ContainsKey(codepoint);

    /// <summary>
    /// The advance width of a glyph — how far to move the text position after it is drawn.
    /// Without this a word's letters all land on top of one another; cmap alone says which
    /// glyph to draw, not where the next one begins.
    /// </summary>
    public int Advance(ushort glyph) =>
        glyph < advances.Length ? advances[glyph] : advances[^1];

    /// <summary>
    /// Parses in a fixed order: table directory, required-table and embedding checks, head, hhea,
    /// maxp, hmtx, then cmap; a read past the end of data throws IndexOutOfRangeException, which
    /// TryLoad turns into null.
    /// </summary>
    private TrueTypeFont(byte[] data, string name)
    {
        Data = data;
        Name = name;

        // Keyed by four-letter tag; if a tag repeats, the last record wins.
        var tables = new Dictionary<string, (int Offset, int Length)>();
        var count = U16(data, 4);
        for (var i = 0; i < count; i++)
        {
            // Table records start after the 12-byte offset table and are 16 bytes each: tag,
            // checksum, offset at +8, length at +12.
            var at = 12 + i * 16;
            tables[System.Text.Encoding.ASCII.GetString(data, at, 4)] =
                ((int)U32(data, at + 8), (int)U32(data, at + 12));
        }

        // Every table a TrueType outline font must have.
        foreach (var required in new[] { "head", "hhea", "hmtx", "cmap", "glyf", "loca", "maxp" })
            if (!tables.ContainsKey(required))
                throw new InvalidDataException("Not a TrueType outline font.");

        // fsType in OS/2: a value of 2 means restricted licence — the font must not be embedded.
        if (tables.TryGetValue("OS/2", out var os2) && (U16(data, os2.Offset + 8) & 0x000F) == 0x0002)
            throw new InvalidDataException("This font does not allow embedding.");

        var head = tables["head"].Offset;
        UnitsPerEm = U16(data, head + 18);
        // xMin, yMin, xMax and yMax are signed values at +36 through +42.
        BBox = (S16(data, head + 36), S16(data, head + 38), S16(data, head + 40), S16(data, head + 42));

        var hhea = tables["hhea"].Offset;
        Ascent = S16(data, hhea + 4);
        Descent = S16(data, hhea + 6);
        // numberOfHMetrics is how many hmtx entries carry a full width.
        var hmetrics = U16(data, hhea + 34);

        var maxp = tables["maxp"].Offset;
        var glyphs = U16(data, maxp + 4);
        // Math.Max keeps the array non-empty for a font reporting zero glyphs, so advances[^1] in
        // Advance always has an element.
        advances = new ushort[Math.Max(glyphs, 1)];

        // hmtx: one longhorMetric per glyph while it lasts, then only a left-side bearing —
        // the stored width carries on for every glyph after it.
        var hmtx = tables["hmtx"].Offset;
        // Starts at 0, so a font with numberOfHMetrics of 0 gets zero width for every glyph.
        ushort last = 0;
        for (var g = 0; g < advances.Length; g++)
        {
            if (g < hmetrics)
            {
                // Each longHorMetric is 4 bytes with the width first. Example: hmetrics 3 and 5
                // glyphs with widths 500, 600, 700 give 500, 600, 700, 700, 700.
                last = (ushort)U16(data, hmtx + g * 4);
            }
            advances[g] = last;
        }

        // An empty map, from having no supported subtable, leaves nothing to draw, so the
        // constructor throws.
        ReadCmap(tables["cmap"].Offset);
        if (cmap.Count == 0)
            throw new InvalidDataException("The font has no Unicode character map.");
    }

    /// <summary>
    /// Picks the best-ranked subtable and fills cmap from it; nothing is read if no subtable ranks
    /// above -1.
    /// </summary>
    private void ReadCmap(int cmapOffset)
    {
        var subtables = U16(Data, cmapOffset + 2);
        var chosen = -1;
        var chosenScore = -1;
        for (var i = 0; i < subtables; i++)
        {
            // Encoding records follow the 4-byte cmap header, 8 bytes each, and the subtable
            // offset counts from the start of the cmap table.
            var at = cmapOffset + 4 + i * 8;
            var platform = U16(Data, at);
            var encoding = U16(Data, at + 2);
            var offset = cmapOffset + (int)U32(Data, at + 4);
            var subFormat = U16(Data, offset);

            // Prefer full Unicode (format 12) over BMP-only (format 4).
            var rank = platform == 0
                ? (encoding is 4 or 6 && subFormat == 12 ? 3 : subFormat == 4 ? 1 : -1)
                : platform == 3
                    ? (encoding == 10 && subFormat == 12 ? 4 : encoding == 1 && subFormat == 4 ? 2 : -1)
                    : -1;
            // The comparison is strictly greater, so among equal ranks the first record wins and
            // rank -1 is never picked.
            if (rank > chosenScore) { chosenScore = rank; chosen = offset; }
        }
        if (chosen < 0) return;

        var format = U16(Data, chosen);
        if (format == 12)
        {
            // numGroups sits at +12; groups of start, end and start glyph begin at +16.
            var groups = U32(Data, chosen + 12);
            for (long g = 0; g < groups; g++)
            {
                var at = chosen + 16 + (int)g * 12;
                var start = U32(Data, at);
                var end = U32(Data, at + 4);
                var glyph = U32(Data, at + 8);
                // Spans wider than Unicode are skipped and the loop also stops at 0x10FFFF.
                // Example: start 0x41, end 0x43, glyph 36 maps A, B, C to 36, 37, 38; a later
                // group overwrites a shared codepoint.
                if (end - start > 0x10FFFF) continue;
                for (long c = start; c <= end && c <= 0x10FFFF; c++)
                    cmap[(int)c] = (ushort)(glyph + (c - start));
            }
            return;
        }

        if (format == 4)
        {
            // segCountX2 is twice the segment count; endCode starts at +14, then a 2-byte pad
            // before startCode, then idDelta and idRangeOffset, each array segX2 bytes long.
            var segX2 = U16(Data, chosen + 6);
            var end = chosen + 14;
            var start = end + segX2 + 2;
            var delta = start + segX2;
            var rangeAt = delta + segX2;
            for (var s = 0; s < segX2 / 2; s++)
            {
                var e = U16(Data, end + s * 2);
                var st = U16(Data, start + s * 2);
                var d = S16(Data, delta + s * 2);
                var ro = U16(Data, rangeAt + s * 2);
                // Stops before 0xFFFF, the codepoint of the closing segment.
                for (var c = st; c <= e && c != 0xFFFF; c++)
                {
                    int glyph;
                    if (ro == 0)
                    {
                        // Arithmetic wraps modulo 65536: codepoint 0x41 with delta -29 gives glyph
                        // 36.
                        glyph = (c + d) & 0xFFFF;
                    }
                    else
                    {
                        // idRangeOffset counts bytes from its own slot, so the glyph ID lies ro
                        // bytes past that slot plus two bytes per codepoint into the segment.
                        var at = rangeAt + s * 2 + ro + (c - st) * 2;
                        // Entries past the end of the file are skipped rather than throwing.
                        if (at + 1 >= Data.Length) continue;
                        glyph = U16(Data, at);
                        if (glyph != 0) glyph = (glyph + d) & 0xFFFF;
                    }
                    // Glyph 0 means no glyph, so it is not stored.
                    if (glyph != 0) cmap[c] = (ushort)glyph;
                }
            }
        }
    }

    /// <summary>Loads a font, or returns null when the file is unusable.</summary>
    public static TrueTypeFont? TryLoad(string path)
    {
        // Only the listed exception types become null; any other exception propagates to the
        // caller.
        try
        {
            var data = File.ReadAllBytes(path);
            // A file shorter than the 12-byte offset table cannot hold a table directory.
            if (data.Length < 12) return null;
            // TrueType collections and PostScript-outline fonts are not fonts this reader handles.
            var tag = System.Text.Encoding.ASCII.GetString(data, 0, 4);
            if (tag is "ttcf" or "OTTO") return null;
            return new TrueTypeFont(data, Path.GetFileNameWithoutExtension(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or IndexOutOfRangeException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The first font we can use from a list of common system fonts, Windows first, then
    /// macOS, then Linux.
    /// </summary>
    public static TrueTypeFont? FindSystemFont()
    {
        // This path is empty where the system has no Fonts special folder, and then no Windows
        // names are added.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new List<string>();
        if (windows.Length > 0)
            candidates.AddRange(new[] { "segoeui.ttf", "arial.ttf", "verdana.ttf", "tahoma.ttf" }.Select(f => Path.Combine(windows, f)));
        candidates.AddRange(new[]
        {
            // macOS.
            "/System/Library/Fonts/Supplemental/Arial.ttf",
            "/Library/Fonts/Arial Unicode.ttf",
            "/System/Library/Fonts/Supplemental/Arial Unicode.ttf",
            "/Library/Fonts/Arial.ttf",
            "/System/Library/Fonts/Supplemental/Verdana.ttf",
            Path.Combine(home, "Library", "Fonts", "Arial.ttf"),
            // Linux — DejaVu first, then Liberation, the metric-compatible Arial stand-in.
            "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
            "/usr/share/fonts/dejavu/DejaVuSans.ttf",
            "/usr/share/fonts/TTF/DejaVuSans.ttf",
            "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf",
            "/usr/share/fonts/liberation-sans/LiberationSans-Regular.ttf",
        });
        // Only existing files are tried, in list order; one that fails to load falls through to
        // the next.
        foreach (var candidate in candidates.Where(File.Exists))
        {
            var font = TryLoad(candidate);
            if (font is not null) return font;
        }
        return null;
    }

    /// <summary>
    /// Reads big-endian, as all TrueType fields are stored.
    /// </summary>
    private static int U16(byte[] d, int o) => (d[o] << 8) | d[o + 1];
    /// <summary>
    /// The short cast sign-extends, so bytes 0xFF 0xE2 read as -30.
    /// </summary>
    private static int S16(byte[] d, int o) => (short)((d[o] << 8) | d[o + 1]);
    /// <summary>
    /// Returns long so values with the top bit set stay positive; callers cast to int where they
    /// need offsets.
    /// </summary>
    private static long U32(byte[] d, int o) => ((long)d[o] << 24) | ((long)d[o + 1] << 16) | ((long)d[o + 2] << 8) | d[o + 3];
}
