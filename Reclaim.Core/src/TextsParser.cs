/*
 * Turns the helper's JSON into conversation and message records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Reclaim.Core;

/// <summary>Converts the helper's JSON into conversations and messages.</summary>
public static class TextsParser
{
    /// <summary>Convert the helper's <c>threads</c> array.</summary>
    public static IReadOnlyList<TextThread> ParseThreads(JsonElement array)
    {
        // Every listed property except addresses and names must be present, or GetProperty throws
        // and the whole parse fails. Negative lastDate values are clamped to 0, so they become the
        // Unix epoch instead of throwing.
        var threads = new List<TextThread>();
        foreach (var item in array.EnumerateArray())
        {
            threads.Add(new TextThread(
                item.GetProperty("id").GetInt64(),
                Strings(item, "addresses"), Strings(item, "names"),
                item.GetProperty("smsCount").GetInt32(),
                item.GetProperty("mmsCount").GetInt32(),
                item.GetProperty("bytes").GetInt64(),
                DateTimeOffset.FromUnixTimeMilliseconds(
                    Math.Max(0, item.GetProperty("lastDate").GetInt64())),
                item.GetProperty("snippet").GetString() ?? ""));
        }
        return threads;
    }

    /// <summary>
    /// Convert the helper's <c>messages</c> array.
    /// </summary>
    public static IReadOnlyList<TextMessage> ParseMessages(JsonElement array)
    {
        var messages = new List<TextMessage>();
        foreach (var item in array.EnumerateArray())
        {
            var parts = new List<TextPart>();
            // Parts are optional, so a message without a parts array gets an empty list; a null
            // contentType or name falls back to a generic type or the name "attachment". A present
            // part missing id, contentType, name or bytes throws.
            if (item.TryGetProperty("parts", out var p))
                foreach (var part in p.EnumerateArray())
                    parts.Add(new TextPart(
                        part.GetProperty("id").GetInt64(),
                        part.GetProperty("contentType").GetString() ?? "application/octet-stream",
                        part.GetProperty("name").GetString() ?? "attachment",
                        part.GetProperty("bytes").GetInt64()));
            // A JSON null string falls back to a default, like "sms" or "other", while an absent
            // key still throws.
            messages.Add(new TextMessage
            {
                Kind = item.GetProperty("kind").GetString() ?? "sms",
                Id = item.GetProperty("id").GetInt64(),
                ThreadId = item.GetProperty("threadId").GetInt64(),
                Address = item.GetProperty("address").GetString() ?? "",
                Box = item.GetProperty("box").GetString() ?? "other",
                Date = DateTimeOffset.FromUnixTimeMilliseconds(
                    Math.Max(0, item.GetProperty("date").GetInt64())),
                Body = item.GetProperty("body").GetString() ?? "",
                Bytes = item.GetProperty("bytes").GetInt64(),
                Parts = parts
            });
        }
        return messages;
    }

    /// <summary>
    /// Returns an empty array when the property is missing or is not an array, and turns null
    /// elements into empty strings, so callers never see null.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonElement obj, string name)
    {
        return obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Select(e => e.GetString() ?? "").ToArray()
            : Array.Empty<string>();
    }
}
