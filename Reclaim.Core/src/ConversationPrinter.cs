/*
 * Lays out one recovered conversation for printing, either as a paged PDF written to a file or as
 * a single HTML string. Both paths keep only messages the options' date range includes, sort them
 * by date, and add a day heading whenever the local calendar date changes. They share SenderName
 * for labels and Stamp for times. The PDF path wraps text with Wrap and turns each message into
 * rows of text lines and pictures. It packs those rows into bubbles page by page through Layout,
 * which tracks the running vertical position and draws page furniture. Pictures come from
 * LoadPictureAsync, and the HTML path instead links attachments by their path relative to the
 * output folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Reclaim.Core;

public static class ConversationPrinter
{
    // Print page geometry and the type sizes used below.
    const double Margin = 50, TextSize = 10.5, MetaSize = 7.8, Pad = 8,
        BubbleShare = 0.72, MaxPictureHeight = 250;

    // ---- shared message model ----

    public static string SenderName(TextThread thread, TextMessage m, string owner)
    {
        // Sent messages are labelled with the owner label alone; only received messages are
        // matched against the thread's contacts.
        if (m.IsSent) return owner;
        // An address may hold several comma-separated numbers, and only the first is used, so "+1
        // 555, +1 666" is matched as "+1 555".
        var from = m.Address.Split(',')[0].Trim();
        // Names runs parallel to Addresses by index; the j < Names.Count check covers a shorter
        // Names list, and a match returns e.g. "Ann (+1 555)".
        for (int j = 0; j < thread.Addresses.Count; j++)
            if (j < thread.Names.Count && thread.Names[j].Length > 0 && SamePhone(thread.Addresses[j], from))
                return thread.Names[j] + " (" + from + ")";
        // With no named match the raw number is shown, and an empty address becomes a fixed
        // placeholder.
        return from.Length > 0 ? from : "Unknown sender";
    }

    static bool SamePhone(string a, string b)
    {
        // An exact match wins before normalizing, so identical strings match even when they cannot
        // be normalized.
        if (a == b) return true;
        var x = ContactDuplicates.NormalizePhone(a);
        // A null or empty normalized form never matches, so two unparseable strings do not count
        // as the same phone.
        return x != null && x.Length > 0 && x == ContactDuplicates.NormalizePhone(b);
    }

    /// <summary>
    /// Times are converted to the machine's local zone and formatted with the current culture, so
    /// the same file prints differently on other machines.
    /// </summary>
    static string Stamp(DateTimeOffset date) =>
        date.LocalDateTime.ToString("MMM d, yyyy h:mm:ss tt", CultureInfo.CurrentCulture);

    // ---- PDF ----

    static readonly PdfColor Ink = PdfColor.Hex("#172B36");
    static readonly PdfColor Muted = PdfColor.Hex("#697B85");
    static readonly PdfColor SentFill = PdfColor.Hex("#1F8F83");
    static readonly PdfColor ReceivedFill = PdfColor.Hex("#EEF3F2");
    static readonly PdfColor White = new PdfColor(1, 1, 1);
    static readonly PdfColor Rule = PdfColor.Hex("#D5DEDC");

    /// <summary>Write the export as a PDF laid out like a conversation.</summary>
    public static async Task WritePdfAsync(string path, TextThread thread, IReadOnlyList<TextMessage> messages,
        IReadOnlyDictionary<long, string> attachmentFiles, PrintOptions options, FfmpegTool? ffmpeg,
        TrueTypeFont? font, CancellationToken ct)
    {
        // The range test is delegated to options.Includes, and sorting puts the first and last
        // dates at included[0] and included[^1].
        var included = messages.Where(m => options.Includes(m.Date)).OrderBy(m => m.Date).ToArray();
        // The stream is opened outside the using block so it can be disposed asynchronously after
        // the PdfDocument has been disposed, even if layout throws.
        var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        Exception failure = null;
        try
        {
            // The document is disposed when the try block ends, before the stream is disposed
            // further down.
            using var pdf = new PdfDocument(stream, font, 612, 792, thread.Title);
            var layout = new Layout(pdf, thread.Title);
            // Start opens page one, which gets no running title; later pages do.
            layout.Start();

            // Heading.
            layout.Need(120);
            // The title is drawn 18 points below the current top, and Y then drops 30 to leave
            // space under it.
            pdf.Text(Margin, layout.Y - 18, thread.Title, 17, Ink, true);
            layout.Y -= 30;
            var details = new List<string>
            {
                "Phone numbers: " + (thread.Addresses.Count > 0 ? string.Join(", ", thread.Addresses) : "unknown"),
                "Messages in this export: " + included.Length.ToString("N0") +
                    (included.Length > 0 ? " (" + included[0].Date.LocalDateTime.ToString("MMM d, yyyy") +
                        " to " + included[^1].Date.LocalDateTime.ToString("MMM d, yyyy") + ")" : ""),
                "Exported " + DateTime.Now.ToString("MMMM d, yyyy h:mm tt", CultureInfo.CurrentCulture) +
                    (options.PhoneName.Length > 0 ? " from " + options.PhoneName : "") +
                    " by Syvalix Phone Reclaim.",
                "Each message shows the date and time stored on the phone. Pictures are reduced for printing; " +
                    "the full-size files are in the attachments folder.",
            };
            // The range line shows the day before To, so a To that marks the start of the
            // following day prints as the last day included.
            if (options.From != null || options.To != null)
                details.Add("Date range: " + (options.From?.LocalDateTime.ToString("MMM d, yyyy") ?? "start") +
                    " to " + (options.To?.AddDays(-1).LocalDateTime.ToString("MMM d, yyyy") ?? "latest"));
            // Every heading line is wrapped to the full text width at 9.5 points, and each wrapped
            // line moves Y down by one line height.
            foreach (var line in details.SelectMany(l => Wrap(pdf, l, 9.5, layout.Width)))
            {
                pdf.Text(Margin, layout.Y - 10, line, 9.5, Muted);
                layout.Y -= pdf.LineHeight(9.5);
            }
            layout.Y -= 8;
            // A thin rule separates the heading from the first day heading.
            pdf.Line(Margin, layout.Y, Margin + layout.Width, layout.Y, Rule, 0.5);
            layout.Y -= 12;

            // With the 612-point page, Width is 512, so bubbles are at most 368.64 wide and text
            // inside them at most 352.64.
            double bubbleMax = layout.Width * BubbleShare;
            double textMax = bubbleMax - 2 * Pad;
            DateTime? day = null;
            foreach (var m in included)
            {
                ct.ThrowIfCancellationRequested();
                var when = m.Date.LocalDateTime;
                // day starts null, so the first message always gets a heading.
                if (day != when.Date)
                {
                    day = when.Date;
                    // Need(40) moves to a new page first when less than 40 points remain, so a
                    // heading is not left at the very bottom.
                    layout.Need(40);
                    var dayLabel = when.ToString("dddd, MMMM d, yyyy", CultureInfo.CurrentCulture);
                    double width = pdf.Measure(dayLabel, 9);
                    layout.Y -= 8;
                    pdf.Text(Margin + (layout.Width - width) / 2, layout.Y - 9, dayLabel, 9, Muted, true);
                    layout.Y -= 20;
                }

                // Lay the message out as a list of rows (text lines and pictures).
                var rows = new List<Row>();
                // An empty body yields no rows, while blank lines inside a body become empty rows.
                foreach (string line in Wrap(pdf, m.Body, TextSize, textMax))
                    rows.Add(new Row(line, null, pdf.LineHeight(TextSize), 0));
                foreach (var p in m.Parts)
                {
                    // A missing entry leaves file null, which shows as not saved.
                    attachmentFiles.TryGetValue(p.Id, out var file);
                    string shown = file == null ? "not saved" : "attachments/" + Path.GetFileName(file);
                    // Any failure here, whether pictures are off, the file is missing, the load
                    // returns null or AddJpeg rejects the bytes, falls through to the text
                    // placeholder.
                    if (p.IsImage && options.IncludePictures && file != null &&
                        await LoadPictureAsync(file, ffmpeg, ct) is { } bytes &&
                        pdf.AddJpeg(bytes) is { } image)
                    {
                        var (native, height) = PdfDocument.Upright(image);
                        // Scale never enlarges. For a 900 by 1200 picture the ratios are about
                        // 0.39 and 0.208, so it is drawn at 187.5 by 250, and the row adds 4
                        // points of spacing.
                        double scale = Math.Min(1, Math.Min(textMax / native, MaxPictureHeight / height));
                        rows.Add(new Row(null, image, height * scale + 4, native * scale));
                        // A small caption row naming the saved file follows each picture.
                        rows.Add(new Row(shown, null, pdf.LineHeight(MetaSize), 0, true));
                    }
                    else
                    {
                        // A part flagged as an image that could not be drawn is still labelled
                        // Photo.
                        string kind = p.IsImage ? "Photo" : p.IsVideo ? "Video" : "Attachment";
                        foreach (string line in Wrap(pdf, $"[{kind}: {p.Name} · {shown}]", 8.8, textMax))
                            rows.Add(new Row(line, null, pdf.LineHeight(8.8), 0, true));
                    }
                }
                if (rows.Count == 0)
                    rows.Add(new Row("(empty message)", null, pdf.LineHeight(TextSize), 0, true));

                // The label is drawn only above the first bubble of a message, not above
                // continuation bubbles on later pages.
                string label = SenderName(thread, m, options.OwnerLabel) + " · " + Stamp(m.Date) +
                               (m.Kind == "mms" ? " · picture/group message" : "");
                int index = 0;
                bool first = true;
                // A message taller than the remaining space is split into several bubbles, one per
                // page.
                while (index < rows.Count)
                {
                    // Pack as many rows as fit on this page into one bubble.
                    double labelHeight = first ? pdf.LineHeight(MetaSize) + 2 : 0;
                    // The space left for rows is what remains above Bottom after the label and the
                    // top and bottom padding.
                    double space = layout.Y - layout.Bottom - labelHeight - 2 * Pad;
                    int take = 0;
                    double height = 0;
                    // Rows are taken greedily in order until the next one would not fit.
                    while (index + take < rows.Count && height + rows[index + take].Height <= space)
                        height += rows[index + take++].Height;
                    // If nothing fits and the page already has content, a fresh page is opened and
                    // the same rows are retried. On a fresh page the first row is forced in alone
                    // even if it overflows, which stops an endless loop.
                    if (take == 0)
                    {
                        if (!layout.AtTop) { layout.NewPage(); continue; }
                        take = 1;
                        height = rows[index].Height;
                    }

                    var bubbleRows = rows.Skip(index).Take(take).ToArray();
                    // The width is the widest row plus padding, at least 60 and at most bubbleMax.
                    // Sent bubbles are placed flush right.
                    double width = Math.Min(bubbleMax,
                        Math.Max(bubbleRows.Max(r => r.Image != null ? r.ImageWidth : pdf.Measure(r.Text ?? "", r.Small ? 8.8 : TextSize)) + 2 * Pad,
                                 60));
                    double x = m.IsSent ? Margin + layout.Width - width : Margin;
                    if (first)
                    {
                        double wid = pdf.Measure(label, MetaSize);
                        // A sent label is right-aligned, and its width is clamped so it never
                        // starts left of the margin.
                        pdf.Text(m.IsSent ? Margin + layout.Width - Math.Min(wid, layout.Width) : Margin,
                            layout.Y - MetaSize, label, MetaSize, Muted);
                        layout.Y -= labelHeight;
                    }
                    double boxHeight = height + 2 * Pad;
                    // The box's bottom edge is at Y minus its height, because Y counts down from
                    // the page top.
                    pdf.Rect(x, layout.Y - boxHeight, width, boxHeight, m.IsSent ? SentFill : ReceivedFill, 9);
                    double y = layout.Y - Pad;
                    PdfColor ink = m.IsSent ? White : Ink;
                    foreach (var row in bubbleRows)
                    {
                        if (row.Image != null)
                            pdf.Image(row.Image, x + Pad, y - row.Height + 2, row.ImageWidth, row.Height - 4);
                        else
                        {
                            double size = row.Small ? 8.8 : TextSize;
                            // The text is drawn one type size below the row top. Small rows in a
                            // sent bubble use a pale tint so they read on the dark fill.
                            pdf.Text(x + Pad, y - size, row.Text, size,
                                row.Small ? (m.IsSent ? new PdfColor(0.88, 0.96, 0.94) : Muted) : ink);
                        }
                        y -= row.Height;
                    }
                    layout.Y -= boxHeight + 4;
                    // Once anything is drawn the page is no longer fresh, so the next overflow
                    // opens a new page instead of forcing a row.
                    layout.AtTop = false;
                    index += take;
                    first = false;
                }
                layout.Y -= 4;
            }
            // The note appears only when the date range left nothing, below the heading.
            if (included.Length == 0)
                pdf.Text(Margin, layout.Y - 12, "No messages in the chosen date range.", 10, Muted);

            // Layout.Finish draws the last page's footer and must run before pdf.Finish.
            layout.Finish();
            pdf.Finish();
        }
        catch (Exception e) { failure = e; }
        // The stream is always disposed, and the original exception is then rethrown with its
        // stack trace preserved.
        await stream.DisposeAsync();
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// A row holds either Text or Image. Height is its vertical advance, ImageWidth is used only
    /// for pictures, and Small marks meta rows drawn at 8.8 points.
    /// </summary>
    sealed record Row(string Text, PdfImage Image, double Height, double ImageWidth, bool Small = false);

    // Page furniture and the flow of the transcript over the pages.
    internal sealed class Layout
    {
        PdfDocument pdf;
        string title;
        int number;
        /// <summary>
        /// Y is the top of the free space, counting down from the page top toward Bottom.
        /// </summary>
        public double Y;
        /// <summary>
        /// AtTop is true only until something is drawn on a fresh page; the packing loop relies on
        /// it to avoid looping forever.
        /// </summary>
        public bool AtTop;
        public Layout(PdfDocument pdf, string title) { this.pdf = pdf; this.title = title; AtTop = true; }
        public double Width => pdf.PageWidth - 2 * Margin;
        /// <summary>
        /// Bottom stays above the footer text, which is drawn at 40.
        /// </summary>
        public double Bottom => 64;
        public void Start() => NewPage();
        public void NewPage()
        {
            // number starts at zero, so the first call opens page one without drawing a footer for
            // a page that does not exist.
            if (number > 0) Footer();
            pdf.NewPage();
            number++;
            Y = pdf.PageHeight - Margin;
            // Pages after the first repeat the title small at the top and give up 20 points for
            // it.
            if (number > 1)
            {
                pdf.Text(Margin, Y - 8, title, 8, Muted);
                Y -= 20;
            }
            AtTop = true;
        }
        public void Need(double height)
        {
            // This only opens a new page; it does not reserve the space requested.
            if (Y - height < Bottom) NewPage();
        }
        void Footer()
        {
            var count = "Page " + number;
            // The page number is right-aligned by measuring its width.
            pdf.Text(pdf.PageWidth - Margin - pdf.Measure(count, 8), 40, count, 8, Muted);
            pdf.Text(Margin, 40, "Syvalix Phone Reclaim", 8, Muted);
        }
        /// <summary>
        /// Finish draws the footer for the last page. Calling it twice would draw that footer
        /// twice.
        /// </summary>
        public void Finish() => Footer();
    }
    // ---- HTML ----

    public static string RenderHtml(TextThread thread, IReadOnlyList<TextMessage> messages,
        IReadOnlyDictionary<long, string> attachmentFiles, string folder, PrintOptions options)
    {
        var included = messages.Where(m => options.Includes(m.Date)).OrderBy(m => m.Date).ToArray();
        // Every text from the thread, messages, options and paths goes through E before it enters
        // the markup.
        string E(string s) => WebUtility.HtmlEncode(s);
        var h = new StringBuilder();
        // The print rules swap the dark sent fill for a light one and keep each message from
        // breaking across pages.
        h.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">")
         .Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>")
         .Append(E(thread.Title)).Append("</title><style>")
         .Append("body{font-family:-apple-system,Segoe UI,Roboto,Arial,sans-serif;background:#f3f6f5;margin:0;padding:24px;color:#172b36}")
         .Append(".wrap{max-width:760px;margin:0 auto}h1{font-size:22px;margin:0 0 6px}.info{color:#697b85;font-size:13px;line-height:1.5;border-bottom:1px solid #d5dedc;padding-bottom:12px;margin-bottom:8px}")
         .Append(".day{text-align:center;color:#697b85;font-size:12px;font-weight:600;margin:22px 0 6px}")
         .Append(".m{display:flex;flex-direction:column;margin:8px 0}.m.sent{align-items:flex-end}.meta{font-size:11px;color:#697b85;margin:0 4px 3px}")
         .Append(".b{max-width:72%;padding:9px 13px;border-radius:14px;white-space:pre-wrap;word-wrap:break-word;break-inside:avoid}")
         .Append(".received .b{background:#fff;border:1px solid #e3eae9}.sent .b{background:#1f8f83;color:#fff}")
         .Append(".att{display:block;margin-top:8px;font-size:12px}.att img,.att video{display:block;max-width:100%;max-height:420px;border-radius:10px;margin-bottom:3px}.sent .att a{color:#e1f5f0}")
         .Append("@media print{body{background:#fff;padding:0}.received .b{border:1px solid #ccc}.sent .b{background:#e6f3f1;color:#172b36}.m{break-inside:avoid}}")
         .Append("</style></head><body><div class=\"wrap\">")
         .Append("<h1>").Append(E(thread.Title)).Append("</h1><div class=\"info\">")
         .Append("Phone numbers: ").Append(E(string.Join(", ", thread.Addresses))).Append("<br>")
         .Append("Messages: ").Append(included.Length.ToString("N0"));
        if (included.Length > 0)
            h.Append(" (").Append(E(included[0].Date.LocalDateTime.ToString("MMM d, yyyy", CultureInfo.CurrentCulture)))
             .Append(" to ").Append(E(included[^1].Date.LocalDateTime.ToString("MMM d, yyyy", CultureInfo.CurrentCulture))).Append(')');
        h.Append("<br>Exported ").Append(E(DateTime.Now.ToString("MMMM d, yyyy h:mm tt", CultureInfo.CurrentCulture)))
         .Append(options.PhoneName.Length > 0 ? " from " + E(options.PhoneName) : "")
         .Append(" by Syvalix Phone Reclaim. The messages on the phone are unchanged unless you deleted them.</div>");

        DateTime? day = null;
        foreach (var m in included)
        {
            var when = m.Date.LocalDateTime;
            // Day headings follow the same local-date rule as the PDF.
            if (day != when.Date)
            {
                day = when.Date;
                h.Append("<div class=\"day\">").Append(E(when.ToString("dddd, MMMM d, yyyy", CultureInfo.CurrentCulture))).Append("</div>");
            }
            // The sent or received class sets bubble alignment and colours through the stylesheet.
            h.Append("<div class=\"m ").Append(m.IsSent ? "sent" : "received")
             .Append("\"><div class=\"meta\">").Append(E(SenderName(thread, m, options.OwnerLabel))).Append(" · ")
             .Append(E(Stamp(m.Date))).Append("</div><div class=\"b\">");
            // The bubble style uses pre-wrap, so line breaks in the encoded body still show.
            if (m.Body.Length > 0) h.Append(E(m.Body));
            foreach (var p in m.Parts)
            {
                // Parts with no saved file show their name and a not saved note, with no link.
                if (!attachmentFiles.TryGetValue(p.Id, out var file))
                {
                    h.Append("<span class=\"att\">[").Append(E(p.Name)).Append(" · not saved]</span>");
                    continue;
                }
                // For a folder of C:\out and a file at C:\out\attachments\a.jpg the link becomes
                // attachments/a.jpg. Forward slashes keep it valid as a URL, and it is encoded for
                // use in attributes.
                string rel = E(Path.GetRelativePath(folder, file).Replace('\\', '/'));
                // Images appear inline, link to the full file and show the relative path as a
                // caption.
                if (p.IsImage)
                    h.Append("<span class=\"att\"><a href=\"").Append(rel).Append("\"><img src=\"").Append(rel)
                     .Append("\" alt=\"").Append(E(p.Name)).Append("\"></a>").Append(rel).Append("</span>");
                else if (p.IsVideo)
                    h.Append("<span class=\"att\"><video controls preload=\"none\" src=\"").Append(rel).Append("\"></video><a href=\"").Append(rel).Append("\">").Append(rel).Append("</a></span>");
                else
                    h.Append("<span class=\"att\"><a href=\"").Append(rel).Append("\">").Append(E(p.Name)).Append("</a></span>");
            }
            h.Append("</div></div>");
        }
        return h.Append("</div></body></html>").ToString();
    }

    /// <summary>
    /// Wrap normalizes line endings, turns tabs into spaces and wraps each paragraph greedily by
    /// words, so "a\n\nb" yields "a", "" and "b".
    /// </summary>
    public static IEnumerable<string> Wrap(PdfDocument pdf, string text, double size, double width)
    {
        foreach (var paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ').Split('\n'))
        {
            // An empty text yields nothing at all, but empty paragraphs inside non-empty text,
            // including after a trailing newline, yield a blank line.
            if (paragraph.Length == 0) { if (text.Length > 0) yield return ""; continue; }
            var line = new StringBuilder();
            foreach (string word in paragraph.Split(' '))
            {
                string candidate = line.Length == 0 ? word : line + " " + word;
                if (pdf.Measure(candidate, size) <= width) { line.Clear().Append(candidate); continue; }
                // A word that does not fit ends the current line before it is placed.
                if (line.Length > 0) { yield return line.ToString(); line.Clear(); }
                var piece = new StringBuilder();
                // A word wider than the line is broken by runes, so surrogate pairs are never
                // split. Each full piece becomes its own line.
                foreach (Rune rune in word.EnumerateRunes())
                {
                    if (piece.Length > 0 && pdf.Measure(piece + rune.ToString(), size) > width)
                    {
                        yield return piece.ToString();
                        piece.Clear();
                    }
                    piece.Append(rune.ToString());
                }
                // The last piece of a broken word starts the next line, and later words may join
                // it.
                line.Append(piece);
            }
            if (line.Length > 0) yield return line.ToString();
        }
    }

    /// A small, print-size JPEG of a photo, or null if it cannot be read.
    static async Task<byte[]> LoadPictureAsync(string path, FfmpegTool? ffmpeg, CancellationToken ct)
    {
        // ffmpeg may be null, and then only the raw-file fallback is tried.
        if (ffmpeg?.IsAvailable == true)
        {
            try
            {
                var shrunk = await ffmpeg.SmallJpegAsync(path, 900, ct).ConfigureAwait(false);
                // A null result, or an IO, timeout or process-start failure, falls through to
                // reading the file directly.
                if (shrunk != null) return shrunk;
            }
            catch (Exception e) when (e is IOException or TimeoutException or System.ComponentModel.Win32Exception) { }
        }
        // Without a shrunk copy, only .jpg or .jpeg files up to 3,145,728 bytes are read whole.
        // Anything else, or a file that is missing or cannot be read, returns null, so the PDF
        // shows a text placeholder.
        string extension = Path.GetExtension(path).ToLowerInvariant();
        try
        {
            return extension is ".jpg" or ".jpeg" && new FileInfo(path).Length <= 3L << 20
                ? await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
