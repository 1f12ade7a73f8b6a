/*
 * Reads a backup's message database without ever writing to it, through a connection that this
 * class disposes. ThreadsAsync first gathers the participants of each chat, then adds per-chat
 * message counts, text length and newest date. MessagesAsync loads one chat's attachments, then
 * its messages in date order, and records each attachment's stored path in a shared map. PartAsync
 * reads only from that map, so it finds an attachment only after MessagesAsync has loaded that
 * attachment's chat.
 */
using System.Text;
using Microsoft.Data.Sqlite;

namespace Reclaim.Core;

// Read-only texts out of the sms.db in a backup
public sealed class IPhoneMessages : ITextsHelper, IAsyncDisposable, IDisposable
{
    private readonly IPhoneBackupReader backup;
    private readonly SqliteConnection db;
    /// <summary>
    /// Maps each attachment row id to its stored filename. MessagesAsync fills it and PartAsync
    /// reads it; a later load overwrites an existing id.
    /// </summary>
    private readonly Dictionary<long, string> attachmentPaths;

    public IPhoneMessages(IPhoneBackupReader backup, SqliteConnection db)
    {
        this.backup = backup;
        this.db = db;
        attachmentPaths = [];
    }

    public Task<HelperStatus> HelloAsync(CancellationToken ct) =>
        Task.FromResult(new HelperStatus(0, false, true, true, 0, 0));

