/*
 * Writes the PDF straight to the output stream as each object is produced, with the header and
 * three reserved ids first. Drawing calls append operators to the current page's buffer. NewPage
 * or Finish turns that buffer into a compressed content stream plus a page object, while AddJpeg
 * writes an image object at once. Every object id comes from Reserve, and offsets records where
 * each object began, so Finish can end with the font, page tree, info, catalog and cross-reference
 * table. The font is written last because the glyphs and their Unicode values are only collected
 * while text is drawn. Drawing needs NewPage first, and Dispose calls Finish if it has not run.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Reclaim.Core;

/// <summary>
/// A deliberately small, dependency-free PDF writer: version 1.6, a TrueType font, canvas-style
/// drawing. Text is measured and shown through the font's real advance widths, so wrapping matches
/// what renders and Unicode (em dash, curly quotes, accents) is preserved via a ToUnicode CMap.
/// </summary>
public sealed class PdfDocument : IDisposable
{
    /// <summary>
    /// Offsets are read from Position throughout, so the stream must report its position.
    /// </summary>
    private readonly Stream output;
    private readonly TrueTypeFont? font;
    /// <summary>
    /// Slot 0 stands for the free entry that opens the xref, so real ids start at 1; -1 marks an id
    /// reserved but not yet written.
    /// </summary>
    private readonly List<long> offsets = [0];          // object id to absolute file offset
    private readonly List<int> pageIds = [];
    /// <summary>
    /// Glyph 0 is always present, so the width array never comes out empty.
    /// </summary>
    private readonly HashSet<ushort> usedGlyphs = [0];
    /// <summary>
    /// Maps each shown glyph to the first codepoint it was drawn for, and feeds the ToUnicode map.
    /// </summary>
    private readonly Dictionary<ushort, int> glyphUnicode = [];
    private readonly List<int> imageIds = [];
    private readonly int catalogId;
    private readonly int pagesId;
    private readonly int fontId;
    private StringBuilder? page;
    /// <summary>
    /// Image ids drawn on the current page; they become that page's XObject resources and are
    /// cleared for each new page.
    /// </summary>
    private readonly HashSet<int> pageImages = [];
    /// <summary>
    /// Lets Finish run only once, even when Dispose follows an explicit Finish.
    /// </summary>
    private bool finished;

    public double PageWidth { get; }
    public double PageHeight { get; }
    public int PageCount => pageIds.Count;

    public PdfDocument(Stream output, TrueTypeFont? font, double pageWidth = 612, double pageHeight = 792,
        string title = "")
    {
        this.output = output;
        this.font = font;
        PageWidth = pageWidth;
        PageHeight = pageHeight;
        // Written through Latin1, so the high characters on the second line go out as single bytes
        // above 127.
        WriteRaw("%PDF-1.6\n%âãÏÓ\n");
        // Ids 1, 2 and 3 are taken first, so page objects can refer to the catalog, page tree and
        // font before Finish writes them.
        catalogId = Reserve();
        pagesId = Reserve();
        fontId = Reserve();
        Title = title;
    }

    public string Title { get; }

    /// <summary>Whether a TrueType face is embedded (otherwise the writer drew with Helvetica).</summary>
    public bool HasEmbeddedFont => font != null;

    public void NewPage()
    {
        // Any open page is written before the new one starts, so pages keep the order in which
        // they were begun.
        FlushPage();
        page = new StringBuilder();
        pageImages.Clear();
    }

    /// <summary>Width of <paramref name="text"/> in points at <paramref name="size" />.</summary>
    public double Measure(string text, double size)
    {
        var units = 0d;
        if (font == null)
        {
            // The standard Helvetica widths ship with every reader; no embedded face is needed for
            // Latin diagnostics. Characters outside the set fall back to a default width, matching
            // the `?` substitution applied in `Text`.
            foreach (var c in text) units += HelveticaWidth(c);
            // With Helvetica, "Hi" at 10 pt gives (667 + 222) × 10 / 1000 = 8.89 pt.
            return units * size / 1000d;
        }

        // Runes keep a surrogate pair as one character, and GlyphFor picks the same substitute
        // glyph that Text will draw, so the measured width matches the drawn one. With 2048 units
        // per em, 1024 units at 12 pt is 6 pt.
        foreach (var rune in text.EnumerateRunes())
            units += font.Advance(GlyphFor(rune.Value));
        return units * size / font.UnitsPerEm;
    }

    /// <summary>
    /// A 10 pt font gets 13.2 pt between baselines.
    /// </summary>
    public double LineHeight(double size) => size * 1.32;

    private ushort GlyphFor(int codepoint)
    {
        // Glyph 0 means the font has no glyph for the codepoint. The fallbacks are tried in order:
        // straight quotes, a hyphen, a space, a white square, then '?'.
        var glyph = font!.Glyph(codepoint);
        if (glyph != 0) return glyph;
        if (codepoint is 0x2018 or 0x2019) return font.Glyph('\'');
        if (codepoint is 0x201C or 0x201D) return font.Glyph('"');
        if (codepoint is 0x2013 or 0x2014) return font.Glyph('-');
        // Emoji joiners and variation selectors have no useful rendering here; substitute a blank
        // cell rather than drawing a misleading box.
        if (codepoint is 0xFE0F or 0x200D)
            return font.Glyph(' ') is var space and > 0 ? space : (ushort)0;
        return font.Has(0x25A1) ? font.Glyph(0x25A1) : font.Glyph('?');
    }

    public void Text(double x, double y, string text, double size, PdfColor color, bool bold = false)
    {
        // Empty text emits nothing at all, not even an empty BT/ET block.
        if (text.Length == 0) return;
        var sb = Page;
        sb.Append("BT /F1 ").Append(PdfColor.N(size)).Append(" Tf ").Append(color.Fill).Append(' ');
        // Bold draws the text with both fill and stroke (render mode 2), using a stroke 3.5% of
        // the size: 0.35 pt at 10 pt.
        if (bold) sb.Append(color.Stroke).Append(' ').Append(PdfColor.N(size * 0.035)).Append(" w 2 Tr ");
        else sb.Append("0 Tr ");
        // Each BT starts from the identity text matrix, so Td places the baseline start at
        // absolute page coordinates.
        sb.Append(PdfColor.N(x)).Append(' ').Append(PdfColor.N(y)).Append(" Td ");
        if (font == null)
        {
            sb.Append('(');
            foreach (var c in text)
            {
                // Only printable ASCII and codes 160–255 pass through, which keeps every byte
                // within the single-byte Latin1/WinAnsi range used when the page is flushed.
                var ch = c is >= (char)32 and <= (char)126 || c is >= (char)160 and <= (char)255 ? c : '?';
                if (ch is '(' or ')' or '\\') sb.Append('\\');
                sb.Append(ch);
            }

            sb.Append(") Tj ET\n");
            return;
        }

        // Identity-H takes two-byte glyph ids as hex, so glyph 36 is written as "0024".
        sb.Append('<');
        foreach (var rune in text.EnumerateRunes())
        {
            // Glyphs substituted for unsupported punctuation must map back to the character
            // actually shown, otherwise copy/paste and search see the wrong text.
            var glyph = GlyphFor(rune.Value);
            usedGlyphs.Add(glyph);
            // The first codepoint seen for a glyph wins, and later text drawn with that glyph does
            // not change the mapping.
            if (!glyphUnicode.ContainsKey(glyph) && font!.Glyph(rune.Value) == glyph)
                glyphUnicode[glyph] = rune.Value;
            sb.Append(glyph.ToString("X4", CultureInfo.InvariantCulture));
        }

        sb.Append("> Tj ET\n");
    }

    public void Rect(double x, double y, double w, double h, PdfColor fill, double radius = 0)
    {
        // The fill colour is set on every call because nothing tracks the current graphics colour.
        var sb = Page;
        sb.Append(fill.Fill).Append('\n');
        if (radius <= 0)
        {
            sb.Append($"{PdfColor.N(x)} {PdfColor.N(y)} {PdfColor.N(w)} {PdfColor.N(h)} re f\n");
            return;
        }

        static string P(double a, double b) => PdfColor.N(a) + " " + PdfColor.N(b);
        // The radius is limited to half the shorter side, so a 40 × 10 box asked for radius 8 gets
        // 5 and its ends become full semicircles.
        var r = Math.Min(radius, Math.Min(w, h) / 2);
        // The factor 0.5523 places the Bézier control points so that each curve approximates a
        // quarter circle.
        var k = r * 0.5523;
        // The outline starts on the bottom edge just after the lower-left corner and runs
        // counter-clockwise through each straight edge and corner curve before filling.
        sb.Append(P(x + r, y)).Append(" m ")
            .Append(P(x + w - r, y)).Append(" l ")
            .Append(P(x + w - r + k, y)).Append(' ').Append(P(x + w, y + r - k)).Append(' ').Append(P(x + w, y + r)).Append(" c ")
            .Append(P(x + w, y + h - r)).Append(" l ")
            .Append(P(x + w, y + h - r + k)).Append(' ').Append(P(x + w - r + k, y + h)).Append(' ').Append(P(x + w - r, y + h)).Append(" c ")
            .Append(P(x + r, y + h)).Append(" l ")
            .Append(P(x + r - k, y + h)).Append(' ').Append(P(x, y + h - r + k)).Append(' ').Append(P(x, y + h - r)).Append(" c ")
            .Append(P(x, y + r)).Append(" l ")
            .Append(P(x, y + r - k)).Append(' ').Append(P(x + r - k, y)).Append(' ').Append(P(x + r, y)).Append(" c f\n");
    }

    /// <summary>
    /// The stroke colour and width are set on every call; the default width is half a point.
    /// </summary>
    public void Line(double x1, double y1, double x2, double y2, PdfColor color, double width = 0.5) =>
        Page.Append(color.Stroke).Append($" {PdfColor.N(width)} w {PdfColor.N(x1)} {PdfColor.N(y1)} m {PdfColor.N(x2)} {PdfColor.N(y2)} l S\n");

    public PdfImage? AddJpeg(byte[] jpeg)
    {
        // Data Jpeg.Read cannot read yields null, and nothing is written.
        var info = Jpeg.Read(jpeg);
        if (info == null) return null;
        var id = Reserve();
        // Component counts other than 1 or 4 are treated as RGB. For CMYK the Decode array inverts
        // each of the four components.
        var colourSpace = info.Components switch
        {
            1 => "/DeviceGray",
            4 => "/DeviceCMYK /Decode [1 0 1 0 1 0 1 0]",
            _ => "/DeviceRGB"
        };
        // The JPEG bytes are embedded unchanged under DCTDecode and are not recompressed. The
        // object is written now, not tied to a page.
        WriteStream(id, $"/Type /XObject /Subtype /Image /Width {info.Width} /Height {info.Height} " +
                        $"/ColorSpace {colourSpace} /BitsPerComponent 8 /Filter /DCTDecode", jpeg, compress: false);
        imageIds.Add(id);
        return new PdfImage(id, info.Width, info.Height, info.Orientation);
    }

    /// <summary>Upright width and height of <paramref name="image"/> once EXIF orientation is applied.</summary>
    public static (double Width, double Height) Upright(PdfImage image) =>
        image.Orientation is 5 or 6 or 7 or 8 ? (image.Height, image.Width) : (image.Width, image.Height);

    public void Image(PdfImage image, double x, double y, double w, double h)
    {
        pageImages.Add(image.Id);
        // The matrix maps the image's unit square onto the box. Orientation 3 turns it half a
        // turn, 6 a quarter turn clockwise and 8 a quarter turn counter-clockwise, and any other
        // value draws it as stored.
        var matrix = image.Orientation switch
        {
            3 => $"{PdfColor.N(-w)} 0 0 {PdfColor.N(-h)} {PdfColor.N(x + w)} {PdfColor.N(y + h)}",
            6 => $"0 {PdfColor.N(-h)} {PdfColor.N(w)} 0 {PdfColor.N(x)} {PdfColor.N(y + h)}",
            8 => $"0 {PdfColor.N(h)} {PdfColor.N(-w)} 0 {PdfColor.N(x + w)} {PdfColor.N(y)}",
            _ => $"{PdfColor.N(w)} 0 0 {PdfColor.N(h)} {PdfColor.N(x)} {PdfColor.N(y)}"
        };
        // q/Q confine the cm transform to this image, and /Im plus the id matches the name
        // FlushPage lists in the page resources.
        Page.Append("q ").Append(matrix).Append(" cm /Im").Append(image.Id).Append(" Do Q\n");
    }

    public void Finish()
    {
        if (finished) return;
        finished = true;
        // A document with no pages still gets one empty page.
        if (page == null && pageIds.Count == 0) NewPage();
        FlushPage();
        // The font comes after every page, once usedGlyphs and glyphUnicode are complete.
        WriteFont();

        BeginObject(pagesId);
        WriteRaw($"<< /Type /Pages /Count {pageIds.Count} /Kids [{string.Join(' ', pageIds.Select(p => $"{p} 0 R"))}] >>");
        EndObject();

        var info = Reserve();
        BeginObject(info);
        // The creation time is taken in UTC and marked with a Z.
        WriteRaw($"<< /Producer (Phone Reclaim) /Creator (Example Vendor) /Title {PdfString(Title)} " +
                 $"/CreationDate (D:{DateTime.UtcNow:yyyyMMddHHmmss}Z) >>");
        EndObject();

        BeginObject(catalogId);
        WriteRaw($"<< /Type /Catalog /Pages {pagesId} 0 R >>");
        EndObject();

        var xref = output.Position;
        var xrefText = new StringBuilder();
        // The first entry is the free head of the list. Each later id gets its offset as ten
        // digits, and any id never begun is written as 0.
        xrefText.Append($"xref\n0 {offsets.Count}\n0000000000 65535 f \n");
        for (var i = 1; i < offsets.Count; i++)
            xrefText.Append(Math.Max(0, offsets[i]).ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        xrefText.Append($"trailer\n<< /Size {offsets.Count} /Root {catalogId} 0 R /Info {info} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        WriteRaw(xrefText.ToString());
        output.Flush();
    }

    private static string PdfString(string s)
    {
        // UTF-16BE with the FE FF mark, in hex, keeps any title character without escaping; an
        // empty title gives <FEFF>.
        var bytes = new byte[] { 0xFE, 0xFF }.Concat(Encoding.BigEndianUnicode.GetBytes(s)).ToArray();
        return "<" + Convert.ToHexString(bytes) + ">";
    }

    /// <summary>
    /// Ids are handed out in call order, so the order of Reserve calls fixes the object numbering.
    /// </summary>
    private int Reserve()            {
        offsets.Add(-1);
        return offsets.Count - 1;
    }

    private void BeginObject(int id)
    {
        // The offset is captured before the "obj" header, because the xref must point at that
        // header.
        offsets[id] = output.Position;
        WriteRaw($"{id} 0 obj\n");
    }

    private void EndObject() => WriteRaw("\nendobj\n");

    private void WriteRaw(string s)
    {
        // Latin1 writes each character as one byte; content strings only hold characters up to 255
        // or plain ASCII.
        var bytes = Encoding.Latin1.GetBytes(s);
        output.Write(bytes, 0, bytes.Length);
    }

    private void WriteStream(int id, string dictionary, byte[] data, bool compress)
    {
        if (compress)
        {
            using var ms = new MemoryStream();
            // The inner using closes the zlib stream, which writes its final block before ToArray
            // reads the buffer; /Length is then the compressed size.
            using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                z.Write(data);
            data = ms.ToArray();
            dictionary += " /Filter /FlateDecode";
        }

        BeginObject(id);
        WriteRaw($"<< {dictionary} /Length {data.Length} >>\nstream\n");
        output.Write(data);
        WriteRaw("\nendstream");
        EndObject();
    }

    private void FlushPage()
    {
        if (page == null) return;
        var content = Reserve();
        // The content stream takes an id before the page object, so each page's contents come just
        // ahead of it in the file.
        WriteStream(content, "", Encoding.Latin1.GetBytes(page.ToString()), compress: true);

        var id = Reserve();
        BeginObject(id);
        // One resource dictionary per page lets different pages embed different images, so each
        // image is drawn only on the page where it appears.
        var imagesUsed = string.Join(' ', pageImages.Select(i => $"/Im{i} {i} 0 R"));
        // Every page names the same font as /F1, and the XObject entry appears only when the page
        // drew an image.
        WriteRaw($"<< /Type /Page /Parent {pagesId} 0 R /MediaBox [0 0 {PdfColor.N(PageWidth)} {PdfColor.N(PageHeight)}] /Contents {content} 0 R " +
                 $"/Resources << /Font << /F1 {fontId} 0 R >>{(imagesUsed.Length > 0 ? " /XObject << " + imagesUsed + " >>" : "")} /ProcSet [/PDF /Text /ImageC /ImageB] >> >>");
        EndObject();
        pageIds.Add(id);
        // Clearing page makes further drawing throw until NewPage is called.
        page = null;
    }

    private StringBuilder Page => page ?? throw new InvalidOperationException("Call NewPage first.");

    private void WriteFont()
    {
        if (font == null)
        {
            BeginObject(fontId);
            // WinAnsiEncoding agrees with Latin1 for codes 32–126 and 160–255, the only bytes the
            // Helvetica path emits.
            WriteRaw("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            EndObject();
            return;
        }

        // Four more ids for the CID font, its descriptor, the font program and the ToUnicode map.
        var descendant = Reserve();
        var descriptor = Reserve();
        var programId = Reserve();
        var toUnicode = Reserve();

        // Only ASCII letters and digits, at most 30, are kept so the name is valid after the
        // slash.
        var safeName = new string(font.Name.Where(char.IsAsciiLetterOrDigit).Take(30).ToArray());
        var tag = "RCLM+" + safeName;
        if (tag.Length <= 5) tag += "Font"; // the name after the subset tag must not be empty
        // Converts font units to PDF's 1000-unit glyph space: with 2048 units per em, an advance
        // of 1139 becomes 556.152.
        var scale = 1000d / font.UnitsPerEm;

        BeginObject(fontId);
        WriteRaw($"<< /Type /Font /Subtype /Type0 /BaseFont /{tag} /Encoding /Identity-H /DescendantFonts [{descendant} 0 R] /ToUnicode {toUnicode} 0 R >>");
        EndObject();

        var widths = new StringBuilder();
        // Each used glyph gets its own "gid [width]" entry in ascending order; glyphs not listed
        // fall back to /DW 500.
        foreach (var glyph in usedGlyphs.Order())
            widths.Append(glyph).Append(" [").Append(PdfColor.N(font.Advance(glyph) * scale)).Append("] ");

        BeginObject(descendant);
        WriteRaw($"<< /Type /Font /Subtype /CIDFontType2 /BaseFont /{tag} /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> " +
                 $"/FontDescriptor {descriptor} 0 R /CIDToGIDMap /Identity /DW 500 /W [{widths}] >>");
        EndObject();

        var bb = font.BBox;
        BeginObject(descriptor);
        WriteRaw($"<< /Type /FontDescriptor /FontName /{tag} /Flags 32 /FontBBox [{PdfColor.N(bb.xMin * scale)} {PdfColor.N(bb.yMin * scale)} {PdfColor.N(bb.xMax * scale)} {PdfColor.N(bb.yMax * scale)}] " +
                 $"/ItalicAngle 0 /Ascent {PdfColor.N(font.Ascent * scale)} /Descent {PdfColor.N(font.Descent * scale)} /CapHeight {PdfColor.N(font.Ascent * scale * 0.7)} /StemV 80 /FontFile2 {programId} 0 R >>");
        EndObject();

        // The whole font program is embedded and compressed, with Length1 giving its uncompressed
        // size.
        WriteStream(programId, $"/Length1 {font.Data.Length}", font.Data, compress: true);

        var cmap = new StringBuilder();
        cmap.Append("/CIDInit /ProcSet findresource begin 12 dict begin begincmap /CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def " +
                    "/CMapName /Adobe-Identity-UCS def /CMapType 2 def 1 begincodespacerange <0000> <FFFF> endcodespacerange\n");
        // Blocks of at most 100 entries each, as CMap bfchar syntax requires, so 230 mappings
        // become blocks of 100, 100 and 30.
        foreach (var chunk in glyphUnicode.OrderBy(k => k.Key).Chunk(100))
        {
            cmap.Append(chunk.Length).Append(" beginbfchar\n");
            foreach (var (glyph, codepoint) in chunk)
                cmap.Append('<').Append(glyph.ToString("X4", CultureInfo.InvariantCulture)).Append("> <")
                    .Append(Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(char.ConvertFromUtf32(codepoint)))).Append(">\n");
            cmap.Append("endbfchar\n");
        }

        cmap.Append("endcmap CMapName currentdict /CMap defineresource pop end end");
        WriteStream(toUnicode, "", Encoding.ASCII.GetBytes(cmap.ToString()), compress: true);
    }

    /// <summary>
    /// Helvetica's advance widths for the characters this writer actually emits, taken from the
    /// standard 14-font metrics. Used only when no embedded face is present.
    /// </summary>
    private static double HelveticaWidth(char c)
    {
        // Widths are in thousandths of the font size, the same units Measure divides by 1000.
        return c switch
        {
            ' ' => 278,
            '\'' or '|' or 'i' or 'j' or 'l' => 222,
            '!' or ',' or '.' or ':' or ';' => 278,
            'f' or 't' => 278,
            'r' => 333,
            'm' => 833,
            'w' => 722,
            'I' => 278,
            'M' => 833,
            'W' => 944,
            >= 'A' and <= 'Z' => 667,
            >= '0' and <= '9' => 556,
            _ => 556 // every remaining character takes the common lowercase width
        };
    }

    public void Dispose()
    {
        // Finishes the file but does not close the output stream.
        if (!finished) Finish();
    }
}
