using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Reclaim.Core;
using Xunit;

namespace Reclaim.Tests;

// The iPhone backup export, on a backup the test makes
public sealed partial class IPhoneTests
{
    /// <summary>A database made from a schema and rows, each row inserted with parameters.</summary>
    static byte[] Db(string schema, params (string Table, object?[] Row)[] rows)
    {
        string path = Path.GetTempFileName();
        using (var db = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            db.Open();
            using (var create = db.CreateCommand()) { create.CommandText = schema; create.ExecuteNonQuery(); }
            foreach (var (table, row) in rows)
            {
                using var insert = db.CreateCommand();
                insert.CommandText = $"INSERT INTO {table} VALUES ({string.Join(", ", row.Select((_, i) => "$" + i))})";
                for (int i = 0; i < row.Length; i++) insert.Parameters.AddWithValue("$" + i, row[i] ?? DBNull.Value);
                insert.ExecuteNonQuery();
            }
        }
        var bytes = File.ReadAllBytes(path);
        File.Delete(path);
        return bytes;
    }

    static readonly byte[] Photo = [0xFF, 0xD8, 1, 2, 3], Attachment = [0xFF, 0xD8, 9, 9];

    /// <summary>
    /// An iTunes backup: Info.plist, Manifest.plist, Manifest.db and the stored files: texts with a group chat and a
    /// one-to-one chat whose picture is an attachment, one contact, two calls and a camera roll.
    /// </summary>
    string Backup(bool encrypted)
    {
        string folder = Directory.CreateDirectory(Path.Combine(dir, "Backup", encrypted ? "locked" : Udid)).FullName;
        File.WriteAllText(Path.Combine(folder, "Info.plist"), """
            <?xml version="1.0" encoding="UTF-8"?>
            <plist version="1.0"><dict><key>Device Name</key><string>Ann's iPhone</string><key>Product Type</key><string>iPhone15,2</string>
            <key>Product Version</key><string>17.4</string><key>Last Backup Date</key><date>2024-03-05T10:20:30Z</date></dict></plist>
            """);
        File.WriteAllBytes(Path.Combine(folder, "Manifest.plist"), BinaryPlist([0xD1, 1, 2], [0x5B, .. "IsEncrypted"u8], [(byte)(encrypted ? 0x09 : 0x08)]));
        var files = new List<(string, object?[])>();
        void Store(string domain, string path, byte[] data)
        {
            string id = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(domain + "-" + path)));
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, id[..2])).FullName, id), data);
            files.Add(("Files", [id, domain, path, 1, null]));
        }
        const long Ns = 1_000_000_000;
        byte[] typedStream = [.. "streamtyped"u8, 0x81, .. "NSString"u8, 1, 0x94, 0x84, 1, 0x2B, 9, .. "See photo"u8, 0x86];
        Store("HomeDomain", "Library/SMS/sms.db", Db("""
            CREATE TABLE handle(ROWID INTEGER PRIMARY KEY, id TEXT);
            CREATE TABLE chat(ROWID INTEGER PRIMARY KEY, chat_identifier TEXT, display_name TEXT);
            CREATE TABLE chat_handle_join(chat_id INTEGER, handle_id INTEGER);
            CREATE TABLE chat_message_join(chat_id INTEGER, message_id INTEGER);
            CREATE TABLE message(ROWID INTEGER PRIMARY KEY, text TEXT, attributedBody BLOB, date INTEGER, is_from_me INTEGER NOT NULL, handle_id INTEGER, service TEXT, cache_has_attachments INTEGER);
            CREATE TABLE attachment(ROWID INTEGER PRIMARY KEY, filename TEXT, mime_type TEXT, transfer_name TEXT, total_bytes INTEGER);
            CREATE TABLE message_attachment_join(message_id INTEGER, attachment_id INTEGER);
            """,
            ("handle", [1, "+15550001"]), ("handle", [2, "+15550002"]),
            ("chat", [1, "chat123", ""]), ("chat", [2, "+15550001", ""]),
            ("chat_handle_join", [1, 1]), ("chat_handle_join", [1, 2]), ("chat_handle_join", [2, 1]),
            ("message", [1, "Dinner at 7?", null, 700_000_000 * Ns, 0, 2, "iMessage", 0]),
            ("message", [2, "Yes", null, 700_000_100 * Ns, 1, 0, "iMessage", 0]),
            ("message", [3, null, typedStream, 700_000_200 * Ns, 0, 1, "iMessage", 1]),
            ("message", [4, "Nice", null, 700_000_300 * Ns, 1, 0, "SMS", 0]),
            ("chat_message_join", [1, 1]), ("chat_message_join", [1, 2]), ("chat_message_join", [2, 3]), ("chat_message_join", [2, 4]),
            ("attachment", [1, "~/Library/SMS/Attachments/ab/01/G1/IMG_9.jpg", "image/jpeg", "IMG_9.jpg", Attachment.Length]),
            ("message_attachment_join", [3, 1])));
        Store("MediaDomain", "Library/SMS/Attachments/ab/01/G1/IMG_9.jpg", Attachment);
        Store("HomeDomain", "Library/AddressBook/AddressBook.sqlitedb", Db("""
            CREATE TABLE ABPerson(ROWID INTEGER PRIMARY KEY, First TEXT, Last TEXT, Middle TEXT, Organization TEXT, Note TEXT, JobTitle TEXT);
            CREATE TABLE ABMultiValueLabel(ROWID INTEGER PRIMARY KEY, value TEXT);
            CREATE TABLE ABMultiValue(record_id INTEGER, property INTEGER, label INTEGER, value TEXT);
            """,
            ("ABPerson", [1, "Bea", "Lee", null, null, null, null]), ("ABMultiValueLabel", [1, "_$!<Mobile>!$_"]),
            ("ABMultiValue", [1, 3, 1, "+15550001"]), ("ABMultiValue", [1, 4, null, "bea@example.com"])));
        Store("HomeDomain", "Library/CallHistoryDB/CallHistory.storedata", Db(
            "CREATE TABLE ZCALLRECORD(Z_PK INTEGER PRIMARY KEY, ZADDRESS, ZNAME TEXT, ZDATE REAL, ZDURATION REAL, ZORIGINATED INTEGER, ZANSWERED INTEGER)",
            ("ZCALLRECORD", [1, "+15550001", "Bea Lee", 700_000_000.0, 65.0, 1, 0]),
            ("ZCALLRECORD", [2, Encoding.UTF8.GetBytes("+15550002"), null, 700_000_500.0, 0.0, 0, 0])));
        Store("CameraRollDomain", "Media/DCIM/100APPLE/IMG_0001.JPG", Photo);
        Store("CameraRollDomain", "Media/DCIM/100APPLE/IMG_0002.MOV", [0, 0, 0, 8]);
        Store("CameraRollDomain", "Media/DCIM/100APPLE/IMG_0001.AAE", [1]);
        File.WriteAllBytes(Path.Combine(folder, "Manifest.db"),
            Db("CREATE TABLE Files(fileID TEXT PRIMARY KEY, domain TEXT, relativePath TEXT, flags INTEGER, file BLOB)", [.. files]));
        return folder;
    }

    [Fact]
    public async Task IPhoneBackup_ExportsPhotosTextsContactsAndCalls()
    {
        var info = Assert.Single(IPhoneBackupReader.FindBackups([Path.GetDirectoryName(Backup(false))!]));
        Assert.Equal(("Ann's iPhone", "iPhone15,2", "17.4", false), (info.DeviceName, info.ProductType, info.IosVersion, info.Encrypted));
        Assert.Equal(new DateTimeOffset(2024, 3, 5, 10, 20, 30, TimeSpan.Zero), info.LastBackup);

        using var reader = IPhoneBackupReader.Open(info.Folder);
        var r = await reader.ExportAsync(Path.Combine(dir, "out"), true, true, true, true, pdf: true, ffmpeg: null, progress: null, default);
        Assert.Equal((2, 2, 4, 1, 2), (r.Photos, r.Conversations, r.Messages, r.Contacts, r.Calls));
        Assert.Empty(r.Warnings);

        var saved = Directory.GetFiles(r.Folder, "*", SearchOption.AllDirectories).ToLookup(Path.GetFileName);
        Assert.Equal(Photo, File.ReadAllBytes(Path.Combine(r.Folder, "Photos", "100APPLE", "IMG_0001.JPG")));
        Assert.True(saved.Contains("IMG_0002.MOV") && !saved.Contains("IMG_0001.AAE"));
        Assert.Equal(Attachment, File.ReadAllBytes(Assert.Single(saved.SelectMany(f => f), f => f.Contains("attachments"))));
        Assert.Equal(2, saved["conversation.html"].Count());
        Assert.Equal(2, saved["conversation.pdf"].Count());
        var texts = string.Concat(saved["conversation.json"].Select(File.ReadAllText));
        Assert.Contains("Dinner at 7?", texts);
        Assert.Contains("See photo", texts);
        var vcf = File.ReadAllText(Path.Combine(r.Folder, "Contacts", "contacts.vcf"));
        Assert.Contains("Bea", vcf);
        Assert.Contains("+15550001", vcf);
        var calls = File.ReadAllText(Path.Combine(r.Folder, "Calls", "call-history.csv"));
        Assert.Contains("+15550002", calls);
        Assert.True(saved.Contains("call-history.pdf") && saved.Contains("iphone-backup-export.json"));
    }

    [Fact]
    public void IPhoneBackup_EncryptedOrNotABackup_IsRefused()
    {
        string folder = Backup(encrypted: true);
        Assert.True(IPhoneBackupReader.Describe(folder)!.Encrypted);
        Assert.Contains("encrypted", Assert.Throws<IOException>(() => IPhoneBackupReader.Open(folder)).Message);
        Assert.Null(IPhoneBackupReader.Describe(dir));
        Assert.Throws<IOException>(() => IPhoneBackupReader.Open(dir));
    }
}
