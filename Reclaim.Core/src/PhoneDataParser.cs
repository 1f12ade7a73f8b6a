/*
 * Turns the helper's contacts, calls and events arrays into records, and gives the tolerant JSON
 * getters the helper client and the backup reader share. Keys are matched exactly as written. A
 * missing key, or a value of another JSON kind, gives 0, "" or nothing instead of throwing, so an
 * older helper or export that leaves a field out still reads. Dates travel as Unix milliseconds and
 * call types as lowercase names ("incoming", "missed", ...).
 */
namespace Reclaim.Core;

using System.Globalization;
using System.Text.Json;

/// <summary>Reads the helper's contacts, call log and calendar replies.</summary>
public static class PhoneDataParser
{
    /// <summary>
    /// Convert the helper's <c>contacts</c> array: one entry per contact, with the ids of the raw
    /// contacts it joins in <c>rawIds</c>.
    /// </summary>
    public static IReadOnlyList<PhoneContact> ParseContacts(JsonElement array) =>
        Items(array).Select(c => new PhoneContact
        {
            Id = Long(c, "id"),
            Name = Str(c, "displayName"),
            Given = Str(c, "given"), Family = Str(c, "family"), Middle = Str(c, "middle"),
            Prefix = Str(c, "prefix"), Suffix = Str(c, "suffix"),
            Organization = Str(c, "organization"), Title = Str(c, "title"),
            Note = Str(c, "note"), Birthday = Str(c, "birthday"),
            Phones = Items(c, "phones").Select(p => new ContactPhone(Str(p, "number"), Str(p, "type"))).ToArray(),
            Emails = Items(c, "emails").Select(e => new ContactEmail(Str(e, "address"), Str(e, "type"))).ToArray(),
            Addresses = Items(c, "addresses").Select(a => new ContactAddress(Str(a, "street"), Str(a, "city"),
                Str(a, "region"), Str(a, "postCode"), Str(a, "country"), Str(a, "type"))).ToArray(),
            RawIds = Items(c, "rawIds").Select(r => r.ValueKind == JsonValueKind.Number && r.TryGetInt64(out var id) ? id : 0).ToArray(),
        }).ToArray();

    /// <summary>Convert the helper's <c>calls</c> array; an unknown type name becomes Other.</summary>
    public static IReadOnlyList<CallRecord> ParseCalls(JsonElement array) =>
        Items(array).Select(c => new CallRecord(Long(c, "id"), Str(c, "number"), Str(c, "name"),
            DateTimeOffset.FromUnixTimeMilliseconds(Long(c, "date")), (int)Long(c, "duration"),
            Enum.TryParse<CallType>(Str(c, "type"), true, out var type) && Enum.IsDefined(type) ? type : CallType.Other)).ToArray();

    /// <summary>Convert the helper's <c>events</c> array; a null or missing end gives a null End.</summary>
    public static IReadOnlyList<CalendarEvent> ParseEvents(JsonElement array) =>
        Items(array).Select(e => new CalendarEvent(Long(e, "id"), Str(e, "calendar"), Str(e, "title"),
            Str(e, "description"), Str(e, "location"),
            DateTimeOffset.FromUnixTimeMilliseconds(Long(e, "start")),
            Get(e, "end") is { ValueKind: JsonValueKind.Number } ? DateTimeOffset.FromUnixTimeMilliseconds(Long(e, "end")) : null,
            Get(e, "allDay") is { ValueKind: JsonValueKind.True },
            Str(e, "timeZone"), Str(e, "rrule"), Str(e, "duration"))).ToArray();

    /// <summary>The call type as the helper names it: Missed gives "missed".</summary>
    public static string CallTypeName(CallType type) => type.ToString().ToLowerInvariant();

    /// <summary>A whole number, or one written as text; anything else gives 0.</summary>
    public static long Long(JsonElement obj, string key) => Get(obj, key) switch
    {
        { ValueKind: JsonValueKind.Number } v when v.TryGetInt64(out var n) => n,
        { ValueKind: JsonValueKind.String } v when long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) => n,
        _ => 0,
    };

    /// <summary>A string value; a missing key, null or a value of another kind gives "".</summary>
    public static string Str(JsonElement obj, string key) =>
        Get(obj, key) is { ValueKind: JsonValueKind.String } v ? v.GetString() ?? "" : "";

    /// <summary>The elements of an array value; anything else gives none.</summary>
    public static IEnumerable<JsonElement> Items(JsonElement obj, string key) =>
        Get(obj, key) is { } v ? Items(v) : Enumerable.Empty<JsonElement>();

    private static IEnumerable<JsonElement> Items(JsonElement array) =>
        array.ValueKind == JsonValueKind.Array ? array.EnumerateArray() : Enumerable.Empty<JsonElement>();

    private static JsonElement? Get(JsonElement obj, string key) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var v) ? v : null;
}
