/*
 * vCard text for contacts. Write gives one vCard 3.0 card per contact: the shown name, the name
 * parts, company, title, every phone, email and address with its type, birthday and note, each
 * value escaped and each content line folded by Line. Read takes vCard 2.1, 3.0 and 4.0 cards: it
 * unfolds continuation lines, drops group prefixes such as "item1.", takes the type from TYPE=
 * parameters or 2.1's bare ones, and unescapes the values, so what Write produced reads back into
 * the same fields. Line is also used for the iCalendar export, which folds the same way.
 */
namespace Reclaim.Core;

using System.Text;

/// <summary>Writes and reads contacts as vCard (.vcf) text.</summary>
public static class VCard
{
    public static string Write(IReadOnlyList<PhoneContact> contacts)
    {
        var sb = new StringBuilder();
        foreach (var c in contacts)
        {
            sb.Append("BEGIN:VCARD\r\nVERSION:3.0\r\n");
            Line(sb, "FN:" + Escape(c.DisplayName));
            Line(sb, "N:" + string.Join(';', new[] { c.Family, c.Given, c.Middle, c.Prefix, c.Suffix }.Select(Escape)));
            if (c.Organization.Length > 0) Line(sb, "ORG:" + Escape(c.Organization));
            if (c.Title.Length > 0) Line(sb, "TITLE:" + Escape(c.Title));
            foreach (var p in c.Phones) Line(sb, "TEL" + TypeParameter(p.Type) + ":" + Escape(p.Number));
            foreach (var e in c.Emails) Line(sb, "EMAIL" + TypeParameter(e.Type) + ":" + Escape(e.Address));
            // ADR's seven parts: post office box, extended address, street, city, region, postal
            // code, country; the first two stay empty.
            foreach (var a in c.Addresses)
                Line(sb, "ADR" + TypeParameter(a.Type) + ":;;" +
                    string.Join(';', new[] { a.Street, a.City, a.Region, a.PostCode, a.Country }.Select(Escape)));
            if (c.Birthday.Length > 0) Line(sb, "BDAY:" + Escape(c.Birthday));
            if (c.Note.Length > 0) Line(sb, "NOTE:" + Escape(c.Note));
            sb.Append("END:VCARD\r\n");
        }
        return sb.ToString();
    }

    public static IReadOnlyList<PhoneContact> Read(string text)
    {
        // Unfold first: a line that starts with a space or tab continues the line before it.
        var lines = new List<string>();
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (raw.Length > 0 && raw[0] is ' ' or '\t' && lines.Count > 0) lines[^1] += raw[1..];
            else lines.Add(raw);
        }

