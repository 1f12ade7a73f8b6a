using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Reclaim.Core;

/// <summary>
/// Summary of one export run. Folder is the dated session folder, and the counts cover only
/// conversations whose files were written.
/// </summary>
public sealed record TextExportReport(string Folder, int Conversations, int Messages,
    int Attachments, long AttachmentBytes, bool Cancelled, IReadOnlyList<string> Warnings);

/// <summary>
/// Writes each chosen conversation to its own folder inside a new session folder. Attachments are
/// kept only when they match the checksum reported by the phone.
/// </summary>
public sealed class TextExportService
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public async Task<TextExportReport> ExportAsync(
        ITextsHelper helper, IReadOnlyList<TextThread> threads,
        IReadOnlyDictionary<long, IReadOnlyList<TextMessage>> messagesByThread,
        string destination, IProgress<ExportProgress>? progress, CancellationToken ct)
    {
        if (threads.Count == 0)
            throw new ArgumentException("Choose at least one conversation.");
        // The path is made absolute before the link check, so RejectLinks and CreateDirectory see
        // the same path.
        destination = Path.GetFullPath(destination);
        RecoveryService.RejectLinks(destination);
        Directory.CreateDirectory(destination);
        // The timestamp plus eight hex characters of a new Guid keep two exports started in the
        // same second from sharing a folder.
        var session = Path.Combine(destination,
            $"Texts-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}");
        Directory.CreateDirectory(session);
        var warnings = new List<string>();
        int conversations = 0, messageCount = 0, attachmentCount = 0, done = 0;
        long attachmentBytes = 0;
        bool cancelled = false;
        var index = new List<object>();

        foreach (var thread in threads)
        {
            if (ct.IsCancellationRequested) { cancelled = true; break; }
            // Messages already loaded by the caller are reused. Only threads missing from the
            // dictionary are fetched from the phone.
            var messages = messagesByThread.TryGetValue(thread.Id, out var cached)
                ? cached : await helper.MessagesAsync(thread.Id, ct).ConfigureAwait(false);
            // The thread id is appended because sanitized titles can collide. For example, two
            // contacts whose titles both sanitize to "Mom" give "Mom-12" and "Mom-40".
            var folderName = RecoveryService.SafeRelativePath(
                $"{Sanitize(thread.Title)}-{thread.Id}");
            var threadDir = Path.Combine(session, folderName);
            var mediaDir = Path.Combine(threadDir, "attachments");
            Directory.CreateDirectory(threadDir);

            foreach (var message in messages)
            {
                foreach (var part in message.Parts)
                {
                    if (ct.IsCancellationRequested) { cancelled = true; break; }
                    // Parts that are neither image nor video and report zero bytes are skipped
                    // without a request to the phone.
                    if (!(part.IsImage || part.IsVideo) && part.Bytes == 0) continue;
                    try
                    {
                        var data = await helper.PartAsync(part.Id, ct).ConfigureAwait(false);
                        using var sha = SHA256.Create();
                        var hash = Convert.ToHexString(sha.ComputeHash(data.Bytes));
                        // An empty checksum from the phone means nothing to compare against, so
                        // the bytes are kept unchecked.
                        if (!string.IsNullOrEmpty(data.Sha256)
                            && !hash.Equals(data.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            warnings.Add("Attachment " + part.Name
                                + " did not match the phone and was skipped.");
                            continue;
                        }
                        // The attachments folder is created only when there is something to store,
                        // so text-only threads get no empty folder.
                        Directory.CreateDirectory(mediaDir);
                        // attachmentCount is a running total across the whole session, so counters
                        // keep rising across threads and never restart at zero.
                        var name = AttachmentName(part, message, attachmentCount);
                        var stored = Path.Combine(mediaDir,
                            RecoveryService.SafeRelativePath(name));
                        // Two parts with the same timestamp and extension within one message would
                        // otherwise overwrite each other.
                        stored = UniquePath(stored);
                        await File.WriteAllBytesAsync(stored, data.Bytes, ct).ConfigureAwait(false);
                        attachmentCount++;
                        attachmentBytes += data.Bytes.Length;
                    }
                    catch (Exception error) when (error is IOException or TimeoutException)
                    {
                        warnings.Add("Attachment " + part.Name + " could not be saved: " + error.Message);
                    }
                }
                if (cancelled) break;
            }

            // This write takes CancellationToken.None, so a thread whose attachments were
            // interrupted still gets its html and json files before the loop stops.
            await File.WriteAllTextAsync(Path.Combine(threadDir, "conversation.html"),
                RenderHtml(thread, messages), CancellationToken.None).ConfigureAwait(false);
            await File.WriteAllTextAsync(Path.Combine(threadDir, "conversation.json"),
                JsonSerializer.Serialize(new
                {
                    threadId = thread.Id,
                    title = thread.Title,
                    participants = thread.Addresses,
                    messages = messages.Select(ToJson)
                }, Indented), CancellationToken.None).ConfigureAwait(false);
            // The counts advance only after both files are written. A thread that stopped
            // mid-attachment still counts, with all its messages.
            conversations++;
            messageCount += messages.Count;
            index.Add(new { threadId = thread.Id, title = thread.Title,
                messages = messages.Count, folder = folderName });
            progress?.Report(new ExportProgress(++done, threads.Count, thread.Title));
            if (cancelled) break;
        }

        // The report is written even after cancellation, so a partial session still records what
        // it holds.
        await File.WriteAllTextAsync(Path.Combine(session, "texts-report.json"),
            JsonSerializer.Serialize(new
            {
                application = "Syvalix Phone Reclaim",
                exportedUtc = DateTimeOffset.UtcNow,
                conversations, messages = messageCount, attachments = attachmentCount,
                index
            }, Indented), CancellationToken.None).ConfigureAwait(false);
        return new TextExportReport(session, conversations, messageCount, attachmentCount,
            attachmentBytes, cancelled, warnings);
    }

    private static object ToJson(TextMessage m) => new
    {
        m.Kind, m.Id, m.Address, m.Box, date = m.Date.ToString("o"), body = m.Body,
        bytes = m.Bytes,
        attachments = m.Parts.Select(p => new { p.Name, p.ContentType, bytes = p.Bytes })
    };

    /// <summary>
    /// Example: a message at 14:05:09 local time on the 3rd of March 2024, with counter 7 and no
    /// extension on the part name, gives "20240303-140509-0007.jpg" for image/jpeg. Unknown types
    /// get ".bin".
    /// </summary>
    private static string AttachmentName(TextPart part, TextMessage message, int counter)
    {
        var stamp = $"{message.Date.LocalDateTime:yyyyMMdd-HHmmss}-{counter:D4}";
        var extension = Path.GetExtension(part.Name);
        if (string.IsNullOrEmpty(extension))
            extension = part.ContentType switch
            {
                "image/jpeg" => ".jpg",
                "image/png" => ".png",
                "image/gif" => ".gif",
                "video/mp4" => ".mp4",
                "video/3gpp" => ".3gp",
                _ => ".bin"
            };
        return stamp + extension;
    }

    /// <summary>
    /// Replaces any character other than a letter, digit, space, hyphen or underscore with an
    /// underscore, trims the result, and cuts it to 60 characters. An empty result becomes
    /// "conversation".
    /// </summary>
    private static string Sanitize(string value)
    {
        var builder = new StringBuilder();
        foreach (var c in value)
            builder.Append(char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' ? c : '_');
        var result = builder.ToString().Trim();
        return result.Length is 0 ? "conversation" : result[..Math.Min(result.Length, 60)];
    }

    /// <summary>
    /// Tries "name (2).ext", then "name (3).ext" and so on, always built from the original name so
    /// suffixes do not pile up.
    /// </summary>
    private static string UniquePath(string path)
    {
        var original = path;
        var counter = 2;
        while (File.Exists(path))
            path = Path.Combine(Path.GetDirectoryName(original)!,
                $"{Path.GetFileNameWithoutExtension(original)} ({counter++}){Path.GetExtension(original)}");
        return path;
    }

    /// <summary>
    /// Every value from the phone passes through Encode, so message text cannot inject markup into
    /// the page.
    /// </summary>
    private static string RenderHtml(TextThread thread, IReadOnlyList<TextMessage> messages)
    {
        var html = new StringBuilder();
        html.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>")
            .Append(Encode(thread.Title))
            .Append("</title><style>")
            .Append("body{font-family:-apple-system,Segoe UI,Roboto,sans-serif;background:#f3f6f5;")
            .Append("margin:0;padding:24px;color:#172b36}")
            .Append(".wrap{max-width:720px;margin:0 auto}h1{font-size:20px}")
            .Append(".m{max-width:75%;margin:10px 0;padding:10px 14px;border-radius:14px;")
            .Append("white-space:pre-wrap;word-wrap:break-word}")
            .Append(".received{background:#fff;border:1px solid #e3eae9}")
            .Append(".sent{background:#2CB6A3;color:#fff;margin-left:auto}")
            .Append(".meta{font-size:11px;opacity:.7;margin-top:4px}.att{display:block;margin-top:8px}")
            .Append(".att img,.att video{max-width:100%;border-radius:10px}</style></head><body>")
            .Append("<div class=\"wrap\"><h1>").Append(Encode(thread.Title)).Append("</h1>")
            .Append("<p>").Append(thread.MessageCount)
            .Append(" messages. Saved by Syvalix Phone Reclaim. Original messages are unchanged ")
            .Append("until you delete them.</p>");
        foreach (var message in messages)
        {
            html.Append("<div class=\"m ").Append(message.IsSent ? "sent" : "received").Append("\">");
            if (message.Body.Length > 0) html.Append(Encode(message.Body));
            foreach (var part in message.Parts)
            {
                if (part.IsImage) html.Append("<span class=\"att\">[photo: ").Append(Encode(part.Name)).Append("]</span>");
                else if (part.IsVideo) html.Append("<span class=\"att\">[video: ").Append(Encode(part.Name)).Append("]</span>");
                else html.Append("<span class=\"att\">[").Append(Encode(part.Name)).Append("]</span>");
            }
            html.Append("<div class=\"meta\">").Append(message.IsSent ? "You" : Encode(message.Address))
                .Append(" · ").Append(Encode(message.DateLabel)).Append("</div></div>");
        }
        html.Append("</div></body></html>");
        return html.ToString();
    }

    private static string Encode(string value) => WebUtility.HtmlEncode(value);
}
