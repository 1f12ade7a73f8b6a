/*
 * Byte-level reads over a card source that only reads whole, aligned sectors. CardReader keeps one
 * aligned window of the card in memory, so the carvers' many small reads (a marker, a box header)
 * cost one device read per window. A window that cannot be read whole is read sector by sector
 * through ReadAround; a read that touches an unreadable sector throws CardReadException.
 */
namespace Reclaim.Core;

/// <summary>The card could not return the bytes a carver asked for.</summary>
public sealed class CardReadException(string message) : IOException(message);

/// <summary>Reads any span of the card, at any offset, over the source's aligned reads.</summary>
public sealed class CardReader(ICardSource source)
{
    private const int WindowSize = 64 * 1024;

    private readonly byte[] window = new byte[WindowSize];
    private readonly List<long> bad = new();
    private long windowStart = -1;
    private int windowLength;

    public long Length => source.Length;

    /// <summary>
    /// Copies the bytes from <paramref name="offset"/> into <paramref name="buffer"/> and returns
    /// how many there were; fewer than asked only at the end of the card.
    /// </summary>
    public int Read(long offset, Span<byte> buffer)
    {
        int done = 0;
        while (done < buffer.Length && offset + done < Length)
        {
            long at = offset + done;
            if (at < windowStart || at >= windowStart + windowLength)
                Fill(at / WindowSize * WindowSize);
            int from = (int)(at - windowStart);
            int take = Math.Min(buffer.Length - done, windowLength - from);
            if (take <= 0)
                break;
            int sector = Math.Max(512, source.SectorSize);
            foreach (long b in bad)
                if (b < at + take && b + sector > at)
                    throw new CardReadException($"The card could not be read at 0x{b:X}.");
            window.AsSpan(from, take).CopyTo(buffer[done..]);
            done += take;
        }
        return done;
    }

    private void Fill(long start)
    {
        var span = window.AsSpan(0, (int)Math.Min(WindowSize, Length - start));
        bad.Clear();
        windowStart = start;
        try
        {
            windowLength = source.ReadAligned(start, span);
        }
        catch (IOException)
        {
            windowLength = ReadAround(source, start, span, bad.Add);
        }
    }

    /// <summary>
    /// Reads <paramref name="buffer"/> from the aligned <paramref name="offset"/> one sector at a
    /// time. An unreadable sector is zero-filled and its offset handed to
    /// <paramref name="onBadOffset"/>. Returns the bytes filled, fewer only at the end of the card.
    /// </summary>
    public static int ReadAround(ICardSource source, long offset, Span<byte> buffer, Action<long> onBadOffset)
    {
        int sector = Math.Max(512, source.SectorSize);
        int done = 0;
        while (done < buffer.Length)
        {
            var part = buffer.Slice(done, Math.Min(sector, buffer.Length - done));
            int n;
            try
            {
                n = source.ReadAligned(offset + done, part);
            }
            catch (IOException)
            {
                part.Clear();
                onBadOffset(offset + done);
                n = part.Length;
            }
            done += n;
            if (n < part.Length)
                break;
        }
        return done;
    }
}
