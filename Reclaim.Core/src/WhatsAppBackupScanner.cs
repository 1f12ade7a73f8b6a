/*
 * Inspects a local WhatsApp msgstore backup without decrypting it. The filename must first parse
 * as a known backup. The whole file is then hashed with SHA-256, and up to its first 64 KiB are
 * parsed as a length-prefixed protobuf header to tell crypt14 from crypt15. For a recognized
 * header, the last 16 bytes are compared with an MD5 of everything before them. ReadFields and
 * Varint form a small protobuf wire reader that throws InvalidDataException on malformed input,
 * which InspectHeader turns into a status string.
 */
using System.Security.Cryptography;

namespace Reclaim.Core;

public sealed record WhatsAppBackupScan(
    string Serial, IReadOnlyList<WhatsAppBackup> Backups, IReadOnlyList<string> Warnings,
    string KeyAccess, DateTimeOffset CheckedUtc)
{
    /// <summary>
    /// These two counts split Backups by the incremental flag, so together they always equal
    /// Backups.Count.
    /// </summary>
    public int FullCandidates => Backups.Count(b => !b.IsIncremental);
    public int IncrementalComponents => Backups.Count(b => b.IsIncremental);
    public bool MessagesDecrypted => false;
    public int DeletedMessagesRecovered => 0;
    public string RunAsAccess { get; init; } = "Run-as access not checked.";
}

public sealed record WhatsAppBackupInspection(
    string FileName, long Bytes, string Sha256, string Format, bool IsIncremental,
    string HeaderStatus, string ChecksumStatus)
{
    public bool MessagesDecrypted => false;
    public int DeletedMessagesRecovered => 0;
    public string NextStep => "A matching backup key and a supported decryption workflow are required before messages can be analyzed. " +
        "Phone Reclaim does not decrypt these formats in this release.";
}

public static class WhatsAppBackupInspector
{
    public static async Task<WhatsAppBackupInspection> InspectAsync(string path, CancellationToken ct)
    {
        RecoveryService.RejectLinks(path);
        // FromName returning null becomes an IOException before the file is ever opened.
        var named = WhatsAppBackup.FromName(Path.GetFileName(path), "", "Local")
            ?? throw new IOException("This is not a recognized WhatsApp msgstore backup filename.");
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        long size = input.Length;
        string sha = Convert.ToHexString(await SHA256.HashDataAsync(input, ct).ConfigureAwait(false));
        // Hashing read the stream to its end, so it is rewound before the prefix is read.
        input.Position = 0;
        // Files shorter than 64 KiB are read whole; an empty file gives an empty prefix, which
        // makes Varint throw and is reported as malformed.
        byte[] prefix = new byte[(int)Math.Min(size, 65536)];
        await input.ReadExactlyAsync(prefix, ct).ConfigureAwait(false);
        string headerStatus = InspectHeader(prefix, size, named.Format);
        string checksumStatus = "Not assessed for this format";
        // Requiring size > 32 guarantees at least 17 bytes, so there is data before the 16-byte
        // trailer.
        if ((named.Format == "crypt14" || named.Format == "crypt15") && headerStatus.StartsWith("Recognized", StringComparison.Ordinal) && size > 32)
        {
            input.Position = 0;
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
            byte[] b = new byte[81920];
            // For a 1,000-byte file, bytes 0–983 are hashed and bytes 984–999 are read as the
            // trailer.
            long remaining = size - 16;
            while (remaining > 0)
            {
                int r = await input.ReadAsync(b.AsMemory(0, (int)Math.Min(b.Length, remaining)), ct).ConfigureAwait(false);
                if (r == 0) throw new IOException("The backup ended during inspection.");
                digest.AppendData(b, 0, r); remaining -= r;
            }
            byte[] trailer = new byte[16]; await input.ReadExactlyAsync(trailer, ct).ConfigureAwait(false);
            checksumStatus = CryptographicOperations.FixedTimeEquals(digest.GetHashAndReset(), trailer)
                ? "MD5 trailer matches — not encryption authentication" : "MD5 trailer not confirmed — may be multipart or damaged";
        }
        return new WhatsAppBackupInspection(named.Name, size, sha, named.Format, named.IsIncremental, headerStatus, checksumStatus);
    }

