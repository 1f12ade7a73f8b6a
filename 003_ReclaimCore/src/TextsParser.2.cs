using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Reclaim.Core;

public static class TextsParser
{
    public static IReadOnlyList<TextThread> ParseThreads(JsonElement array)
    {
        var results = new List<TextThread>();
        foreach (var item in array.EnumerateArray())
        {
            // Required fields use GetProperty and GetInt64, so a missing key or wrong JSON type
            // throws and aborts the whole list instead of skipping one item.
            results.Add(new TextThread(
                item.GetProperty("id").GetInt64(), Strings(item, "addresses"), Strings(item, "names"),
                item.GetProperty("smsCount").GetInt32(), item.GetProperty("mmsCount").GetInt32(),
                item.GetProperty("bytes").GetInt64(),
                DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(0, item.GetProperty("lastDate").GetInt64())),
                item.GetProperty("snippet").GetString() ?? ""));
        }
        return results;
    }

    public static IReadOnlyList<TextMessage> ParseMessages(JsonElement array)
    {
        var results = new List<TextMessage>();
        foreach (var item in array.EnumerateArray())
        {
            var parts = new List<TextPart>();
            // Parts are optional; a message with no "parts" key gets an empty list, but a present
            // part missing id, contentType, name or bytes throws.
            if (item.TryGetProperty("parts", out var partElements))
                foreach (var p in partElements.EnumerateArray())
                    parts.Add(new TextPart(p.GetProperty("id").GetInt64(),
                        p.GetProperty("contentType").GetString() ?? "application/octet-stream",
                        p.GetProperty("name").GetString() ?? "attachment", p.GetProperty("bytes").GetInt64()));
            // A JSON null string falls back to a default, like "sms" or "other", while an absent
            // key still throws.
            results.Add(new TextMessage
            {
                Kind = item.GetProperty("kind").GetString() ?? "sms",
                Id = item.GetProperty("id").GetInt64(), ThreadId = item.GetProperty("threadId").GetInt64(),
                Address = item.GetProperty("address").GetString() ?? "",
                Box = item.GetProperty("box").GetString() ?? "other",
                Date = DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(0, item.GetProperty("date").GetInt64())),
                Body = item.GetProperty("body").GetString() ?? "",
                Bytes = item.GetProperty("bytes").GetInt64(), Parts = parts
            });
        }
        return results;
    }

    /// <summary>
    /// Missing or non-array values yield an empty list, and null entries become empty strings so
    /// indexes stay aligned between addresses and names.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Select(element => element.GetString() ?? "").ToArray()
            : Array.Empty<string>();
}