        var contacts = new List<PhoneContact>();
        // The properties of the card being read; null outside a card.
        List<(string Name, string Type, string Value)>? card = null;
        foreach (var line in lines)
        {
            // The value starts after the first colon outside a quoted parameter.
            int colon = -1;
            bool quoted = false;
            for (int i = 0; i < line.Length && colon < 0; i++)
                if (line[i] == '"') quoted = !quoted;
                else if (line[i] == ':' && !quoted) colon = i;
            if (colon < 0) continue;
            var head = line[..colon].Split(';');
            var name = head[0].Trim().ToUpperInvariant();
            name = name[(name.LastIndexOf('.') + 1)..];
            var value = line[(colon + 1)..];
            if (name == "BEGIN" && value.Trim().Equals("VCARD", StringComparison.OrdinalIgnoreCase)) { card = new(); continue; }
            if (card is null) continue;
            if (name == "END" && value.Trim().Equals("VCARD", StringComparison.OrdinalIgnoreCase))
            {
                contacts.Add(Contact(card));
                card = null;
                continue;
            }
            // TYPE=cell,voice, TYPE=cell;TYPE=voice and 2.1's bare ;CELL;VOICE give "cell,voice" or "CELL,VOICE", as written.
            var types = new List<string>();
            foreach (var parameter in head.Skip(1))
            {
                int eq = parameter.IndexOf('=');
                if (eq < 0) types.Add(parameter.Trim());
                else if (parameter[..eq].Trim().Equals("TYPE", StringComparison.OrdinalIgnoreCase))
                    types.AddRange(parameter[(eq + 1)..].Trim('"').Split(','));
            }
            card.Add((name, string.Join(',', types.Where(t => t.Length > 0)), value));
        }
        return contacts;
    }

    /// <summary>
    /// Appends one content line and CRLF, folded so no line passes 75 octets of UTF-8: each
    /// continuation line starts with a space, and a character is never split between lines.
    /// </summary>
    public static void Line(StringBuilder sb, string line)
    {
        int octets = 0;
        foreach (var rune in line.EnumerateRunes())
        {
            if (octets + rune.Utf8SequenceLength > 75) { sb.Append("\r\n "); octets = 1; }
            sb.Append(rune.ToString());
            octets += rune.Utf8SequenceLength;
        }
        sb.Append("\r\n");
    }

    private static PhoneContact Contact(List<(string Name, string Type, string Value)> card)
    {
        string Text(string name) => card.Where(p => p.Name == name).Select(p => Unescape(p.Value)).FirstOrDefault() ?? "";
        var n = card.Where(p => p.Name == "N").Select(p => Parts(p.Value)).FirstOrDefault() ?? [];
        string N(int i) => i < n.Length ? n[i] : "";
        return new PhoneContact
        {
            Name = Text("FN"),
            Family = N(0), Given = N(1), Middle = N(2), Prefix = N(3), Suffix = N(4),
            // ORG's parts (company, then departments) are joined into one line.
            Organization = string.Join(", ", card.Where(p => p.Name == "ORG").Select(p => Parts(p.Value)).FirstOrDefault()?.Where(s => s.Length > 0) ?? []),
            Title = Text("TITLE"), Note = Text("NOTE"), Birthday = Text("BDAY"),
            Phones = card.Where(p => p.Name == "TEL").Select(p => new ContactPhone(Unescape(p.Value), p.Type)).ToArray(),
            Emails = card.Where(p => p.Name == "EMAIL").Select(p => new ContactEmail(Unescape(p.Value), p.Type)).ToArray(),
            Addresses = card.Where(p => p.Name == "ADR").Select(p =>
            {
                var a = Parts(p.Value);
                string A(int i) => i < a.Length ? a[i] : "";
                // Post office box and extended address, when present, go in front of the street.
                return new ContactAddress(string.Join(", ", new[] { A(0), A(1), A(2) }.Where(s => s.Length > 0)),
                    A(3), A(4), A(5), A(6), p.Type);
            }).Where(a => !a.IsEmpty).ToArray(),
        };
    }

    /// <summary>Splits a structured value at its unescaped semicolons and unescapes each part.</summary>
    private static string[] Parts(string value)
    {
        var parts = new List<string>();
        int start = 0;
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] == '\\') i++;
            else if (value[i] == ';') { parts.Add(Unescape(value[start..i])); start = i + 1; }
        }
        parts.Add(Unescape(value[start..]));
        return parts.ToArray();
    }

    /// <summary>Backslash first, so the backslashes added for the others are not doubled.</summary>
    private static string Escape(string value) => value
        .Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
        .Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");

    private static string Unescape(string value)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] == '\\' && i + 1 < value.Length)
                sb.Append(value[++i] is 'n' or 'N' ? '\n' : value[i]);
            else sb.Append(value[i]);
        }
        return sb.ToString();
    }

    /// <summary>";TYPE=home", or nothing for an empty type; characters that would end the parameter are left out.</summary>
    private static string TypeParameter(string type)
    {
        var clean = new string(type.Where(ch => ch is not (';' or ':' or '"') && !char.IsControl(ch)).ToArray());
        return clean.Length > 0 ? ";TYPE=" + clean : "";
    }
}
