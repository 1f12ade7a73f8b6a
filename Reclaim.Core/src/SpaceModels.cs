namespace Reclaim.Core;

/// <summary>Volume totals. <see cref="Total"/> is the full capacity.</summary>
public sealed record StorageSpace(long Total, long Used, long Free)
{
    /// <summary>
    /// A zero or negative capacity reports 0% instead of dividing by zero.
    /// </summary>
    public double UsedPercent => Total > 0 ? Used * 100.0 / Total : 0;

    public string Label => $"{FileTypes.FormatSize(Used)} used · {FileTypes.FormatSize(Free)} free of {FileTypes.FormatSize(Total)}";
}

/// <summary>What one app occupies, as Android itemises it: the installed build, its private data and
/// downloads, and its cache. Cache counts toward <see cref="Total"/> because it is still space in use.</summary>
public sealed record PhoneAppUsage(string Package, string Name, long AppBytes, long DataBytes, long CacheBytes)
{
    public long Total => AppBytes + DataBytes + CacheBytes;

    public string TotalLabel => FileTypes.FormatSize(Total);

    public string Detail => $"App {FileTypes.FormatSize(AppBytes)} · data & downloads {FileTypes.FormatSize(DataBytes)} · cache {FileTypes.FormatSize(CacheBytes)}";
}

/// <summary>Files bucketed together, so the largest groups can be shown without listing thousands of rows.</summary>
public sealed record SpaceGroup(string Key, string Label, int Count, long Bytes, double Share)
{
    public string Detail => $"{Count:N0} {(Count == 1 ? "file" : "files")} · {FileTypes.FormatSize(Bytes)}";
}

/// <summary>One full look at what an Android device is holding: how full its storage is, everything worth
/// reading off it, and what each app occupies.</summary>
public sealed record PhoneSpaceScan(
    StorageSpace Storage,
    IReadOnlyList<RecoverableFile> Files,
    IReadOnlyList<PhoneAppUsage> Apps,
    IReadOnlyList<string> Warnings,
    DateTimeOffset CheckedUtc)
{
    /// <summary>What the files are made of, largest group first. Sizes are relative to the largest
    /// group, so the largest shows 100; for groups of 300 and 150 bytes the second shows 50. A null
    /// file size counts as 0, and each group's label comes from its first file.</summary>
    public IReadOnlyList<SpaceGroup> Groups
    {
        get
        {
            // Starts at 1 so the share division never divides by zero, even when every group sums
            // to 0 bytes. With no files, the result is an empty list.
            long max = 1;
            var buckets = Files
                .GroupBy(f => f.Origin.Key)
                .Select(g => (g.Key, Label: g.First().Origin.Label, Count: g.Count(), Bytes: g.Sum(f => f.Size ?? 0)))
                .ToList();

            if (buckets.Count > 0) max = Math.Max(1, buckets.Max(g => g.Bytes));

            return buckets
                .OrderByDescending(g => g.Bytes)
                .Select(g => new SpaceGroup(g.Key, g.Label, g.Count, g.Bytes, g.Bytes * 100.0 / max))
                .ToArray();
        }
    }
}

/// <summary>One file copied off a device. SavedAs is relative to the session folder and is null when
/// the file was not copied.</summary>
public sealed record MoveEntry(string Source, string? SavedAs, string Status, long? Bytes, string? Sha256, bool DeletedFromPhone, string? Error);
