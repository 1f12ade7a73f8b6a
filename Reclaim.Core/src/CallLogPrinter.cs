/*
 * Draws a call list as a US Letter PDF table, newest call first, with a title, a summary line and
 * a column header that repeats on every page. Rows have alternating bands, and missed calls show
 * their type in a warning colour. Page flow comes from ConversationPrinter.Layout: Start opens the
 * first page, Y moves down after each drawn line, NewPage runs when a row would cross Bottom, and
 * the layout's Finish runs before the document's.
 */
using System.Globalization;

namespace Reclaim.Core;

public static class CallLogPrinter
{
    public static void WritePdf(string path, IReadOnlyList<CallRecord> calls, string phoneName,
        TrueTypeFont? font)
    {
        using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        // 612 by 792 points is the US Letter page size.
        using var pdf = new PdfDocument(output, font, 612, 792, "Call history");
        var ink = PdfColor.Hex("#172B36");
        var muted = PdfColor.Hex("#697B85");
        var band = PdfColor.Hex("#F1F5F4");
        var layout = new ConversationPrinter.Layout(pdf,
            "Call history" + (phoneName.Length > 0 ? " · " + phoneName : ""));
        layout.Start();

        // Descending order puts the newest call at index 0 and the oldest at ^1, which gives the
        // summary line its date range.
        var ordered = calls.OrderByDescending(c => c.Date).ToArray();
        pdf.Text(50, layout.Y - 18, "Call history", 17, ink, true);
        layout.Y -= 30;
        foreach (var line in ConversationPrinter.Wrap(pdf,
            $"{ordered.Length:N0} calls" + (ordered.Length == 0 ? "" :
                $", {ordered[^1].Date.LocalDateTime:MMM d, yyyy} to {ordered[0].Date.LocalDateTime:MMM d, yyyy}") +
            ". Exported " + DateTime.Now.ToString("MMMM d, yyyy h:mm tt", CultureInfo.CurrentCulture) +
            (phoneName.Length > 0 ? " from " + phoneName : "") + " by Syvalix Phone Reclaim.", 9.5, layout.Width))
        {
            pdf.Text(50, layout.Y - 10, line, 9.5, muted);
            layout.Y -= pdf.LineHeight(9.5);
        }
        layout.Y -= 10;

        // Left x positions of the five columns, in points. The gap between the last two limits how
        // wide a name may be.
        var cols = new[] { 50.0, 140, 205, 275, 492 };
        var heads = new[] { "Date", "Time", "Type", "Name / number", "Length" };
        void Header()
        {
            for (var c = 0; c < cols.Length; c++)
                pdf.Text(cols[c], layout.Y - 10, heads[c], 8.5, muted, true);
            layout.Y -= 16;
        }
        Header();
        var stripe = 0;
        foreach (var call in ordered)
        {
            // A row is 15 points tall. When it would cross the bottom margin, a new page starts
            // and the header is redrawn.
            if (layout.Y - 15 < layout.Bottom) { layout.NewPage(); Header(); }
            if (stripe++ % 2 == 0) pdf.Rect(46, layout.Y - 13, layout.Width + 8, 15, band);
            var stamp = call.Date.LocalDateTime;
            var who = call.Who;
            while (who.Length > 4 && pdf.Measure(who, 9) > cols[4] - cols[3] - 8) who = who[..^2];
            // Only shortened names get an ellipsis.
            if (who != call.Who) who = who.TrimEnd() + "…";
            var row = new[] { stamp.ToString("MMM d, yyyy", CultureInfo.CurrentCulture),
                stamp.ToString("h:mm tt", CultureInfo.CurrentCulture), call.TypeLabel, who, call.DurationLabel };
            for (var c = 0; c < cols.Length; c++)
                pdf.Text(cols[c], layout.Y - 10, row[c], 9, call.Type == CallType.Missed && c == 2 ?
                    PdfColor.Hex("#B4472B") : ink);
            layout.Y -= 15;
        }
        layout.Finish();
        pdf.Finish();
    }
}