    public Task<IReadOnlyList<TextThread>> ThreadsAsync(CancellationToken ct)
    {
        // Participant handles for each chat id, gathered first so the summary query below can use
        // them. A null handle becomes an empty string.
        var byThread = new Dictionary<long, List<string>>();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "SELECT chj.chat_id, h.id FROM chat_handle_join chj JOIN handle h ON h.ROWID = chj.handle_id";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var thread = reader.GetInt64(0);
                if (!byThread.TryGetValue(thread, out var who)) who = byThread[thread] = [];
                who.Add(reader.IsDBNull(1) ? "" : reader.GetString(1));
            }
        }
        var result = new List<TextThread>();
        using (var cmd = db.CreateCommand())
        {
            // The inner joins drop chats that have no messages. The last column sums the character
            // length of each message's text, counting missing text as zero.
            cmd.CommandText = """
                SELECT c.ROWID, c.chat_identifier, c.display_name, COUNT(m.ROWID), SUM(CASE WHEN m.cache_has_attachments = 1 THEN 1 ELSE 0 END), MAX(m.date),
                SUM(LENGTH(COALESCE(m.text, ''))) FROM chat c JOIN chat_message_join cmj ON cmj.chat_id = c.ROWID JOIN message m ON m.ROWID = cmj.message_id GROUP BY c.ROWID
                """;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetInt64(0);
                // A chat with no joined handles falls back to its own identifier as its only
                // participant.
                var who = byThread.GetValueOrDefault(id) ?? [reader.IsDBNull(1) ? "" : reader.GetString(1)];
                var title = reader.IsDBNull(2) ? "" : reader.GetString(2);
                var total = reader.GetInt32(3);
                var media = reader.IsDBNull(4) ? 0 : reader.GetInt32(4);
                // The text count is all messages minus those flagged with attachments, so 10
                // messages with 3 flagged give 7 text and 3 media. An empty display name gives no
                // title.
                result.Add(new(id, who, title.Length > 0 ? [title] : [], total - media, media, reader.IsDBNull(6) ? 0L : reader.GetInt64(6),
                    AppleDate(reader.IsDBNull(5) ? 0L : reader.GetInt64(5)), ""));
            }
        }
        return Task.FromResult<IReadOnlyList<TextThread>>([.. result.OrderByDescending(t => t.LastDate)]);
    }

    public Task<IReadOnlyList<TextMessage>> MessagesAsync(long threadId, CancellationToken ct)
    {
        var partsFor = new Dictionary<long, List<TextPart>>();
        using (var cmd = db.CreateCommand())
        {
            // Collects attachments for each message in this chat only. The name falls back to the
            // file name of the stored path, and the MIME type falls back to a guess from the
            // name's extension.
            cmd.CommandText = """
                SELECT maj.message_id, a.ROWID, a.filename, a.mime_type, a.transfer_name, a.total_bytes FROM message_attachment_join maj
                JOIN attachment a ON a.ROWID = maj.attachment_id JOIN chat_message_join cmj ON cmj.message_id = maj.message_id WHERE cmj.chat_id = $c
                """;
            cmd.Parameters.AddWithValue("$c", threadId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var filename = reader.IsDBNull(2) ? "" : reader.GetString(2);
                var name = reader.IsDBNull(4) ? Path.GetFileName(filename) : reader.GetString(4);
                var mime = reader.IsDBNull(3) ? MimeFromName(name) : reader.GetString(3);
                var partId = reader.GetInt64(1);
                attachmentPaths[partId] = filename;
                var message = reader.GetInt64(0);
                if (!partsFor.TryGetValue(message, out var list)) list = partsFor[message] = [];
                list.Add(new TextPart(partId, mime, name, reader.IsDBNull(5) ? 0L : reader.GetInt64(5)));
            }
        }
        var messages = new List<TextMessage>();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = """
                SELECT m.ROWID, m.text, m.attributedBody, m.date, m.is_from_me, h.id, m.service FROM message m JOIN chat_message_join cmj ON cmj.message_id = m.ROWID
                LEFT JOIN handle h ON h.ROWID = m.handle_id WHERE cmj.chat_id = $c ORDER BY m.date
                """;
            cmd.Parameters.AddWithValue("$c", threadId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetInt64(0);
                var body = reader.IsDBNull(1) ? "" : reader.GetString(1);
                // When the text column is empty, the body is recovered from the encoded blob
                // instead.
                if (body.Length == 0 && !reader.IsDBNull(2)) body = TypedStreamText((byte[])reader.GetValue(2));
                // Removes every object replacement character and then trims, so a message holding
                // only that character ends with an empty body.
                body = body.Replace("￼", "").Trim();
                var parts = partsFor.GetValueOrDefault(id) ?? [];
                // Any attachment makes the message mms, and is_from_me of 1 means sent. Bytes adds
                // the body's UTF-8 byte count to the attachment sizes, so "hi" with a 1000-byte
                // part gives 1002.
                messages.Add(new TextMessage
                {
                    Kind = parts.Count > 0 ? "mms" : "sms",
                    Id = id,
                    ThreadId = threadId,
                    Address = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    Box = reader.GetInt64(4) == 1 ? "sent" : "received",
                    Date = AppleDate(reader.IsDBNull(3) ? 0L : reader.GetInt64(3)),
                    Body = body,
                    Bytes = Encoding.UTF8.GetByteCount(body) + parts.Sum(x => x.Bytes),
                    Parts = parts,
                });
            }
        }
        return Task.FromResult<IReadOnlyList<TextMessage>>(messages);
    }

    public async Task<TextPartData> PartAsync(long partId, CancellationToken ct)
    {
        // Throws when MessagesAsync never loaded this id or when its stored path is empty.
        if (!attachmentPaths.TryGetValue(partId, out var filename) || filename.Length == 0) throw new IOException("Attachment not found in the backup.");
        // Strips a leading "~/" or "/var/mobile/" so the path is relative to the media domain.
        // Both "~/Library/a.jpg" and "/var/mobile/Library/a.jpg" become "Library/a.jpg".
        var relativePath = filename.StartsWith("~/", StringComparison.Ordinal) ? filename[2..] : filename.StartsWith("/var/mobile/", StringComparison.Ordinal) ? filename["/var/mobile/".Length..] : filename;
        var file = backup.Locate("MediaDomain", relativePath) ?? throw new IOException("This attachment wasn't included in the backup.");
        var data = await File.ReadAllBytesAsync(file, ct).ConfigureAwait(false);
        // Returns the file's bytes together with an uppercase hex SHA-256 of them.
        return new TextPartData(data, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)));
    }

    /// <summary>
    /// Always throws, so nothing in the backup is ever deleted.
    /// </summary>
    public Task<DeleteOutcome> DeleteAsync(IReadOnlyList<TextMessage> messages, CancellationToken ct) => throw new IOException("Texts in an iPhone backup are read-only.");

    private static readonly DateTimeOffset Epoch2001 = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Values above 100000000000 are read as nanoseconds since 2001 and divided by 100 into ticks;
    /// smaller values are read as seconds. For example, 700000000 and 700000000000000000 give the
    /// same instant.
    /// </summary>
    public static DateTimeOffset AppleDate(long value) => value > 100000000000 ? Epoch2001.AddTicks(value / 100) : Epoch2001.AddSeconds(value);

    // When the text itself isn't stored the message lives in a small blob called typedstream.
    // Its one job here is to carry the text out
    public static string TypedStreamText(byte[] blob)
    {
        // Looks for the first NSString marker and returns empty when the blob has none.
        var idx = blob.AsSpan().IndexOf("NSString"u8);
        if (idx < 0) return "";
        // Skips the eight marker bytes, then scans at most eight more for one set byte value. It
        // returns empty if the scan reaches the blob's last byte.
        var at = idx + 8;
        while (at < blob.Length && at < idx + 16 && blob[at] != 0x2B) at++;
        if (at >= blob.Length - 1) return "";
        at++;
        // The next byte is a length. 0x81 means a two-byte little-endian length follows, 0x82
        // means a four-byte one follows, and any other value is the length itself. For example, 81
        // 2C 01 gives 300 and moves three bytes on.
        int length = blob[at];
        if (length == 0x81 && at + 2 < blob.Length) { length = blob[at + 1] | (blob[at + 2] << 8); at += 3; }
        else if (length == 0x82 && at + 4 < blob.Length) { length = blob[at + 1] | (blob[at + 2] << 8) | (blob[at + 3] << 16) | (blob[at + 4] << 24); at += 5; }
        else at++;
        // Returns empty for a length of zero or less, or for one that runs past the blob.
        // Otherwise it decodes that many bytes as UTF-8.
        return length <= 0 || at + length > blob.Length ? "" : Encoding.UTF8.GetString(blob, at, length);
    }

    /// <summary>
    /// The extension is matched without regard to case. An unknown or missing extension gives
    /// application/octet-stream.
    /// </summary>
    private static string MimeFromName(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".heic" => "image/heic",
        ".gif" => "image/gif",
        ".mov" => "video/quicktime",
        ".mp4" => "video/mp4",
        _ => "application/octet-stream",
    };

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Disposes only the connection; the backup reader is not disposed here.
    /// </summary>
    public void Dispose() => db.Dispose();
}
