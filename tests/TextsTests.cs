/*
 * Tests reading, saving and cleaning up texts, contacts, call log and calendar. Parsers, vCard and
 * duplicate finding are fed inline JSON or built objects; the jobs run against a helper started by
 * ConnectAsync on a temp phone folder filled from the sample data under stubs. Pdf checks the
 * structure of each PDF produced and returns its page and image counts. DefaultSms rereads
 * phone.json on every use, so it shows which app the helper has left as default SMS app. The class
 * shares the RECLAIM_PHONE collection with the other phone tests, so xUnit runs them one at a time
 * while SamplePhone sets that process-wide variable.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Reclaim.Core;
using Xunit;
using static Reclaim.Tests.Phones;

namespace Reclaim.Tests;

/// <summary>Texts, contacts, calls and calendar through the helper; the sample helper data is copied into a temp phone.</summary>
[Collection("RECLAIM_PHONE")]
public sealed class TextsTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("texts").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Single quotes become double quotes so inline JSON reads easily; an apostrophe inside a value
    /// would be turned into a quote too.
    /// </summary>
    static JsonElement Json(string s) => JsonDocument.Parse(s.Replace('\'', '"')).RootElement;

    string PhoneJson => Path.Combine(dir, "phone", "phone.json");
    string DefaultSms => JsonDocument.Parse(File.ReadAllText(PhoneJson)).RootElement.GetProperty("defaultSms").GetString()!;

    /// <summary>A phone with the sample phone.json and helper data, and a helper started on it.</summary>
    Task<TextsHelperClient> ConnectAsync()
    {
        var phone = Path.Combine(dir, "phone");
        Directory.CreateDirectory(Path.Combine(phone, "helper", "parts"));
        // Copies every file under the sample helper folder, keeping its relative path.
        foreach (var f in Directory.GetFiles(Path.Combine(Stubs, "phone", "helper"), "*", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(phone, "helper", Path.GetRelativePath(Path.Combine(Stubs, "phone", "helper"), f)));
        // SamplePhone copies phone.json and sets RECLAIM_PHONE before the helper starts.
        return StartHelper(SamplePhone(phone));
    }

    /// <summary>Checks the cross-reference table against the objects and returns the page and image counts.</summary>
    static (int Pages, int Images) Pdf(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Latin-1 maps each byte to one character, so string indexes equal the byte offsets the
        // PDF stores.
        var text = Encoding.Latin1.GetString(bytes);
        Assert.StartsWith("%PDF-1.", text);
        Assert.EndsWith("%%EOF\n", text);
        // The number after startxref must point at the xref keyword.
        var xref = int.Parse(Regex.Match(text, @"startxref\n(\d+)").Groups[1].Value);
        Assert.StartsWith("xref", text[xref..]);
        var offsets = Regex.Matches(text[xref..], @"(\d{10}) 00000 n").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        // Each in-use entry, a ten-digit offset with generation 00000, must land on "n 0 obj" with
        // objects numbered from 1 in order.
        for (int i = 0; i < offsets.Length; i++) Assert.StartsWith($"{i + 1} 0 obj", text[offsets[i]..]);
        // The trailing space keeps "/Type /Pages" out of the page count, which must equal the
        // Pages /Count.
        var pages = Regex.Matches(text, @"/Type /Page ").Count;
        Assert.Equal(pages, int.Parse(Regex.Match(text, @"/Type /Pages /Count (\d+)").Groups[1].Value));
        return (pages, Regex.Matches(text, "/Subtype /Image").Count);
    }

    [Fact]
    public void TextsParserReadsThreadsAndMessages()
    {
        // Names are used where present and addresses otherwise ("Ann, +1666"); a negative lastDate
        // comes out as the Unix epoch; MessageCount is 2 SMS + 1 MMS = 3.
        var t = TextsParser.ParseThreads(Json("[{'id':7,'addresses':['+1555','+1666'],'names':['Ann',null],'smsCount':2,'mmsCount':1,'bytes':2048,'lastDate':-5,'snippet':'hi'}]")).Single();
        Assert.Equal("Ann, +1666", t.Title);
        Assert.Equal(DateTimeOffset.UnixEpoch, t.LastDate);
        Assert.Equal(3, t.MessageCount);
        var m = TextsParser.ParseMessages(Json("[{'kind':'mms','id':1,'threadId':7,'address':'+1555','box':'received','date':1000,'body':null,'bytes':9,'parts':[{'id':4,'contentType':'image/png','name':'a.png','bytes':9}]},{'kind':'sms','id':2,'threadId':7,'address':'+1555','box':'sent','date':2000,'body':'yo','bytes':2}]"));
        Assert.True(m[0].Parts.Single().IsImage);
        // A null MMS body reads as an empty string.
        Assert.Equal("", m[0].Body);
        Assert.Empty(m[1].Parts);
        // A message missing its required fields throws rather than being skipped.
        Assert.Throws<KeyNotFoundException>(() => TextsParser.ParseMessages(Json("[{'kind':'sms','id':2}]")));
    }

    [Fact]
    public void PhoneDataParserReadsTheHelpersShapesAndToleratesGaps()
    {
        var c = PhoneDataParser.ParseContacts(Json("[{'id':3,'rawIds':[11,12],'displayName':'Ann Lee','given':'Ann','phones':[{'number':'555','type':'mobile'}],'addresses':[{'street':'1 Main','city':'X','region':'','postCode':'9','country':'US','type':'home'}]}]")).Single();
        // An absent family name reads as "", and absent emails as an empty list.
        Assert.Equal((3L, "Ann Lee", "Ann", ""), (c.Id, c.Name, c.Given, c.Family));
        Assert.Equal([11L, 12L], c.RawIds);
        Assert.Equal(new ContactPhone("555", "mobile"), c.Phones.Single());
        Assert.Equal("9", c.Addresses.Single().PostCode);
        Assert.Empty(c.Emails);

        var calls = PhoneDataParser.ParseCalls(Json("[{'id':1,'number':'555','name':'','date':1000,'duration':75,'type':'missed'},{'id':2,'type':'fax'},{'id':3,'type':'9'}]"));
        Assert.Equal(new CallRecord(1, "555", "", DateTimeOffset.FromUnixTimeMilliseconds(1000), 75, CallType.Missed), calls[0]);
        // An unknown name ("fax") and a bare number ("9") both map to Other, even with the other
        // fields missing.
        Assert.Equal([CallType.Other, CallType.Other], calls.Skip(1).Select(x => x.Type));
        foreach (var type in Enum.GetValues<CallType>())
            Assert.Equal(type, PhoneDataParser.ParseCalls(Json($"[{{'type':'{PhoneDataParser.CallTypeName(type)}'}}]"))[0].Type);

        var e = PhoneDataParser.ParseEvents(Json("[{'id':1,'title':'A','start':1000,'end':null,'allDay':true,'rrule':'FREQ=YEARLY'},{'start':0,'end':5000}]"));
        // A null end stays null and an absent location reads as "".
        Assert.Equal((null, true, "FREQ=YEARLY", ""), (e[0].End, e[0].AllDay, e[0].RRule, e[0].Location));
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(5000), e[1].End);

        var o = Json("{'n':'12','s':5,'a':3}");
        // Long accepts the numeric string "12" and gives 0 for a missing key; Str gives "" for a
        // number.
        Assert.Equal((12L, 0L, ""), (PhoneDataParser.Long(o, "n"), PhoneDataParser.Long(o, "x"), PhoneDataParser.Str(o, "s")));
        Assert.Empty(PhoneDataParser.Items(o, "a"));
        // Items gives nothing for a non-array property or a root that is not an object.
        Assert.Empty(PhoneDataParser.Items(Json("[1]"), "a"));
    }

    [Fact]
    public void VCardWrittenThenReadKeepsTheContact()
    {
        var c = new PhoneContact
        {
            Name = "Ann; \"Lee\"", Given = "Ann", Family = "Lee, Jr", Middle = "B", Organization = "Acme", Title = "Boss",
            Birthday = "1990-01-02", Note = "line one\nline two " + new string('é', 60),
            Phones = [new("+1 555 0100", "mobile"), new("555 0101", "")], Emails = [new("a@b.example", "home")],
            Addresses = [new("1 Main St", "Town", "ST", "12345", "US", "work")],
        };
        var text = VCard.Write([c]);
        // No line may exceed 75 bytes of UTF-8, counted in bytes rather than characters.
        Assert.All(text.Split("\r\n"), l => Assert.True(Encoding.UTF8.GetByteCount(l) <= 75));
        var r = VCard.Read(text).Single();
        Assert.Equal((c.Name, c.Given, c.Family, c.Middle, c.Organization, c.Title, c.Birthday, c.Note),
            (r.Name, r.Given, r.Family, r.Middle, r.Organization, r.Title, r.Birthday, r.Note));
        Assert.Equal(c.Phones, r.Phones);
        Assert.Equal(c.Emails, r.Emails);
        Assert.Equal(c.Addresses, r.Addresses);

        // vCard 2.1 bare types, a group prefix, a folded line and text outside a card.
        var old = VCard.Read("junk:1\nBEGIN:VCARD\nVERSION:2.1\nN:Doe;Jo\nitem1.TEL;CELL;VOICE:555\n 0102\nEMAIL;TYPE=INTERNET,HOME:j@d.example\nEND:VCARD\n").Single();
        // N is family;given, and with no FN the display name is built as "Jo Doe".
        Assert.Equal(("Jo", "Doe", "Jo Doe"), (old.Given, old.Family, old.DisplayName));
        // Bare 2.1 types are joined with commas, like the TYPE= list on the email.
        Assert.Equal(new ContactPhone("5550102", "CELL,VOICE"), old.Phones.Single());
        Assert.Equal("INTERNET,HOME", old.Emails.Single().Type);
    }

    [Fact]
    public void ContactDuplicatesJoinSamePersonOnly()
    {
        PhoneContact P(string name, string phone = "", string email = "", string org = "") => new()
        {
            Name = name, Organization = org, Phones = phone.Length > 0 ? [new(phone, "")] : [], Emails = email.Length > 0 ? [new(email, "")] : [],
        };
        var groups = ContactDuplicates.Find([
            P("Bob Jones", "+1 (555) 123-0002"), P("Robert", "555.123.0002", "bob@x.example", "Plumbing"), P("Bobby", "", "BOB@x.example "),
            P("Ann", "123"), P("Bea", "123"), P("Al"), P("al"), P("Carol  White"), P("carol white")]);
        Assert.Equal(2, groups.Count);
        var bob = groups.Single(g => g.Contacts.Count == 3);
        // The title is Robert's name, and Detail puts the contact count before the reasons.
        Assert.Equal(("Robert", "same phone number, same email", "3 contacts · same phone number, same email"), (bob.Title, bob.Reason, bob.Detail));
        Assert.Equal("same name", groups.Single(g => g.Contacts.Count == 2).Reason);
    }

    [Fact]
    public async Task TextsJobSavesThenDeletesOnThePhoneAndPrintsAPdf()
    {
        await using var client = await ConnectAsync();
        var threads = await client.ThreadsAsync(default);
        Assert.Equal(5, threads.Count);
        Assert.Empty(await client.MessagesAsync(5, default));
        var thread = threads.Single(t => t.MmsCount == 1);
        var messages = await client.MessagesAsync(thread.Id, default);

        var report = await new TextCleanupService().SaveThenDeleteAsync(client, [thread],
            new Dictionary<long, IReadOnlyList<TextMessage>> { [thread.Id] = messages }, [messages[0]], dir, true, null, default,
            async c => await client.EnterDeleteWindowAsync(c));
        Assert.Equal((3, 1, 0), (report.Saved, report.Deleted, report.Failed));
        Assert.Equal(2, (await client.MessagesAsync(thread.Id, default)).Count);
        // The default SMS app is back to the phone's own once the job ends.
        Assert.Equal("com.google.android.apps.messaging", DefaultSms);
        var conversation = Directory.GetDirectories(report.ExportFolder!).Single();
        Assert.True(File.Exists(Path.Combine(conversation, "conversation.html")));
        var mms = JsonDocument.Parse(File.ReadAllText(Path.Combine(conversation, "conversation.json"))).RootElement
            .GetProperty("Messages").EnumerateArray().Single(m => m.GetProperty("Kind").GetString() == "mms");
        var picture = Path.Combine(conversation, mms.GetProperty("Attachments")[0].GetProperty("File").GetString()!);
        // The saved picture is byte-identical to the sample part file 101.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Stubs, "phone", "helper", "parts", "101")), File.ReadAllBytes(picture));

        // The PDF loads the remaining messages from the phone; the date range keeps the picture message only.
        var day = messages.Single(m => m.Kind == "mms").Date.LocalDateTime.Date;
        var pdf = await new TextExportService().ExportAsync(client, [thread], new Dictionary<long, IReadOnlyList<TextMessage>>(), dir, null, default,
            new PrintOptions(new DateTimeOffset(day), new DateTimeOffset(day.AddDays(1)), true, "Pixel 7", "Me"), pdf: true, ffmpeg: new FfmpegTool());
        Assert.Equal(1, pdf.Attachments);
        Assert.Equal((1, 1), Pdf(Path.Combine(Directory.GetDirectories(pdf.Folder).Single(), "conversation.pdf")));

        // A picture whose saved file is gone prints as its placeholder.
        var printed = Path.Combine(dir, "gone.pdf");
        // Every part is mapped to a file that does not exist.
        await ConversationPrinter.WritePdfAsync(printed, thread, messages, messages.SelectMany(m => m.Parts).ToDictionary(p => p.Id, _ => Path.Combine(dir, "gone.jpg")),
            new PrintOptions(null, null, true, "Pixel 7", "Me"), null, null, default);
        Assert.Equal((1, 0), Pdf(printed));

        // A message whose attachment can no longer be saved stays on the phone.
        File.Delete(Path.Combine(dir, "phone", "helper", "parts", "101"));
        var left = await client.MessagesAsync(thread.Id, default);
        var kept = await new TextCleanupService().SaveThenDeleteAsync(client, [thread],
            new Dictionary<long, IReadOnlyList<TextMessage>> { [thread.Id] = left }, left.Where(m => m.Kind == "mms").ToArray(), dir, true, null, default,
            async c => await client.EnterDeleteWindowAsync(c));
        // The two remaining messages are saved, and the picture message fails and stays on the
        // phone.
        Assert.Equal((2, 0, 1), (kept.Saved, kept.Deleted, kept.Failed));
        Assert.Equal(2, (await client.MessagesAsync(thread.Id, default)).Count);
    }

    [Fact]
    public async Task ContactsJobReadsSavesAndLinksDuplicates()
    {
        await using var client = await ConnectAsync();
        await client.EnsureDataSupportAsync(default);
        var contacts = await client.ContactsAsync(default);
        var calls = await client.CallsAsync(default);
        var events = await client.EventsAsync(default);
        Assert.Equal((6, 6, 3), (contacts.Count, calls.Count, events.Count));
        Assert.Equal([16L, 17L], contacts.Single(c => c.Name == "Dan Brown").RawIds);

        Assert.Equal(6, VCard.Read(VCard.Write(contacts)).Count);
        // Seven lines: a header and one line per contact.
        Assert.Equal(7, PhoneDataExport.ContactsCsv(contacts).Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Contains("Missed", PhoneDataExport.CallsCsv(calls));
        Assert.Equal(3, Regex.Matches(PhoneDataExport.CalendarIcs(events), "BEGIN:VEVENT").Count);
        // Uses a system TrueType font.
        CallLogPrinter.WritePdf(Path.Combine(dir, "calls.pdf"), calls, "Pixel 7", TrueTypeFont.FindSystemFont());
        Assert.Equal((1, 0), Pdf(Path.Combine(dir, "calls.pdf")));

        var groups = ContactDuplicates.Find(contacts);
        Assert.Equal(["Alice Smith", "Robert Jones"], groups.Select(g => g.Title));
        // Links each group's raw contact ids on the phone.
        var linked = await client.LinkContactsAsync(groups.Select(g => (IReadOnlyList<long>)g.Contacts.SelectMany(c => c.RawIds).ToArray()).ToArray(), default);
        Assert.Equal((2, 0), (linked.Added, linked.Failed));
        // Six contacts less two merged away leave four.
        Assert.Equal(4, (await client.ContactsAsync(default)).Count);
    }

    [Fact]
    public async Task DeleteWindowGivesTheDefaultSmsAppBack()
    {
        await using var client = await ConnectAsync();
        var window = await client.EnterDeleteWindowAsync(default);
        // Entering the window makes the helper's package the default SMS app, which HelloAsync
        // confirms.
        Assert.Equal(TextsHelperClient.Package, DefaultSms);
        Assert.True((await client.HelloAsync(default)).IsDefaultSms);
        await window.DisposeAsync();
        // Disposing the window gives the default back itself, recorded in RestoredAutomatically.
        Assert.True(window.RestoredAutomatically);
        Assert.Equal("com.google.android.apps.messaging", DefaultSms);

        // A window left open is closed by the client's own disposal.
        await client.EnterDeleteWindowAsync(default);
        await client.DisposeAsync();
        Assert.Equal("com.google.android.apps.messaging", DefaultSms);
    }

    [Fact]
    public async Task PdfsPageTheirRowsAndKeepToTheDates()
    {
        var thread = new TextThread(1, ["+15551230001"], ["Ann"], 80, 1, 0, DateTimeOffset.Now, "");
        var start = new DateTimeOffset(2024, 1, 1, 12, 0, 0, TimeSpan.Zero);
        // Eighty messages an hour apart, alternately sent and received; only the last (hour 79) is
        // an MMS, with one picture part of id 9.
        var messages = Enumerable.Range(0, 80).Select(i => new TextMessage
        {
            Kind = i == 79 ? "mms" : "sms", Id = i, ThreadId = 1, Box = i % 2 == 0 ? "sent" : "received", Address = "+15551230001",
            Date = start.AddHours(i), Body = "Message " + i, Parts = i == 79 ? [new TextPart(9, "image/jpeg", "a.jpg", 1922)] : [],
        }).ToArray();
        // Part 9 points at a real image copied from the sample data.
        var files = new Dictionary<long, string> { [9] = Path.Combine(dir, "a.jpg") };
        File.Copy(Path.Combine(Stubs, "phone", "helper", "parts", "101"), files[9]);
        var font = TrueTypeFont.FindSystemFont();
        var all = Path.Combine(dir, "all.pdf");
        await ConversationPrinter.WritePdfAsync(all, thread, messages, files, new PrintOptions(null, null, true, "", "Me"), null, font, default);
        // Seven pages and the one embedded picture.
        Assert.Equal((7, 1), Pdf(all));
        // One day without pictures: a single page, the picture named only.
        await ConversationPrinter.WritePdfAsync(all, thread, messages, files, new PrintOptions(start.AddDays(3), start.AddDays(4), false, "", "Me"), null, font, default);
        Assert.Equal((1, 0), Pdf(all));

        // 120 calls cycling through seven type values, printed with no font passed.
        var calls = Enumerable.Range(0, 120).Select(i => new CallRecord(i, "+1555000" + i, "", start.AddHours(i), i, (CallType)(i % 7))).ToArray();
        CallLogPrinter.WritePdf(all, calls, "", null);
        Assert.Equal((3, 0), Pdf(all));
    }
}
