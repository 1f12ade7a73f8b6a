/*
 * Turns contacts, call records and calendar events into export text. The two CSV writers emit a
 * header row and one row per item through Row, which neutralizes and quotes each cell. CalendarIcs
 * writes one VEVENT per event, escaping free text with IcsEscape and writing timestamps in UTC.
 * Every line ends in CRLF, and callers get the whole document back as a string.
 */
namespace Reclaim.Core;

using System.Globalization;
using System.Text;

/// <summary>
/// Exports phone data the user can carry away: contacts and call history as CSV, and
/// calendar events as RFC 5545 iCalendar. Everything is plain text and
/// is built locally from what is already on this computer.
/// </summary>
public static class PhoneDataExport
{
    public static string ContactsCsv(IEnumerable<PhoneContact> contacts)
    {
        var sb = new StringBuilder();
        Row(sb, "Name", "First name", "Last name", "Company", "Title", "Phone 1", "Phone 1 type",
            "Phone 2", "Phone 2 type", "Phone 3", "Email 1", "Email 2", "Address", "Birthday", "Note");
        foreach (var c in contacts)
        {
            // Contacts with fewer entries get empty cells so every row keeps the same column
            // count; phones past the third, emails past the second and addresses past the first
            // are left out.
            string Ph(int i) => i < c.Phones.Count ? c.Phones[i].Number : "";
            string PhT(int i) => i < c.Phones.Count ? c.Phones[i].Type : "";
            string Em(int i) => i < c.Emails.Count ? c.Emails[i].Address : "";
            var a = c.Addresses.FirstOrDefault();
            // Empty parts are dropped, so an address with only a city and a country comes out as
            // "Paris, France".
            string addr = a is null ? "" : string.Join(", ", new[] { a.Street, a.City, a.Region, a.PostCode, a.Country }.Where(s => s.Length > 0));
            Row(sb, c.DisplayName, c.Given, c.Family, c.Organization, c.Title,
                Ph(0), PhT(0), Ph(1), PhT(1), Ph(2), Em(0), Em(1), addr, c.Birthday, c.Note);
        }
        return sb.ToString();
    }

    public static string CallsCsv(IEnumerable<CallRecord> calls)
    {
        var sb = new StringBuilder();
        Row(sb, "Date", "Time", "Type", "Number", "Name", "Duration (seconds)", "Duration");
        // Newest calls come first. Date and time use the computer's local time zone with invariant
        // formatting, so the columns sort correctly as text.
        foreach (var c in calls.OrderByDescending(c => c.Date))
        {
            var local = c.Date.LocalDateTime;
            Row(sb, local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                local.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                c.TypeLabel, c.Number, c.Name,
                c.DurationSeconds.ToString(CultureInfo.InvariantCulture), c.DurationLabel);
        }
        return sb.ToString();
    }

    /// <summary>
    /// iCalendar (RFC 5545). The calendar sources keep RRULE as text, so repeating events
    /// export as repeating events with the same recurrence specification.
    /// </summary>
    public static string CalendarIcs(IEnumerable<CalendarEvent> events)
    {
        var sb = new StringBuilder();
        sb.Append("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//Northwind Tools//Reclaim//EN\r\nCALSCALE:GREGORIAN\r\n");
        // A single DTSTAMP, taken when the export runs, is shared by every event in this export.
        string stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        foreach (var e in events)
        {
            sb.Append("BEGIN:VEVENT\r\n");
            // The UID combines the event id with its start in Unix seconds, so the same event
            // exported twice keeps the same UID.
            VCard.Line(sb, $"UID:reclaim-{e.Id}-{e.Start.ToUnixTimeSeconds()}@northwind-tools.example");
            sb.Append("DTSTAMP:").Append(stamp).Append("\r\n");
            if (e.AllDay)
            {
                // All-day dates use the UTC date of the start. DTEND is exclusive, so a missing
                // end, or one not after the start, becomes the start plus one day.
                sb.Append("DTSTART;VALUE=DATE:").Append(e.Start.UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture)).Append("\r\n");
                var endDate = e.End ?? e.Start.AddDays(1);
                if (endDate <= e.Start) endDate = e.Start.AddDays(1);
                sb.Append("DTEND;VALUE=DATE:").Append(endDate.UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture)).Append("\r\n");
            }
            else
            {
                sb.Append("DTSTART:").Append(Utc(e.Start)).Append("\r\n");
                // A timed event gets DTEND when its end is not before its start, otherwise
                // DURATION if the value passes IcsDuration, otherwise neither.
                if (e.End is { } end && end >= e.Start) sb.Append("DTEND:").Append(Utc(end)).Append("\r\n");
                else if (IcsDuration(e.Duration) is { } dur) sb.Append("DURATION:").Append(dur).Append("\r\n");
            }
            VCard.Line(sb, "SUMMARY:" + IcsEscape(e.Title.Length > 0 ? e.Title : "(no title)"));
            if (e.Location.Length > 0) VCard.Line(sb, "LOCATION:" + IcsEscape(e.Location));
            if (e.Description.Length > 0) VCard.Line(sb, "DESCRIPTION:" + IcsEscape(e.Description));
            // The RRULE text comes from the phone backup — only emit it if it really is a rule
            // (printable ASCII, no CR/LF smuggled in between properties).
            if (e.RRule.Length > 0 && e.RRule.All(ch => ch is >= ' ' and <= '~'))
                VCard.Line(sb, "RRULE:" + e.RRule);
            if (e.Calendar.Length > 0) VCard.Line(sb, "CATEGORIES:" + IcsEscape(e.Calendar));
            sb.Append("END:VEVENT\r\n");
        }
        sb.Append("END:VCALENDAR\r\n");
        return sb.ToString();
    }

    // RFC 5545 durations are ASCII (P1DT2H...); anything else the provider supplies is ignored.
    private static string? IcsDuration(string value) =>
        value.Length > 1 && value[0] == 'P' && value.All(char.IsAsciiLetterOrDigit) ? value : null;

    private static string Utc(DateTimeOffset t) => t.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Backslash is escaped first so the backslashes added for ';' and ',' are not doubled. CRLF is
    /// replaced before lone CR or LF so it becomes one \n, not two.
    /// </summary>
    private static string IcsEscape(string value) => value
        .Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
        .Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");

    internal static void Row(StringBuilder sb, params string[] cells)
    {
        static string Cell(string value)
        {
            // Neutralize spreadsheet formulas, but leave a leading '+' alone when the cell is
            // entirely a phone number so the number stays as it was.
            if (value.Length > 0 && ("=+-@".Contains(value[0])))
            {
                // A cell counts as a phone number when '+' is followed only by digits, spaces,
                // parentheses or dashes. "+1 (555) 010-2000" is kept as is, while "+SUM(A1)"
                // becomes "'+SUM(A1)".
                bool phoneShaped = value[0] == '+' && value.Skip(1).All(k =>
                    char.IsAsciiDigit(k) || k is ' ' or '(' or ')' or '-');
                if (!phoneShaped)
                    value = "'" + value;
            }
            // Cells containing a comma, quote, CR or LF are wrapped in quotes with inner quotes
            // doubled: He said "hi", ok becomes "He said ""hi"", ok".
            return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0
                ? value
                : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        sb.Append(string.Join(',', cells.Select(Cell))).Append("\r\n");
    }
}
