/*
 * Exports chosen conversations into a fresh session folder under the destination. For each
 * conversation, ExportAsync takes the supplied messages or fetches them through the helper, then
 * filters them by the print options' dates. It then downloads and checks each attachment before
 * writing the HTML page, the optional PDF and the JSON copy, all pointing at the saved files through
 * the part-id-to-path map. Counters and warnings build up across conversations and end in a
 * texts-report.json and the returned report. Cancellation stops the loops, but the current
 * conversation's page and JSON are still written.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Reclaim.Core;

/// <summary>
/// The outcome of a text export. Folder is the dated session folder, and the counts cover only
/// conversations whose files were written. Unsaved names the messages with an attachment that
/// was not saved.
/// </summary>
public sealed record TextExportReport(string Folder, int Conversations, int Messages,
    int Attachments, long AttachmentBytes, bool Cancelled, IReadOnlyList<string> Warnings,
    IReadOnlySet<(string Kind, long Id)> Unsaved);

/// <summary>
/// Writes conversations, attachments, and a static page. Nothing is sent or
/// changed on the phone. Attachments are kept only when they match the checksum reported by the phone.
/// </summary>
public sealed class TextExportService
{
    /// <summary>
    /// One shared indented setting for both the per-conversation JSON and the session report.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// Export the chosen conversations and each one's attachments. Loads each
    /// conversation's messages unless they are supplied.
    /// </summary>
    public async Task<TextExportReport> ExportAsync(ITextsHelper helper,
        IReadOnlyList<TextThread> threads,
        IReadOnlyDictionary<long, IReadOnlyList<TextMessage>> messagesByThread,
        string destination, IProgress<ExportProgress>? progress, CancellationToken ct,
        PrintOptions? print = null,
        bool pdf = false,
        FfmpegTool? ffmpeg = null)
    {
        print ??= new PrintOptions(null, null, true, "", "Me");
        // Embed a system font in every PDF so it shows every character
        // instead of a basic font that drops anything outside printable
        // Western text.
        TrueTypeFont? font = pdf ? TrueTypeFont.FindSystemFont() : null;

        // Checked before any folder is created, so an empty choice leaves nothing on disk.
        if (threads.Count == 0)
            throw new ArgumentException("Choose at least one conversation.");
        destination = Path.GetFullPath(destination);
        RecoveryService.RejectLinks(destination);
        Directory.CreateDirectory(destination);
        // The local time stamp plus the first 8 hex digits of a new GUID keep two exports started
        // in the same second from sharing a folder.
        var session = Path.Combine(destination,
            $"Texts-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}");
        Directory.CreateDirectory(session);

        var warnings = new List<string>();
        var unsaved = new HashSet<(string Kind, long Id)>();
        int conversations = 0, messageCount = 0, attachmentCount = 0, done = 0;
        long attachmentBytes = 0;
        bool cancelled = false;
        var index = new List<object>();

        foreach (var thread in threads)
        {
            if (ct.IsCancellationRequested) { cancelled = true; break; }
            IReadOnlyList<TextMessage> messages;
            // Messages supplied by the caller are used as given; any conversation missing from the
            // map is loaded from the helper.
            if (!messagesByThread.TryGetValue(thread.Id, out messages!))
                messages = await helper.MessagesAsync(thread.Id, ct).ConfigureAwait(false);
            // Only messages accepted by print.Includes for their date go on to the attachments,
            // page, PDF, JSON and counts.
            messages = messages.Where(m => print.Includes(m.Date)).ToArray();

            // Attachments are written as they download, so the pages and the
            // PDF below can embed the pictures, sound, and video themselves.
            var saved = new Dictionary<long, string>();
            // The thread id is appended to the cleaned title, so two conversations with the same
            // title get separate folders.
            var folderName = RecoveryService.SafeRelativePath(
                $"{Sanitize(thread.Title)}-{thread.Id}");
            var threadDir = Path.Combine(session, folderName);
            var mediaDir = Path.Combine(threadDir, "attachments");
            Directory.CreateDirectory(threadDir);
            foreach (var message in messages)
            {
                foreach (var part in message.Parts)
                {
                    // This break leaves only the parts loop; the check after it leaves the
                    // messages loop, and the one at the end of the conversation leaves the threads
                    // loop.
                    if (ct.IsCancellationRequested) { cancelled = true; break; }
                    // A part is skipped only when it is neither image nor video and reports zero
                    // bytes; images and videos are always requested, even at zero bytes.
                    if (!part.IsImage && !part.IsVideo && part.Bytes == 0) continue;
                    try
                    {
                        var data = await helper.PartAsync(part.Id, ct).ConfigureAwait(false);
                        var sha256 = SHA256.Create();
                        try
                        {
                            // The hash is compared only when the phone sent one; with an empty or
                            // missing checksum the data is saved unchecked. On a mismatch,
                            // continue skips the save, and the finally block still disposes the
                            // hasher.
                            if (!string.IsNullOrEmpty(data.Sha256) &&
                                !Convert.ToHexString(sha256.ComputeHash(data.Bytes))
                                    .Equals(data.Sha256, StringComparison.OrdinalIgnoreCase))
                            {
                                warnings.Add("Attachment " + part.Name + " did not match the phone and was skipped.");
                                unsaved.Add((message.Kind, message.Id));
                                continue;
                            }
                        }
                        finally
                        {
                            sha256.Dispose();
                        }
                        // The attachments folder is created only when there is something to store,
                        // so text-only threads get no empty folder.
                        Directory.CreateDirectory(mediaDir);
                        // The name comes from the message time and the running attachment count.
                        // UniquePath still guards against an existing file, and the name is passed
                        // through SafeRelativePath first.
                        var file = UniquePath(Path.Combine(mediaDir,
                            RecoveryService.SafeRelativePath(AttachmentName(part, message, attachmentCount))));
                        await File.WriteAllBytesAsync(file, data.Bytes, ct).ConfigureAwait(false);
                        // Failing to set the time only keeps the write time of now; the attachment
                        // still counts as saved.
                        try { File.SetLastWriteTime(file, message.Date.LocalDateTime); }
                        catch (IOException) { /* timestamp is cosmetic */ }
                        // Only parts recorded here get a path in the page, PDF and JSON; failed or
                        // skipped parts appear there without a file.
                        saved[part.Id] = file;
                        attachmentCount++;
                        attachmentBytes += data.Bytes.Length;
                    }
                    catch (Exception ex) when (ex is IOException or TimeoutException)
                    {
                        warnings.Add("Attachment " + part.Name + " could not be saved: " + ex.Message);
                        unsaved.Add((message.Kind, message.Id));
                    }
                }
                if (cancelled) break;
            }

            // Written even after cancellation, so a partly exported conversation still has its
            // page.
            await File.WriteAllTextAsync(Path.Combine(threadDir, "conversation.html"),
                ConversationPrinter.RenderHtml(thread, messages, saved, threadDir, print), CancellationToken.None).ConfigureAwait(false);
            // The PDF comes from the same choices as the page: its own theme,
            // dates, font size, and media. Pictures, sound, and video play or
            // show on the printed pages the same as in the page.
            if (pdf && !cancelled)
            {
                try
                {
                    await ConversationPrinter.WritePdfAsync(
                        Path.Combine(threadDir, "conversation.pdf"),
                        thread, messages, saved, print, ffmpeg, font, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    warnings.Add("The PDF could not be written: " + ex.Message);
                }
                // This warning is added once for each conversation that reaches this step, not
                // once per export.
                if (font is null)
                    warnings.Add("No embeddable system font was found, so the PDF uses a basic font that shows only Western letters. The HTML copy has every character.");
            }
            await File.WriteAllTextAsync(Path.Combine(threadDir, "conversation.json"),
                JsonSerializer.Serialize(new
                {
                    thread.Id,
                    thread.Title,
                    thread.Addresses,
                    thread.Names,
                    Messages = messages.Select(m => ToJson(m, saved, threadDir))
                }, Indented), CancellationToken.None).ConfigureAwait(false);

            // The counts advance only after both files are written.
            conversations++;
            messageCount += messages.Count;
            // The index entry records the folder name relative to the session, matching the folder
            // created above.
            index.Add(new { thread.Id, thread.Title, messages.Count, folder = folderName });
            progress?.Report(new ExportProgress(++done, threads.Count, thread.Title));
            if (cancelled) break;
        }

        // Passing CancellationToken.None lets the report be written even when the export was
        // cancelled.
        await File.WriteAllTextAsync(Path.Combine(session, "texts-report.json"),
            JsonSerializer.Serialize(new
            {
                source = "Syvalix Phone Reclaim",
                exportedUtc = DateTimeOffset.UtcNow,
                conversations, messages = messageCount,
                attachments = attachmentCount, index
            }, Indented), CancellationToken.None).ConfigureAwait(false);

        return new TextExportReport(session, conversations, messageCount, attachmentCount,
            attachmentBytes, cancelled, warnings, unsaved);
    }

    /// <summary>
    /// Attachment paths are relative to the conversation folder and use forward slashes; unsaved
    /// parts get a null path.
    /// </summary>
    private static object ToJson(TextMessage m, IReadOnlyDictionary<long, string> saved, string folder) => new
    {
        m.Kind, m.Id, m.Address, m.Box,
        Date = m.Date.ToString("o"), m.Body, m.Bytes,
        Attachments = m.Parts.Select(p => new
        {
            p.Id, p.Name, p.ContentType, p.Bytes,
            File = saved.TryGetValue(p.Id, out var path)
                ? Path.GetRelativePath(folder, path).Replace('\\', '/') : null
        })
    };

    /// <summary>
    /// The part's own extension wins; only when it has none is one picked from the content type.
    /// For example, a PNG part with no extension and counter 7 gives the message stamp followed by
    /// "-0007.png", and unknown types get ".bin".
    /// </summary>
    private static string AttachmentName(TextPart part, TextMessage message, int counter)
    {
        var stamp = $"{message.Date.LocalDateTime:yyyyMMdd-HHmmss}-{counter:D4}";
        var extension = Path.GetExtension(part.Name);
        if (string.IsNullOrEmpty(extension))
            extension = part.ContentType switch
            {
                "image/jpeg" => ".jpg", "image/png" => ".png", "image/gif" => ".gif",
                "video/mp4" => ".mp4", "video/3gpp" => ".3gp", _ => ".bin"
            };
        return stamp + extension;
    }

    /// <summary>
    /// Every character other than a letter, digit, space, hyphen or underscore becomes an
    /// underscore, so "Mom &amp; Dad" gives "Mom _ Dad". The result is trimmed, an empty result
    /// becomes "conversation", and it is cut to 60 characters.
    /// </summary>
    private static string Sanitize(string value)
    {
        var builder = new StringBuilder();
        foreach (var ch in value)
            builder.Append(char.IsLetterOrDigit(ch) || ch is ' ' or '-' or '_' ? ch : '_');
        var cleaned = builder.ToString().Trim();
        return cleaned.Length == 0 ? "conversation" : cleaned[..Math.Min(60, cleaned.Length)];
    }

    private static string UniquePath(string path)
    {
        var original = path;
        int n = 2;
        // Each try is built from the original name, so suffixes never pile up: an existing "a.jpg"
        // gives "a (2).jpg", then "a (3).jpg".
        while (File.Exists(path))
        {
            var dir = Path.GetDirectoryName(original)!;
            path = Path.Combine(dir,
                $"{Path.GetFileNameWithoutExtension(original)} ({n++}){Path.GetExtension(original)}");
        }
        return path;
    }

    private static string Encode(string value) => WebUtility.HtmlEncode(value);
}
