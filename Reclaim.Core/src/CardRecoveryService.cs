/*
 * Scans a card or image for photos, videos and audio and copies each one found into a per-run
 * session folder. Recover reads the source in 4 MiB chunks and calls Detect at every 512-byte
 * boundary. Each hit goes to a per-format carver, which walks the file's structure through a
 * CardReader and returns a CarveResult (length, extension, kind, completeness) or null. Each
 * carved file is streamed into a pool folder and hashed with SHA-256 to drop duplicates. Scanning
 * then resumes at the first boundary past the file, and a non-dry run ends by writing a JSON
 * report. ListDrives, OpenDrive and OpenImage supply the ICardSource that RecoverAsync consumes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Reclaim.Core;

/// <summary>
/// Rescue for memory cards that show nothing usable on their own. The card is
/// opened read-only and photos and videos are carved straight off it by their
/// file signatures; nothing is ever written back to it. File names, folders and
/// dates are not recovered.
/// </summary>
public static partial class CardRecoveryService
{
    /// <summary>
    /// Serialized into the JSON report written at the end of a run that saves files.
    /// </summary>
    public const string Scope = "Signature carving of JPEG, PNG, GIF, WebP, HEIC/HEIF/AVIF, MP4/MOV/3GP and AVI files that start on a 512-byte boundary. Results include files still on the card as well as deleted ones. Files are assumed to be stored in one continuous piece; fragmented or partly overwritten files are saved as partial or skipped. The card is opened read-only and nothing is written to it. File names, folders and dates are not recovered.";

    /// <summary>
    /// Signatures are tested only at multiples of this, scanning resumes at the next multiple after
    /// a carved file, and a read shorter than this ends the scan.
    /// </summary>
    private const int Step = 512;
    /// <summary>
    /// Bytes read per outer-loop pass; the buffer is allocated once and reused.
    /// </summary>
    private const int ChunkSize = 4 * 1024 * 1024;
    /// <summary>
    /// Free space that must remain on the destination beyond each file. CarveRiff also uses it as
    /// the size cap for WebP.
    /// </summary>
    private const long ReserveBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Complete photos under 24,576 bytes go to the "Small images" pool instead of "Photos".
    /// </summary>
    private const long SmallImageBytes = 24 * 1024;

    /// <summary>
    /// Box names accepted after the leading ftyp in CarveIsoMedia; any other name ends the box
    /// chain and marks the file's end.
    /// </summary>
    static readonly HashSet<string> TopLevelBoxes = new()
    {
        "ftyp", "moov", "mdat", "free", "skip", "wide", "uuid", "meta",
        "moof", "mfra", "sidx", "styp", "pdin", "udta", "prft", "emsg", "ssix", "pnot", "junk",
    };

    /// <summary>Removable drives, plus fixed ones only when explicitly asked for.</summary>
    public static IReadOnlyList<CardDrive> ListDrives(bool includeFixed)
    {
        // macOS listing is delegated, and platforms other than macOS and Windows get an empty
        // list.
        if (OperatingSystem.IsMacOS())
            return MacDrives.List(includeFixed);
        if (!OperatingSystem.IsWindows())
            return Array.Empty<CardDrive>();

        // The system volume's root is compared with each drive root, so it is skipped even when
        // fixed drives are included; if no root is found, "" matches nothing.
        var systemDrive = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
        var list = new List<CardDrive>();
        foreach (var d in DriveInfo.GetDrives())
        {
            // Reading drive properties can throw for a drive that disappears or is locked; such a
            // drive is just left out of the list.
            try
            {
                if (!d.IsReady)
                    continue;
                bool removable = d.DriveType == DriveType.Removable;
                if (!removable && !(includeFixed && d.DriveType == DriveType.Fixed))
                    continue;
                if (d.RootDirectory.FullName.Equals(systemDrive, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Only names that start with a letter followed by a colon, such as "E:\", are
                // kept.
                if (d.Name.Length < 2 || !char.IsAsciiLetter(d.Name[0]) || d.Name[1] != ':')
                    continue;
                // The raw path is left empty because on Windows OpenDrive opens the volume by
                // letter and root.
                list.Add(new CardDrive(d.Name, d.VolumeLabel, d.DriveFormat, d.TotalSize,
                    d.AvailableFreeSpace, removable, ""));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return list;
    }

    public static ICardSource OpenImage(string path) => new ImageFileSource(path);

    public static ICardSource OpenDrive(CardDrive drive)
    {
        if (OperatingSystem.IsWindows())
            return WindowsVolumeSource.Open(drive.Letter, drive.Root);
        // Off Windows, a raw device path from the drive listing is required; without one the
        // platform is reported as unsupported.
        if (drive.RawPath.Length > 0)
            return new UnixRawDeviceSource(drive.RawPath, drive.Root, drive.Size);
        throw new PlatformNotSupportedException(
            "Reading a memory card directly is supported on Windows and macOS. " +
            "On other systems, scan a card image instead.");
    }

    /// <summary>
    /// Carves every photo and video the file signatures reveal, from the whole
    /// card or image, and saves them into timestamped pools under the chosen
    /// folder. <paramref name="destination"/> may be null for a dry run that
    /// only reports what was found. The source is never written to.
    /// </summary>
    public static Task<CardRecoveryReport> RecoverAsync(ICardSource source, string? destination,
        IProgress<CardProgress>? progress, CancellationToken ct)
    {
        // Background priority, so a long card scan doesn't slow the rest of the system.
        return Task.Factory.StartNew(() =>
        {
            // LongRunning gives the scan its own thread, so lowering its priority leaves
            // thread-pool threads untouched.
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            return Recover(source, destination, progress, ct);
        }, ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Runs the whole scan synchronously. A source shorter than one 512-byte step is rejected
    /// before anything is created on disk.
    /// </summary>
    static CardRecoveryReport Recover(ICardSource source, string? destination,
        IProgress<CardProgress>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        bool dryRun = destination is null;
        if (source.Length < Step)
            throw new IOException("The card or image is empty or could not be read.");

        // Stays empty on a dry run, and the report carries that empty session path.
        var session = "";
        if (!dryRun)
        {
            // A full path is needed so its root can be compared with the card's root even when a
            // relative folder was given.
            destination = Path.GetFullPath(destination!);
            // Case-insensitive root comparison, so "e:\" and "E:\" count as the same drive.
            if (source.DriveRoot is { } sourceRoot &&
                string.Equals(Path.GetPathRoot(destination), sourceRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(
                    "Choose a folder on this PC, not on the card. Saving to the card can overwrite the deleted files you are trying to recover.");
            }
            RecoveryService.RejectLinks(destination);
            Directory.CreateDirectory(destination);
            // The timestamp plus eight GUID hex characters keeps two scans started in the same
            // second from sharing a folder.
            session = Path.Combine(destination,
                $"PhoneReclaim-Card-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}");
            Directory.CreateDirectory(session);
        }

        var reader = new CardReader(source);
        var files = new List<CarvedFile>();
        var warnings = new List<string>();
        // SHA-256 hex strings of files already saved in this run; a file whose hash is already
        // here is deleted and counted as a duplicate.
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        int photos = 0, videos = 0, audio = 0, smallImages = 0, partial = 0, duplicates = 0;
        int readErrors = 0;
        bool stopped = false, spaceRanOut = false;

        long total = source.Length;
        long scanned = 0;
        // Reads start on a multiple of the source's sector size, at least 512. For example, with a
        // 4096-byte sector and bufStart 5120, chunkOff is 4096 and scanning begins 1024 bytes into
        // the buffer.
        int sector = Math.Max(Step, source.SectorSize);
        var buf = new byte[ChunkSize];

        for (long bufStart = 0; bufStart < total;)
        {
            if (ct.IsCancellationRequested)
            {
                stopped = true;
                break;
            }
            long chunkOff = bufStart / sector * sector;
            // Clipped so the last chunk never asks for bytes past the end of the source.
            int want = (int)Math.Min(ChunkSize, total - chunkOff);
            int got;
            try
            {
                got = source.ReadAligned(chunkOff, buf.AsSpan(0, want));
            }
            catch (IOException)
            {
                // Read what can be read around the unreadable areas.
                got = CardReader.ReadAround(source, chunkOff, buf.AsSpan(0, want), bad =>
                {
                    // Only the first 20 read errors get their own warning; the rest are counted
                    // and summarized after the loop.
                    if (++readErrors <= 20)
                        warnings.Add($"Unreadable area skipped at 0x{bad:X}.");
                });
            }
            // Fewer than 512 readable bytes means there is nothing left to test, so the scan ends.
            if (got < Step)
                break;

            long chunkEnd = chunkOff + got;
            // Signatures are only looked for at 512-byte boundaries.
            for (long a = bufStart; a + 16 <= chunkEnd; a += Step)
            {
                // a - chunkOff is the buffer index and fits an int because a chunk is at most 4
                // MiB.
                var kind = Detect(buf.AsSpan((int)(a - chunkOff), 16));
                if (kind is null)
                    continue;

                CarveResult? r;
                try
                {
                    // A read failure while measuring is treated as no file at this boundary, and
                    // the scan moves on.
                    r = Carve(reader, kind.Value, a);
                }
                catch (CardReadException)
                {
                    r = null;
                }
                if (r is not { } hit)
                    continue;

                // The first boundary after the file's end. For example, a file of 1300 bytes at
                // 0x1000 ends at 5396, so scanning resumes at 5632 (0x1600).
                long resume = AlignUp(a + hit.Length, Step);

                // Stop before the destination drive fills up; a dry run saves nothing.
                long freeSpace = dryRun ? -1 : FreeSpace(session);
                // Needs the file length plus 64 MiB; a 10 MiB video therefore needs at least 74
                // MiB free.
                if (freeSpace >= 0 && freeSpace < hit.Length + ReserveBytes)
                {
                    spaceRanOut = true;
                    warnings.Add("Stopped because the recovery folder's drive is almost full. Choose a folder with more free space and scan again.");
                    // Setting chunkEnd to total also makes the outer loop finish after this pass.
                    chunkEnd = total;
                    break;
                }

                // Checked in this order, so an incomplete video goes to "Partial", and the
                // small-image size test applies only to complete photos.
                string pool = !hit.Complete ? "Partial"
                    : hit.Kind == FileKind.Video ? "Videos"
                    : hit.Kind == FileKind.Audio ? "Audio"
                    : hit.Length < SmallImageBytes ? "Small images"
                    : "Photos";
                // Named by card offset as ten hex digits, for example "photo-00001A2000.jpg" for
                // 0x1A2000. Offsets are unique within a scan, so names never clash inside a pool.
                string leaf = $"{(hit.Kind == FileKind.Video ? "video" : hit.Kind == FileKind.Audio ? "audio" : "photo")}-{a:X10}{hit.Extension}";

                string? saved;
                string hash;
                if (dryRun)
                {
                    // A dry run records a pool-relative display path and no hash.
                    saved = Path.Combine(pool, leaf);
                    hash = "";
                }
                else
                {
                    try
                    {
                        saved = Save(reader, a, hit.Length, Path.Combine(session, pool), leaf, ct, out hash);
                    }
                    catch (CardReadException)
                    {
                        if (++readErrors <= 20)
                            warnings.Add($"File at 0x{a:X} skipped: part of it is unreadable.");
                        // The unreadable file is skipped, and scanning continues at the next
                        // 512-byte boundary rather than past the file's measured end.
                        continue;
                    }
                }
                // Save returns null only when cancellation is noticed partway through, and this
                // check turns it into a stop.
                if (saved is null)
                {
                    stopped = true;
                    chunkEnd = total;
                    break;
                }

                // The copy just written is removed when its hash was already claimed; the scan
                // still resumes past the file's end.
                if (!dryRun && !claimed.Add(hash))
                {
                    File.Delete(saved);
                    duplicates++;
                }
                else
                {
                    if (!hit.Complete) partial++;
                    else if (hit.Kind == FileKind.Video) videos++;
                    else if (hit.Kind == FileKind.Audio) audio++;
                    else if (pool == "Small images") smallImages++;
                    else photos++;
                    // Saved paths are stored relative to the session folder.
                    files.Add(new CarvedFile(
                        dryRun ? saved : Path.GetRelativePath(session, saved),
                        hit.Extension.TrimStart('.').ToUpperInvariant(),
                        $"0x{a:X}",
                        hit.Length,
                        hash,
                        hit.Complete ? "Complete structure" : "Partial — the rest was overwritten or stored elsewhere"));
                }

                // When the file reaches or passes the chunk's end, the chunk's remaining
                // boundaries lie inside it, so the next read starts at resume.
                if (resume >= chunkEnd)
                {
                    chunkEnd = resume;
                    break;
                }
                // One step is subtracted because the loop's increment adds it back, landing
                // exactly on resume.
                a = resume - Step;
            }

            // The Math.Max call guarantees at least one step of progress even if chunkEnd did not
            // move past bufStart.
            bufStart = Math.Max(chunkEnd, bufStart + Step);
            scanned = Math.Min(bufStart, total);
            progress?.Report(new CardProgress(scanned, total, files.Count, partial));
        }

        // One closing warning stands in for every read error beyond the first 20.
        if (readErrors > 20)
            warnings.Add($"{readErrors - 20} more unreadable areas were skipped.");

        var report = new CardRecoveryReport(session, source.Description, scanned, total,
            photos, videos, smallImages, partial, duplicates, stopped, spaceRanOut, files, warnings, Audio: audio);
        if (!dryRun)
        {
            // Only a run that saves files writes the report, wrapped with Scope and a flag stating
            // the source was not modified.
            var result = new
            {
                Tool = "Syvalix Phone Reclaim",
                CreatedUtc = DateTimeOffset.UtcNow,
                Scope,
                SourceModified = false,
                Report = report,
            };
            File.WriteAllText(Path.Combine(session, "card-recovery-report.json"),
                JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        }
        return report;
    }

    /// <summary>
    /// Writes <paramref name="length"/> bytes starting at <paramref name="offset"/>
    /// into <paramref name="folder"/> and returns the saved path and SHA-256.
    /// Null if <paramref name="ct"/> is cancelled midway.
    /// </summary>
    static string? Save(CardReader reader, long offset, long length, string folder, string name,
        CancellationToken ct, out string hash)
    {
        // Set first so the out parameter has a value on the early null return.
        hash = "";
        Directory.CreateDirectory(folder);
        // Bytes go to a hidden, uniquely named temp file opened with CreateNew and get the final
        // name only once complete. Cancelled or failed saves never leave a file under the final
        // name, because the finally block deletes the temp.
        var tmp = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                var buffer = new byte[1024 * 1024];
                for (long done = 0; done < length;)
                {
                    // Returning here still runs the finally block, which removes the temp file.
                    if (ct.IsCancellationRequested)
                        return null;
                    int want = (int)Math.Min(buffer.Length, length - done);
                    // Reads up to 1 MiB at a time; a read that returns nothing throws, and the
                    // temp file is then deleted.
                    int n = reader.Read(offset + done, buffer.AsSpan(0, want));
                    if (n <= 0)
                        throw new IOException("The card stopped returning data while saving a file.");
                    // The hash covers exactly the bytes written, so identical carved files get
                    // identical hashes.
                    sha.AppendData(buffer, 0, n);
                    stream.Write(buffer, 0, n);
                    done += n;
                }
            }
            hash = Convert.ToHexString(sha.GetHashAndReset());
            var dest = Path.Combine(folder, name);
            // File.Move without overwrite throws if the destination name already exists.
            File.Move(tmp, dest);
            return dest;
        }
        finally
        {
            if (File.Exists(tmp))
                File.Delete(tmp);
        }
    }

    /// <summary>
    /// Returns -1 when the drive's free space can't be read, which Recover treats as "don't check".
    /// </summary>
    static long FreeSpace(string path)
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return -1;
        }
    }

    /// <summary>
    /// Rounds up to a multiple of unit; for example, 1300 with unit 512 gives (1300 + 511) / 512 *
    /// 512 = 1536.
    /// </summary>
    static long AlignUp(long value, long unit) => (value + unit - 1) / unit * unit;

    /// <summary>What a 512-byte sector's opening bytes say it begins.</summary>
    public enum CarveType { Jpeg, Png, Gif, IsoMedia, Riff }

    /// <summary>
    /// Length counts bytes from the signature's offset; Complete is false when the structure ended
    /// before its proper terminator.
    /// </summary>
    public readonly record struct CarveResult(long Length, string Extension, FileKind Kind, bool Complete);

    /// <summary>
    /// JPEG, PNG, GIF, RIFF (WebP/AVI) or an ISO-media box (MP4/MOV/3GP/HEIC/
    /// AVIF) opens at <paramref name="s"/>, or null. Anchored signatures only;
    /// the carvers still validate the bytes that follow.
    /// </summary>
    public static CarveType? Detect(ReadOnlySpan<byte> s)
    {
        // Fewer than 16 bytes is never a match.
        if (s.Length < 16)
            return null;
        // FF D8 FF followed by an APPn marker (E0–EF) or by SOF0, DHT, DQT or COM.
        if (s[0] == 0xFF && s[1] == 0xD8 && s[2] == 0xFF &&
            ((s[3] & 0xF0) == 0xE0 || s[3] is 0xC0 or 0xC4 or 0xDB or 0xFE))
            return CarveType.Jpeg;
        if (s[..8].SequenceEqual<byte>([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]))
            return CarveType.Png;
        // Only the "GIF87a" and "GIF89a" headers match.
        if (s[..4].SequenceEqual("GIF8"u8) && s[4] is (byte)'7' or (byte)'9' && s[5] == (byte)'a')
            return CarveType.Gif;
        // Requires a leading ftyp box of 16 to 4096 bytes whose major brand is printable ASCII.
        if (s[4..8].SequenceEqual("ftyp"u8) && BE32(s) is >= 16 and <= 4096 && IsBoxName(s[8..12]))
            return CarveType.IsoMedia;
        // A RIFF container whose form type is WEBP or "AVI ".
        if (s[..4].SequenceEqual("RIFF"u8) && (s[8..12].SequenceEqual("WEBP"u8) || s[8..12].SequenceEqual("AVI "u8)))
            return CarveType.Riff;
        return null;
    }

    /// <summary>
    /// A file signature opens at <paramref name="at"/>, the card offset of buf[i]. The 16 bytes
    /// come from <paramref name="buf"/> while it holds them (n bytes), else from the card.
    /// </summary>
    static bool StartsAnotherFile(CardReader r, byte[] buf, int i, int n, long at)
    {
        // Uses the buffer when it holds all 16 bytes, otherwise reads from the card; a short read
        // counts as no signature.
        if (i + 16 <= n)
            return Detect(buf.AsSpan(i, 16)) is not null;
        Span<byte> head = stackalloc byte[16];
        return r.Read(at, head) == 16 && Detect(head) is not null;
    }

    /// <summary>
    /// Measures the file that opens at <paramref name="offset"/>: tail bytes
    /// where the structure is self-terminating, boxes otherwise; null if what
    /// follows the signature is not a valid structure.
    /// </summary>
    public static CarveResult? Carve(ICardSource source, CarveType type, long offset)
        => Carve(new CardReader(source), type, offset);

    /// <summary>
    /// Routes each signature type to its carver; an unknown value yields null.
    /// </summary>
    static CarveResult? Carve(CardReader r, CarveType type, long offset) => type switch
    {
        CarveType.Jpeg => CarveJpeg(r, offset),
        CarveType.Png => CarvePng(r, offset),
        CarveType.Gif => CarveGif(r, offset),
        CarveType.IsoMedia => CarveIsoMedia(r, offset),
        CarveType.Riff => CarveRiff(r, offset),
        _ => null,
    };

    /// <summary>
    /// Walks JPEG markers from after SOI and returns a complete result only at EOI after both a
    /// frame header and a scan. When the structure breaks after a scan, the bytes up to the break
    /// are returned as partial; before a scan, the result is null.
    /// </summary>
    static CarveResult? CarveJpeg(CardReader r, long start)
    {
        CarveResult Partial(long end) => new(end - start, ".jpg", FileKind.Photo, Complete: false);

        Span<byte> seg = stackalloc byte[4];
        long pos = start + 2;                  // past the SOI marker
        bool sawFrame = false;
        bool sawScan = false;
        var buf = new byte[64 * 1024];

        // The walk is capped at 80 MiB from the start.
        while (pos - start < 80L * 1024 * 1024)
        {
            if (r.Read(pos, seg) < 4)
                return sawScan && sawFrame ? Partial(pos) : null;
            if (seg[0] != 0xFF)
                return sawScan && sawFrame ? Partial(pos) : null;

            byte m = seg[1];
            // FF FF is a fill byte, so the walk moves one byte and reads the marker again.
            if (m == 0xFF) { pos++; continue; }                           // fill byte
            // The length includes the two EOI bytes.
            if (m == 0xD9) return sawFrame && sawScan
                ? new CarveResult(pos + 2 - start, ".jpg", FileKind.Photo, Complete: true) : null;
            if (m == 0x00 || m == 0xD8) return sawScan && sawFrame ? Partial(pos) : null;  // stray byte or a new SOI
            if (m is >= 0xD0 and <= 0xD7 or 0x01) { pos += 2; continue; } // RST/TEM, no length
            // A segment length is big-endian and counts its own two bytes, so pos moves 2 + len;
            // for example, an APP0 segment with length 16 advances 18 bytes.
            int len = seg[2] << 8 | seg[3];
            if (len < 2) return sawScan && sawFrame ? Partial(pos) : null;
            // SOF markers are C0–CF, excluding C4 (DHT), C8 and CC.
            if (m is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                sawFrame = true;                                          // SOF: really an image
            pos += 2 + len;

            if (m != 0xDA)
                continue;
            // A scan with no frame header before it is rejected.
            if (!sawFrame) return null;

            // Entropy-coded data: runs until the next real marker or another
            // file's signature at a sector start.
            sawScan = true;
            bool more = false;
            while (!more && pos - start < 80L * 1024 * 1024)
            {
                int n = r.Read(pos, buf);
                if (n < 2)
                    return Partial(pos);
                // Stops one byte early so buf[i + 1] is always inside the read.
                for (int i = 0; i < n - 1; i++)
                {
                    long at = pos + i;
                    // Another file's signature on a sector start cuts this image there as partial.
                    if (at % Step == 0 && StartsAnotherFile(r, buf, i, n, at))
                        return Partial(at);
                    if (buf[i] != 0xFF) continue;
                    byte next = buf[i + 1];
                    // Stuffed FF 00, restart markers and FF fill bytes all belong to the
                    // entropy-coded data.
                    if (next is 0x00 || next is >= 0xD0 and <= 0xD7 or 0xFF)
                        continue;                                         // inside the scan
                    pos = at;
                    more = true;          // next is a marker; resume at the top
                    break;
                }
                if (!more)
                    pos += n - 1;
            }
        }
        // Reaching the cap inside valid data yields a partial file exactly 80 MiB long.
        return sawScan && sawFrame ? Partial(start + 80L * 1024 * 1024) : null;
    }

    /// <summary>PNG chunks: length/type/data/crc; length may be zero.</summary>
    static CarveResult? CarvePng(CardReader r, long start)
    {
        Span<byte> head = stackalloc byte[8];
        // Chunks start right after the 8-byte PNG signature.
        long pos = start + 8;
        bool first = true;
        while (pos - start < 200L * 1024 * 1024)
        {
            if (r.Read(pos, head) < 8)
                break;
            // Lengths above 2^31 - 1 and chunk types with non-letter bytes end the walk.
            uint len = BE32(head);
            if (len > 0x7FFFFFFF || !IsChunkName(head[4..8]))
                break;
            // The first chunk must be IHDR with 13 data bytes, or the bytes are not taken as a
            // PNG.
            if (first && (!head[4..8].SequenceEqual("IHDR"u8) || len != 13))
                return null;
            first = false;
            // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, so IHDR
            // takes 25 bytes; the CRC is not checked.
            long next = pos + 12 + len;
            if (next > r.Length)
                break;
            // An IEND chunk ends the file as complete, counting its full 12 bytes.
            if (head[4..8].SequenceEqual("IEND"u8))
                return new CarveResult(next - start, ".png", FileKind.Photo, Complete: true);
            pos = next;
        }
        // Null if no chunk was accepted; otherwise partial, up to the end of the last whole chunk.
        return first ? null : new CarveResult(pos - start, ".png", FileKind.Photo, Complete: false);
    }

    /// <summary>GIF blocks: GCE/app/comment extensions, image descriptors, trailer.</summary>
    static CarveResult? CarveGif(CardReader r, long start)
    {
        // Six header bytes plus the seven-byte logical screen descriptor.
        Span<byte> b = stackalloc byte[13];
        if (r.Read(start, b) < 13)
            return null;
        long pos = start + 13;
        // When bit 7 of the packed byte is set, a global color table of 3 × 2^(N+1) bytes follows;
        // N = 7 gives 768 bytes.
        if ((b[10] & 0x80) != 0) pos += 3 << ((b[10] & 7) + 1);

        Span<byte> blk = stackalloc byte[10];
        bool sawImage = false;
        while (pos - start < 100L * 1024 * 1024)
        {
            if (r.Read(pos, blk[..1]) < 1)
                return null;
            switch (blk[0])
            {
                // Extension introducer and label; its sub-blocks are skipped by the loop below.
                case 0x21:
                    pos += 2;
                    break;
                case 0x2C:
                    // The ten-byte image descriptor; its last byte says whether a local color
                    // table follows.
                    if (r.Read(pos, blk) < 10) return null;
                    pos += 10;
                    if ((blk[9] & 0x80) != 0) pos += 3 << ((blk[9] & 7) + 1);
                    pos += 1;                           // LZW min code size
                    sawImage = true;
                    break;
                case 0x3B:
                    // The trailer counts as one byte, and a complete result needs at least one
                    // image.
                    return sawImage ? new CarveResult(pos + 1 - start, ".gif", FileKind.Photo, true) : null;
                default:
                    // Any other block type means the bytes are not a GIF.
                    return null;
            }
            // Each sub-block is a length byte plus that many data bytes; a zero length ends the
            // chain.
            while (pos - start < 100L * 1024 * 1024)    // sub-blocks to 00
            {
                if (r.Read(pos, blk[..1]) < 1) return null;
                pos += 1 + blk[0];
                if (blk[0] == 0) break;
            }
        }
        return null;
    }

    /// <summary>
    /// MP4/MOV/3GP/M4V/HEIC/AVIF: chains top-level boxes. moov plus mdat is a
    /// finished video, a HEIF/AVIF brand with meta is a finished image, anything
    /// else is rejected.
    /// </summary>
    static CarveResult? CarveIsoMedia(CardReader r, long start)
    {
        // Sixteen bytes, so a 64-bit box size can be read from the same buffer.
        Span<byte> hdr = stackalloc byte[16];
        long pos = start;
        bool sawMoov = false, sawMeta = false, sawMdat = false;
        string brand = "";
        // Box chaining stops at 8 GiB from the start or when fewer than eight header bytes remain.
        while (pos - start < 8L * 1024 * 1024 * 1024 && pos + 8 <= r.Length)
        {
            if (r.Read(pos, hdr) < 8)
                break;
            string name = Encoding.ASCII.GetString(hdr.Slice(4, 4));
            // The first box must be ftyp; after that, an unknown name ends the chain and pos marks
            // the file's end.
            if (pos == start ? name != "ftyp" : !TopLevelBoxes.Contains(name))
                break;
            long size = BE32(hdr);
            // A 32-bit size of 1 means the real size is the 64-bit value in bytes 8–15.
            if (size == 1)
            {
                if (r.Read(pos, hdr) < 16) break;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(hdr.Slice(8));
            }
            // Sizes below 8, including 0, and sizes above 8 GiB end the chain.
            if (size < 8 || size > 8L * 1024 * 1024 * 1024)
                break;
            // A box running past the end of the card rejects the file rather than saving it as
            // partial.
            if (pos + size > r.Length)
                return null;                    // box says it continues past the card
            // The major brand sits in bytes 8–11 of the ftyp box.
            if (name == "ftyp")
                brand = Encoding.ASCII.GetString(hdr.Slice(8, 4));
            sawMoov |= name == "moov";
            sawMeta |= name == "meta";
            sawMdat |= name == "mdat";
            pos += size;
        }

        // Trimmed and lowercased, so a brand like "qt  " becomes "qt".
        string major = brand.Trim().ToLowerInvariant();
        switch (major)
        {
            // HEIF and AVIF brands are complete images only when a meta box was seen; brands
            // starting "avi" get .avif, the rest .heic.
            case "heic" or "hevc" or "heix" or "hevx" or "heim" or "heis" or "avis" or "mif1" or "msf1" or "avif":
                return sawMeta ? new CarveResult(pos - start, major.StartsWith("avi") ? ".avif" : ".heic",
                    FileKind.Photo, Complete: true) : null;
        }
        // Every other brand needs both a moov and an mdat box to count as a finished file.
        if (!sawMoov || !sawMdat)
            return null;
        // Brands are mapped to extensions, and only m4a and m4b are classed as audio.
        string ext = major == "qt" ? ".mov"
            : major.StartsWith("3g") ? ".3gp"
            : major is "m4a" or "m4b" ? ".m4a"
            : ".mp4";
        return new CarveResult(pos - start, ext, ext == ".m4a" ? FileKind.Audio : FileKind.Video,
            Complete: true);
    }

    /// <summary>RIFF: one chunk holding the whole file (WebP, AVI).</summary>
    static CarveResult? CarveRiff(CardReader r, long start)
    {
        Span<byte> hdr = stackalloc byte[12];
        if (r.Read(start, hdr) < 12)
            return null;
        // The little-endian size covers everything after the first eight bytes, so adding 8 gives
        // the file length; a size field of 1000 gives 1008.
        long size = BinaryPrimitives.ReadUInt32LittleEndian(hdr.Slice(4)) + 8L;
        bool webp = hdr.Slice(8, 4).SequenceEqual("WEBP"u8);
        // At least 20 bytes are required, with WebP capped at 64 MiB and AVI at 4 GiB.
        if (size < 20 || size > (webp ? ReserveBytes : 4L * 1024 * 1024 * 1024))
            return null;
        // A file running past the card is rejected, so RIFF results are never partial.
        if (start + size > r.Length)
            return null;
        return new CarveResult(size, webp ? ".webp" : ".avi",
            webp ? FileKind.Photo : FileKind.Video, Complete: true);
    }

    /// <summary>
    /// Reads a big-endian 32-bit value from the first four bytes.
    /// </summary>
    static uint BE32(ReadOnlySpan<byte> s) => (uint)(s[0] << 24 | s[1] << 16 | s[2] << 8 | s[3]);

    /// <summary>
    /// Accepts only printable ASCII, 0x20 through 0x7E.
    /// </summary>
    static bool IsBoxName(ReadOnlySpan<byte> s)
    {
        foreach (byte b in s)
            if (b < 0x20 || b > 0x7E)
                return false;
        return true;
    }

    /// <summary>
    /// Accepts only ASCII letters, as PNG chunk types require.
    /// </summary>
    static bool IsChunkName(ReadOnlySpan<byte> s)
    {
        foreach (byte b in s)
            if (!char.IsAsciiLetter((char)b))
                return false;
        return true;
    }
}
