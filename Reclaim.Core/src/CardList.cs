using System;
using System.Linq;

namespace Reclaim.Core;

/// <summary>
/// A drive that could plausibly be a card.
/// </summary>
public sealed record CardDrive(
    string Root,          // "E:\"
    string Label,
    string Format,        // FAT32, exFAT, NTFS, APFS...
    long   Size,
    long   Free,
    bool   Removable,
    string RawPath = "")  // /dev/disk4 on macOS, \\.\PhysicalDrive2 on Windows
{
    /// <summary>
    /// An empty root gives a blank letter instead of an index error.
    /// </summary>
    public char Letter => Root.Length == 0 ? ' ' : Root[0];
    /// <summary>
    /// Clamped at zero so a drive that reports more free than its size never shows negative use.
    /// </summary>
    public long Used => Math.Max(0, Size - Free);

    /// <summary>
    /// A zero or unknown size yields 0 rather than dividing by zero; 12 GB used of 32 GB gives
    /// 37.5.
    /// </summary>
    public double UsedPercent => Size <= 0 ? 0 : Used * 100.0 / Size;

    /// <summary>"12 GB used · 20 GB free of 32 GB", for the picture under the Recover gauge.</summary>
    public string SpaceLabel =>
        $"{FileTypes.FormatSize(Used)} used · {FileTypes.FormatSize(Free)} free of {FileTypes.FormatSize(Size)}";

    /// <summary>
    /// The trailing backslash is dropped so "E:\" reads as "E:"; an unlabeled drive falls back to a
    /// generic name based on Removable.
    /// </summary>
    public string Display =>
        $"{Root.TrimEnd('\\')}  {(Label.Length == 0 ? (Removable ? "Removable drive" : "Drive") : Label)} · {Format} · " +
        $"{FileTypes.FormatSize(Free)} free of {FileTypes.FormatSize(Size)}";
}

/// <summary>
/// Where the carving is, live.
/// </summary>
public sealed record CardProgress(long Scanned, long Total, int Recovered, int Partial);

/// <summary>One recovered file as the receipt shows it.</summary>
public sealed record CarvedFile(
    string SavedAs, string Type, string Offset, long Bytes, string Sha256, string Status);

/// <summary>
/// The outcome of one card scan. RawPhotos and Documents are counters the carver does not fill
/// yet.
/// </summary>
public sealed record CardRecoveryReport(string Folder, string Source, long Scanned, long Total,
    int Photos, int Videos, int SmallImages, int Partial, int Duplicates, bool Cancelled, bool StoppedForSpace,
    IReadOnlyList<CarvedFile> Files, IReadOnlyList<string> Warnings, int RawPhotos = 0, int Audio = 0, int Documents = 0)
{
    public int Recovered => Photos + RawPhotos + Videos + Audio + Documents + SmallImages + Partial;
}