    private static string InspectHeader(byte[] bytes, long size, string expected)
    {
        // crypt12 returns at once, with no parsing.
        if (expected == "crypt12") return "crypt12 filename; structural inspection not implemented";
        try
        {
            // The header is a varint length followed by that many protobuf bytes.
            int c = 0; ulong headerLength = Varint(bytes, ref c);
            // With c = 2 and a length of 100, size must exceed 118, leaving at least one payload
            // byte beyond the 16-byte trailer.
            if (headerLength is 0 or > 32768 || headerLength > (ulong)(bytes.Length - c) || (long)headerLength + c + 16 >= size)
                return "Unrecognized or truncated encrypted header";
            var header = ReadFields(bytes[c..(c + (int)headerLength)]);
            int fourteen = header.Count(f => f.Number == 2 && f.Data is not null);
            int fifteen = header.Count(f => f.Number == 3 && f.Data is not null);
            // Exactly one length-delimited field 2 (crypt14) or field 3 (crypt15) is allowed;
            // having both or neither is ambiguous.
            if (fourteen + fifteen != 1) return "Unrecognized or ambiguous encrypted header";
            var crypt = ReadFields(header.Single(f => f.Number == (fourteen == 1 ? 2 : 3) && f.Data is not null).Data!);
            // The 16-byte nonce is field 5 of the crypt14 submessage and field 1 of the crypt15
            // one.
            int nonceField = fourteen == 1 ? 5 : 1;
            var nonce = crypt.Where(f => f.Number == nonceField && f.Data is not null).ToArray();
            if (nonce.Length != 1 || nonce[0].Data!.Length != 16) return "Unrecognized encrypted header: expected nonce not found";
            string actual = fourteen == 1 ? "crypt14" : "crypt15";
            return expected != actual ? "Filename and encrypted header disagree" : "Recognized " + actual + " header — authentication and decryption not performed";
        }
        catch (InvalidDataException) { return "Unrecognized or malformed encrypted header"; }
    }

    private sealed record Field(int Number, byte[]? Data);
    private static List<Field> ReadFields(byte[] bytes)
    {
        var result = new List<Field>();
        int c = 0;
        while (c < bytes.Length)
        {
            ulong key = Varint(bytes, ref c);
            // key >> 3 is the field number; 0 and values above 2^29−1 are rejected.
            if (key >> 3 > 0x1fffffff || key >> 3 == 0) throw new InvalidDataException();
            int n = (int)(key >> 3); byte[]? data = null;
            // Wire types are 0 varint, 1 fixed64, 2 length-delimited and 5 fixed32, and all others
            // throw. Only type 2 keeps its bytes; the rest get null Data, which the header checks
            // filter out.
            switch (key & 7)
            {
                case 0: Varint(bytes, ref c); break;
                case 1: Skip(bytes, ref c, 8); break;
                case 2:
                    // The length is checked against the remaining bytes before slicing, so a bad
                    // length throws InvalidDataException rather than a range exception.
                    ulong l = Varint(bytes, ref c); if (l > (ulong)(bytes.Length - c)) throw new InvalidDataException();
                    data = bytes[c..(c + (int)l)]; c += (int)l; break;
                case 5: Skip(bytes, ref c, 4); break;
                default: throw new InvalidDataException();
            }
            result.Add(new Field(n, data));
        }
        return result;
    }

    private static void Skip(byte[] bytes, ref int cursor, int count)
    {
        if (bytes.Length - cursor < count) throw new InvalidDataException();
        cursor += count;
    }

    private static ulong Varint(byte[] bytes, ref int cursor)
    {
        ulong result = 0;
        // Reads 7-bit groups, low group first, for at most ten bytes. For example, 0xAC 0x02 gives
        // 0x2C + (2 << 7) = 300.
        for (int shift = 0; shift < 64; shift += 7)
        {
            if (cursor >= bytes.Length) throw new InvalidDataException();
            byte b = bytes[cursor++];
            // At shift 63 only one bit fits, so a larger tenth byte would overflow.
            if (shift == 63 && b > 1) throw new InvalidDataException();
            result |= (ulong)(b & 0x7f) << shift;
            if ((b & 0x80) == 0) return result;
        }
        // Reached when ten bytes all carry the continuation bit.
        throw new InvalidDataException();
    }
}
