/*
 * Checks card recovery on a disk image built in a temp folder and on an in-memory source.
 * MakeImage writes six files, each starting on a 512-byte boundary, into an image padded to 4 MB
 * plus 512 bytes, and returns where each file starts. RecoverAsync runs once with no output folder
 * as a preview and once saving files, and the saved names and lengths are checked against those
 * offsets. Further tests cover cancelling from a progress report, refusing a tiny image or an
 * output folder on the card, skipping an unreadable sector, and CardReader's unaligned reads and
 * reading around a bad sector.
 */
using System.Text;
using Reclaim.Core;
using Xunit;

namespace Reclaim.Tests;

public sealed class CardRecoveryTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("card").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    static readonly byte[] Png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, .."IHDR"u8, .. new byte[17], 0, 0, 0, 0, .."IEND"u8, 0, 0, 0, 0];

    /// <summary>
    /// scan sets how many filler bytes follow the fixed header bytes; whole=false leaves off the
    /// two closing bytes, which gives the cut-short JPEG.
    /// </summary>
    static byte[] Jpeg(int scan, bool whole) =>
    [
        0xFF, 0xD8, 0xFF, 0xE0, 0, 16, .."JFIF"u8, 0, 1, 1, 0, 0, 1, 0, 1, 0, 0,
        0xFF, 0xC0, 0, 11, 8, 0, 1, 0, 1, 1, 1, 0x11, 0, 0xFF, 0xDA, 0, 8, 1, 1, 0, 0, 0x3F, 0,
        .. Enumerable.Repeat((byte)0x11, scan), .. whole ? new byte[] { 0xFF, 0xD9 } : []
    ];

    /// <summary>
    /// The four-byte length prefix is the body length plus 8 for the header; only the low two bytes
    /// are filled, so a body must stay below 65528 bytes.
    /// </summary>
    static byte[] Box(string name, byte[] body) => [0, 0, (byte)((body.Length + 8) >> 8), (byte)(body.Length + 8), .. Encoding.ASCII.GetBytes(name), .. body];
    /// <summary>
    /// The same three boxes each time; only the brand text differs between the MP4 and M4A parts.
    /// </summary>
    static byte[] Iso(string brand) => [.. Box("ftyp", Encoding.ASCII.GetBytes(brand + "\0\0\0\0")), .. Box("moov", new byte[8]), .. Box("mdat", new byte[1000])];

    /// <summary>A photo, a PNG, an MP4, an M4A, a JPEG cut short by the next file and the PNG again, one per 512-byte run, in a 4 MB + 512 image.</summary>
    (string Path, byte[][] Parts, long[] At) MakeImage()
    {
        byte[][] parts = [Jpeg(30000, true), Png, Iso("isom"), Iso("M4A "), Jpeg(600, false), Png];
        var at = new long[parts.Length];
        var path = Path.Combine(dir, "card.img");
        using var f = File.Create(path);
        for (int i = 0; i < parts.Length; i++)
        {
            // Start offsets are recorded because the expected file names carry the offset as ten
            // hex digits.
            at[i] = f.Position;
            f.Write(parts[i]);
            // Rounds up to the next multiple of 512: the first JPEG is 30045 bytes, so (30045 +
            // 511) / 512 * 512 = 30208, and the gap is filled with zeros.
            f.Position = (f.Position + 511) / 512 * 512;
        }
        // The cancel test expects exactly 4 MB scanned, one sector short of this length.
        f.SetLength(4 * 1024 * 1024 + 512);
        return (path, parts, at);
    }

    [Fact]
    public async Task RecoverAsync_PreviewsThenSavesAndSkipsTheRepeat()
    {
        var (image, parts, at) = MakeImage();
        using (var source = CardRecoveryService.OpenImage(image))
        {
            // With no output folder, nothing is written and Folder is empty; all six are counted,
            // both PNGs as small images.
            var r = await CardRecoveryService.RecoverAsync(source, null, null, default);
            Assert.Equal((1, 2, 1, 1, 1, 6, ""), (r.Photos, r.SmallImages, r.Videos, r.Audio, r.Partial, r.Recovered, r.Folder));
        }
        using (var source = CardRecoveryService.OpenImage(image))
        {
            var r = await CardRecoveryService.RecoverAsync(source, Path.Combine(dir, "out"), null, default);
            // When saving, the second PNG repeats the first and is counted in Duplicates instead,
            // so five are recovered.
            Assert.Equal((1, 1, 1, 1, 1, 5, 1), (r.Photos, r.SmallImages, r.Videos, r.Audio, r.Partial, r.Recovered, r.Duplicates));
            // The first photo starts at offset 0, hence photo-0000000000.
            Assert.Equal(parts[0], File.ReadAllBytes(Path.Combine(r.Folder, "Photos", "photo-0000000000.jpg")));
            Assert.Equal(parts[3], File.ReadAllBytes(Path.Combine(r.Folder, "Audio", $"audio-{at[3]:X10}.m4a")));
            // The partial JPEG is saved up to where the next file starts, so its length is the gap
            // between their offsets, zero padding included.
            Assert.Equal(at[5] - at[4], new FileInfo(Path.Combine(r.Folder, "Partial", $"photo-{at[4]:X10}.jpg")).Length);
            Assert.Single(Directory.GetFiles(r.Folder, "*.png", SearchOption.AllDirectories));
            Assert.True(File.Exists(Path.Combine(r.Folder, "card-recovery-report.json")));
        }
    }

    sealed class CancelOnReport(CancellationTokenSource cts) : IProgress<CardProgress>
    {
        /// <summary>
        /// Cancels on the first progress report; RecoverAsync is then expected to return a report
        /// marked Cancelled rather than throw.
        /// </summary>
        public void Report(CardProgress value) => cts.Cancel();
    }

    [Fact]
    public async Task RecoverAsync_CancelGivesThePartialReport()
    {
        using var cts = new CancellationTokenSource();
        using var source = CardRecoveryService.OpenImage(MakeImage().Path);
        var r = await CardRecoveryService.RecoverAsync(source, dir, new CancelOnReport(cts), cts.Token);
        Assert.Equal((true, 4L * 1024 * 1024, 5), (r.Cancelled, r.Scanned, r.Recovered));
    }

    /// <summary>In-memory card that reads only aligned offsets and fails on one sector.</summary>
    sealed class MemorySource(byte[] data, long bad, string? root = null) : ICardSource
    {
        public long Length => data.Length;
        public int SectorSize => 512;
        public string? DriveRoot => root;
        public string Description => "memory";
        public void Dispose() { }

        /// <summary>
        /// A read throws when its buffer covers the bad offset and returns fewer bytes near the
        /// end; a negative bad never matches.
        /// </summary>
        public int ReadAligned(long offset, Span<byte> buffer)
        {
            Assert.Equal(0, offset % 512);
            if (offset <= bad && bad < offset + buffer.Length)
                throw new IOException("bad sector");
            // Clamp keeps n between 0 and the buffer size: at offset 2560 with a 512-byte buffer,
            // 3000 - 2560 = 440 bytes are copied.
            int n = (int)Math.Clamp(data.Length - offset, 0, buffer.Length);
            data.AsSpan((int)offset, n).CopyTo(buffer);
            return n;
        }
    }

    [Fact]
    public async Task RecoverAsync_RefusesTinyImagesAndTheCardItself_AndSkipsBadSectors()
    {
        // An image of only 100 bytes must be refused with a message mentioning empty.
        File.WriteAllBytes(Path.Combine(dir, "tiny.img"), new byte[100]);
        using var tiny = CardRecoveryService.OpenImage(Path.Combine(dir, "tiny.img"));
        var e = await Assert.ThrowsAsync<IOException>(() => CardRecoveryService.RecoverAsync(tiny, null, null, default));
        Assert.Contains("empty", e.Message);

        // The output folder shares its root with the source's DriveRoot, so RecoverAsync must
        // refuse with a message asking for a folder on this PC.
        var onCard = new MemorySource(new byte[3000], -1, Path.GetPathRoot(dir));
        e = await Assert.ThrowsAsync<IOException>(() => CardRecoveryService.RecoverAsync(onCard, dir, null, default));
        Assert.StartsWith("Choose a folder on this PC", e.Message);

        // The bad byte at 1024 becomes a warning naming 0x400, and the scan still finishes.
        var r = await CardRecoveryService.RecoverAsync(new MemorySource(new byte[3000], 1024), null, null, default);
        Assert.Equal(["Unreadable area skipped at 0x400."], r.Warnings);
    }

    [Fact]
    public void CardReader_ReadsUnalignedSpansAndReadsAroundABadSector()
    {
        // Byte i holds i * 7 truncated, so any shifted offset would show up in the comparisons.
        var data = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        var source = new MemorySource(data, 1024);
        var reader = new CardReader(source);
        var buf = new byte[100];
        // 601 is not sector-aligned; CardReader must still return exactly the 100 requested bytes.
        Assert.Equal(100, reader.Read(601, buf));
        Assert.Equal(data[601..701], buf);
        // Only 50 bytes remain after 2950, so the count comes back short and just the first 50
        // bytes are compared.
        Assert.Equal(50, reader.Read(2950, buf));
        Assert.Equal(data[2950..], buf[..50]);
        // The span 1500 to 1600 touches the sector at 1024 that holds the bad byte, so this read
        // fails.
        Assert.Throws<CardReadException>(() => reader.Read(1500, buf));

        var bads = new List<long>();
        var all = new byte[3000];
        // ReadAround fills the whole buffer, leaves the bad 512-byte sector zeroed and reports its
        // offset through the callback.
        Assert.Equal(3000, CardReader.ReadAround(source, 0, all, bads.Add));
        Assert.Equal([1024L], bads);
        Assert.Equal(new byte[512], all[1024..1536]);
        Assert.Equal(data[1536..], all[1536..]);
    }
}
