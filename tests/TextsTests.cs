using System.Text;
using System.Text.Json;
using Reclaim.Core;
using Xunit;

namespace Reclaim.Tests;

public sealed class TextsTests
{
    static JsonElement Json(string s) => JsonDocument.Parse(s.Replace('\'', '"')).RootElement;

    [Fact]
    public void TextsParserReadsThreadsAndMessages()
    {
        var t = TextsParser.ParseThreads(Json("[{'id':7,'addresses':['+1555','+1666'],'names':['Ann',null],'smsCount':2,'mmsCount':1,'bytes':2048,'lastDate':-5,'snippet':'hi'}]")).Single();
        Assert.Equal("Ann, +1666", t.Title);
        Assert.Equal(DateTimeOffset.UnixEpoch, t.LastDate);
        Assert.Equal(3, t.MessageCount);
        var m = TextsParser.ParseMessages(Json("[{'kind':'mms','id':1,'threadId':7,'address':'+1555','box':'received','date':1000,'body':null,'bytes':9,'parts':[{'id':4,'contentType':'image/png','name':'a.png','bytes':9}]},{'kind':'sms','id':2,'threadId':7,'address':'+1555','box':'sent','date':2000,'body':'yo','bytes':2}]"));
        Assert.True(m[0].Parts.Single().IsImage);
        Assert.Equal("", m[0].Body);
        Assert.Empty(m[1].Parts);
        Assert.Throws<KeyNotFoundException>(() => TextsParser.ParseMessages(Json("[{'kind':'sms','id':2}]")));
    }

    [Fact]
    public void PhoneDataParserReadsTheHelpersShapesAndToleratesGaps()
    {
        var c = PhoneDataParser.ParseContacts(Json("[{'id':3,'rawIds':[11,12],'displayName':'Ann Lee','given':'Ann','phones':[{'number':'555','type':'mobile'}],'addresses':[{'street':'1 Main','city':'X','region':'','postCode':'9','country':'US','type':'home'}]}]")).Single();
        Assert.Equal((3L, "Ann Lee", "Ann", ""), (c.Id, c.Name, c.Given, c.Family));
        Assert.Equal([11L, 12L], c.RawIds);
        Assert.Equal(new ContactPhone("555", "mobile"), c.Phones.Single());
        Assert.Equal("9", c.Addresses.Single().PostCode);
        Assert.Empty(c.Emails);

        var calls = PhoneDataParser.ParseCalls(Json("[{'id':1,'number':'555','name':'','date':1000,'duration':75,'type':'missed'},{'id':2,'type':'fax'},{'id':3,'type':'9'}]"));
        Assert.Equal(new CallRecord(1, "555", "", DateTimeOffset.FromUnixTimeMilliseconds(1000), 75, CallType.Missed), calls[0]);
        Assert.Equal([CallType.Other, CallType.Other], calls.Skip(1).Select(x => x.Type));
        foreach (var type in Enum.GetValues<CallType>())
            Assert.Equal(type, PhoneDataParser.ParseCalls(Json($"[{{'type':'{PhoneDataParser.CallTypeName(type)}'}}]"))[0].Type);

        var e = PhoneDataParser.ParseEvents(Json("[{'id':1,'title':'A','start':1000,'end':null,'allDay':true,'rrule':'FREQ=YEARLY'},{'start':0,'end':5000}]"));
        Assert.Equal((null, true, "FREQ=YEARLY", ""), (e[0].End, e[0].AllDay, e[0].RRule, e[0].Location));
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(5000), e[1].End);

        var o = Json("{'n':'12','s':5,'a':3}");
        Assert.Equal((12L, 0L, ""), (PhoneDataParser.Long(o, "n"), PhoneDataParser.Long(o, "x"), PhoneDataParser.Str(o, "s")));
        Assert.Empty(PhoneDataParser.Items(o, "a"));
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
        Assert.All(text.Split("\r\n"), l => Assert.True(Encoding.UTF8.GetByteCount(l) <= 75));
        var r = VCard.Read(text).Single();
        Assert.Equal((c.Name, c.Given, c.Family, c.Middle, c.Organization, c.Title, c.Birthday, c.Note),
            (r.Name, r.Given, r.Family, r.Middle, r.Organization, r.Title, r.Birthday, r.Note));
        Assert.Equal(c.Phones, r.Phones);
        Assert.Equal(c.Emails, r.Emails);
        Assert.Equal(c.Addresses, r.Addresses);

        // vCard 2.1 bare types, a group prefix, a folded line and text outside a card.
        var old = VCard.Read("junk:1\nBEGIN:VCARD\nVERSION:2.1\nN:Doe;Jo\nitem1.TEL;CELL;VOICE:555\n 0102\nEMAIL;TYPE=INTERNET,HOME:j@d.example\nEND:VCARD\n").Single();
        Assert.Equal(("Jo", "Doe", "Jo Doe"), (old.Given, old.Family, old.DisplayName));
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
        Assert.Equal(("Robert", "same phone number, same email", "3 contacts · same phone number, same email"), (bob.Title, bob.Reason, bob.Detail));
        Assert.Equal("same name", groups.Single(g => g.Contacts.Count == 2).Reason);
    }
}
