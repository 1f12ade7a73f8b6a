/*
 * What a card scan reads from: a card image file, a raw device node on macOS (or any Unix), or a
 * raw Windows volume. All three open one read-only handle and read it with RandomAccess; only the
 * Windows volume asks the system, through DeviceIoControl, for its length and sector size. MacDrives
 * lists the mounted volumes on macOS through `diskutil info`.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace Reclaim.Core;

/// <summary>A card, drive or card image, opened read-only for carving.</summary>
public interface ICardSource : IDisposable
{
    long Length { get; }
    int SectorSize { get; }
    /// <summary>The mounted drive the source is, such as "E:\"; null for an image file.</summary>
    string? DriveRoot { get; }
    string Description { get; }
    /// <summary>
    /// Reads from a sector-aligned offset; fewer bytes only at the end. Throws IOException on an
    /// unreadable area.
    /// </summary>
    int ReadAligned(long offset, Span<byte> buffer);
}

/// <summary>One read-only handle, read at aligned offsets.</summary>
internal class HandleCardSource(SafeFileHandle handle, long length, int sectorSize, string? driveRoot, string description)
    : ICardSource
{
    public long Length => length;
    public int SectorSize => sectorSize;
    public string? DriveRoot => driveRoot;
    public string Description => description;

    public int ReadAligned(long offset, Span<byte> buffer)
    {
        int done = 0;
        while (done < buffer.Length)
        {
            int n = RandomAccess.Read(handle, buffer[done..], offset + done);
            if (n <= 0)
                break;
            done += n;
        }
        return done;
    }

    public void Dispose() => handle.Dispose();

    /// <summary>Opens a device read-only; a refusal says what to do about it.</summary>
    protected static SafeFileHandle OpenDevice(string path)
    {
        try
        {
            return File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }
        catch (UnauthorizedAccessException)
        {
            throw new UnauthorizedAccessException(
                "Reading the card directly needs administrator rights. Start Phone Reclaim as administrator, or scan a card image instead.");
        }
    }
}

/// <summary>A card image file, such as one made with dd.</summary>
internal sealed class ImageFileSource : HandleCardSource
{
    public ImageFileSource(string path) : this(File.OpenHandle(path), path) { }

    private ImageFileSource(SafeFileHandle handle, string path)
        : base(handle, RandomAccess.GetLength(handle), 512, null, path) { }
}

/// <summary>A raw device node such as /dev/rdisk4s1, mounted at <c>root</c>.</summary>
internal sealed class UnixRawDeviceSource(string rawPath, string root, long size)
    : HandleCardSource(OpenDevice(rawPath), size, 512, root, $"{root} ({rawPath})");

/// <summary>A Windows volume such as \\.\E:, read raw.</summary>
internal sealed class WindowsVolumeSource : HandleCardSource
{
    private const uint GetDriveGeometry = 0x00070000;   // IOCTL_DISK_GET_DRIVE_GEOMETRY
    private const uint GetLengthInfo = 0x0007405C;      // IOCTL_DISK_GET_LENGTH_INFO

    private WindowsVolumeSource(SafeFileHandle handle, long length, int sectorSize, string root, string device)
        : base(handle, length, sectorSize, root, $"{root} ({device})") { }

    public static WindowsVolumeSource Open(char letter, string root)
    {
        string device = $@"\\.\{letter}:";
        var handle = OpenDevice(device);
        try
        {
            // DISK_GEOMETRY ends with BytesPerSector at byte 20; GET_LENGTH_INFORMATION is one Int64.
            var geometry = new byte[24];
            var length = new byte[8];
            if (!DeviceIoControl(handle, GetDriveGeometry, IntPtr.Zero, 0, geometry, geometry.Length, out _, IntPtr.Zero) ||
                !DeviceIoControl(handle, GetLengthInfo, IntPtr.Zero, 0, length, length.Length, out _, IntPtr.Zero))
                throw new IOException($"Windows could not report the size of {root}.");
            return new WindowsVolumeSource(handle, BitConverter.ToInt64(length), BitConverter.ToInt32(geometry, 20), root, device);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    [DllImport("kernel32.dll")]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr input, int inputSize,
        [Out] byte[] output, int outputSize, out int returned, IntPtr overlapped);
}

/// <summary>Mounted volumes on macOS, as `diskutil info` describes them.</summary>
internal static class MacDrives
{
    /// <summary>Removable volumes under /Volumes, plus fixed ones only when asked for.</summary>
    public static IReadOnlyList<CardDrive> List(bool includeFixed)
    {
        var list = new List<CardDrive>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady || !d.Name.StartsWith("/Volumes/", StringComparison.Ordinal))
                    continue;
                var info = Info(d.Name);
                bool removable = info.GetValueOrDefault("Removable Media") == "Removable";
                if (!removable && !includeFixed)
                    continue;
                if (info.GetValueOrDefault("Device Node") is not { } node || !node.StartsWith("/dev/disk", StringComparison.Ordinal))
                    continue;
                // "31.9 GB (31914983424 Bytes) (exactly …)": the partition's size, which the raw read covers.
                var bytes = Regex.Match(info.GetValueOrDefault("Disk Size", ""), @"\((\d+) Bytes\)");
                list.Add(new CardDrive(d.Name, info.GetValueOrDefault("Volume Name", ""),
                    info.GetValueOrDefault("File System Personality", d.DriveFormat),
                    bytes.Success ? long.Parse(bytes.Groups[1].Value) : d.TotalSize,
                    d.AvailableFreeSpace, removable, "/dev/r" + node["/dev/".Length..]));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return list;
    }

    /// <summary>The "Key: value" lines of `diskutil info target`.</summary>
    private static Dictionary<string, string> Info(string target)
    {
        var start = new ProcessStartInfo("diskutil") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add("info");
        start.ArgumentList.Add(target);
        using var process = Process.Start(start)!;
        var info = new Dictionary<string, string>();
        while (process.StandardOutput.ReadLine() is { } line)
        {
            int colon = line.IndexOf(':');
            if (colon > 0)
                info.TryAdd(line[..colon].Trim(), line[(colon + 1)..].Trim());
        }
        process.WaitForExit();
        return info;
    }
}
